/*
 * Fetches the chunk index for an image, reusing the copy cached beside it while its size and hash
 * still match, and looks up the named artifact in it. An existing file that already verifies is
 * returned as it is. Otherwise chunks are downloaded in index order and inflated within their
 * declared sizes. They are appended to a .partial file while a running SHA-256 is kept, and
 * progress with speed and remaining time is reported after each chunk. Every body is read through
 * ReadAtMostAsync, so none is held beyond its expected size plus one byte.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NorreZa.Core;

/// <summary>
/// Rebuilds one artifact of a content-addressed chunk index in the cache. Every chunk is checked
/// before and after decompression, and the file only takes its final name once the whole
/// artifact's size and SHA-256 match the index.
/// </summary>
public sealed class ContentAddressedImageMaterializer
{
    /// <summary>
    /// 1 MiB, used both as the file stream buffer and as the largest single read.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    private readonly HttpClient _http;

    public ContentAddressedImageMaterializer(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public async Task<string> MaterializeAsync(
        Uri indexUrl,
        long indexSize,
        string indexSha256,
        string artifactName,
        string fileName,
        string cacheDirectory,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(cacheDirectory);
        var destination = Path.Combine(cacheDirectory, fileName);
        // The index is kept beside the image, so a finished image can be verified again without
        // any request; the signed manifest's size and hash decide whether the copy is usable.
        var indexPath = destination + ".index.json";
        // A cached index is reused only when its length and SHA-256 match the expected values;
        // otherwise it is fetched, verified the same way and overwritten.
        var indexBytes = await ReadCachedAsync(indexPath, indexSize, indexSha256, cancellationToken);
        if (indexBytes is null)
        {
            indexBytes = await DownloadVerifiedAsync(indexUrl, indexSize, indexSha256, "A tartalomazonosított image index", cancellationToken);
            await File.WriteAllBytesAsync(indexPath, indexBytes, cancellationToken);
        }

        var index = ContentAddressedImageIndexParser.Parse(Encoding.UTF8.GetString(indexBytes));
        if (!index.Artifacts.TryGetValue(artifactName, out var artifact))
        {
            throw new InvalidDataException("A tartalomazonosított image indexből hiányzik a(z) " + artifactName + " artifact.");
        }

        // A finished image that verifies is returned without any chunk request, and progress is
        // reported as complete.
        if ((await FileHashVerifier.VerifyAsync(destination, artifact.Size, artifact.Sha256, cancellationToken)).Valid)
        {
            progress?.Report(new DownloadProgress(artifact.Size, artifact.Size) { BytesPerSecond = 0, EstimatedRemaining = TimeSpan.Zero });
            return destination;
        }
        // A final file that does not verify is removed first, so a failure below leaves none.
        File.Delete(destination);

        var partial = destination + ".partial";
        try
        {
            using var wholeHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var clock = Stopwatch.StartNew();
            long written = 0;
            await using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // The base gets exactly one trailing slash, so .../chunks and .../chunks/ both
                // give .../chunks/ followed by the uncompressed SHA-256 and .gz.
                var baseUrl = index.ChunkBaseUrl.AbsoluteUri.TrimEnd('/') + "/";
                foreach (var chunk in artifact.Chunks)
                {
                    // Chunks are addressed by their uncompressed hash but are checked first
                    // against the compressed size and hash from the index.
                    var compressed = await DownloadVerifiedAsync(
                        new Uri(baseUrl + chunk.Sha256 + ".gz"),
                        chunk.CompressedSize,
                        chunk.CompressedSha256,
                        "A tömörített chunk",
                        cancellationToken);
                    var data = await DecompressAsync(compressed, chunk.Size, cancellationToken);
                    if (!HashMatches(SHA256.HashData(data), chunk.Sha256))
                    {
                        throw new InvalidDataException("A kicsomagolt chunk SHA-256 ellenőrzése sikertelen.");
                    }

                    await target.WriteAsync(data, cancellationToken);
                    wholeHash.AppendData(data);
                    written += data.Length;
                    // Average speed since the start, with a 0.001 s floor against dividing by
                    // zero. For example, 50 MB after 10 s is 5 MB/s, which gives 30 s for the
                    // remaining 150 MB of a 200 MB image. At 1 B/s or less no estimate is given.
                    var speed = written / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                    progress?.Report(new DownloadProgress(written, artifact.Size)
                    {
                        BytesPerSecond = speed,
                        EstimatedRemaining = speed > 1 ? TimeSpan.FromSeconds((artifact.Size - written) / speed) : null
                    });
                }
                await target.FlushAsync(cancellationToken);
            }

            // The total check also catches an index whose chunk sizes do not add up to the
            // artifact size.
            if (written != artifact.Size ||
                !HashMatches(wholeHash.GetHashAndReset(), artifact.Sha256))
            {
                throw new InvalidDataException("A rekonstruált image mérete vagy SHA-256 értéke eltér az indextől.");
            }

            File.Move(partial, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // Removes the partial file on any failure; after a successful move it no longer
            // exists.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>
    /// Reads at most one byte more than expected, so an oversized body is refused without being
    /// held whole.
    /// </summary>
    private async Task<byte[]> DownloadVerifiedAsync(Uri url, long expectedSize, string expectedSha256, string what, CancellationToken cancellationToken)
    {
        // Completing at the headers lets the body be read as a stream, so ReadAtMostAsync bounds
        // what is kept; a non-success status throws HttpRequestException.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // With 100 bytes expected, up to 101 are read; both 101 and anything under 100 fail the
        // size check.
        var data = await ReadAtMostAsync(source, expectedSize + 1, cancellationToken);
        if (data.Length != expectedSize)
        {
            throw new InvalidDataException($"{what} mérete eltér ({data.Length} != {expectedSize}).");
        }
        if (!HashMatches(SHA256.HashData(data), expectedSha256))
        {
            throw new InvalidDataException($"{what} SHA-256 ellenőrzése sikertelen.");
        }
        return data;
    }

    private static async Task<byte[]> DecompressAsync(byte[] compressed, long expectedSize, CancellationToken cancellationToken)
    {
        await using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
        // Uses the same one-byte-over limit as downloads, so a chunk that inflates beyond its
        // declared size is cut off and refused.
        var data = await ReadAtMostAsync(gzip, expectedSize + 1, cancellationToken);
        if (data.Length != expectedSize)
        {
            throw new InvalidDataException($"A kicsomagolt chunk mérete eltér ({data.Length} != {expectedSize}).");
        }
        return data;
    }

    private static async Task<byte[]> ReadAtMostAsync(Stream source, long limit, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[BufferSize];
        while (buffer.Length < limit)
        {
            // Each read asks for at most the room left below the limit, so the buffer never
            // exceeds it, and the int cast is bounded by the 1 MiB chunk.
            var read = await source.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, limit - buffer.Length)), cancellationToken);
            if (read == 0) break;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static async Task<byte[]?> ReadCachedAsync(string path, long expectedSize, string expectedSha256, CancellationToken cancellationToken)
    {
        // Checking the length first means a file of the wrong size is never loaded into memory.
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize) return null;
        var data = await File.ReadAllBytesAsync(path, cancellationToken);
        return HashMatches(SHA256.HashData(data), expectedSha256) ? data : null;
    }

    /// <summary>
    /// FixedTimeEquals returns false when the lengths differ; Convert.FromHexString throws
    /// FormatException for text that is not even-length hex.
    /// </summary>
    private static bool HashMatches(byte[] actual, string expectedSha256) =>
        CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expectedSha256));
}

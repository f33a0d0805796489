using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace NorreZa.Core;

/// <summary>
/// GPT A/B rendszer-slot letöltője. Chunkolt manifest esetén a cache-ben rekonstruálja a slot image-et,
/// legacy manifest esetén egyetlen fájlt tölt le, szükség esetén HTTP Range folytatással.
/// </summary>
public sealed class GptSlotDownloader
{
    private readonly HttpClient _http;
    private const int BufferSize = 4 * 1024 * 1024;

    public GptSlotDownloader(HttpClient httpClient)
    {
        _http = httpClient;
    }

    /// <summary>Chunkolt GPT manifest esetén rekonstruálja a kért A vagy B slot image-et.</summary>
    public async Task<string> DownloadAsync(GptSlotManifest manifest,
        GalvirenSystemSlot targetSlot,
        string cacheDirectory,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A manifest that is not chunked ignores the target slot and takes the single-file path.
        if (!manifest.IsChunked)
            return await DownloadAsync(manifest, cacheDirectory, progress, cancellationToken);
        if (manifest.ChunkIndexUrl is null || manifest.ChunkIndexSha256 is null)
            throw new InvalidDataException("A GPT A/B chunkolt manifestből hiányzik a chunk index.");

        var materializer = new ContentAddressedImageMaterializer(_http);
        var displayName = $"GalvirenLite-{manifest.Version}-system-{targetSlot}.img";
        var destination = await materializer.MaterializeAsync(manifest.ChunkIndexUrl,
            manifest.ChunkIndexSize,
            manifest.ChunkIndexSha256,
            targetSlot.ToString(),
            displayName,
            cacheDirectory,
            progress,
            cancellationToken);
        // The rebuilt image must match the slot size from the signed manifest exactly; the chunk
        // index check alone does not cover the final length.
        if (new FileInfo(destination).Length != manifest.SlotSize)
            throw new InvalidDataException("A rekonstruált GPT A/B rendszer-slot mérete eltér a signed manifesttől.");
        return destination;
    }

    /// <summary>Legacy, egyetlen képfájlos GPT manifest letöltése cél slot megadása nélkül.</summary>
    /// <param name="manifest">Nem chunkolt GPT manifest.</param>
    /// <param name="cacheDirectory">Cache könyvtár; ide kerül a letöltött image.</param>
    /// <param name="progress">Opcionális UI progress.</param>
    /// <param name="cancellationToken">Megszakítás.</param>
    /// <returns>A méret- és SHA-256-ellenőrzött image útvonala.</returns>
    public async Task<string> DownloadAsync(GptSlotManifest manifest,
        string cacheDirectory,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (manifest.IsChunked)
            throw new InvalidOperationException("A chunkolt GPT A/B kiadáshoz meg kell adni a cél A/B slotot.");
        if (manifest.FileName is null || manifest.DownloadUrl is null || manifest.Sha256 is null)
            throw new InvalidDataException("A legacy GPT A/B manifest hiányos.");

        Directory.CreateDirectory(cacheDirectory);
        var destination = Path.Combine(cacheDirectory, manifest.FileName);
        // A verified image that is already in the cache is returned without any network access,
        // and a single completed progress report is sent.
        if (await VerifyFileAsync(destination, manifest, cancellationToken))
        {
            progress?.Report(new DownloadProgress(manifest.Size, manifest.Size)
            {
                BytesPerSecond = 0,
                EstimatedRemaining = TimeSpan.Zero
            });
            return destination;
        }

        var partial = destination + ".partial";
        long existingLength = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial file that already holds the full size (a stop before the rename) asks for no
        // range; it takes the final name once it verifies.
        if (existingLength == manifest.Size && await VerifyFileAsync(partial, manifest, cancellationToken))
        {
            File.Move(partial, destination, overwrite: true);
            return destination;
        }
        // A partial file of that size that failed, or a longer one, cannot belong to this release,
        // so it is discarded and the download starts from empty.
        if (existingLength >= manifest.Size)
        {
            File.Delete(partial);
            existingLength = 0;
        }

        var startedAt = DateTimeOffset.UtcNow;
        // The starting length is kept separately so the speed counts only bytes fetched in this
        // session, not bytes resumed from disk.
        var initialLength = existingLength;
        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl);
        if (existingLength > 0)
            request.Headers.Range = new RangeHeaderValue(existingLength, manifest.Size - 1);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A resume request answered with a success other than 206 is treated as the whole file
        // restarting from byte zero, so the partial file is deleted and the download starts again
        // rather than appending a full body onto existing bytes. An error status keeps the partial.
        if (existingLength > 0 && response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
        {
            response.Dispose();
            File.Delete(partial);
            // This returns the fresh download's result, so the path is renamed and verified
            // exactly as on the normal path.
            return await DownloadFromStartAsync(manifest, partial, destination, progress, cancellationToken);
        }

        response.EnsureSuccessStatusCode();
        var expectedRemaining = manifest.Size - existingLength;
        // On a resumed request the server's length must match the remaining bytes, not the full
        // size; a missing Content-Length skips this check and relies on the read loop and the
        // final hash.
        if (response.Content.Headers.ContentLength is long serverLength && serverLength != expectedRemaining)
            throw new InvalidDataException($"A GPT slot szerveroldali mérete eltér a manifesttől ({serverLength} != {expectedRemaining}).");

        await AppendResponseAsync(response, partial, existingLength, manifest.Size,
            initialLength, startedAt, progress, cancellationToken);
        // The partial file is renamed only after both the size and the SHA-256 check pass, so the
        // destination never holds an unverified image.
        if (!await VerifyFileAsync(partial, manifest, cancellationToken))
        {
            // A file with the right size but a bad hash is deleted, because resuming from it would
            // only reproduce the same bytes.
            File.Delete(partial);
            throw new InvalidDataException("A letöltött GPT A/B rendszer-slot méret- vagy SHA-256 ellenőrzése sikertelen.");
        }

        File.Move(partial, destination, overwrite: true);
        return destination;
    }

    /// <summary>Biztonsági fallback, ha a Range igény válaszként nem 206-os válasz jön vissza; a teljes fájlt újratölti.</summary>
    /// <param name="manifest">Eredeti, várt méretű és kontrollösszegű signed manifest.</param>
    /// <param name="partial">Ideiglenes .partial fájl útvonala.</param>
    /// <param name="destination">Végleges .img; átnevezés után ide kerül.</param>
    /// <param name="progress">UI-frissítés.</param>
    /// <param name="cancellationToken">Megszakítás.</param>
    private async Task<string> DownloadFromStartAsync(GptSlotManifest manifest,
        string partial,
        string destination,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (manifest.DownloadUrl is null)
            throw new InvalidDataException("A legacy GPT A/B manifest download URL-je hiányzik.");

        using var response = await _http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is long length && length != manifest.Size)
            throw new InvalidDataException($"A GPT slot szerveroldali mérete eltér a manifesttől ({length} != {manifest.Size}).");

        var startedAt = DateTimeOffset.UtcNow;
        await AppendResponseAsync(response, partial, 0, manifest.Size, 0, startedAt, progress, cancellationToken);
        if (!await VerifyFileAsync(partial, manifest, cancellationToken))
        {
            File.Delete(partial);
            throw new InvalidDataException("A letöltött GPT A/B rendszer-slot méret- vagy SHA-256 ellenőrzése sikertelen.");
        }

        File.Move(partial, destination, overwrite: true);
        return destination;
    }

    /// <summary>Stream olvasás, buffer-írás; legfeljebb 250 ms-onként és a végén progress-jelentést ad a UI-nak.</summary>
    private static async Task AppendResponseAsync(HttpResponseMessage response,
        string partial,
        long existingLength,
        long expectedTotal,
        long initialLength,
        DateTimeOffset startedAt,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(partial, existingLength == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[BufferSize];
        long total = existingLength;
        var lastReport = DateTimeOffset.MinValue;

        while (total < expectedTotal)
        {
            // Reads are capped at the bytes still expected, so extra data from the server is never
            // written past the manifest size.
            int toRead = (int)Math.Min(buffer.Length, expectedTotal - total);
            int read = await source.ReadAsync(buffer.AsMemory(0, toRead), cancellationToken);
            // A stream that ends before the expected size is an error; the partial file is left in
            // place so a later call can resume from it.
            if (read == 0)
                throw new EndOfStreamException("A GPT A/B slot letöltése idő előtt megszakadt.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;

            var now = DateTimeOffset.UtcNow;
            // Progress is throttled to one report per 250 ms, but the final chunk is always
            // reported so the UI reaches 100%.
            if (now - lastReport >= TimeSpan.FromMilliseconds(250) || total == expectedTotal)
            {
                // The elapsed time is clamped to 1 ms to avoid dividing by zero on the very first
                // chunk.
                var elapsed = Math.Max((now - startedAt).TotalSeconds, 0.001);
                var downloaded = Math.Max(0L, total - initialLength);
                var speed = downloaded / elapsed;
                // For example, 8 MiB downloaded in 2 s gives 4 MiB/s, and 40 MiB still left gives
                // an estimate of 10 s; with no speed yet the estimate is null.
                TimeSpan? remaining = speed > 0
                    ? TimeSpan.FromSeconds(Math.Max(0L, expectedTotal - total) / speed)
                    : null;
                progress?.Report(new DownloadProgress(total, expectedTotal)
                {
                    BytesPerSecond = speed,
                    EstimatedRemaining = remaining
                });
                lastReport = now;
            }
        }

        await target.FlushAsync(cancellationToken);
    }

    /// <summary>Ellenőrzi a fájl méretét és SHA-256 kivonatát a manifest alapján.</summary>
    private static async Task<bool> VerifyFileAsync(string path, GptSlotManifest manifest, CancellationToken cancellationToken)
    {
        // With no expected hash nothing counts as verified, so an unhashed file is never accepted
        // from the cache.
        if (manifest.Sha256 is null)
            return false;
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != manifest.Size)
            return false;

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        var expected = Convert.FromHexString(manifest.Sha256);
        // The hash comparison takes constant time.
        return CryptographicOperations.FixedTimeEquals(hash, expected);
    }
}

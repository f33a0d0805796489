/*
 * Fetches a signed self-update manifest over HTTPS, downloads the package it names into a cache
 * directory, checks its size and SHA-256, and unpacks it into a staging directory. CheckAsync
 * returns the verified manifest that DownloadVerifiedPackageAsync takes. The download reuses a
 * cached file that already matches. Otherwise it streams into a uniquely named partial file,
 * verifies that file, and moves it over the destination. Hashing and moving retry on IOException.
 * Extract then empties the staging directory, limits entry count, total size and paths, and
 * requires three named files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreZa.Core;

public sealed class UpdaterSelfUpdateClient
{
    /// <summary>
    /// Supplied by the constructor and never disposed here.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// Used both as the read buffer size and the FileStream buffer size for the download.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// No delay follows the last attempt, so 20 attempts wait at most 19 × 250 ms = 4.75 s in
    /// total.
    /// </summary>
    private static readonly TimeSpan FileLockRetryDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Antivirus, Explorer and the package writer can briefly take a
    /// non-exclusive read lock. A bounded delay keeps updates reliable while
    /// never waiting indefinitely after the process was closed.</summary>
    private const int FileLockRetryCount = 20;

    public UpdaterSelfUpdateClient(HttpClient httpClient) => http = httpClient;

    /// <summary>
    /// Throws on a non-HTTPS URL, a non-success status or a bad signature. Returns null when the
    /// signed version is not newer than currentVersion.
    /// </summary>
    public async Task<UpdaterSelfUpdateManifest?> CheckAsync(
        Uri manifestUrl,
        string publicKeyPem,
        Version currentVersion,
        CancellationToken cancellationToken = default)
    {
        if (!manifestUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Az Updater önfrissítési címe csak HTTPS lehet.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        // Asks caches not to answer with a stored copy of the manifest.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var manifest = UpdaterSelfUpdateManifestParser.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // The signature is checked before the version comparison, so an unsigned manifest is never
        // returned.
        if (!UpdaterSelfUpdateSignatureVerifier.Verify(manifest, publicKeyPem))
        {
            throw new InvalidDataException("Az DradaDex frissítési manifest digitális aláírása érvénytelen.");
        }
        return UpdaterSelfUpdateVersion.IsNewer(manifest.Version, currentVersion) ? manifest : null;
    }

    public async Task<string> DownloadVerifiedPackageAsync(
        UpdaterSelfUpdateManifest manifest,
        string cacheDirectory,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(cacheDirectory);
        var destination = Path.Combine(cacheDirectory, manifest.FileName);
        // A cached file that already matches in size and hash is returned without any network
        // access, with one progress report marking it complete.
        if (await VerifyPackageWithRetryAsync(destination, manifest, cancellationToken))
        {
            progress?.Report(new DownloadProgress(manifest.Size, manifest.Size)
            {
                EstimatedRemaining = TimeSpan.Zero,
                BytesPerSecond = 0
            });
            return destination;
        }

        // The process id and GUID keep concurrent downloads apart and prevent FileMode.CreateNew
        // from failing on an older leftover.
        var partial = $"{destination}.{Environment.ProcessId}.{Guid.NewGuid():N}.partial";
        try
        {
            using var response = await http.GetAsync(
                manifest.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            // Content-Length can be absent. In that case only the copy loop below enforces the
            // size.
            var length = response.Content.Headers.ContentLength;
            if (length.HasValue && length.Value != manifest.Size)
            {
                throw new InvalidDataException($"Az DradaDex frissítés szerveroldali mérete eltér ({length.Value} != {manifest.Size}).");
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (var target = new FileStream(
                partial,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[BufferSize];
                long copied = 0;
                var speedClock = Stopwatch.StartNew();
                // The loop reads exactly manifest.Size bytes. A stream that ends earlier throws,
                // and bytes beyond Size are never read.
                while (copied < manifest.Size)
                {
                    // For example, with Size 2,500,000 and copied 2,097,152, requested =
                    // min(1,048,576, 402,848) = 402,848.
                    var requested = (int)Math.Min(buffer.Length, manifest.Size - copied);
                    var read = await source.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
                    if (read == 0)
                    {
                        throw new EndOfStreamException("Az DradaDex frissítés letöltése idő előtt megszakadt.");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                    // The 0.001 s floor avoids dividing by zero on the first chunk. Example:
                    // 3,145,728 bytes after 2 s gives 1,572,864 B/s. With Size 5,242,880 that
                    // leaves about 1.33 s.
                    var bytesPerSecond = copied / Math.Max(0.001, speedClock.Elapsed.TotalSeconds);
                    progress?.Report(new DownloadProgress(copied, manifest.Size)
                    {
                        BytesPerSecond = bytesPerSecond,
                        EstimatedRemaining = bytesPerSecond > 1
                            ? TimeSpan.FromSeconds(Math.Max(0, (manifest.Size - copied) / bytesPerSecond))
                            : null
                    });
                }
                // The stream is closed at the end of this block, so the verify and move below work
                // on a released file.
                await target.FlushAsync(cancellationToken);
            }

            if (!await VerifyPackageWithRetryAsync(partial, manifest, cancellationToken))
            {
                throw new InvalidDataException("A letöltött DradaDex frissítés SHA-256 ellenőrzése sikertelen.");
            }
            // The move overwrites any stale or mismatching cached copy at destination.
            await MoveWithRetryAsync(partial, destination, cancellationToken);
            return destination;
        }
        finally
        {
            // After a successful move the partial path no longer exists. On any failure,
            // cancellation included, the leftover file is removed.
            TryDeletePartial(partial);
        }
    }

    /// <summary>
    /// Only IOException is retried. A false result (missing file, wrong size or wrong hash) returns
    /// at once. After 20 failing attempts, the last failure is wrapped in a new IOException.
    /// </summary>
    private static async Task<bool> VerifyPackageWithRetryAsync(
        string path,
        UpdaterSelfUpdateManifest manifest,
        CancellationToken cancellationToken)
    {
        IOException? lastSharingFailure = null;
        for (var attempt = 0; attempt < FileLockRetryCount; attempt++)
        {
            // Cancellation is checked before each attempt, and Task.Delay also honours the token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await VerifyPackageAsync(path, manifest, cancellationToken);
            }
            catch (IOException failure)
            {
                lastSharingFailure = failure;
                if (attempt + 1 == FileLockRetryCount)
                {
                    break;
                }
                await Task.Delay(FileLockRetryDelay, cancellationToken);
            }
        }

        throw new IOException(
            "Az DradaDex csomagját egy másik folyamat ideiglenesen zárolja. Az automatikus újrapróbálkozások elfogytak.",
            lastSharingFailure);
    }

    /// <summary>
    /// Uses the same retry pattern as VerifyPackageWithRetryAsync, but around a File.Move that
    /// overwrites the destination.
    /// </summary>
    private static async Task MoveWithRetryAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        IOException? lastSharingFailure = null;
        for (var attempt = 0; attempt < FileLockRetryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (IOException failure)
            {
                lastSharingFailure = failure;
                if (attempt + 1 == FileLockRetryCount)
                {
                    break;
                }
                await Task.Delay(FileLockRetryDelay, cancellationToken);
            }
        }

        throw new IOException(
            "Az ellenőrzött DradaDex csomag véglegesítése nem sikerült, mert egy másik folyamat zárolja.",
            lastSharingFailure);
    }

    /// <summary>
    /// Swallows every error, so cleanup in a finally block cannot replace the exception already in
    /// flight.
    /// </summary>
    private static void TryDeletePartial(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Size is compared before hashing, so a wrong-length file is rejected without reading it. A
    /// malformed hex string in the manifest throws FormatException, which the retry loop does not
    /// catch.
    /// </summary>
    private static async Task<bool> VerifyPackageAsync(string path, UpdaterSelfUpdateManifest manifest, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != manifest.Size) return false;
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            4 * 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        // FixedTimeEquals returns false when the lengths differ, for example with a truncated hash
        // string.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(manifest.Sha256));
    }
}

public static class UpdaterSelfUpdatePackageExtractor
{
    /// <summary>
    /// Archives with zero entries or more than this many entries are rejected before anything is
    /// written.
    /// </summary>
    private const int MaximumArchiveEntries = 1024;

    public static void Extract(string zipPath, string stagingDirectory)
    {
        // Deleting old staging content keeps leftovers from an earlier extraction from satisfying
        // the required-file check.
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);
        // Trimming and then appending one separator stops a sibling such as C:\cache\staging2\x
        // from passing the prefix check for C:\cache\staging.
        var fullRoot = Path.GetFullPath(stagingDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count is < 1 or > MaximumArchiveEntries)
        {
            throw new InvalidDataException("Az DradaDex frissítési ZIP fájllistája nem elfogadható.");
        }

        long totalLength = 0;
        foreach (var entry in archive.Entries)
        {
            // Entries with blank names are skipped and do not count toward the size limit.
            if (string.IsNullOrWhiteSpace(entry.FullName))
            {
                continue;
            }

            // The sum uses the uncompressed lengths stored in the archive and is capped at 1 GiB.
            // checked turns an overflow into an OverflowException.
            totalLength = checked(totalLength + entry.Length);
            if (totalLength > 1024L * 1024L * 1024L)
            {
                throw new InvalidDataException("Az DradaDex frissítés kicsomagolt mérete túl nagy.");
            }

            // Names such as ../x resolve outside the root and are rejected. The comparison ignores
            // case.
            var target = Path.GetFullPath(Path.Combine(stagingDirectory, entry.FullName));
            if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Az DradaDex frissítési ZIP tiltott elérési utat tartalmaz.");
            }

            // Entries ending in a slash are directories, which are created rather than extracted.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)
                ?? throw new InvalidDataException("A kicsomagolási célkönyvtár nem határozható meg."));
            // A later entry with the same name replaces an earlier one.
            entry.ExtractToFile(target, overwrite: true);
        }

        // Each required file must exist directly under the staging root and be non-empty.
        foreach (var required in new[] { "DradaDex.exe", "assistant-config.json", "release-public.pem" })
        {
            var path = Path.Combine(stagingDirectory, required);
            if (!File.Exists(path) || new FileInfo(path).Length <= 0)
            {
                throw new InvalidDataException("Az DradaDex frissítési csomagból hiányzik: " + required + ".");
            }
        }
    }
}

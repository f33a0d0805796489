/*
 * Accepts a downloaded file only when it exists, its length equals the expected byte count and its
 * SHA-256 digest matches the expected hex string. The size check runs first, so a wrong-sized file
 * is rejected without being read, and every outcome is returned as a FileVerificationResult rather
 * than thrown.
 */
using System.Security.Cryptography;

namespace NorreZa.Core;

/// <summary>
/// Az ISO elfogadása: előbb méret, majd teljes SHA-256.
/// </summary>
public static class FileHashVerifier
{
    public static async Task<FileVerificationResult> VerifyAsync(string path, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            return new FileVerificationResult(false, "Az ISO-fájl nem található.", string.Empty);
        if (file.Length != expectedSize)
            return new FileVerificationResult(false, $"Az ISO mérete eltér. Várt: {expectedSize}, kapott: {file.Length} bájt.", string.Empty);

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var sha = SHA256.Create();
        var actualBytes = await sha.ComputeHashAsync(stream, cancellationToken);
        var actual = Convert.ToHexString(actualBytes).ToLowerInvariant();
        var expectedBytes = Convert.FromHexString(expectedSha256);
        // FromHexString accepts either letter case, and FixedTimeEquals returns false when the
        // lengths differ; the lowercase hex of the actual digest is returned on both failure and
        // success.
        if (!CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes))
            return new FileVerificationResult(false, "Az ISO SHA-256 ellenőrzése sikertelen.", actual);

        return new FileVerificationResult(true, "Az ISO mérete és SHA-256 értéke megfelelő.", actual);
    }
}

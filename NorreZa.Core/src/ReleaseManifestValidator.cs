/*
 * Checks a parsed ISO release manifest and collects every problem as a message; an empty list
 * means it is acceptable. It compares the format, edition, semantic version and minimum updater
 * version against the resolved runtime version. It also checks the ISO size bounds, the bare file
 * name, the HTTPS scheme, the hash shape, the signature algorithm and the minimum decoded
 * signature length. The signature is not cryptographically verified here.
 */
namespace NorreZa.Core;

public static class ReleaseManifestValidator
{
    public static IReadOnlyList<string> Validate(ReleaseManifest manifest, Version updaterVersion)
    {
        // The entry assembly's version wins over the caller's value when the host is
        // DradaDex or NorreZa; the argument is used only for other hosts or when no
        // version is available.
        var runtimeVersion = DradaDexRuntimeVersion.Resolve(updaterVersion);
        var errors = new List<string>();
        // Only format 1 is accepted.
        if (manifest.Format != 1)
        {
            errors.Add("Nem támogatott manifestformátum.");
        }
        if (!string.Equals(manifest.Edition, "lite", StringComparison.Ordinal))
        {
            errors.Add("A kiadás nem Galviren Lite.");
        }
        if (!GalvirenSemanticVersion.IsValid(manifest.Version))
        {
            errors.Add("A kiadás verziója érvénytelen.");
        }
        if (!Version.TryParse(manifest.MinimumUpdaterVersion, out var minimumUpdater))
        {
            errors.Add("A minimális DradaDex-verzió érvénytelen.");
        }
        else if (runtimeVersion < minimumUpdater)
        {
            errors.Add($"A kiadáshoz legalább DradaDex {minimumUpdater} szükséges.");
        }
        // The bounds are 67,108,864 bytes (64 MiB) and 68,719,476,736 bytes (64 GiB), each checked
        // on its own. A size of exactly 64 MiB passes both.
        if (manifest.Size < 64L * 1024 * 1024)
        {
            errors.Add("Az ISO megadott mérete túl kicsi.");
        }
        if (manifest.Size > 64L * 1024 * 1024 * 1024)
        {
            errors.Add("Az ISO megadott mérete túl nagy.");
        }
        // FileName is not null-checked here; ReleaseManifestParser's RequiredString never returns
        // null or blank. A directory part or a non-.iso extension is refused.
        if (manifest.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || Path.GetFileName(manifest.FileName) != manifest.FileName
            || !manifest.FileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("Az ISO fájlneve érvénytelen.");
        }
        if (!manifest.DownloadUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("Az ISO csak HTTPS-kapcsolaton tölthető le.");
        }
        // Any absolute scheme other than https, in any case, is refused.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            errors.Add("Az ISO SHA-256 értéke érvénytelen.");
        }
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            errors.Add("Nem támogatott manifestaláírás.");
        }
        try
        {
            // The minimum is 128 bytes, the length of a 1024-bit RSA signature. Bad Base64 makes
            // Convert throw FormatException, which is caught and reported below.
            if (Convert.FromBase64String(manifest.SignatureBase64).Length < 128)
            {
                errors.Add("A manifest aláírása túl rövid.");
            }
        }
        catch (FormatException)
        {
            errors.Add("A manifest aláírása nem Base64 adat.");
        }
        return errors;
    }
}

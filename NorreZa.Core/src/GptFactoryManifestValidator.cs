/*
 * Checks a parsed GptFactoryManifest against the release rules for this updater and returns each
 * problem it finds as a message, so an empty list means the manifest passed. Every check runs
 * whatever earlier checks found, so one call can report several problems at once. The common rules
 * cover edition, layout, version syntax, the minimum updater version, image size, file name, image
 * hash and signature shape; the artifact, URL and chunk index rules depend on the format. The
 * signature is checked only for its algorithm name and decoded length, not verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorreZa.Core;

public static class GptFactoryManifestValidator
{
    public static IReadOnlyList<string> Validate(GptFactoryManifest manifest, Version updaterVersion)
    {
        var resolvedVersion = DradaDexRuntimeVersion.Resolve(updaterVersion);
        var errors = new List<string>();
        if (manifest.Format is not GptFactoryManifest.LegacyFormat and not GptFactoryManifest.CurrentFormat)
        {
            errors.Add("Nem támogatott GPT factory manifestformátum.");
        }
        if (!string.Equals(manifest.Edition, "lite", StringComparison.Ordinal))
        {
            errors.Add("A GPT factory kiadás nem Galviren Lite.");
        }
        if (!string.Equals(manifest.Layout, GptFactoryManifest.CurrentLayout, StringComparison.Ordinal))
        {
            errors.Add("A GPT factory lemezkiosztása nem támogatott.");
        }
        if (!GalvirenSemanticVersion.IsValid(manifest.Version))
        {
            errors.Add("A GPT factory kiadás verziója érvénytelen.");
        }
        // A minimum that does not parse as System.Version adds one error and skips the comparison.
        // Otherwise Version compares component by component: a minimum of 2.1 with a resolved
        // version of 2.0.5 fails.
        if (!Version.TryParse(manifest.MinimumUpdaterVersion, out var minimumUpdaterVersion))
        {
            errors.Add("A GPT factory minimális DradaDex-verziója érvénytelen.");
        }
        else if (resolvedVersion < minimumUpdaterVersion)
        {
            errors.Add($"A GPT factory kiadáshoz legalább DradaDex {minimumUpdaterVersion} szükséges.");
        }
        const long GiB = 1024L * 1024L * 1024L;
        // The image must be between 2 and 64 GiB inclusive and a whole number of 512-byte sectors:
        // 2147483648 bytes passes, while 2147483648 + 100 fails the modulo test.
        if (manifest.Size < 2L * GiB || manifest.Size > 64L * GiB || manifest.Size % 512 != 0)
        {
            errors.Add("A GPT factory IMG mérete érvénytelen.");
        }
        // The name must be a bare file name: Path.GetFileName strips any directory part, so
        // "dir/x.img" differs from its result and fails. The .img ending is matched
        // case-insensitively, so "X.IMG" passes.
        if (manifest.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Path.GetFileName(manifest.FileName) != manifest.FileName ||
            !manifest.FileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("A GPT factory IMG fájlneve érvénytelen.");
        }
        // Exactly 64 hex digits in either case, the length of a SHA-256 digest written as hex.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            errors.Add("A GPT factory IMG SHA-256 értéke érvénytelen.");
        }
        // Artifact type and download location rules differ by format; an unsupported format skips
        // both branches, since it was already reported above.
        if (manifest.Format == GptFactoryManifest.LegacyFormat)
        {
            if (!string.Equals(manifest.Artifact, GptFactoryManifest.LegacyArtifact, StringComparison.Ordinal))
            {
                errors.Add("A GPT factory artifact típusa nem támogatott.");
            }
            if (manifest.DownloadUrl == null ||
                !manifest.DownloadUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("A GPT factory IMG csak HTTPS-kapcsolaton tölthető le.");
            }
        }
        else if (manifest.Format == GptFactoryManifest.CurrentFormat)
        {
            if (!string.Equals(manifest.Artifact, GptFactoryManifest.CurrentArtifact, StringComparison.Ordinal))
            {
                errors.Add("A GPT factory chunkolt artifact típusa nem támogatott.");
            }
            if (manifest.ChunkIndexUrl == null ||
                !manifest.ChunkIndexUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("A GPT factory chunk index csak HTTPS-kapcsolaton tölthető le.");
            }
            // The chunk index may be from 1 byte up to 4 MiB (4194304 bytes) inclusive.
            if (manifest.ChunkIndexSize <= 0 || manifest.ChunkIndexSize > 4L * 1024L * 1024L)
            {
                errors.Add("A GPT factory chunk index mérete érvénytelen.");
            }
            if (manifest.ChunkIndexSha256 is null ||
                manifest.ChunkIndexSha256.Length != 64 ||
                !manifest.ChunkIndexSha256.All(Uri.IsHexDigit))
            {
                errors.Add("A GPT factory chunk index SHA-256 értéke érvénytelen.");
            }
        }
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            errors.Add("Nem támogatott GPT factory manifestaláírás.");
        }
        // Convert.FromBase64String throws FormatException on text that is not Base64, and that
        // becomes an error message instead of escaping. Valid text must decode to at least 128
        // bytes, so 172 Base64 characters is the shortest signature that passes.
        try
        {
            if (Convert.FromBase64String(manifest.SignatureBase64).Length < 128)
            {
                errors.Add("A GPT factory manifest aláírása túl rövid.");
            }
        }
        catch (FormatException)
        {
            errors.Add("A GPT factory manifest aláírása nem Base64 adat.");
        }
        return errors;
    }
}

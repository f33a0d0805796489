/*
 * Checks a GPT A/B slot manifest and returns every problem it finds as a list of messages, instead
 * of stopping at the first. An empty list means the manifest passed. Edition, layout, version, the
 * minimum updater version, slot size and signature fields are checked for both formats. The legacy
 * format also checks one downloadable slot image: its size, file name, HTTPS address and hash. The
 * current format checks a chunk index instead. The signature itself is not verified here; only the
 * algorithm name and the decoded length are checked.
 */
namespace NorreZa.Core;

public static class GptSlotManifestValidator
{
    public static IReadOnlyList<string> Validate(
        GptSlotManifest manifest,
        Version updaterVersion)
    {
        // The resolved version, not the argument, is what gets compared with the manifest's
        // minimum updater version below.
        var resolvedUpdater = DradaDexRuntimeVersion.Resolve(updaterVersion);
        var errors = new List<string>();
        // A format outside the two known ones still goes through the common checks, but neither
        // format-specific block runs, so this is the only message about it.
        if (manifest.Format is not (GptSlotManifest.LegacyFormat or GptSlotManifest.CurrentFormat))
        {
            errors.Add("Nem támogatott GPT A/B manifestformátum.");
        }
        if (!string.Equals(manifest.Edition, "lite", StringComparison.Ordinal))
        {
            errors.Add("A GPT A/B kiadás nem Galviren Lite.");
        }
        if (!string.Equals(manifest.Layout, GptSlotManifest.CurrentLayout, StringComparison.Ordinal))
        {
            errors.Add("A GPT A/B kiadás lemezkiosztása nem támogatott.");
        }
        if (!GalvirenSemanticVersion.IsValid(manifest.Version))
        {
            errors.Add("A GPT A/B kiadás verziója érvénytelen.");
        }
        // An unparsable minimum produces one message and skips the comparison, so a bad value
        // never also counts as too new.
        if (!Version.TryParse(manifest.MinimumUpdaterVersion, out var minimumUpdater))
        {
            errors.Add("A GPT A/B kiadás minimális DradaDex-verziója érvénytelen.");
        }
        else if (resolvedUpdater < minimumUpdater)
        {
            errors.Add($"A GPT A/B kiadáshoz legalább DradaDex {minimumUpdater} szükséges.");
        }
        // Limits are 536,870,912 bytes (512 MiB) and 17,179,869,184 bytes (16 GiB), and the size
        // must be whole 512-byte sectors; 536,870,913 is rejected by the remainder test.
        const long MinimumSlotSize = 512L * 1024 * 1024;
        const long MaximumSlotSize = 16L * 1024 * 1024 * 1024;
        if (manifest.SlotSize < MinimumSlotSize || manifest.SlotSize > MaximumSlotSize ||
            (manifest.SlotSize % 512) != 0)
        {
            errors.Add("A GPT A/B cél-slot mérete érvénytelen.");
        }
        if (manifest.Format == GptSlotManifest.LegacyFormat)
        {
            // The legacy artifact is a whole slot image, so its size must equal the slot size
            // exactly.
            if (manifest.Size != manifest.SlotSize)
            {
                errors.Add("A GPT A/B artifact és a cél-slot mérete nem azonos.");
            }
            // The null test comes first so the later calls cannot throw. Path.GetFileName keeps
            // only the last segment, so any directory part such as "a/b.img" makes the names
            // differ. The extension test ignores case, so "SLOT.IMG" passes.
            if (manifest.FileName is null ||
                manifest.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Path.GetFileName(manifest.FileName) != manifest.FileName ||
                !manifest.FileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("A GPT A/B slot image fájlneve érvénytelen.");
            }
            // With ?. a missing URL yields null, and null != true, so a missing address gets the
            // same message as a non-HTTPS one.
            if (manifest.DownloadUrl?.Scheme.Equals(
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase) != true)
            {
                errors.Add("A GPT A/B slot image csak HTTPS-kapcsolaton tölthető le.");
            }
            // 64 hex characters encode the 32 bytes of a SHA-256 digest; Uri.IsHexDigit accepts
            // both upper and lower case.
            if (manifest.Sha256 is null || manifest.Sha256.Length != 64 ||
                !manifest.Sha256.All(Uri.IsHexDigit))
            {
                errors.Add("A GPT A/B slot SHA-256 értéke érvénytelen.");
            }
        }
        else if (manifest.Format == GptSlotManifest.CurrentFormat)
        {
            if (!string.Equals(manifest.Artifact, GptSlotManifest.CurrentArtifact,
                StringComparison.Ordinal))
            {
                errors.Add("A GPT A/B chunkolt artifact típusa nem támogatott.");
            }
            if (manifest.ChunkIndexUrl?.Scheme.Equals(Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase) != true)
            {
                errors.Add("A GPT A/B chunk index csak HTTPS-kapcsolaton tölthető le.");
            }
            // Allowed range is 1 to 4,194,304 bytes (4 MiB); zero and negative sizes are rejected.
            if (manifest.ChunkIndexSize is <= 0 or > 4194304)
            {
                errors.Add("A GPT A/B chunk index mérete érvénytelen.");
            }
            if (manifest.ChunkIndexSha256 is null || manifest.ChunkIndexSha256.Length != 64 ||
                !manifest.ChunkIndexSha256.All(Uri.IsHexDigit))
            {
                errors.Add("A GPT A/B chunk index SHA-256 értéke érvénytelen.");
            }
        }
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            errors.Add("Nem támogatott GPT A/B manifestaláírás.");
        }
        try
        {
            // A decoded length of 128 bytes corresponds to a 1024-bit RSA signature; anything
            // shorter is reported. Invalid Base64 makes Convert throw FormatException, which
            // becomes a message below.
            if (Convert.FromBase64String(manifest.SignatureBase64).Length < 128)
            {
                errors.Add("A GPT A/B manifest aláírása túl rövid.");
            }
        }
        catch (FormatException)
        {
            errors.Add("A GPT A/B manifest aláírása nem Base64 adat.");
        }
        return errors;
    }
}

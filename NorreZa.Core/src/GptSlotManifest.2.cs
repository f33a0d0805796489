using System.IO;
using System.Text.Json;

namespace NorreZa.Core;

/// <summary>
/// Parses a release manifest into a GptSlotManifest. It checks only shape and types;
/// GptSlotManifestValidator checks the values afterwards.
/// </summary>
public static class GptSlotManifestParser
{
    /// <summary>
    /// Any top-level name outside this set makes Parse fail, so a new manifest field must be added
    /// here before a release can carry it. The comparison is ordinal, so "Size" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "format", "edition", "version", "layout", "artifact",
        "file_name", "download_url", "size", "sha256", "slot_size",
        "chunk_index_url", "chunk_index_size", "chunk_index_sha256",
        "minimum_updater_version", "signature_algorithm", "signature",
    };

    public static GptSlotManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("A GPT A/B kiadási manifest üres.");
        }

        // Comments, trailing commas and nesting deeper than 8 levels raise JsonException rather
        // than InvalidDataException, so callers must handle both.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8,
        });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A GPT A/B manifest gyökere nem objektum.");
        }
        // Unknown names are rejected before any value is read, even when the format turns out to
        // be unsupported.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!AllowedProperties.Contains(property.Name))
            {
                throw new InvalidDataException(
                    "Ismeretlen GPT A/B manifestmező: " + property.Name);
            }
        }
        var root = document.RootElement;
        var format = RequiredInt32(root, "format");
        // Format 2 describes a single image. The artifact name is fixed here, so an "artifact"
        // field is ignored, and the chunk index fields stay null and 0.
        if (format == 2)
        {
            return new GptSlotManifest(
                format,
                RequiredString(root, "edition"),
                RequiredString(root, "version"),
                RequiredString(root, "layout"),
                "gpt-ab-system-slot",
                RequiredString(root, "file_name"),
                RequiredUri(root, "download_url"),
                RequiredInt64(root, "size"),
                RequiredString(root, "sha256"),
                RequiredInt64(root, "slot_size"),
                null,
                0,
                null,
                RequiredString(root, "minimum_updater_version"),
                RequiredString(root, "signature_algorithm"),
                RequiredString(root, "signature"));
        }
        // Format 3 describes chunked slots. The file name, download URL and image hash stay null,
        // the chunk index URL, size and hash take their place, and Size is set equal to slot_size.
        if (format == 3)
        {
            var slotSize = RequiredInt64(root, "slot_size");
            return new GptSlotManifest(
                format,
                RequiredString(root, "edition"),
                RequiredString(root, "version"),
                RequiredString(root, "layout"),
                RequiredString(root, "artifact"),
                null,
                null,
                slotSize,
                null,
                slotSize,
                RequiredUri(root, "chunk_index_url"),
                RequiredInt64(root, "chunk_index_size"),
                RequiredString(root, "chunk_index_sha256"),
                RequiredString(root, "minimum_updater_version"),
                RequiredString(root, "signature_algorithm"),
                RequiredString(root, "signature"));
        }
        throw new InvalidDataException("Nem támogatott GPT A/B manifestformátum.");
    }

    /// <summary>
    /// Accepts only JSON strings of 1 to 4096 characters that are not all whitespace. A number or
    /// null value counts as missing.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        var result = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(result) || result.Length > 4096)
        {
            throw new InvalidDataException("Érvénytelen GPT manifestérték: " + name);
        }
        return result;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        return result;
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        return result;
    }

    /// <summary>
    /// Only absolute URIs pass. The scheme is not checked here; the validator requires HTTPS.
    /// </summary>
    private static Uri RequiredUri(JsonElement root, string name)
    {
        if (!Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var result))
        {
            throw new InvalidDataException("Érvénytelen GPT manifest URL: " + name);
        }
        return result;
    }
}

/// <summary>
/// Collects every failed rule instead of stopping at the first, so an empty list means every check
/// passed. The signature is checked only for its algorithm name and decoded length.
/// </summary>
public static class GptSlotManifestValidator
{
    public static IReadOnlyList<string> Validate(
        GptSlotManifest manifest,
        Version updaterVersion)
    {
        var resolvedUpdater = DradaDexRuntimeVersion.Resolve(updaterVersion);
        var errors = new List<string>();
        if (manifest.Format is not (2 or 3))
        {
            errors.Add("Nem támogatott GPT A/B manifestformátum.");
        }
        if (!string.Equals(manifest.Edition, "lite", StringComparison.Ordinal))
        {
            errors.Add("A GPT A/B kiadás nem Galviren Lite.");
        }
        if (!string.Equals(manifest.Layout, "gpt-ab-v1", StringComparison.Ordinal))
        {
            errors.Add("A GPT A/B kiadás lemezkiosztása nem támogatott.");
        }
        if (!GalvirenSemanticVersion.IsValid(manifest.Version))
        {
            errors.Add("A GPT A/B kiadás verziója érvénytelen.");
        }
        if (!Version.TryParse(manifest.MinimumUpdaterVersion, out var minimumUpdater))
        {
            errors.Add("A GPT A/B kiadás minimális DradaDex-verziója érvénytelen.");
        }
        else if (resolvedUpdater < minimumUpdater)
        {
            errors.Add($"A GPT A/B kiadáshoz legalább DradaDex {minimumUpdater} szükséges.");
        }
        // The slot must be 512 MiB to 16 GiB and a whole number of 512-byte sectors. For example,
        // 1 GiB is 2,097,152 sectors and passes.
        const long MinimumSlotSize = 512L * 1024 * 1024;
        const long MaximumSlotSize = 16L * 1024 * 1024 * 1024;
        if (manifest.SlotSize < MinimumSlotSize || manifest.SlotSize > MaximumSlotSize ||
            (manifest.SlotSize % 512) != 0)
        {
            errors.Add("A GPT A/B cél-slot mérete érvénytelen.");
        }
        if (manifest.Format == 2)
        {
            // A format 2 image must fill the target slot exactly.
            if (manifest.Size != manifest.SlotSize)
            {
                errors.Add("A GPT A/B artifact és a cél-slot mérete nem azonos.");
            }
            // Comparing with Path.GetFileName rejects directory parts, such as "a/b.img".
            if (manifest.FileName is null ||
                manifest.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Path.GetFileName(manifest.FileName) != manifest.FileName ||
                !manifest.FileName.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("A GPT A/B slot image fájlneve érvénytelen.");
            }
            if (manifest.DownloadUrl?.Scheme.Equals(
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase) != true)
            {
                errors.Add("A GPT A/B slot image csak HTTPS-kapcsolaton tölthető le.");
            }
            // Exactly 64 hex digits are required, in either case.
            if (manifest.Sha256 is null || manifest.Sha256.Length != 64 ||
                !manifest.Sha256.All(Uri.IsHexDigit))
            {
                errors.Add("A GPT A/B slot SHA-256 értéke érvénytelen.");
            }
        }
        else if (manifest.Format == 3)
        {
            if (!string.Equals(manifest.Artifact, "gpt-ab-system-slots-chunks",
                StringComparison.Ordinal))
            {
                errors.Add("A GPT A/B chunkolt artifact típusa nem támogatott.");
            }
            if (manifest.ChunkIndexUrl?.Scheme.Equals(Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase) != true)
            {
                errors.Add("A GPT A/B chunk index csak HTTPS-kapcsolaton tölthető le.");
            }
            // The chunk index must be 1 byte to 4 MiB (4194304 bytes).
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
            // The decoded signature must be at least 128 bytes, which is 1024 bits.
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

/*
 * Turns a GPT A/B release manifest JSON string into a GptSlotManifest and rejects anything outside
 * a strict shape. Parse first rejects blank input. It then parses the JSON with trailing commas
 * and comments disallowed and the depth capped at 8. It requires an object root whose property
 * names all appear in a fixed allow-list, and then builds the manifest according to the format
 * number. Each Required helper reads one property and throws InvalidDataException if it is absent,
 * has the wrong JSON kind or holds a bad value, so parsing stops at the first bad field.
 */
using System.IO;
using System.Text.Json;

namespace NorreZa.Core;

public static class GptSlotManifestParser
{
    /// <summary>
    /// Names are matched case-sensitively, so "Format" fails the check in Parse. The set holds the
    /// fields of both formats, and a field that one format does not read is accepted and then
    /// ignored by that branch.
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
        // Unknown names are rejected before any value is read, so a manifest with one extra field
        // fails even when every required field is valid.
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
        // Legacy manifests describe a single downloadable file: the artifact comes from a constant
        // rather than from the JSON, and the chunk-index positions are filled with null and 0.
        if (format == GptSlotManifest.LegacyFormat)
        {
            return new GptSlotManifest(
                format,
                RequiredString(root, "edition"),
                RequiredString(root, "version"),
                RequiredString(root, "layout"),
                GptSlotManifest.LegacyArtifact,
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
        // The current format has no single file, so file name, URL and hash are null. slot_size
        // fills both positions that the legacy branch fills from size and slot_size, which makes
        // the image size equal to the slot size.
        if (format == GptSlotManifest.CurrentFormat)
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
        // Any format number that matches neither constant ends here.
        throw new InvalidDataException("Nem támogatott GPT A/B manifestformátum.");
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        // GetString returns null only for a JSON null, which the kind check has already excluded;
        // the fallback just hands the next test a non-null string.
        var result = value.GetString() ?? string.Empty;
        // Whitespace-only values and values longer than 4096 UTF-16 characters are refused, so a
        // value of "  " fails just like a missing field.
        if (string.IsNullOrWhiteSpace(result) || result.Length > 4096)
        {
            throw new InvalidDataException("Érvénytelen GPT manifestérték: " + name);
        }
        return result;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        // TryGetInt32 fails for numbers outside the Int32 range or with a fraction, so a format of
        // 3000000000 or 1.5 is reported as missing or malformed.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        return result;
    }

    /// <summary>
    /// Used for the size fields. A value beyond the Int64 range or with a fraction is rejected,
    /// while negative values pass this check.
    /// </summary>
    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT manifestmező: " + name);
        }
        return result;
    }

    private static Uri RequiredUri(JsonElement root, string name)
    {
        // The text must first pass the RequiredString rules and then parse as an absolute URI, so
        // a relative value such as "files/a.img" fails.
        if (!Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var result))
        {
            throw new InvalidDataException("Érvénytelen GPT manifest URL: " + name);
        }
        return result;
    }
}

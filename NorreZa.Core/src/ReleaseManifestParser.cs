/*
 * Turns release manifest JSON into a ReleaseManifest, throwing InvalidDataException at the first
 * problem. Parsing is strict: it rejects comments, trailing commas, nesting deeper than 8, a root
 * that is not an object, and any property outside a fixed set. Each field is then read by a typed
 * helper that requires the property to exist with the right JSON kind. Checks on the values
 * themselves, such as ranges, HTTPS and the signature, are left to ReleaseManifestValidator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorreZa.Core;

public static class ReleaseManifestParser
{
    /// <summary>
    /// The comparer is ordinal, so "Format" or "SHA256" count as unknown. The set holds exactly the
    /// ten names that Parse reads.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "format", "edition", "version", "file_name", "download_url", "size", "sha256",
        "minimum_updater_version", "signature_algorithm", "signature"
    };

    public static ReleaseManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("A kiadási manifest üres.");
        }

        // Malformed JSON makes JsonDocument.Parse throw JsonException rather than
        // InvalidDataException, so callers see both exception types.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A kiadási manifest gyökere nem objektum.");
        }

        // This runs before any field is read, so an extra property is reported even when required
        // ones are missing too.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!AllowedProperties.Contains(property.Name))
            {
                throw new InvalidDataException("Ismeretlen manifestmező: " + property.Name);
            }
        }

        var root = document.RootElement;
        return new ReleaseManifest(
            RequiredInt32(root, "format"),
            RequiredString(root, "edition"),
            RequiredString(root, "version"),
            RequiredString(root, "file_name"),
            RequiredUri(root, "download_url"),
            RequiredInt64(root, "size"),
            RequiredString(root, "sha256"),
            RequiredString(root, "minimum_updater_version"),
            RequiredString(root, "signature_algorithm"),
            RequiredString(root, "signature"));
    }

    /// <summary>
    /// For a String element GetString does not return null, so the ?? fallback only satisfies the
    /// nullable type. Blank values and values over 4096 characters are refused.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás manifestmező: " + name);
        }
        var result = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(result) || result.Length > 4096)
        {
            throw new InvalidDataException("Érvénytelen manifestérték: " + name);
        }
        return result;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        // TryGetInt32 throws on strings, so the kind is checked first; with fractions and
        // out-of-range numbers it fails, so "1" or 1.5 are reported as missing or malformed.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás manifestmező: " + name);
        }
        return result;
    }

    /// <summary>
    /// TryGetInt64 fails on fractions and on numbers beyond the long range, so a size such as 1e30
    /// is reported as missing or malformed.
    /// </summary>
    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás manifestmező: " + name);
        }
        return result;
    }

    /// <summary>
    /// Only absolute URIs pass, so a relative "latest.json" is refused. The scheme is not checked
    /// here. A missing or blank value fails earlier, inside RequiredString, with that method's
    /// message.
    /// </summary>
    private static Uri RequiredUri(JsonElement root, string name)
    {
        return Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var result)
            ? result
            : throw new InvalidDataException("Érvénytelen URL a manifestben: " + name);
    }
}

/*
 * Turns the text of a GPT factory manifest into a GptFactoryManifest and rejects anything outside
 * a strict shape with InvalidDataException. Parse first checks the JSON as a whole: it must not be
 * blank, its root must be an object, and it may use only names from AllowedProperties. It then
 * reads the integer format field and picks which fields are required. The Required* helpers each
 * fetch one property by exact name and throw when it is missing, has the wrong JSON kind or is out
 * of range; RequiredUri builds on RequiredString. Value rules such as sizes, hashes and HTTPS are
 * checked by GptFactoryManifestValidator, not here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace NorreZa.Core;

public static class GptFactoryManifestParser
{
    /// <summary>
    /// Every top-level name the parser accepts, compared ordinally and so case-sensitively: "Size"
    /// is rejected while "size" passes. The set covers both formats, so a legacy manifest that
    /// carries chunk_index_url is not rejected here; that field is simply not read.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "format",
        "edition",
        "version",
        "layout",
        "artifact",
        "file_name",
        "download_url",
        "size",
        "sha256",
        "chunk_index_url",
        "chunk_index_size",
        "chunk_index_sha256",
        "minimum_updater_version",
        "signature_algorithm",
        "signature"
    };

    public static GptFactoryManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("A GPT factory manifest üres.");
        }

        // Strict JSON: a trailing comma or a comment makes JsonDocument.Parse throw JsonException
        // rather than InvalidDataException, and nesting deeper than 8 levels is refused.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        });

        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A GPT factory manifest gyökere nem objektum.");
        }

        // Unknown names fail the whole manifest before any value is read, so a misspelled field is
        // reported by its own name instead of as a missing required field.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!AllowedProperties.Contains(property.Name))
            {
                throw new InvalidDataException("Ismeretlen GPT factory manifestmező: " + property.Name);
            }
        }

        var root = document.RootElement;
        var format = RequiredInt32(root, "format");
        // Legacy manifests name a single download_url, and the three chunk index values become
        // null, 0 and null.
        if (format == GptFactoryManifest.LegacyFormat)
        {
            return new GptFactoryManifest(
                format,
                RequiredString(root, "edition"),
                RequiredString(root, "version"),
                RequiredString(root, "layout"),
                RequiredString(root, "artifact"),
                RequiredString(root, "file_name"),
                RequiredUri(root, "download_url"),
                RequiredInt64(root, "size"),
                RequiredString(root, "sha256"),
                null,
                0,
                null,
                RequiredString(root, "minimum_updater_version"),
                RequiredString(root, "signature_algorithm"),
                RequiredString(root, "signature"));
        }

        // Current manifests find the image through a chunk index instead, so DownloadUrl is null
        // and all three chunk_index_* fields are required.
        if (format == GptFactoryManifest.CurrentFormat)
        {
            return new GptFactoryManifest(
                format,
                RequiredString(root, "edition"),
                RequiredString(root, "version"),
                RequiredString(root, "layout"),
                RequiredString(root, "artifact"),
                RequiredString(root, "file_name"),
                null,
                RequiredInt64(root, "size"),
                RequiredString(root, "sha256"),
                RequiredUri(root, "chunk_index_url"),
                RequiredInt64(root, "chunk_index_size"),
                RequiredString(root, "chunk_index_sha256"),
                RequiredString(root, "minimum_updater_version"),
                RequiredString(root, "signature_algorithm"),
                RequiredString(root, "signature"));
        }

        // Any format value equal to neither constant ends here, even when every other field is
        // well formed.
        throw new InvalidDataException("Nem támogatott GPT factory manifestformátum.");
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT factory manifestmező: " + name);
        }
        // The fallback only keeps text non-null. Blank text, or text longer than 4096 characters,
        // counts as invalid, so an "edition" of "" or "  " fails here.
        var text = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4096)
        {
            throw new InvalidDataException("Érvénytelen GPT factory manifestérték: " + name);
        }
        return text;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        // TryGetInt32 throws on non-numbers, so the kind is checked first; fractions and values
        // outside Int32 range make it fail, so all of these report a bad field.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT factory manifestmező: " + name);
        }
        return result;
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        // Same checks as RequiredInt32 but for 64-bit values, so image sizes above the Int32 range
        // parse while fractions still fail.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás GPT factory manifestmező: " + name);
        }
        return result;
    }

    private static Uri RequiredUri(JsonElement root, string name)
    {
        // Only absolute URIs pass, so a relative value such as "files/a.img" is rejected; the
        // scheme is not checked here.
        if (!Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException("Érvénytelen GPT factory manifest URL: " + name);
        }
        return uri;
    }
}

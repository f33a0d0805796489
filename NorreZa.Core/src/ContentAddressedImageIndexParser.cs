/*
 * Turns a JSON image index into a ContentAddressedImageIndex, or throws InvalidDataException when
 * anything is missing, malformed or out of range. Parse reads the top-level fields through the
 * Required* helpers. It hands each artifact to ParseArtifact along with the index-wide chunk size,
 * then builds the index and passes it to Validate. ParseArtifact checks each chunk against that
 * chunk size and checks the chunk list against the artifact's total size. Validate covers only the
 * top-level values and the artifact count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorreZa.Core;

public static class ContentAddressedImageIndexParser
{
    /// <summary>
    /// Artifact names are checked against this pattern: 1 to 32 ASCII letters, digits, underscores
    /// or hyphens.
    /// </summary>
    private static readonly Regex ArtifactNamePattern = new(
        "^[A-Za-z0-9_-]{1,32}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static ContentAddressedImageIndex Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException("A tartalomazonosított image index üres.");

        // Malformed JSON, or nesting deeper than 16 levels, makes this call throw JsonException
        // rather than InvalidDataException, so callers see both exception types. The document is
        // disposed when Parse returns, so every value is copied out into strings and numbers
        // before then.
        using var document = JsonDocument.Parse(
            json,
            new JsonDocumentOptions { MaxDepth = 16, AllowTrailingCommas = false });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A tartalomazonosított image index gyökere nem objektum.");

        var format = RequiredInt32(root, "format");
        var chunkSize = RequiredInt32(root, "chunk_size");
        var compression = RequiredString(root, "compression");
        var chunkBaseUrl = RequiredUri(root, "chunk_base_url");
        if (!root.TryGetProperty("artifacts", out var artifactsElement) ||
            artifactsElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A tartalomazonosított image index artifacts mezője hiányzik.");
        }

        // JsonDocument yields a repeated property name as a separate entry, so TryAdd below
        // rejects duplicate artifact names instead of letting the last one win.
        var artifacts = new Dictionary<string, ContentAddressedArtifact>(StringComparer.Ordinal);
        foreach (var property in artifactsElement.EnumerateObject())
        {
            if (!ArtifactNamePattern.IsMatch(property.Name) ||
                property.Value.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Érvénytelen tartalomazonosított artifact bejegyzés.");
            }

            // The chunk size passed here has not been range-checked yet; that happens only in
            // Validate, after all artifacts are parsed.
            var artifact = ParseArtifact(property.Name, property.Value, chunkSize);
            if (!artifacts.TryAdd(artifact.Name, artifact))
                throw new InvalidDataException("Duplikált tartalomazonosított artifact név.");
        }

        var index = new ContentAddressedImageIndex(
            format,
            chunkSize,
            compression,
            chunkBaseUrl,
            artifacts);
        // Because this runs last, a broken artifact is reported before a wrong format, chunk size,
        // compression, URL scheme or artifact count.
        Validate(index);
        return index;
    }

    /// <summary>
    /// Checks only top-level values and the artifact count. For an index not built by Parse, the
    /// chunk lists are not examined here.
    /// </summary>
    public static void Validate(ContentAddressedImageIndex index)
    {
        if (index.Format != ContentAddressedImageIndex.CurrentFormat)
            throw new InvalidDataException("Nem támogatott tartalomazonosított image index formátum.");
        // The chunk size must be a whole number of MiB from 1 to 64. For example, 4194304 (4 MiB)
        // passes, while 1572864 (1.5 MiB) fails the remainder test.
        if (index.ChunkSize < 1024 * 1024 ||
            index.ChunkSize > 64 * 1024 * 1024 ||
            index.ChunkSize % (1024 * 1024) != 0)
        {
            throw new InvalidDataException("A tartalomazonosított image chunk mérete érvénytelen.");
        }

        if (!string.Equals(
                index.Compression,
                ContentAddressedImageIndex.CurrentCompression,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("Nem támogatott tartalomazonosított image tömörítés.");
        }

        if (!index.ChunkBaseUrl.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A tartalomazonosított chunkok csak HTTPS-kapcsolaton tölthetők le.");
        // An index must hold between 1 and 8 artifacts.
        if (index.Artifacts.Count == 0 ||
            index.Artifacts.Count > 8)
        {
            throw new InvalidDataException("A tartalomazonosított image index artifact-száma érvénytelen.");
        }
    }

    private static ContentAddressedArtifact ParseArtifact(
        string name,
        JsonElement element,
        int chunkSize)
    {
        var size = RequiredInt64(element, "size");
        var sha256 = RequiredSha256(element, "sha256");
        if (!element.TryGetProperty("chunks", out var chunksElement) ||
            chunksElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("A(z) " + name + " artifact chunklistája hiányzik.");
        }

        var chunks = new List<ContentAddressedChunk>();
        long totalChunkSize = 0;
        foreach (var chunkElement in chunksElement.EnumerateArray())
        {
            if (chunkElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A(z) " + name + " artifact egyik chunkja hibás.");
            var chunk = new ContentAddressedChunk(
                RequiredSha256(chunkElement, "sha256"),
                RequiredInt64(chunkElement, "size"),
                RequiredInt64(chunkElement, "compressed_size"),
                RequiredSha256(chunkElement, "compressed_sha256"));
            if (chunk.Size <= 0 || chunk.Size > chunkSize)
                throw new InvalidDataException("A(z) " + name + " artifact egyik chunkmérete érvénytelen.");
            // A compressed chunk may be up to 1 MiB larger than chunk_size, so data that grows
            // when compressed still passes.
            if (chunk.CompressedSize <= 0 || chunk.CompressedSize > chunkSize + 1024 * 1024)
                throw new InvalidDataException("A(z) " + name + " artifact egyik tömörített chunkmérete érvénytelen.");

            // checked makes an overflowing sum throw OverflowException instead of wrapping around
            // and slipping past the size comparison below.
            totalChunkSize = checked(totalChunkSize + chunk.Size);
            chunks.Add(chunk);
        }
        // The artifact size is capped at 64 GiB. It is only checked after the chunk loop, so chunk
        // errors are reported first.
        if (size <= 0 || size > 64L * 1024 * 1024 * 1024)
            throw new InvalidDataException("A(z) " + name + " artifact mérete érvénytelen.");
        if (chunks.Count == 0 || totalChunkSize != size)
            throw new InvalidDataException("A(z) " + name + " artifact chunkméret-összege eltér a teljes mérettől.");
        // This is ceiling division. For size 10 MiB and chunk size 4 MiB, (10 + 4 − 1) / 4 gives
        // 3. Five 2 MiB chunks would still sum to 10 MiB but fail this count.
        var expectedChunks = (size + chunkSize - 1L) / chunkSize;
        if (chunks.Count != expectedChunks)
            throw new InvalidDataException("A(z) " + name + " artifact chunkdarabszáma érvénytelen.");

        return new ContentAddressedArtifact(name, size, sha256, chunks);
    }

    private static string RequiredSha256(JsonElement root, string name)
    {
        var value = RequiredString(root, name);
        // Uri.IsHexDigit accepts both letter cases, so the value is lowercased to give one
        // canonical form for ordinal comparisons.
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new InvalidDataException("Érvénytelen SHA-256 mező: " + name);
        return value.ToLowerInvariant();
    }

    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Hiányzó vagy hibás indexmező: " + name);
        // The kind check above already excludes JSON null. The 4096-character cap applies to every
        // string field, including the URL and compression.
        var result = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(result) || result.Length > 4096)
            throw new InvalidDataException("Érvénytelen indexmező: " + name);
        return result;
    }

    private static Uri RequiredUri(JsonElement root, string name)
    {
        // Relative URLs are rejected here. The HTTPS requirement is checked later, in Validate.
        if (!Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var uri))
            throw new InvalidDataException("Érvénytelen index URL: " + name);
        return uri;
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        // TryGetInt32 throws on non-number kinds, so the kind is checked first; it fails for
        // fractions and out-of-range values, so all of these give the same error.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
            throw new InvalidDataException("Hiányzó vagy hibás indexmező: " + name);
        return result;
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        // As with RequiredInt32, fractions such as 1.5 and values outside the long range fail
        // TryGetInt64, so they give the same error as a missing field.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
            throw new InvalidDataException("Hiányzó vagy hibás indexmező: " + name);
        return result;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;

namespace NorreZa.Core;

public static class ReleaseManifestParser
{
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

        // Comments, trailing commas and nesting deeper than 8 cause JsonException rather than
        // InvalidDataException, so callers see two exception types.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A kiadási manifest gyökere nem objektum.");
        }

        // Any field outside the fixed set rejects the whole manifest, so a new field needs a
        // matching entry in AllowedProperties.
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

    private static string RequiredString(JsonElement root, string name)
    {
        // A JSON null or a number fails here; only a string token is accepted.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás manifestmező: " + name);
        }
        var result = value.GetString() ?? string.Empty;
        // Whitespace-only or longer than 4096 characters is rejected, limiting every string field.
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

    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás manifestmező: " + name);
        }
        return result;
    }

    private static Uri RequiredUri(JsonElement root, string name)
    {
        // Only an absolute URI passes; the scheme is checked later by the validator.
        return Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var result)
            ? result
            : throw new InvalidDataException("Érvénytelen URL a manifestben: " + name);
    }
}

public static class ReleaseManifestValidator
{
    /// <summary>
    /// Gathers every failed rule instead of stopping at the first; an empty list means the manifest
    /// passed these checks.
    /// </summary>
    public static IReadOnlyList<string> Validate(ReleaseManifest manifest, Version updaterVersion)
    {
        // The entry assembly's version wins over the caller's value when the host is
        // DradaDex or NorreZa; the argument is used only for other hosts or when no
        // version is available.
        var runtimeVersion = DradaDexRuntimeVersion.Resolve(updaterVersion);
        var errors = new List<string>();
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
        // Bounds are 64 MiB (67,108,864 bytes) and 64 GiB (68,719,476,736 bytes), both inclusive;
        // a negative size fails the lower check.
        if (manifest.Size < 64L * 1024 * 1024)
        {
            errors.Add("Az ISO megadott mérete túl kicsi.");
        }
        if (manifest.Size > 64L * 1024 * 1024 * 1024)
        {
            errors.Add("Az ISO megadott mérete túl nagy.");
        }
        // Path.GetFileName rejects any directory part, so "../x.iso" or "dir/x.iso" fail even
        // where the separator is a valid file name character.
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
        // Uri.IsHexDigit accepts both cases, so upper- and lower-case hex are valid.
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
            // 128 bytes is the length of an RSA-1024 signature, the shortest accepted here; only
            // length and encoding are checked in this method.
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

public static class DradaDexRuntimeVersion
{
    public static Version Resolve(Version fallback)
    {
        var assemblyName = Assembly.GetEntryAssembly()?.GetName();
        var assemblyVersion = assemblyName?.Version;
        if (assemblyVersion is not null
            && (string.Equals(assemblyName!.Name, "DradaDex", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName.Name, "NorreZa", StringComparison.OrdinalIgnoreCase)))
        {
            return Normalize(assemblyVersion);
        }
        return Normalize(fallback);
    }

    private static Version Normalize(Version version)
    {
        return new Version(Math.Max(0, version.Major), Math.Max(0, version.Minor), Math.Max(0, version.Build));
    }
}

public sealed class GalvirenApiException : Exception
{
    public GalvirenApiException(HttpStatusCode statusCode, string errorCode, string message, string? component = null, IReadOnlyList<string>? missingConfiguration = null, string? databaseCode = null) : base(message)
    {
        StatusCode = statusCode;
        // Blank error codes become "unknown" and blank optional texts become null, so readers test
        // only for null.
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "unknown" : errorCode;
        Component = string.IsNullOrWhiteSpace(component) ? null : component;
        MissingConfiguration = missingConfiguration ?? Array.Empty<string>();
        DatabaseCode = string.IsNullOrWhiteSpace(databaseCode) ? null : databaseCode;
    }

    public HttpStatusCode StatusCode { get; }
    public string ErrorCode { get; }
    public string? Component { get; }
    public IReadOnlyList<string> MissingConfiguration { get; }
    public string? DatabaseCode { get; }
}

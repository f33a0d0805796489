/*
 * Parses the self-update manifest, verifies its RSA-PSS signature and decides whether the offered
 * version is newer than the running one. The parser applies the same strict JSON rules as the
 * release manifest parser, but reads product and platform in place of edition and minimum updater
 * version. The verifier returns false instead of throwing for a wrong algorithm name or non-Base64
 * signature. The version check strips pre-release and build suffixes before comparing three
 * numbers.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NorreZa.Core;

/// <summary>
/// Parses the signed DradaDex self-update manifest. Only shape and types are checked here; the
/// signature and the version are checked by the client afterwards.
/// </summary>
public static class UpdaterSelfUpdateManifestParser
{
    /// <summary>
    /// Ordinal and exact: these ten names are the only properties Parse accepts and reads.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "format", "product", "version", "file_name", "download_url", "size", "sha256",
        "platform", "signature_algorithm", "signature"
    };

    public static UpdaterSelfUpdateManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("Az DradaDex frissítési manifest üres.");
        }

        // Malformed JSON surfaces as JsonException from JsonDocument.Parse, not as
        // InvalidDataException.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Az DradaDex frissítési manifest gyökere nem objektum.");
        }

        // Every field outside the signed set rejects the manifest, as in the release manifest.
        foreach (var property in root.EnumerateObject())
        {
            if (!AllowedProperties.Contains(property.Name))
            {
                throw new InvalidDataException("Ismeretlen DradaDex frissítési manifestmező: " + property.Name);
            }
        }

        return new UpdaterSelfUpdateManifest(
            RequiredInt32(root, "format"),
            RequiredString(root, "product"),
            RequiredString(root, "version"),
            RequiredString(root, "file_name"),
            RequiredUri(root, "download_url"),
            RequiredInt64(root, "size"),
            RequiredString(root, "sha256"),
            RequiredString(root, "platform"),
            RequiredString(root, "signature_algorithm"),
            RequiredString(root, "signature"));
    }

    /// <summary>
    /// Blank values and values over 4096 characters are refused after the kind check.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Hiányzó vagy hibás DradaDex frissítési manifestmező: " + name);
        }
        var result = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(result) || result.Length > 4096)
        {
            throw new InvalidDataException("Érvénytelen DradaDex frissítési manifestérték: " + name);
        }
        return result;
    }

    /// <summary>
    /// The kind is tested before TryGetInt32, so a string such as "1" and a fraction such as 1.5
    /// are both reported as missing or malformed.
    /// </summary>
    private static int RequiredInt32(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás DradaDex frissítési manifestmező: " + name);
        }
        return result;
    }

    /// <summary>
    /// Values that are fractional or outside the long range fail TryGetInt64 and are reported as
    /// malformed.
    /// </summary>
    private static long RequiredInt64(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result))
        {
            throw new InvalidDataException("Hiányzó vagy hibás DradaDex frissítési manifestmező: " + name);
        }
        return result;
    }

    private static Uri RequiredUri(JsonElement root, string name)
    {
        // Only absolute URIs pass. The scheme is not checked here, so an http address still
        // parses.
        return Uri.TryCreate(RequiredString(root, name), UriKind.Absolute, out var result)
            ? result
            : throw new InvalidDataException("Érvénytelen URL a DradaDex frissítési manifestben: " + name);
    }
}

/// <summary>
/// Returns false for an unsupported algorithm name or non-Base64 text rather than throwing, so
/// callers treat every failure as an unverified manifest.
/// </summary>
public static class UpdaterSelfUpdateSignatureVerifier
{
    /// <summary>
    /// True only for an RSA-PSS SHA-256 signature of the canonical payload under the given key.
    /// </summary>
    public static bool Verify(UpdaterSelfUpdateManifest manifest, string publicKeyPem)
    {
        if (!string.Equals(manifest.SignatureAlgorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.SignatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        using var rsa = RSA.Create();
        // ImportFromPem throws ArgumentException when the text holds no usable key, so a bad key
        // surfaces as an exception rather than false.
        rsa.ImportFromPem(publicKeyPem);
        // The signature covers the manifest's canonical payload bytes, not the received JSON text.
        return rsa.VerifyData(manifest.CanonicalPayload(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }
}

public static class UpdaterSelfUpdateVersion
{
    /// <summary>
    /// Compares major.minor.patch with the running version; a pre-release of the same numbers
    /// ranks below the release, so it is never newer.
    /// </summary>
    public static bool IsNewer(string version, Version current)
    {
        if (!GalvirenSemanticVersion.IsValid(version))
        {
            throw new InvalidDataException("Az DradaDex frissítési manifest verziója érvénytelen.");
        }

        // Splitting on '-' and '+' drops pre-release and build parts: "3.1.0-rc.1+7" gives "3.1.0"
        // and then ["3","1","0"]. int.Parse assumes IsValid has already accepted exactly three
        // numeric parts.
        var core = version.Split('-', '+')[0].Split('.');
        var offered = new Version(int.Parse(core[0]), int.Parse(core[1]), int.Parse(core[2]));
        // Version.Build is -1 when only major.minor is set, so Math.Max turns current 3.1 into
        // 3.1.0. Then an offered "3.1.0" is not newer, while "3.1.1" is. Revision is ignored.
        return offered > new Version(Math.Max(0, current.Major), Math.Max(0, current.Minor), Math.Max(0, current.Build));
    }
}

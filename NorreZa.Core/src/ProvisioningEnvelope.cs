/*
 * Converts a provisioning record to and from a UTF-8 text block of key=value lines. Serialize
 * checks the installation id, the request id and that the certificate belongs to this
 * installation. It then writes a header line, fixed fields and the certificate as Base64, capped
 * at MaximumBytes. Parse reverses this: it cuts the data at the first zero byte, requires the
 * header, rejects malformed or repeated keys, and requires the mandatory fields before decoding
 * the license. Both directions share ValidateInstallationId.
 */
namespace NorreZa.Core;

public sealed record ProvisioningEnvelope(
    string InstallationId,
    string LicenseCertificate,
    Guid RequestId)
{
    public const string Magic = "GALVIREN-PROVISION-1";
    /// <summary>
    /// 64 * 1024 = 65536 bytes, the upper bound Serialize enforces on the encoded block.
    /// </summary>
    public const int MaximumBytes = 64 * 1024;

    public byte[] Serialize()
    {
        ValidateInstallationId(InstallationId);
        if (RequestId == Guid.Empty)
        {
            throw new InvalidDataException("A provisioning kérésazonosítója hiányzik.");
        }

        // These are substring checks only: the certificate must begin with its header line and
        // contain a matching installation_id line, an edition=lite line and a signature field, in
        // any order.
        if (string.IsNullOrWhiteSpace(LicenseCertificate) ||
            !LicenseCertificate.StartsWith("GALVIREN-LICENSE-1\n", StringComparison.Ordinal) ||
            !LicenseCertificate.Contains("installation_id=" + InstallationId + "\n", StringComparison.Ordinal) ||
            !LicenseCertificate.Contains("edition=lite\n", StringComparison.Ordinal) ||
            !LicenseCertificate.Contains("signature=", StringComparison.Ordinal))
        {
            throw new InvalidDataException("A provisioning licenctanúsítványa hibás vagy másik telepítéshez tartozik.");
        }

        // Base64 keeps the certificate's own newlines from splitting it into separate envelope
        // lines.
        var encodedLicense = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(LicenseCertificate));
        // The trailing empty element makes the text end with a newline after end=1.
        var text = string.Join('\n', [
            Magic,
            "format=1",
            "state=ready",
            "installation_id=" + InstallationId,
            $"request_id={RequestId:D}",
            "license_b64=" + encodedLicense,
            "end=1",
            string.Empty]);

        var data = System.Text.Encoding.UTF8.GetBytes(text);
        if (data.Length > MaximumBytes)
        {
            throw new InvalidDataException("A provisioning csomag túl nagy a rejtett átadási partícióhoz.");
        }

        return data;
    }

    public static ProvisioningEnvelope Parse(ReadOnlySpan<byte> data)
    {
        // Treating a zero byte as the end lets a block read from a larger zero-padded region parse
        // only its content.
        var terminator = data.IndexOf((byte)0);
        if (terminator >= 0)
        {
            data = data[..terminator];
        }

        var text = System.Text.Encoding.UTF8.GetString(data);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var reader = new StringReader(text);
        if (!string.Equals(reader.ReadLine(), Magic, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A provisioning partíció jelölője hibás.");
        }

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length is 0)
            {
                continue;
            }

            var separator = line.IndexOf('=');
            // Both key and value must be non-empty, so "=x" and "key=" are rejected. The split is
            // at the first '=', so values may contain more '=' characters, such as Base64 padding.
            if (separator <= 0 || separator == line.Length - 1)
            {
                throw new InvalidDataException("A provisioning csomag egyik sora hibás.");
            }

            if (!values.TryAdd(line[..separator], line[(separator + 1)..]))
            {
                throw new InvalidDataException("A provisioning csomag ismétlődő mezőt tartalmaz.");
            }
        }

        // state may be ready or installed, though Serialize always writes ready; unknown keys pass
        // without error.
        if (!values.TryGetValue("format", out var format) ||
            format != "1" ||
            !values.TryGetValue("state", out var state) ||
            state is not ("ready" or "installed") ||
            !values.TryGetValue("end", out var end) ||
            end != "1" ||
            !values.TryGetValue("installation_id", out var installationId) ||
            !values.TryGetValue("request_id", out var requestText) ||
            !Guid.TryParse(requestText, out var requestId) ||
            requestId == Guid.Empty ||
            !values.TryGetValue("license_b64", out var encodedLicense))
        {
            throw new InvalidDataException("A provisioning csomag hiányos.");
        }

        ValidateInstallationId(installationId);
        string licenseText;
        try
        {
            licenseText = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedLicense));
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("A provisioning licencadata nem Base64 formátumú.", exception);
        }

        return new ProvisioningEnvelope(installationId, licenseText, requestId);
    }

    private static void ValidateInstallationId(string value)
    {
        // The length must be 5 + 32 = 37. IsHexDigit accepts uppercase, so the IsUpper check is
        // what limits the 32 hex digits to lowercase.
        if (value.Length != "SLI1-".Length + 32 ||
            !value.StartsWith("SLI1-", StringComparison.Ordinal) ||
            !value[5..].All(Uri.IsHexDigit) ||
            value[5..].Any(char.IsUpper))
        {
            throw new InvalidDataException("A Galviren telepítési azonosító formátuma hibás.");
        }
    }
}

using System.Text.RegularExpressions;

namespace NorreZa.Core;

/// <summary>
/// Canonical hardware-media identifier used by the portable Windows Updater.
///
/// A USB-1 license is bound to the bootable GALVIREN pendrive. The identifier normalizes the
/// hardware serial number, keeps ASCII letters and digits, rejects serials shorter than 4 or
/// longer than 96 characters, and appends the physical size in bytes.
/// </summary>
public static partial class GalvirenMediaIdentity
{
    /// <summary>
    /// The pattern allows a serial of 4–96 ASCII letters and digits and a positive size with no
    /// leading zero, up to 20 digits.
    /// </summary>
    [GeneratedRegex("^USB1-[A-Z0-9]{4,96}-[1-9][0-9]{0,19}$", RegexOptions.CultureInvariant)]
    private static partial Regex MediaIdPattern();

    public static string FromSerial(string serialNumber, long sizeBytes)
    {
        if (sizeBytes <= 0)
            throw new InvalidDataException("A pendrive fizikai mérete nem olvasható.");

        // Example: " ab-12 cd " with 16000000000 bytes gives "USB1-AB12CD-16000000000". Null is
        // treated as empty.
        var normalized = new string((serialNumber ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Where(char.IsAsciiLetterOrDigit)
            .Take(97)
            .ToArray());
        if (normalized.Length is < 4 or > 96)
            throw new InvalidDataException("A pendrive nem ad megbízható hardveres sorozatszámot, ezért licenc nem köthető hozzá biztonságosan.");

        var result = $"USB1-{normalized}-{sizeBytes}";
        // This check also guards the final format against the regex if the normalization rules
        // drift apart.
        if (!IsValid(result))
            throw new InvalidDataException("A pendrive hardverazonosítója nem használható.");
        return result;
    }

    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && MediaIdPattern().IsMatch(value);
}

using System.Text.RegularExpressions;

namespace NorreZa.Core;

/// <summary>
/// The semantic-version shape that the release manifest validators accept: three numeric parts
/// without leading zeros, with optional pre-release and build suffixes, e.g. "1.4.0-rc.1+b7"
/// matches but "01.4.0" does not.
/// </summary>
public static class GalvirenSemanticVersion
{
    private static readonly Regex Pattern = new(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValid(string value) => Pattern.IsMatch(value);
}

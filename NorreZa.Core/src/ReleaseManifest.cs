/*
 * Holds release metadata and builds a byte payload from every field except SignatureBase64, one
 * key=value line per field in a fixed order.
 */
using System.Globalization;
using System.Text;
namespace NorreZa.Core;

public sealed record ReleaseManifest(
    int Format,
    string Edition,
    string Version,
    string FileName,
    Uri DownloadUrl,
    long Size,
    string Sha256,
    string MinimumUpdaterVersion,
    string SignatureAlgorithm,
    string SignatureBase64)
{
    public byte[] CanonicalPayload()
    {
        // Invariant culture keeps numbers free of locale separators and the hash is lowercased, so
        // the same values always give the same bytes; the trailing empty entry makes the text end
        // with a newline.
        string[] lines =
        [
            "format=" + Format.ToString(CultureInfo.InvariantCulture),
            "edition=" + Edition,
            "version=" + Version,
            "file_name=" + FileName,
            "download_url=" + DownloadUrl.AbsoluteUri,
            "size=" + Size.ToString(CultureInfo.InvariantCulture),
            "sha256=" + Sha256.ToLowerInvariant(),
            "minimum_updater_version=" + MinimumUpdaterVersion,
            "signature_algorithm=" + SignatureAlgorithm,
            string.Empty
        ];
        string text = string.Join('\n', lines);

        // GetBytes adds no byte-order mark.
        return Encoding.UTF8.GetBytes(text);
    }
}

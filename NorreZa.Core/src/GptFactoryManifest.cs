using System.Globalization;
using System.Text;

namespace NorreZa.Core;

/// <summary>
/// Signed manifest of a GPT A/B release.
/// <para>
/// Format 4 refers to a chunk index of the image. Format 3 refers to the whole
/// image by its download URL.
/// </para>
/// </summary>
public sealed record GptFactoryManifest(
    int Format,
    string Edition,
    string Version,
    string Layout,
    string Artifact,
    string FileName,
    Uri? DownloadUrl,
    long Size,
    string Sha256,
    Uri? ChunkIndexUrl,
    long ChunkIndexSize,
    string? ChunkIndexSha256,
    string MinimumUpdaterVersion,
    string SignatureAlgorithm,
    string SignatureBase64)
{
    /// <summary>
    /// The payload uses the format 3 layout only for exactly this value. Any other Format gets the
    /// chunk-index layout. A null URL or hash still emits its line with an empty value.
    /// </summary>
    public const int LegacyFormat = 3;
    /// <summary>
    /// IsChunked is true only for exactly 4.
    /// </summary>
    public const int CurrentFormat = 4;
    public const string CurrentLayout = "gpt-ab-v1";
    public const string LegacyArtifact = "factory-disk-image";
    public const string CurrentArtifact = "factory-disk-image-chunks";

    /// <summary>Format 4: the image is described by a chunk index.</summary>
    public bool IsChunked => Format == CurrentFormat;

    /// <summary>
    /// Canonical payload to sign, one line per field and a final empty line.
    /// </summary>
    public byte[] CanonicalPayload() =>
        Format == GptFactoryManifest.LegacyFormat
            ? Utf8Lines([
                "format=" + Format.ToString(CultureInfo.InvariantCulture),
                "edition=" + Edition,
                "version=" + Version,
                "layout=" + Layout,
                "artifact=" + Artifact,
                "file_name=" + FileName,
                "download_url=" + DownloadUrl?.AbsoluteUri,
                "size=" + Size.ToString(CultureInfo.InvariantCulture),
                "sha256=" + Sha256.ToLowerInvariant(),
                "minimum_updater_version=" + MinimumUpdaterVersion,
                "signature_algorithm=" + SignatureAlgorithm,
                string.Empty])
            : Utf8Lines([
                "format=" + Format.ToString(CultureInfo.InvariantCulture),
                "edition=" + Edition,
                "version=" + Version,
                "layout=" + Layout,
                "artifact=" + Artifact,
                "file_name=" + FileName,
                "size=" + Size.ToString(CultureInfo.InvariantCulture),
                "sha256=" + Sha256.ToLowerInvariant(),
                "chunk_index_url=" + ChunkIndexUrl?.AbsoluteUri,
                "chunk_index_size=" + ChunkIndexSize.ToString(CultureInfo.InvariantCulture),
                "chunk_index_sha256=" + ChunkIndexSha256?.ToLowerInvariant(),
                "minimum_updater_version=" + MinimumUpdaterVersion,
                "signature_algorithm=" + SignatureAlgorithm,
                string.Empty]);

    /// <summary>
    /// Lines are joined with '\n' only, and the trailing empty entry makes the payload end in a
    /// newline, e.g. ["a=1", ""] gives "a=1\n". Bytes are UTF-8, so changing the separator,
    /// encoding, field order or casing changes the signed bytes and breaks existing signatures.
    /// </summary>
    private static byte[] Utf8Lines(string[] lines) => Encoding.UTF8.GetBytes(string.Join('\n', lines));
}

/*
 * Describes a GPT single-system update: a manifest record whose CanonicalPayload serializes every
 * field except SignatureBase64 into fixed-order key=value bytes, and a result record carrying the
 * byte count, SHA-256 text and two boot entry strings from a write.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreZa.Core;

public sealed record GptSingleSystemManifest(
    int Format,
    string Edition,
    string Version,
    string Layout,
    string Artifact,
    Uri ChunkIndexUrl,
    long ChunkIndexSize,
    string ChunkIndexSha256,
    long SystemSize,
    string MinimumUpdaterVersion,
    string SignatureAlgorithm,
    string SignatureBase64)
{
    public const int CurrentFormat = 1;
    public const string CurrentLayout = "gpt-single-v1";
    public const string CurrentArtifact = "gpt-single-system-chunks";
    public const string ChunkArtifactName = "SYSTEM";

    /// <summary>
    /// Numbers use invariant culture, the URI its absolute form and the hash is lowercased, so
    /// equal field values give identical bytes regardless of locale or hash casing.
    /// </summary>
    public byte[] CanonicalPayload()
    {
        string[] lines =
        [
            "format=" + Format.ToString(CultureInfo.InvariantCulture),
            "edition=" + Edition,
            "version=" + Version,
            "layout=" + Layout,
            "artifact=" + Artifact,
            "chunk_index_url=" + ChunkIndexUrl.AbsoluteUri,
            "chunk_index_size=" + ChunkIndexSize.ToString(CultureInfo.InvariantCulture),
            "chunk_index_sha256=" + ChunkIndexSha256.ToLowerInvariant(),
            "system_size=" + SystemSize.ToString(CultureInfo.InvariantCulture),
            "minimum_updater_version=" + MinimumUpdaterVersion,
            "signature_algorithm=" + SignatureAlgorithm,
            string.Empty
        ];
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }
}

public sealed record GalvirenGptSingleSystemWriteResult(
    long BytesWritten,
    string Sha256,
    string NormalBootEntry,
    string DebuggerBootEntry);

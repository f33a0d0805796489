/*
 * Holds the fields of an update manifest for an A/B GPT system slot, in either the single-file
 * format 2 or the chunked format 3. CanonicalPayload turns those fields into one fixed byte
 * string, leaving SignatureBase64 itself out of it.
 */
using System;
using System.Globalization;
using System.Text;

namespace NorreZa.Core;

public sealed record GptSlotManifest(
    int Format,
    string Edition,
    string Version,
    string Layout,
    string Artifact,
    string FileName,
    Uri DownloadUrl,
    long Size,
    string Sha256,
    long SlotSize,
    Uri ChunkIndexUrl,
    long ChunkIndexSize,
    string ChunkIndexSha256,
    string MinimumUpdaterVersion,
    string SignatureAlgorithm,
    string SignatureBase64)
{
    public const int LegacyFormat = 2;
    public const int CurrentFormat = 3;
    public const string CurrentLayout = "gpt-ab-v1";
    public const string LegacyArtifact = "gpt-ab-system-slot";
    public const string CurrentArtifact = "gpt-ab-system-slots-chunks";
    /// <summary>
    /// True only for format 3, so format 2 and any unknown format number read as not chunked.
    /// </summary>
    public bool IsChunked => Format == CurrentFormat;

    public byte[] CanonicalPayload()
    {
        // The format 2 layout names one downloadable file by URL, size and hash, and carries no
        // artifact or chunk-index fields.
        if (Format == LegacyFormat)
        {
            // The trailing empty entry makes Join end the text with a newline. A null field
            // becomes "key=" with nothing after it, and hashes are lower-cased so that hex case
            // never changes the bytes.
            var legacyParts = new[]
            {
                "format=" + Format.ToString(CultureInfo.InvariantCulture),
                "edition=" + Edition,
                "version=" + Version,
                "layout=" + Layout,
                "file_name=" + FileName,
                "download_url=" + DownloadUrl?.AbsoluteUri,
                "size=" + Size.ToString(CultureInfo.InvariantCulture),
                "sha256=" + Sha256?.ToLowerInvariant(),
                "slot_size=" + SlotSize.ToString(CultureInfo.InvariantCulture),
                "minimum_updater_version=" + MinimumUpdaterVersion,
                "signature_algorithm=" + SignatureAlgorithm,
                string.Empty
            };
            return Encoding.UTF8.GetBytes(string.Join('\n', legacyParts));
        }
        // Every format other than 2, unknown ones included, takes this chunk-index layout.
        var parts = new[]
        {
            "format=" + Format.ToString(CultureInfo.InvariantCulture),
            "edition=" + Edition,
            "version=" + Version,
            "layout=" + Layout,
            "artifact=" + Artifact,
            "chunk_index_url=" + ChunkIndexUrl?.AbsoluteUri,
            "chunk_index_size=" + ChunkIndexSize.ToString(CultureInfo.InvariantCulture),
            "chunk_index_sha256=" + ChunkIndexSha256?.ToLowerInvariant(),
            "slot_size=" + SlotSize.ToString(CultureInfo.InvariantCulture),
            "minimum_updater_version=" + MinimumUpdaterVersion,
            "signature_algorithm=" + SignatureAlgorithm,
            string.Empty
        };
        // Encoding.UTF8.GetBytes writes no byte-order mark, so the bytes are exactly the joined
        // text.
        return Encoding.UTF8.GetBytes(string.Join('\n', parts));
    }
}

/*
 * Immutable records describe an image as named artifacts. Each artifact is split into chunks that
 * carry both raw and compressed sizes and SHA-256 hashes, under one chunk size and compression
 * setting for the whole index.
 */
using System;
using System.Collections.Generic;

namespace NorreZa.Core;

public sealed record ContentAddressedChunk(
    string Sha256,
    long Size,
    long CompressedSize,
    string CompressedSha256);

public sealed record ContentAddressedArtifact(
    string Name,
    long Size,
    string Sha256,
    IReadOnlyList<ContentAddressedChunk> Chunks);

public sealed record ContentAddressedImageIndex(
    int Format,
    int ChunkSize,
    string Compression,
    Uri ChunkBaseUrl,
    IReadOnlyDictionary<string, ContentAddressedArtifact> Artifacts)
{
    /// <summary>
    /// This is the Format value for the layout these records define.
    /// </summary>
    public const int CurrentFormat = 1;
    public const string CurrentCompression = "gzip";
}

namespace NorreZa.Core;

/// <summary>
/// Metadata of one screenshot GALVIREN has already listed.
/// </summary>
public sealed record GalvirenScreenshotMetadata(uint Inode, string FileName, long Length, DateTimeOffset ModifiedAtUtc);

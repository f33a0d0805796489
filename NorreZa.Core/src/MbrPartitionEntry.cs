/*
 * Partition entry whose sector-based start and count convert to byte positions at 512 bytes per
 * sector.
 */
using System.Security.Cryptography;

namespace NorreZa.Core;

public sealed record MbrPartitionEntry(
    int Index,
    byte Status,
    byte Type,
    uint FirstLba,
    uint SectorCount)
{
    public const int SectorSize = 512;

    /// <summary>
    /// FirstLba 2048 yields offset 1048576.
    /// </summary>
    public long OffsetBytes => (long)FirstLba * SectorSize;

    public long LengthBytes => (long)SectorCount * SectorSize;

    /// <summary>
    /// Exclusive end: the first byte past the partition.
    /// </summary>
    public long EndBytes => OffsetBytes + LengthBytes;
}

namespace NorreZa.Core;

/// <summary>
/// One used GPT entry; LastLba is inclusive, as on disk.
/// </summary>
public sealed record GptPartitionEntry(
    Guid TypeGuid,
    ulong FirstLba,
    ulong LastLba,
    ulong Attributes,
    string Name)
{
    public const int SectorSize = 512;

    public long OffsetBytes => checked((long)FirstLba * SectorSize);

    public long LengthBytes => checked((long)(LastLba - FirstLba + 1) * SectorSize);

    public long EndBytes => OffsetBytes + LengthBytes;
}

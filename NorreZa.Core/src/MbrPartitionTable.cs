/*
 * Reads the four primary partition slots from the first sector of a seekable disk stream and keeps
 * the non-empty ones whose byte range lies within the media. Read loads one sector from position 0
 * and checks the 0x55 0xAA signature at its end. It decodes each 16-byte slot and checks its
 * bounds against mediaLength or the stream length, restoring the stream position even on failure.
 * GalvirenPrivatePartitions then filters the kept entries by their type byte.
 */
using System.Buffers.Binary;

namespace NorreZa.Core;

/// <summary>
/// Csak-olvasható DOS/MBR elsődleges partíciótábla-értelmező. Nem ír semmit.
/// Parancskimenet-feldolgozás helyett az ismert, platformfüggetlen bájtstruktúrát
/// vizsgálja, ezért ugyanaz a logika Windowsban és Linuxban is tesztelhető.
/// </summary>
public sealed class MbrPartitionTable
{
    public IReadOnlyList<MbrPartitionEntry> Partitions { get; }

    private MbrPartitionTable(IReadOnlyList<MbrPartitionEntry> partitions) =>
        Partitions = partitions;

    /// <summary>
    /// mediaLength lets the caller supply the size to check bounds against; when it is null,
    /// stream.Length is used.
    /// </summary>
    public static MbrPartitionTable Read(Stream stream, long? mediaLength = null)
    {
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new InvalidDataException("A lemezfolyam nem olvasható vagy nem pozicionálható.");
        }
        // Saved so that the finally block can restore the caller's position whether Read succeeds
        // or throws.
        var original = stream.Position;
        try
        {
            stream.Position = 0;
            Span<byte> sector = stackalloc byte[MbrPartitionEntry.SectorSize];
            var read = 0;
            // Stream.Read may return fewer bytes than requested, so reading repeats until the
            // sector is full. A zero return means the stream ended before the sector did.
            while (read < sector.Length)
            {
                var count = stream.Read(sector[read..]);
                if (count == 0) throw new EndOfStreamException("Az MBR első szektora hiányos.");
                read += count;
            }
            if (sector[510] != 0x55 || sector[511] != 0xAA)
            {
                throw new InvalidDataException("A lemez nem tartalmaz érvényes DOS/MBR aláírást.");
            }
            var length = mediaLength ?? stream.Length;
            var result = new List<MbrPartitionEntry>();
            for (var index = 0; index < 4; index++)
            {
                // Slots are 16 bytes each, starting at byte 446, so slot 3 (index 2) starts at
                // 478. Within a slot, byte 0 is the status, byte 4 the type, bytes 8-11 the start
                // LBA and bytes 12-15 the sector count, all little-endian.
                var offset = 446 + index * 16;
                var type = sector[offset + 4];
                var lba = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(offset + 8, 4));
                var sectors = BinaryPrimitives.ReadUInt32LittleEndian(sector.Slice(offset + 12, 4));
                // Slots with type 0 or no sectors are skipped. Index still keeps the slot number 1
                // to 4, so the returned list can have gaps in its numbering.
                if (type == 0 || sectors == 0) continue;
                var entry = new MbrPartitionEntry(index + 1, sector[offset], type, lba, sectors);
                // An entry whose byte offset falls inside the first sector, which holds the table
                // itself, or whose end lies past length makes the whole read throw rather than
                // being skipped.
                if (entry.OffsetBytes < MbrPartitionEntry.SectorSize || entry.EndBytes > length)
                {
                    throw new InvalidDataException(
                        $"Az MBR {entry.Index}. partíciója a lemez határain kívülre mutat.");
                }
                result.Add(entry);
            }
            return new MbrPartitionTable(result);
        }
        finally
        {
            stream.Position = original;
        }
    }

    /// <summary>
    /// Returns a new array of the entries whose type byte is 0x17, 0x83 or 0xDA, in slot order; an
    /// empty table gives an empty array.
    /// </summary>
    public IReadOnlyList<MbrPartitionEntry> GalvirenPrivatePartitions() =>
        Partitions.Where(partition => partition.Type is 0x17 or 0x83 or 0xDA)
            .ToArray();
}

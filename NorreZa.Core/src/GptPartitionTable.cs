/*
 * Reads the primary GPT header from LBA 1 and checks its signature, size, CRC32 and usable LBA
 * range against the media length. It then checks the entry array's size and position, reads the
 * array, verifies its CRC32 and keeps each slot with a non-zero type GUID whose range lies inside
 * the usable area. A failed check throws InvalidDataException, and a short read throws
 * EndOfStreamException.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;

namespace NorreZa.Core;

/// <summary>
/// Csak-olvasható GPT partíciótábla-értelmező 512 bájtos szektorokhoz. Nem ír semmit, és a
/// hívó folyampozícióját visszaállítja.
/// </summary>
public sealed class GptPartitionTable
{
    private const int SectorSize = GptPartitionEntry.SectorSize;
    private const int MaximumEntryArrayBytes = 1024 * 1024;

    public IReadOnlyList<GptPartitionEntry> Partitions { get; }

    private GptPartitionTable(IReadOnlyList<GptPartitionEntry> partitions) =>
        Partitions = partitions;

    public static GptPartitionTable Read(Stream stream, long mediaLength)
    {
        // Seeking is required because every read jumps to an absolute offset and the caller's
        // position is put back afterwards.
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new InvalidDataException("A lemezfolyam nem olvasható vagy nem pozicionálható.");
        }
        var original = stream.Position;
        try
        {
            // The primary header sits in LBA 1, right after the protective MBR.
            var header = new byte[SectorSize];
            ReadExactlyAt(stream, SectorSize, header);
            // Bytes 0 to 7 must be the ASCII signature EFI PART.
            if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8))
            {
                throw new InvalidDataException("A lemez nem tartalmaz érvényes GPT fejlécet.");
            }

            var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12, 4));
            // 92 bytes covers the defined header fields, and more than one sector cannot be
            // checked because only one sector was read.
            if (headerSize is < 92 or > SectorSize)
            {
                throw new InvalidDataException("A GPT fejléc mérete érvénytelen.");
            }
            // The header CRC is computed with its own field zeroed.
            var storedHeaderCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16, 4));
            // The CRC runs over a copy of the first headerSize bytes, so the header buffer itself
            // is not changed.
            var headerCopy = header.AsSpan(0, (int)headerSize).ToArray();
            headerCopy.AsSpan(16, 4).Clear();
            if (Crc32.HashToUInt32(headerCopy) != storedHeaderCrc)
            {
                throw new InvalidDataException("A GPT fejléc CRC32 ellenőrzése sikertelen.");
            }

            var firstUsable = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(40, 8));
            var lastUsable = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(48, 8));
            var entryLba = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(72, 8));
            var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(80, 4));
            var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(84, 4));
            var storedEntriesCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88, 4));
            // Only whole sectors count: 1,000,000,000 bytes gives 1,953,125 sectors, so lastUsable
            // may be at most 1,953,124.
            var mediaSectors = (ulong)(mediaLength / SectorSize);
            // A firstUsable below 2 would overlap the protective MBR or this header.
            if (firstUsable < 2 || firstUsable > lastUsable || lastUsable >= mediaSectors)
            {
                throw new InvalidDataException("A GPT használható szektortartománya a lemez határain kívülre mutat.");
            }
            // Entries are at least 128 bytes and a multiple of 8; the array size is capped so a
            // damaged header cannot make the reader allocate without bound.
            if (entrySize < 128 || entrySize % 8 != 0 || entryCount == 0 ||
                (ulong)entryCount * entrySize > MaximumEntryArrayBytes)
            {
                throw new InvalidDataException("A GPT partíciós bejegyzéstömb mérete érvénytelen.");
            }
            // The cap above keeps this product at no more than 1 MiB, so the int cast cannot
            // overflow; for example, 128 entries of 128 bytes give 16,384.
            var entryArrayLength = (int)(entryCount * entrySize);
            // The array must end inside the media: at LBA 2, which is offset 1,024, a 16,384-byte
            // array needs at least 17,408 bytes.
            if (entryLba < 2 || entryLba >= mediaSectors ||
                (long)entryLba * SectorSize > mediaLength - entryArrayLength)
            {
                throw new InvalidDataException("A GPT partíciós bejegyzéstömb a lemez határain kívülre mutat.");
            }

            var entries = new byte[entryArrayLength];
            ReadExactlyAt(stream, (long)entryLba * SectorSize, entries);
            // The CRC covers the whole array, unused slots included.
            if (Crc32.HashToUInt32(entries) != storedEntriesCrc)
            {
                throw new InvalidDataException("A GPT partíciós bejegyzéstömb CRC32 ellenőrzése sikertelen.");
            }

            var result = new List<GptPartitionEntry>();
            for (var index = 0; index < entryCount; index++)
            {
                // Slots are entrySize apart and fields are read from their first 128 bytes, so any
                // extra bytes in a larger entry are ignored.
                var entry = entries.AsSpan(index * (int)entrySize, (int)entrySize);
                // The Guid span constructor reads the first three fields little-endian, which is
                // the mixed-endian order GPT stores.
                var type = new Guid(entry[..16]);
                // A zero type GUID marks an unused slot.
                if (type == Guid.Empty) continue;
                var firstLba = BinaryPrimitives.ReadUInt64LittleEndian(entry.Slice(32, 8));
                var lastLba = BinaryPrimitives.ReadUInt64LittleEndian(entry.Slice(40, 8));
                var attributes = BinaryPrimitives.ReadUInt64LittleEndian(entry.Slice(48, 8));
                // The name is 36 UTF-16LE code units, padded with NULs after the text.
                var name = Encoding.Unicode.GetString(entry.Slice(56, 72));
                var terminator = name.IndexOf('\0');
                if (terminator >= 0) name = name[..terminator];
                // Each used partition must lie within the usable range, and the error message
                // numbers slots from 1.
                if (firstLba < firstUsable || lastLba > lastUsable || lastLba < firstLba)
                {
                    throw new InvalidDataException($"A GPT {index + 1}. partíciója a lemez határain kívülre mutat.");
                }
                result.Add(new GptPartitionEntry(type, firstLba, lastLba, attributes, name));
            }
            return new GptPartitionTable(result);
        }
        finally
        {
            stream.Position = original;
        }
    }

    private static void ReadExactlyAt(Stream stream, long offset, byte[] buffer)
    {
        stream.Position = offset;
        var read = 0;
        while (read < buffer.Length)
        {
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full; a zero return means the stream ended early.
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) throw new EndOfStreamException("A GPT partíciótábla olvasása idő előtt megszakadt.");
            read += count;
        }
    }
}

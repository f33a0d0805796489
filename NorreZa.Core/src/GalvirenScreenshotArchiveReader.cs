/*
 * Lists and reads screenshot files stored in the `screenshots` directory at the root of the single
 * GPT partition named GALVIREN_DATA, which must hold an ext4 file system. Both public methods
 * locate the partition and build a fresh Ext4Reader over it, so no state is kept between calls.
 * List walks directory entries and returns only metadata. Read takes one of those metadata records
 * and re-reads the inode by number. Ext4Reader parses the superblock once, then resolves inodes
 * through the group descriptor table and file contents through the extent tree, with all offsets
 * relative to the partition start.
 */
using System.Buffers.Binary;
using System.Text;

namespace NorreZa.Core;

/// <summary>
/// Galviren `GALVIREN_DATA/screenshots` mappájának olvasója. A létező ext4 fájlrendszert
/// csak olvassa; törlés, cserélés és képletöltés ebben a belépési pontban nincs implementálva.
/// </summary>
public static class GalvirenScreenshotArchiveReader
{
    private const string DataPartitionName = "GALVIREN_DATA";
    private const string ScreenshotDirectoryName = "screenshots";
    /// <summary>
    /// Caps how many accepted entries List collects, counted in directory order before sorting, so
    /// with more matches the result is not necessarily the newest 512.
    /// </summary>
    private const int MaximumScreenshotCount = 512;
    private const long MaximumScreenshotBytes = 64L * 1024L * 1024L;

    /// <summary>
    /// A képernyőképek metaadatait listázza; a képek tartalmát nem olvassa be.
    /// </summary>
    public static IReadOnlyList<GalvirenScreenshotMetadata> List(
        Stream disk,
        long mediaLength,
        CancellationToken cancellationToken = default)
    {
        var partition = FindDataPartition(disk, mediaLength);
        var reader = new Ext4Reader(disk, partition.OffsetBytes, partition.LengthBytes, cancellationToken);
        // Inode 2 is the ext4 root directory; only its direct child named exactly "screenshots"
        // (ordinal, case-sensitive) is searched.
        var root = reader.ReadInode(2);
        var screenshotEntry = reader.ReadDirectory(root)
            .FirstOrDefault(entry => string.Equals(entry.Name, ScreenshotDirectoryName, StringComparison.Ordinal));
        if (screenshotEntry is null)
        {
            // A missing screenshots directory is treated as having no screenshots rather than as
            // an error.
            return [];
        }

        var screenshotDirectory = reader.ReadInode(screenshotEntry.Inode);
        if (!screenshotDirectory.IsDirectory)
        {
            throw new InvalidDataException("A GALVIREN_DATA/screenshots bejegyzés nem könyvtár.");
        }

        var screenshots = new List<GalvirenScreenshotMetadata>();
        foreach (var entry in reader.ReadDirectory(screenshotDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The extension filter runs before any inode read, so entries such as "notes.txt" cost
            // no disk access.
            if (entry.Name is "." or ".." || !IsSupportedImageName(entry.Name))
            {
                continue;
            }

            var inode = reader.ReadInode(entry.Inode);
            // Directories, empty files and files over 64 MiB are skipped silently instead of
            // failing the whole listing.
            if (!inode.IsRegularFile || inode.Size <= 0 || inode.Size > MaximumScreenshotBytes)
            {
                continue;
            }

            screenshots.Add(new GalvirenScreenshotMetadata(entry.Inode, entry.Name, inode.Size, inode.ModifiedAtUtc));
            if (screenshots.Count >= MaximumScreenshotCount)
            {
                break;
            }
        }

        // Newest first; entries with the same modification second are ordered by name descending,
        // ignoring case, so "b.png" comes before "A.png".
        return screenshots
            .OrderByDescending(item => item.ModifiedAtUtc)
            .ThenByDescending(item => item.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Visszaadja a megadott képernyőkép nyers bájtjait.
    /// </summary>
    public static byte[] Read(
        Stream disk,
        long mediaLength,
        GalvirenScreenshotMetadata screenshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(screenshot);
        // Rejects sizes outside 1 byte to 64 MiB before touching the disk, the same range List
        // accepts.
        if (screenshot.Length <= 0 || screenshot.Length > MaximumScreenshotBytes)
        {
            throw new InvalidDataException("A képernyőkép mérete nem biztonságosan olvasható.");
        }

        var partition = FindDataPartition(disk, mediaLength);
        var reader = new Ext4Reader(disk, partition.OffsetBytes, partition.LengthBytes, cancellationToken);
        var inode = reader.ReadInode(screenshot.Inode);
        // Only the file type and size are compared with the listed metadata; a file rewritten with
        // the same size and a new timestamp still passes this check.
        if (!inode.IsRegularFile || inode.Size != screenshot.Length)
        {
            throw new InvalidDataException("A képernyőkép a lista betöltése óta megváltozott.");
        }

        return reader.ReadFile(inode, MaximumScreenshotBytes);
    }

    private static GptPartitionEntry FindDataPartition(Stream disk, long mediaLength)
    {
        var partitions = GptPartitionTable.Read(disk, mediaLength).Partitions
            .Where(partition => string.Equals(partition.Name, DataPartitionName, StringComparison.Ordinal))
            .ToArray();
        // Exactly one matching partition is required; zero or several matches both throw, so the
        // choice of partition is never ambiguous.
        return partitions switch
        {
            [var result] => result,
            [] => throw new InvalidDataException("A lemezen nem található GALVIREN_DATA partíció."),
            _ => throw new InvalidDataException("A lemez több GALVIREN_DATA partíciót tartalmaz.")
        };
    }

    private static bool IsSupportedImageName(string name)
    {
        // Path.GetExtension returns an empty string for names without a dot, which matches none of
        // the accepted extensions.
        var extension = Path.GetExtension(name);
        return extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Minimal read-only ext4 parser limited to what the screenshot lookup needs: superblock
    /// geometry, inode lookup, linear directory blocks and extent-mapped file data. Every disk read
    /// goes through ReadExactlyAt, which bounds it to the partition.
    /// </summary>
    private sealed class Ext4Reader
    {
        private const ushort Ext4Magic = 0xef53;
        private const ushort ExtentMagic = 0xf30a;
        private const uint ExtentsFlag = 0x00080000;
        private const int SuperblockRelativeOffset = 1024;
        private const int SuperblockSize = 1024;
        /// <summary>
        /// Directories are read whole into memory, so this caps that allocation at 16 MiB.
        /// </summary>
        private const int MaximumDirectoryBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Bounds both the recursion depth while walking index nodes and the depth value stored in
        /// each extent header.
        /// </summary>
        private const int MaximumExtentDepth = 5;

        private readonly Stream _disk;
        private readonly long _partitionOffset;
        private readonly long _partitionLength;
        private readonly CancellationToken _cancellationToken;
        private readonly int _blockSize;
        private readonly uint _blocksPerGroup;
        private readonly uint _inodesPerGroup;
        private readonly ushort _inodeSize;
        private readonly ushort _descriptorSize;
        private readonly ulong _blockCount;
        /// <summary>
        /// Byte offset of the group descriptor table, relative to the partition start like all
        /// other offsets in this class.
        /// </summary>
        private readonly long _descriptorTableOffset;

        public Ext4Reader(Stream disk, long partitionOffset, long partitionLength, CancellationToken cancellationToken)
        {
            if (!disk.CanRead || !disk.CanSeek)
            {
                throw new InvalidDataException("A Galviren adathordozó nem olvasható vagy nem pozicionálható.");
            }

            // The partition must be larger than 2048 bytes so the 1024-byte superblock at offset
            // 1024 fits entirely inside it.
            if (partitionOffset < 0 || partitionLength <= SuperblockRelativeOffset + SuperblockSize)
            {
                throw new InvalidDataException("A GALVIREN_DATA partíció mérete érvénytelen.");
            }

            _disk = disk;
            _partitionOffset = partitionOffset;
            _partitionLength = partitionLength;
            _cancellationToken = cancellationToken;

            var superblock = new byte[SuperblockSize];
            ReadExactlyAt(SuperblockRelativeOffset, superblock);
            // Offsets used here and below follow the standard ext4 superblock layout; a wrong
            // magic value means the partition is not ext4 at all.
            if (UInt16(superblock, 0x38) != Ext4Magic)
            {
                throw new InvalidDataException("A GALVIREN_DATA nem érvényes ext4 fájlrendszer.");
            }

            var logBlockSize = UInt32(superblock, 0x18);
            if (logBlockSize > 6)
            {
                throw new InvalidDataException("A GALVIREN_DATA ext4 blokkmérete nem támogatott.");
            }

            // The superblock stores the block size as a shift of 1024: a value of 2 gives 1024 <<
            // 2 = 4096 bytes, and the maximum accepted value 6 gives 65536.
            _blockSize = 1024 << checked((int)logBlockSize);
            if (_blockSize is < 1024 or > 64 * 1024)
            {
                throw new InvalidDataException("A GALVIREN_DATA ext4 blokkmérete érvénytelen.");
            }

            _blocksPerGroup = UInt32(superblock, 0x20);
            _inodesPerGroup = UInt32(superblock, 0x28);
            _inodeSize = UInt16(superblock, 0x58);
            if (_blocksPerGroup == 0 || _inodesPerGroup == 0 || _inodeSize is < 128 or > 1024)
            {
                throw new InvalidDataException("A GALVIREN_DATA ext4 geometria érvénytelen.");
            }

            var blockCountLow = UInt32(superblock, 0x04);
            var blockCountHigh = UInt32(superblock, 0x150);
            // Combines the low and high 32-bit halves of the block count; the file system must fit
            // within the partition length.
            _blockCount = ((ulong)blockCountHigh << 32) | blockCountLow;
            if (_blockCount == 0UL || (ulong)_partitionLength < _blockCount * (ulong)_blockSize)
            {
                throw new InvalidDataException("A GALVIREN_DATA ext4 blokktartománya a partíción kívülre mutat.");
            }

            var descriptorSize = UInt16(superblock, 0xfe);
            // Smaller stored values are raised to the 32-byte classic descriptor size, so the
            // descriptor read later is never shorter than the fields it uses.
            _descriptorSize = descriptorSize >= 32 ? descriptorSize : (ushort)32;
            if (_descriptorSize is < 32 or > 1024)
            {
                throw new InvalidDataException("A GALVIREN_DATA ext4 csoportleíró mérete érvénytelen.");
            }

            // With 1024-byte blocks the superblock fills block 1, so descriptors start at block 2
            // (offset 2048); with larger blocks block 0 already contains the superblock and
            // descriptors start at block 1, for example offset 4096.
            var descriptorTableBlock = _blockSize == SuperblockSize ? 2L : 1L;
            _descriptorTableOffset = checked(descriptorTableBlock * _blockSize);
        }

        public Ext4Inode ReadInode(uint inodeNumber)
        {
            if (inodeNumber == 0)
            {
                throw new InvalidDataException("Érvénytelen ext4 inode szám.");
            }

            // Inode numbers start at 1. With 8192 inodes per group, inode 2 maps to group 0, index
            // 1, and inode 8193 maps to group 1, index 0.
            var zeroBasedInode = inodeNumber - 1UL;
            var group = zeroBasedInode / _inodesPerGroup;
            var index = zeroBasedInode % _inodesPerGroup;
            // Rounds up so a partly filled last group still counts as a group.
            var groupCount = (_blockCount + _blocksPerGroup - 1UL) / _blocksPerGroup;
            if (group >= groupCount)
            {
                throw new InvalidDataException("Az ext4 inode csoport a fájlrendszeren kívülre mutat.");
            }

            var descriptorOffset = checked(
                _descriptorTableOffset + (long)group * _descriptorSize);
            var descriptor = new byte[_descriptorSize];
            ReadExactlyAt(descriptorOffset, descriptor);
            var inodeTableLow = UInt32(descriptor, 0x08);
            // The high half of the inode table address is read only when descriptors are at least
            // 64 bytes long; otherwise the address is 32-bit.
            var inodeTableHigh = _descriptorSize >= 64 ? UInt32(descriptor, 0x28) : 0U;
            var inodeTableBlock = ((ulong)inodeTableHigh << 32) | inodeTableLow;
            ValidateBlock(inodeTableBlock);

            var inodeOffset = checked(
                (long)inodeTableBlock * _blockSize + (long)index * _inodeSize);
            var inode = new byte[_inodeSize];
            ReadExactlyAt(inodeOffset, inode);

            var mode = UInt16(inode, 0x00);
            var sizeLow = UInt32(inode, 0x04);
            var sizeHigh = UInt32(inode, 0x6c);
            // Combines the low and high 32-bit size fields into a 64-bit file size.
            var size = ((long)sizeHigh << 32) | sizeLow;
            var flags = UInt32(inode, 0x20);
            var modifiedSeconds = UInt32(inode, 0x10);
            DateTimeOffset modifiedAt;
            try
            {
                modifiedAt = DateTimeOffset.FromUnixTimeSeconds(modifiedSeconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A timestamp that DateTimeOffset cannot represent falls back to the Unix epoch
                // instead of failing the read.
                modifiedAt = DateTimeOffset.UnixEpoch;
            }

            // Bytes 0x28 through 0x63 are the 60-byte block area that holds the root of the extent
            // tree, later passed to ReadExtentNode.
            return new Ext4Inode(inodeNumber, mode, size, flags, modifiedAt, inode[0x28..0x64].ToArray());
        }

        public IReadOnlyList<Ext4DirectoryEntry> ReadDirectory(Ext4Inode inode)
        {
            if (!inode.IsDirectory)
            {
                throw new InvalidDataException("Az ext4 inode nem könyvtár.");
            }

            if (inode.Size <= 0)
            {
                return [];
            }

            if (inode.Size > MaximumDirectoryBytes)
            {
                throw new InvalidDataException("Az ext4 könyvtár túl nagy a biztonságos feldolgozáshoz.");
            }

            var bytes = ReadFile(inode, MaximumDirectoryBytes);
            var result = new List<Ext4DirectoryEntry>();
            var position = 0;
            // Each record has an 8-byte header (inode, record length, name length, file type)
            // followed by the name; the loop steps by record length.
            while (position + 8 <= bytes.Length)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var childInode = UInt32(bytes, position + 0);
                var recordLength = UInt16(bytes, position + 4);
                var nameLength = bytes[position + 6];
                var fileType = bytes[position + 7];
                // A record length under 8 or one that runs past the buffer stops parsing,
                // returning the entries gathered so far; the minimum of 8 also guarantees the
                // position advances on every pass.
                if (recordLength < 8 || position + recordLength > bytes.Length)
                {
                    break;
                }

                // Records with inode 0 are unused slots and are skipped, as are names longer than
                // their record allows.
                if (nameLength <= recordLength - 8 && childInode != 0)
                {
                    var name = Encoding.UTF8.GetString(bytes, position + 8, nameLength);
                    if (name.Length > 0)
                    {
                        result.Add(new Ext4DirectoryEntry(childInode, name, fileType));
                    }
                }

                position += recordLength;
            }

            return result;
        }

        public byte[] ReadFile(Ext4Inode inode, long maximumBytes)
        {
            // The int.MaxValue bound keeps the size usable as an array length.
            if (inode.Size < 0 || inode.Size > maximumBytes || inode.Size > int.MaxValue)
            {
                throw new InvalidDataException("Az ext4 fájl túl nagy a biztonságos beolvasáshoz.");
            }

            if ((inode.Flags & ExtentsFlag) == 0)
            {
                throw new InvalidDataException("A GALVIREN_DATA fájl nem extents-alapú ext4 inode-ot használ.");
            }

            // Holes, uninitialized extents and any range not covered by an extent stay zero in
            // this buffer.
            var output = new byte[checked((int)inode.Size)];
            if (output.Length == 0)
            {
                return output;
            }

            var extents = new List<Ext4Extent>();
            ReadExtentNode(inode.BlockData, extents, 0);
            foreach (var extent in extents.OrderBy(item => item.LogicalBlock))
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (extent.BlockCount == 0 || extent.Uninitialized)
                {
                    continue;
                }

                var logicalOffset = checked((long)extent.LogicalBlock * _blockSize);
                if (logicalOffset >= output.Length)
                {
                    continue;
                }

                // Extent lengths are clipped to the file size: for a 5000-byte file with 4096-byte
                // blocks, an extent of 2 blocks at logical block 0 copies only 5000 bytes, not
                // 8192.
                var length = (int)Math.Min(checked((long)extent.BlockCount * _blockSize), output.Length - logicalOffset);
                if (length <= 0)
                {
                    continue;
                }

                ValidateBlockRange(extent.PhysicalBlock, extent.BlockCount);
                var physicalOffset = checked((long)extent.PhysicalBlock * _blockSize);
                ReadExactlyAt(physicalOffset, output.AsSpan((int)logicalOffset, length));
            }

            return output;
        }

        /// <summary>
        /// Collects leaf extents in tree order; index entries recurse into a child node that fills
        /// one whole block.
        /// </summary>
        private void ReadExtentNode(ReadOnlySpan<byte> node, List<Ext4Extent> result, int recursionDepth)
        {
            if (recursionDepth > MaximumExtentDepth || node.Length < 12)
            {
                throw new InvalidDataException("Az ext4 extent-fa mélysége érvénytelen.");
            }

            var magic = BinaryPrimitives.ReadUInt16LittleEndian(node[..2]);
            if (magic != ExtentMagic)
            {
                throw new InvalidDataException("Az ext4 extent fejléc érvénytelen.");
            }

            var entries = BinaryPrimitives.ReadUInt16LittleEndian(node.Slice(2, 2));
            var depth = BinaryPrimitives.ReadUInt16LittleEndian(node.Slice(6, 2));
            // Each entry and the header take 12 bytes, so the 60-byte inode root holds at most (60
            // - 12) / 12 = 4 entries, and a 4096-byte child node at most 340.
            var maximumEntries = (node.Length - 12) / 12;
            if (entries > maximumEntries || depth > MaximumExtentDepth)
            {
                throw new InvalidDataException("Az ext4 extent-fa bejegyzésszáma érvénytelen.");
            }

            for (var index = 0; index < entries; index++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var item = node.Slice(12 + index * 12, 12);
                if (depth == 0)
                {
                    var logical = BinaryPrimitives.ReadUInt32LittleEndian(item[..4]);
                    var encodedCount = BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(4, 2));
                    // A length above 32768 marks an unwritten extent of length - 32768 blocks;
                    // exactly 32768 is a written extent of 32768 blocks.
                    var uninitialized = encodedCount > 0x8000;
                    var count = uninitialized ? (uint)(encodedCount - 0x8000) : encodedCount;
                    var startHigh = BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(6, 2));
                    var startLow = BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(8, 4));
                    // Leaf start blocks are 48-bit: 16 high bits joined to 32 low bits.
                    var start = ((ulong)startHigh << 32) | startLow;
                    if (count != 0)
                    {
                        ValidateBlockRange(start, count);
                        result.Add(new Ext4Extent(logical, count, start, uninitialized));
                    }
                }
                else
                {
                    // In index entries the first four bytes (logical block) are not used; the
                    // child node address is again 48-bit, low half first.
                    var childLow = BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(4, 4));
                    var childHigh = BinaryPrimitives.ReadUInt16LittleEndian(item.Slice(8, 2));
                    var childBlock = ((ulong)childHigh << 32) | childLow;
                    ValidateBlock(childBlock);
                    var child = new byte[_blockSize];
                    ReadExactlyAt(checked((long)childBlock * _blockSize), child);
                    ReadExtentNode(child, result, recursionDepth + 1);
                }
            }
        }

        private void ReadExactlyAt(long relativeOffset, byte[] buffer)
        {
            ReadExactlyAt(relativeOffset, buffer.AsSpan());
        }

        private void ReadExactlyAt(long relativeOffset, Span<byte> buffer)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // Written as a subtraction so that the offset plus the buffer length cannot overflow;
            // a read must end within the partition.
            if (relativeOffset < 0 || relativeOffset > _partitionLength - buffer.Length)
            {
                throw new InvalidDataException("Az ext4 olvasás a GALVIREN_DATA partíción kívülre mutat.");
            }

            // The stream position is restored in the finally block, so callers sharing the stream
            // see no change even when a read throws.
            var originalPosition = _disk.Position;
            try
            {
                _disk.Position = checked(_partitionOffset + relativeOffset);
                var total = 0;
                while (total < buffer.Length)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    var read = _disk.Read(buffer[total..]);
                    if (read == 0)
                    {
                        // A zero-byte read means the stream ended before the buffer filled, so the
                        // loop would otherwise spin forever.
                        throw new EndOfStreamException("A GALVIREN_DATA olvasása közben elfogyott a lemezadat.");
                    }

                    total += read;
                }
            }
            finally
            {
                _disk.Position = originalPosition;
            }
        }

        private void ValidateBlock(ulong block)
        {
            if (block >= _blockCount)
            {
                throw new InvalidDataException("Az ext4 blokk a fájlrendszeren kívülre mutat.");
            }
        }

        private void ValidateBlockRange(ulong block, uint blockCount)
        {
            ValidateBlock(block);
            // Uses subtraction to avoid overflowing the sum: with 1000 blocks, start 990 and count
            // 10 passes (990 > 990 is false), while count 11 throws (990 > 989).
            if (blockCount == 0 || block > _blockCount - blockCount)
            {
                throw new InvalidDataException("Az ext4 blokktartomány a fájlrendszeren kívülre mutat.");
            }
        }

        private static ushort UInt16(byte[] bytes, int offset)
            => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));

        private static uint UInt32(byte[] bytes, int offset)
            => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
    }

    private sealed record Ext4Inode(
        uint Number,
        ushort Mode,
        long Size,
        uint Flags,
        DateTimeOffset ModifiedAtUtc,
        byte[] BlockData)
    {
        /// <summary>
        /// The top four mode bits give the file type: 0x4000 marks a directory and 0x8000 a regular
        /// file, as in POSIX st_mode.
        /// </summary>
        public bool IsDirectory => (Mode & 0xf000) == 0x4000;
        public bool IsRegularFile => (Mode & 0xf000) == 0x8000;
    }

    private sealed record Ext4DirectoryEntry(uint Inode, string Name, byte FileType);
    private sealed record Ext4Extent(uint LogicalBlock, uint BlockCount, ulong PhysicalBlock, bool Uninitialized);
}

/*
 * Finds, on an MBR-partitioned image file or disk stream, the single private partition whose
 * superblock carries the ext4 magic (treated as GALVIREN_DATA) and an optional second private
 * partition that begins with the provisioning magic. The public methods use these lookups to back
 * up the data partition to a file with a SHA-256 digest, to restore it onto a new layout, to write
 * and read back a 64 KiB provisioning block, and to compare an image with a disk by hashing
 * regions. The provisioning lookup takes the already found data partition so that it can exclude
 * it. The probing helpers put the stream position back after they read. The bulk copy and hash
 * paths set the position themselves, so every stream must be seekable.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorreZa.Core;

public sealed class GalvirenDataPartitionService
{
    /// <summary>
    /// 4 MiB serves as the FileStream buffer size, the size of each copy and hash chunk, and the
    /// largest single write in WriteExactlySynchronously.
    /// </summary>
    private const int BufferSize = 4 * 1024 * 1024;
    /// <summary>
    /// The ext4 superblock starts 1024 bytes into the partition and its magic field is at 0x38
    /// within it, so the magic lies 1080 bytes from the partition start.
    /// </summary>
    private const int Ext4MagicRelativeOffset = 1024 + 0x38;

    /// <summary>
    /// Reads only the image file. It throws when no data partition qualifies, while a missing
    /// provisioning partition comes back as null in the layout, together with the image's total
    /// length.
    /// </summary>
    public static async Task<GalvirenImageLayout> InspectImageAsync(
        string imagePath,
        CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            imagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var table = MbrPartitionTable.Read(stream);
        var dataPartition = await FindGalvirenDataPartitionAsync(stream, table, cancellationToken)
            ?? throw new InvalidDataException("Az ISO nem tartalmaz ellenőrizhető GALVIREN_DATA partíciót.");
        var provisionPartition = await FindProvisionPartitionAsync(stream, table, dataPartition, cancellationToken);
        return new GalvirenImageLayout(stream.Length, dataPartition, provisionPartition);
    }

    /// <summary>
    /// When no data partition is found, this returns null instead of throwing, unlike the other
    /// entry points.
    /// </summary>
    public static async Task<GalvirenDataBackupMetadata?> BackupAsync(
        Stream disk,
        long diskLength,
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        var table = MbrPartitionTable.Read(disk, diskLength);
        var dataPartition = await FindGalvirenDataPartitionAsync(disk, table, cancellationToken);
        if (dataPartition is null)
            return null;

        // Path.GetDirectoryName yields null for a root path, and that case is turned into an
        // exception before any file is created.
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)
            ?? throw new InvalidOperationException("A mentési könyvtár nem határozható meg."));
        // The old file is removed first because FileMode.CreateNew below fails if the file already
        // exists.
        if (File.Exists(backupPath))
            File.Delete(backupPath);

        // The partition probes restore the stream position, so the position has to be set here
        // explicitly before the copy starts.
        disk.Position = dataPartition.OffsetBytes;
        await using var target = new FileStream(
            backupPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long remaining = dataPartition.LengthBytes;
        // Each pass reads at most the bytes still missing. For a 10 MiB partition the passes read
        // 4, 4 and 2 MiB, and a short read simply adds another pass.
        while (remaining > 0)
        {
            int limit = (int)Math.Min(buffer.Length, remaining);
            int read = await disk.ReadAsync(buffer.AsMemory(0, limit), cancellationToken);
            if (read == 0)
                throw new EndOfStreamException("A GALVIREN_DATA mentése közben elfogyott a lemezadat.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // The digest is built from the same bytes that were written, so it describes the
            // backup file without a second read.
            sha.AppendData(buffer, 0, read);
            remaining -= read;
        }
        await target.FlushAsync(cancellationToken);
        // Produces 64 lowercase hex characters, which is the format that RestoreAsync compares
        // against.
        string hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        return new GalvirenDataBackupMetadata(
            dataPartition.OffsetBytes,
            dataPartition.LengthBytes,
            hash,
            backupPath);
    }

    /// <summary>
    /// The backup file is checked for length and digest before the disk is touched. A bad backup
    /// therefore fails before anything is overwritten on the disk.
    /// </summary>
    public static async Task RestoreAsync(
        Stream disk,
        long diskLength,
        GalvirenDataBackupMetadata backup,
        CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(backup.BackupPath);
        if (!info.Exists || info.Length != backup.Length)
            throw new InvalidDataException("A GALVIREN_DATA biztonsági mentése hiányzik vagy sérült méretű.");
        var actualHash = await ComputeSha256Async(backup.BackupPath, cancellationToken);
        // The comparison ignores case because the stored value is not guaranteed to be lowercase,
        // while the recomputed one is.
        if (!string.Equals(actualHash, backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A GALVIREN_DATA biztonsági mentésének SHA-256 értéke eltér.");

        var table = MbrPartitionTable.Read(disk, diskLength);
        var target = await FindGalvirenDataPartitionAsync(disk, table, cancellationToken)
            ?? throw new InvalidDataException("Az új ISO nem hozott létre GALVIREN_DATA partíciót.");
        // A larger target is accepted. With a 1 GiB backup and a 2 GiB new partition, only the
        // first 1 GiB is overwritten and checked, and the rest stays as the new layout left it.
        if (target.LengthBytes < backup.Length)
            throw new InvalidDataException("Az új GALVIREN_DATA partíció kisebb a megőrzendő adatoknál.");

        disk.Position = target.OffsetBytes;
        await using var source = new FileStream(
            backup.BackupPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await source.CopyToAsync(disk, BufferSize, cancellationToken);
        await disk.FlushAsync(cancellationToken);

        // The restored region is read back from the disk and hashed over exactly backup.Length
        // bytes. ComputeSegmentHashAsync seeks to the partition offset itself.
        var restoredHash = Convert.ToHexString(
            await ComputeSegmentHashAsync(disk, target.OffsetBytes, backup.Length, cancellationToken)).ToLowerInvariant();
        if (!string.Equals(restoredHash, backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A visszaállított GALVIREN_DATA SHA-256 ellenőrzése eltérést talált.");
    }

    /// <summary>
    /// Both partitions must be present, and the provisioning partition must hold at least 64 KiB.
    /// The envelope is written into that partition's first 64 KiB and then verified.
    /// </summary>
    public static async Task WriteProvisioningAsync(
        Stream disk,
        long diskLength,
        ProvisioningEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        var table = MbrPartitionTable.Read(disk, diskLength);
        var dataPartition = await FindGalvirenDataPartitionAsync(disk, table, cancellationToken)
            ?? throw new InvalidDataException("A céllemez nem tartalmaz GALVIREN_DATA partíciót.");
        var provisionPartition = await FindProvisionPartitionAsync(disk, table, dataPartition, cancellationToken)
            ?? throw new InvalidDataException("Az ISO nem tartalmaz rejtett Galviren provisioning partíciót.");
        if (provisionPartition.LengthBytes < 64 * 1024)
            throw new InvalidDataException("A provisioning partíció túl kicsi.");

        // Cancellation is checked once here, ahead of the synchronous write. The write loop checks
        // it again before each chunk.
        cancellationToken.ThrowIfCancellationRequested();
        var serialized = envelope.Serialize();
        // The serialized envelope sits at the start of a fixed 64 KiB block, and the bytes after
        // it stay zero.
        var block = new byte[64 * 1024];
        serialized.CopyTo(block, 0);
        disk.Position = provisionPartition.OffsetBytes;
        WriteExactlySynchronously(disk, block, cancellationToken);
        disk.Flush();

        // The block is read back from the same offset and parsed again. Only InstallationId,
        // LicenseCertificate and RequestId are compared with the original.
        disk.Position = provisionPartition.OffsetBytes;
        var verify = new byte[block.Length];
        ReadExactlySynchronously(disk, verify, cancellationToken);
        var parsed = ProvisioningEnvelope.Parse(verify);
        if (!string.Equals(parsed.InstallationId, envelope.InstallationId, StringComparison.Ordinal)
            || !string.Equals(parsed.LicenseCertificate, envelope.LicenseCertificate, StringComparison.Ordinal)
            || parsed.RequestId != envelope.RequestId)
        {
            throw new IOException("A provisioning csomag visszaellenőrzése eltérést talált.");
        }
    }

    /// <summary>
    /// Checks that everything on the disk before the data partition matches the image byte for
    /// byte. The disk entry is picked by the image partition's table index, not by probing for
    /// ext4. A layout mismatch returns false rather than throwing.
    /// </summary>
    public static async Task<bool> VerifySystemAreaAsync(
        string imagePath,
        Stream disk,
        long diskLength,
        CancellationToken cancellationToken = default)
    {
        await using var image = new FileStream(
            imagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var imageTable = MbrPartitionTable.Read(image);
        var imageData = await FindGalvirenDataPartitionAsync(image, imageTable, cancellationToken)
            ?? throw new InvalidDataException("Az ellenőrzött ISO nem tartalmaz GALVIREN_DATA partíciót.");
        var diskTable = MbrPartitionTable.Read(disk, diskLength);
        var diskData = diskTable.Partitions.FirstOrDefault(partition => partition.Index == imageData.Index);
        if (diskData is null || diskData.OffsetBytes != imageData.OffsetBytes || diskData.LengthBytes != imageData.LengthBytes)
            return false;

        // Hashes bytes from 0 up to the data partition offset. With the data partition at 3 GiB,
        // the first 3 GiB of both image and disk are hashed.
        var imageHash = await ComputeSegmentHashAsync(image, 0, imageData.OffsetBytes, cancellationToken);
        var diskHash = await ComputeSegmentHashAsync(disk, 0, imageData.OffsetBytes, cancellationToken);
        // Both values are 32-byte SHA-256 digests and are compared in constant time.
        return CryptographicOperations.FixedTimeEquals(imageHash, diskHash);
    }

    /// <summary>
    /// Unlike VerifySystemAreaAsync, both sides are located by the ext4 probe, and a missing
    /// partition throws. Differing offset or length returns false before any hashing.
    /// </summary>
    public static async Task<bool> VerifyGalvirenDataMatchesImageAsync(
        string imagePath,
        Stream disk,
        long diskLength,
        CancellationToken cancellationToken = default)
    {
        await using var image = new FileStream(
            imagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var imageTable = MbrPartitionTable.Read(image);
        var imageData = await FindGalvirenDataPartitionAsync(image, imageTable, cancellationToken)
            ?? throw new InvalidDataException("Az ellenőrzött ISO nem tartalmaz GALVIREN_DATA partíciót.");
        var diskTable = MbrPartitionTable.Read(disk, diskLength);
        var diskData = await FindGalvirenDataPartitionAsync(disk, diskTable, cancellationToken)
            ?? throw new InvalidDataException("A céllemez nem tartalmaz GALVIREN_DATA partíciót.");
        if (imageData.OffsetBytes != diskData.OffsetBytes || imageData.LengthBytes != diskData.LengthBytes)
            return false;

        var imageHash = await ComputeSegmentHashAsync(image, imageData.OffsetBytes, imageData.LengthBytes, cancellationToken);
        var diskHash = await ComputeSegmentHashAsync(disk, diskData.OffsetBytes, diskData.LengthBytes, cancellationToken);
        return CryptographicOperations.FixedTimeEquals(imageHash, diskHash);
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task. No match gives null, exactly
    /// one match is returned, and a second match throws at once.
    /// </summary>
    private static Task<MbrPartitionEntry?> FindGalvirenDataPartitionAsync(
        Stream stream,
        MbrPartitionTable table,
        CancellationToken cancellationToken)
    {
        MbrPartitionEntry? result = null;
        foreach (var partition in table.GalvirenPrivatePartitions())
        {
            if (!HasExt4Signature(stream, partition, cancellationToken))
                continue;
            if (result is not null)
                throw new InvalidDataException("A lemez több ext4 GALVIREN_DATA jelöltet tartalmaz.");
            result = partition;
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Follows the same rule of zero, one or too many as the data search, but tests for the
    /// provisioning magic.
    /// </summary>
    private static Task<MbrPartitionEntry?> FindProvisionPartitionAsync(
        Stream stream,
        MbrPartitionTable table,
        MbrPartitionEntry dataPartition,
        CancellationToken cancellationToken)
    {
        MbrPartitionEntry? result = null;
        foreach (var partition in table.GalvirenPrivatePartitions())
        {
            // The data partition is skipped so the provisioning search never matches the partition
            // chosen as GALVIREN_DATA, even if its first bytes happen to hold the magic.
            if (partition.Index == dataPartition.Index
                || !HasProvisionMagic(stream, partition, cancellationToken))
            {
                continue;
            }

            if (result is not null)
                throw new InvalidDataException("A lemez több Galviren provisioning partíciót tartalmaz.");
            result = partition;
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Reads 512 bytes from the superblock start and checks the little-endian value 0xEF53, stored
    /// as 0x53 then 0xEF. The finally block restores the position even when cancellation throws.
    /// </summary>
    private static bool HasExt4Signature(
        Stream stream,
        MbrPartitionEntry partition,
        CancellationToken cancellationToken)
    {
        // The partition must reach at least 1082 bytes, which is the magic offset plus its two
        // bytes.
        if (partition.LengthBytes < Ext4MagicRelativeOffset + 2)
            return false;
        long previous = stream.Position;
        try
        {
            const int prefixBytes = 1024;
            // 1080 - 1024 = 56, which is the index of the magic inside the buffer that starts at
            // the superblock.
            int relativeOffset = Ext4MagicRelativeOffset - prefixBytes;
            var magic = new byte[512];
            stream.Position = partition.OffsetBytes + prefixBytes;
            // If the stream ends before 512 bytes are read, this counts as no signature instead of
            // an error.
            if (!TryReadExactlySynchronously(stream, magic, cancellationToken))
                return false;
            return magic[relativeOffset] == 0x53 && magic[relativeOffset + 1] == 0xEF;
        }
        finally
        {
            stream.Position = previous;
        }
    }

    /// <summary>
    /// Compares the first bytes of the partition's first 512-byte sector with the ASCII encoding of
    /// ProvisioningEnvelope.Magic. A partition smaller than 512 bytes or a short read counts as no
    /// match.
    /// </summary>
    private static bool HasProvisionMagic(
        Stream stream,
        MbrPartitionEntry partition,
        CancellationToken cancellationToken)
    {
        byte[] expected = Encoding.ASCII.GetBytes(ProvisioningEnvelope.Magic);
        if (partition.LengthBytes < 512)
            return false;
        long previous = stream.Position;
        try
        {
            var buffer = new byte[512];
            stream.Position = partition.OffsetBytes;
            if (!TryReadExactlySynchronously(stream, buffer, cancellationToken))
                return false;
            return buffer.AsSpan(0, expected.Length).SequenceEqual(expected);
        }
        finally
        {
            stream.Position = previous;
        }
    }

    /// <summary>
    /// The loop is needed because Stream.Read may return fewer bytes than requested. A return of 0
    /// means the stream ended, and the method then reports false with the destination only partly
    /// filled.
    /// </summary>
    private static bool TryReadExactlySynchronously(
        Stream stream,
        byte[] destination,
        CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = stream.Read(destination, offset, destination.Length - offset);
            if (read == 0)
                return false;
            offset += read;
        }
        return true;
    }

    /// <summary>
    /// Only the provisioning read-back uses this, which is why the message names that partition.
    /// </summary>
    private static void ReadExactlySynchronously(
        Stream stream,
        byte[] destination,
        CancellationToken cancellationToken)
    {
        if (!TryReadExactlySynchronously(stream, destination, cancellationToken))
            throw new EndOfStreamException("A provisioning partíció olvasása megszakadt.");
    }

    /// <summary>
    /// Stream.Write writes the whole count, so offsets move by the full chunk. The 64 KiB
    /// provisioning block takes a single write.
    /// </summary>
    private static void WriteExactlySynchronously(
        Stream stream,
        byte[] source,
        CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < source.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int count = Math.Min(BufferSize, source.Length - offset);
            stream.Write(source, offset, count);
            offset += count;
        }
    }

    /// <summary>
    /// Hashes the entire file and formats the digest as lowercase hex, the same format BackupAsync
    /// stores.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Seeks to offset and hashes exactly length bytes, returning the raw 32-byte digest. If the
    /// stream ends early it throws, and otherwise the position is left at offset + length.
    /// </summary>
    private static async Task<byte[]> ComputeSegmentHashAsync(
        Stream stream,
        long offset,
        long length,
        CancellationToken cancellationToken)
    {
        stream.Position = offset;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long remaining = length;
        while (remaining > 0)
        {
            int limit = (int)Math.Min(buffer.Length, remaining);
            int read = await stream.ReadAsync(buffer.AsMemory(0, limit), cancellationToken);
            if (read == 0)
                throw new EndOfStreamException("A lemez ellenőrzése közben elfogyott az adat.");
            hash.AppendData(buffer, 0, read);
            remaining -= read;
        }
        return hash.GetHashAndReset();
    }
}

/*
 * Moves data between a backup file, a disk stream and an image file through fixed 4 MiB buffers.
 * RestoreExistingDataAsync checks the backup's size and SHA-256 and finds the partition matching
 * the expected index, offset and length in the disk's MBR. It then copies the backup to the start
 * of that partition and re-hashes the written range. VerifySystemAreaAsync hashes everything
 * before the data partition in both image and disk and compares the two hashes. Progress runs from
 * 0 to 100, split into phases by Scale. Synchronous hashing of streams runs under Task.Run.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace NorreZa.Core;

/// <summary>
/// Restores preserved data onto the written disk and verifies written disk
/// areas with streamed, buffered SHA-256 hashing so that no step has to hold
/// a whole image or backup in managed memory.
/// </summary>
public static class GalvirenUpdateTransferService
{
    private const int BufferSize = 4 * 1024 * 1024;

    public static async Task RestoreExistingDataAsync(
        Stream disk,
        long diskLength,
        GalvirenDataBackupMetadata backup,
        MbrPartitionEntry expectedTargetPartition,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var backupFile = new FileInfo(backup.BackupPath);
        // The size check is cheap and runs before the whole file is hashed.
        if (!backupFile.Exists || backupFile.Length != backup.Length)
            throw new InvalidDataException("A GALVIREN_DATA biztonsági mentése hiányzik vagy sérült méretű.");

        progress?.Report(0);
        // Hashing the backup takes 0–20 of the progress range.
        var backupSha = await ComputeFileHashAsync(
            backup.BackupPath,
            (processed, total) => progress?.Report(Scale(processed, total, 0, 20)),
            cancellationToken);
        // The comparison ignores case, so upper- or lower-case stored hex both match.
        if (!string.Equals(backupSha, backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A GALVIREN_DATA biztonsági mentésének SHA-256 értéke eltér.");

        var table = MbrPartitionTable.Read(disk, diskLength);
        // Index, offset and length must all match. A partition with the right index at a moved
        // offset is rejected.
        var targetPartition = table.Partitions.FirstOrDefault(partition =>
            partition.Index == expectedTargetPartition.Index &&
            partition.OffsetBytes == expectedTargetPartition.OffsetBytes &&
            partition.LengthBytes == expectedTargetPartition.LengthBytes);
        if (targetPartition is null)
            throw new InvalidDataException("Az ISO kiírása után a GALVIREN_DATA partíció kiosztása eltér a hitelesített ISO-tól.");
        // A larger partition is allowed. Only backup.Length bytes are written and the rest is left
        // as it was.
        if (targetPartition.LengthBytes < backup.Length)
            throw new InvalidDataException("Az új GALVIREN_DATA partíció kisebb a megőrzendő adatoknál.");

        await using (var source = new FileStream(
                         backup.BackupPath,
                         FileMode.Open,
                         FileAccess.Read,
                         FileShare.Read,
                         BufferSize,
                         FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            // The disk stream must be seekable. Writing starts at the partition's byte offset.
            disk.Position = targetPartition.OffsetBytes;
            var buffer = new byte[BufferSize];
            long written = 0;
            while (written < backup.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Chunks never exceed the recorded length. For example, a 10 MiB backup is copied
                // as 4, 4 and 2 MiB.
                var count = (int)Math.Min(buffer.Length, backup.Length - written);
                var read = await source.ReadAsync(buffer.AsMemory(0, count), cancellationToken);
                // If the file was shortened after the checks, the restore throws instead of
                // leaving a silently partial copy.
                if (read == 0)
                    throw new EndOfStreamException("A GALVIREN_DATA visszaállítása közben elfogyott a mentés adata.");

                disk.Write(buffer, 0, read);
                written += read;
                // Copying takes 20–80 of the progress range.
                progress?.Report(Scale(written, backup.Length, 20, 80));
            }
        }

        // Flushing before the read-back makes the verification hash cover data that reached the
        // disk, not buffered bytes.
        disk.Flush();
        // Exactly backup.Length bytes are read back from the partition offset, for 80–100 of the
        // progress range.
        var verifiedHash = await Task.Run(
            () => ComputeStreamSegmentHash(
                disk,
                targetPartition.OffsetBytes,
                backup.Length,
                (processed, total) => progress?.Report(Scale(processed, total, 80, 100)),
                cancellationToken),
            cancellationToken);
        if (!string.Equals(Convert.ToHexString(verifiedHash).ToLowerInvariant(), backup.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A visszaállított GALVIREN_DATA SHA-256 ellenőrzése eltérést talált.");

        progress?.Report(100);
    }

    /// <summary>
    /// ISO kiírása után összehasonlítja a lemez adatpartíció előtti területét,
    /// vagyis az MBR, a partícióbejegyzések, a boot kód és minden korábbi
    /// terület SHA-256 hash-ét az ISO forrásával.
    /// </summary>
    public static async Task<bool> VerifySystemAreaAsync(
        string imagePath,
        Stream disk,
        long diskLength,
        MbrPartitionEntry expectedDataPartition,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var table = MbrPartitionTable.Read(disk, diskLength);
        // A mismatched layout returns false instead of throwing.
        if (table.Partitions.FirstOrDefault(partition =>
                partition.Index == expectedDataPartition.Index &&
                partition.OffsetBytes == expectedDataPartition.OffsetBytes &&
                partition.LengthBytes == expectedDataPartition.LengthBytes) is null)
            return false;

        progress?.Report(0);
        var imageHash = await Task.Run(() =>
        {
            using var imageStream = new FileStream(
                imagePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.SequentialScan);
            // The image is hashed from byte 0 up to the partition offset, covering every byte
            // before the data partition.
            return ComputeStreamSegmentHash(
                imageStream,
                0,
                expectedDataPartition.OffsetBytes,
                (processed, total) => progress?.Report(Scale(processed, total, 0, 50)),
                cancellationToken);
        }, cancellationToken);

        var diskHash = await Task.Run(() => ComputeStreamSegmentHash(
            disk,
            0,
            expectedDataPartition.OffsetBytes,
            (processed, total) => progress?.Report(Scale(processed, total, 50, 100)),
            cancellationToken), cancellationToken);
        progress?.Report(100);
        // Both hashes are 32-byte SHA-256 values, and any difference gives false.
        return CryptographicOperations.FixedTimeEquals(imageHash, diskHash);
    }

    private static async Task<string> ComputeFileHashAsync(
        string path,
        Action<long, long>? onProgress,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long processed = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await stream.ReadAsync(buffer, cancellationToken);
            // Reading runs to end of file rather than to a fixed length, so the hash covers
            // whatever the file holds now.
            if (read == 0)
                break;
            hash.AppendData(buffer, 0, read);
            processed += read;
            // The total is read from stream.Length on every chunk.
            onProgress?.Invoke(processed, stream.Length);
        }

        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static byte[] ComputeStreamSegmentHash(
        Stream stream,
        long offset,
        long length,
        Action<long, long>? onProgress,
        CancellationToken cancellationToken)
    {
        // This needs a seekable stream and leaves it positioned at offset + length.
        stream.Position = offset;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long processed = 0;
        while (processed < length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = (int)Math.Min(buffer.Length, length - processed);
            var read = stream.Read(buffer, 0, count);
            // A length that runs past the end of the stream throws rather than returning a hash of
            // fewer bytes.
            if (read == 0)
                throw new EndOfStreamException("A lemez ellenőrzése közben elfogyott az adat.");

            hash.AppendData(buffer, 0, read);
            processed += read;
            onProgress?.Invoke(processed, length);
        }

        return hash.GetHashAndReset();
    }

    private static double Scale(long processed, long total, double from, double to)
    {
        // A total of zero or less reports the phase end and avoids division by zero, as with an
        // empty backup.
        if (total <= 0)
            return to;
        // For processed 5, total 10, from 20 and to 80: 20 + 5 × 60 / 10 = 50. The clamp keeps
        // overshoot inside the phase.
        return Math.Clamp(from + ((processed * (to - from)) / total), from, to);
    }
}

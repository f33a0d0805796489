/*
 * Writes a filesystem image into the inactive slot of a GPT A/B disk and verifies it by reading it
 * back. InspectPlan reads the partition table, derives the A/B layout and picks the target
 * partition from the active slot. WriteInactiveSlotAsync checks that the image is exactly the
 * partition's size and carries an ext4 signature. It then streams the image to the partition
 * offset in 4 MiB chunks while hashing it. After a flush, the partition range is hashed again and
 * the two SHA-256 digests must match.
 */
using System.Security.Cryptography;

namespace NorreZa.Core;

public static class GalvirenGptAbSlotUpdateService
{
    private const int BufferSize = 4 * 1024 * 1024;
    /// <summary>
    /// The ext4 superblock starts at byte 1024 and its magic field sits 56 bytes into it, which
    /// gives 1080.
    /// </summary>
    private const int Ext4MagicRelativeOffset = 1080;

    public static GalvirenGptAbUpdatePlan InspectPlan(Stream disk, long diskLength, GalvirenSystemSlot activeSlot)
    {
        var partitionTable = GptPartitionTable.Read(disk, diskLength);
        var layout = GalvirenGptAbLayout.Inspect(partitionTable);
        return GalvirenGptAbUpdatePlan.Create(layout, activeSlot);
    }

    public static async Task<GalvirenGptAbSlotWriteResult> WriteInactiveSlotAsync(
        string slotImagePath,
        Stream disk,
        long diskLength,
        GalvirenSystemSlot activeSlot,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Seeking is needed to position at the partition offset, and reading is needed for the
        // readback check.
        if (!disk.CanRead || !disk.CanWrite || !disk.CanSeek)
        {
            throw new InvalidDataException("A céllemez nem olvasható/írható nyers A/B frissítéshez.");
        }

        var plan = InspectPlan(disk, diskLength, activeSlot);
        var imageInfo = new FileInfo(slotImagePath);
        if (!imageInfo.Exists)
        {
            throw new FileNotFoundException("A Galviren rendszer-slot image nem található.", slotImagePath);
        }

        // An exact match means the copy fills the whole partition, and the readback hash covers
        // exactly the bytes that were written.
        if (imageInfo.Length != plan.TargetPartition.LengthBytes)
        {
            throw new InvalidDataException($"A slot image mérete nem egyezik a célpartícióval: {imageInfo.Length} != {plan.TargetPartition.LengthBytes}.");
        }

        await using var source = new FileStream(slotImagePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        ValidateExt4Image(source);
        source.Position = 0;

        disk.Position = plan.TargetPartition.OffsetBytes;
        using var sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long written = 0;
        while (written < source.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For a 10 MiB image, the chunks are 4, 4 and 2 MiB.
            var chunk = (int)Math.Min(buffer.Length, source.Length - written);
            var read = await source.ReadAsync(buffer.AsMemory(0, chunk), cancellationToken);
            if (read == 0)
            {
                throw new EndOfStreamException("A slot image olvasása idő előtt véget ért.");
            }

            disk.Write(buffer, 0, read);
            sourceHash.AppendData(buffer, 0, read);
            written += read;
            // After 4 MiB of a 10 MiB image, this reports 40.
            progress?.Report(Math.Clamp(written * 100.0 / source.Length, 0, 100));
        }

        // The flush pushes buffered writes out before the readback, so the hash reflects what
        // reached the disk.
        disk.Flush();
        var sourceDigest = sourceHash.GetHashAndReset();
        var targetDigest = ComputeSegmentHash(disk, plan.TargetPartition.OffsetBytes, plan.TargetPartition.LengthBytes, cancellationToken);
        // If the digests differ, the method throws and no result is returned.
        if (!CryptographicOperations.FixedTimeEquals(sourceDigest, targetDigest))
        {
            throw new IOException("Az inaktív Galviren rendszer-slot visszaolvasási SHA-256 ellenőrzése eltérést talált.");
        }

        return new GalvirenGptAbSlotWriteResult(
            activeSlot,
            plan.TargetSlot,
            written,
            Convert.ToHexString(targetDigest).ToLowerInvariant(),
            plan.NextBootEntry);
    }

    private static void ValidateExt4Image(Stream image)
    {
        // The signature occupies bytes 1080 and 1081, so the image must be at least 1082 bytes
        // long.
        if (image.Length < Ext4MagicRelativeOffset + 2)
        {
            throw new InvalidDataException("A slot image túl kicsi ext4 fájlrendszerhez.");
        }

        var original = image.Position;
        try
        {
            image.Position = Ext4MagicRelativeOffset;
            var low = image.ReadByte();
            var high = image.ReadByte();
            // The ext4 magic 0xEF53 is stored little-endian, so the low byte 0x53 comes first.
            if (low != 0x53 || high != 0xEF)
            {
                throw new InvalidDataException("A slot image nem tartalmaz érvényes ext4 aláírást.");
            }
        }
        finally
        {
            image.Position = original;
        }
    }

    /// <summary>
    /// Hashes length bytes starting at offset. The finally block restores the caller's position
    /// even when the read is cancelled or the stream ends early.
    /// </summary>
    private static byte[] ComputeSegmentHash(Stream stream, long offset, long length, CancellationToken cancellationToken)
    {
        var original = stream.Position;
        try
        {
            stream.Position = offset;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[BufferSize];
            var remaining = length;
            // Reading continues until every requested byte is hashed, because a single Read may
            // return fewer bytes than asked.
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = (int)Math.Min(buffer.Length, remaining);
                var read = stream.Read(buffer, 0, chunk);
                if (read == 0)
                {
                    throw new EndOfStreamException("A visszaellenőrzött rendszer-slot olvasása idő előtt véget ért.");
                }

                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }

            return hash.GetHashAndReset();
        }
        finally
        {
            stream.Position = original;
        }
    }
}

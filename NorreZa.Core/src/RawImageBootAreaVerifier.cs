/*
 * Checks a raw pendrive after an ISO was written to it. The disk is flushed first. Then the first
 * 8 MiB of the image, or the whole image if it is smaller, are compared byte by byte with the same
 * offsets on the disk, and the disk's MBR partition table must parse. The first differing byte is
 * reported in the exception and nothing is rewritten. The only non-throwing outcome returns false.
 * Both stream positions are restored afterwards, whether the check passes or throws.
 */
namespace NorreZa.Core;

/// <summary>
/// Proves that the MBR/boot region of a raw pendrive matches the ISO image.
/// Mismatches are reported and left intact for diagnosis instead of being rewritten.
/// </summary>
public static class RawImageBootAreaVerifier
{
    /// <summary>
    /// With a 3 MiB image, Math.Min limits the comparison to 3 MiB.
    /// </summary>
    public const int DefaultVerificationBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The default 8 MiB window takes eight read-and-compare rounds.
    /// </summary>
    private const int BufferSize = 1024 * 1024; // 1 MiB

    public static bool VerifyAndRepair(Stream image, Stream disk, long imageLength, long diskLength, CancellationToken cancellationToken = default)
    {
        if (!image.CanRead || !image.CanSeek)
            throw new InvalidDataException("Az ISO-folyam nem olvasható vagy nem pozicionálható a bootterület ellenőrzéséhez.");
        if (!disk.CanRead || !disk.CanSeek)
            throw new IOException("A fizikai pendrive nem olvasható vagy pozicionálható a bootterület ellenőrzéséhez.");
        // The image must hold at least one 512-byte sector and must fit on the disk.
        if (imageLength < 512L || imageLength > diskLength)
            throw new InvalidDataException("Az ISO vagy a pendrive mérete érvénytelen a bootterület ellenőrzéséhez.");

        var length = Math.Min(DefaultVerificationBytes, imageLength);
        var imagePosition = image.Position;
        var diskPosition = disk.Position;
        try
        {
            // Pushes any buffered written bytes out before reading back, so the comparison covers
            // everything written so far.
            DurableFlush(disk);
            var mismatch = FindFirstMismatch(image, disk, length, cancellationToken);
            if (mismatch is { } difference)
                throw new InvalidDataException(
                    "A pendrive MBR/bootterületének visszaellenőrzése sikertelen a nyers ISO-írás után. " +
                    $"Első eltérés: offset={difference.Offset} (0x{difference.Offset:X}), " +
                    $"ISO=0x{difference.Expected:X2}, USB=0x{difference.Actual:X2}. " +
                    "Automatikus javító újraírás nem történt, hogy az elsődleges írási hiba diagnosztizálható maradjon.");

            try
            {
                // The parsed table is discarded. Only an InvalidDataException from parsing
                // matters, and it is wrapped with a clearer message.
                _ = MbrPartitionTable.Read(disk, diskLength);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException("A pendrive MBR/bootterülete az ISO kiírása után sem olvasható vissza érvényesen.", exception);
            }
            return false;
        }
        finally
        {
            // The saved positions are clamped so they never point past the stream lengths.
            image.Position = Math.Min(imagePosition, imageLength);
            disk.Position = Math.Min(diskPosition, diskLength);
        }
    }

    private readonly record struct Mismatch(long Offset, byte Expected, byte Actual);

    private static Mismatch? FindFirstMismatch(Stream image, Stream disk, long length, CancellationToken cancellationToken)
    {
        // The comparison always starts at offset 0, whatever positions the caller left.
        image.Position = 0;
        disk.Position = 0;
        var expectedBuffer = new byte[BufferSize];
        var actualBuffer = new byte[BufferSize];
        long offset = 0;
        var remaining = length;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cast is safe because count never exceeds BufferSize.
            var count = (int)Math.Min(BufferSize, remaining);
            ReadExactly(image, expectedBuffer, count, cancellationToken, "Az ISO bootterületének olvasása idő előtt megszakadt.");
            ReadExactly(disk, actualBuffer, count, cancellationToken, "A pendrive bootterületének visszaolvasása idő előtt megszakadt.");
            for (var index = 0; index < count; index++)
            {
                if (expectedBuffer[index] != actualBuffer[index])
                    return new Mismatch(offset + index, expectedBuffer[index], actualBuffer[index]);
            }
            offset += count;
            remaining -= count;
        }
        return null;
    }

    private static void ReadExactly(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken, string errorMessage)
    {
        var total = 0;
        while (total < count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = stream.Read(buffer, total, count - total);
            // Read returning 0 means the stream ended early. Throwing here stops the loop from
            // spinning forever.
            if (read == 0) throw new EndOfStreamException(errorMessage);
            total += read;
        }
    }

    private static void DurableFlush(Stream stream)
    {
        // Other stream types get only an ordinary flush.
        if (stream is FileStream fileStream) fileStream.Flush(flushToDisk: true);
        else stream.Flush();
    }
}

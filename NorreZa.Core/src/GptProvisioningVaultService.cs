/*
 * Writes a ProvisioningEnvelope into the provisioning partition of a GPT disk and reads it back.
 * Both public methods find the partition through InspectProvisionPartition, seek the stream to its
 * offset and move exactly 64 KiB with the synchronous helpers, which check the cancellation token
 * between chunks. The write path verifies itself by reading the region again and comparing
 * installation id, license certificate and request id, so a normal return means those fields
 * survived the round trip.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NorreZa.Core;

/// <summary>
/// Stores and reads the provisioning envelope in the first 64 KiB of the GALVIREN_PROVISION partition.
/// </summary>
public static class GptProvisioningVaultService
{
    private const int EnvelopeDataLength = 64 * 1024;

    public static async Task WriteProvisioningAsync(
        Stream disk,
        long diskLength,
        ProvisioningEnvelope envelope,
        CancellationToken cancellationToken = default)
    {
        if (!disk.CanRead || !disk.CanWrite || !disk.CanSeek)
        {
            throw new InvalidDataException("A GPT provisioning vault eléréséhez olvasható, írható és pozicionálható lemez szükséges.");
        }
        var provision = InspectProvisionPartition(disk, diskLength);
        // The whole fixed 64 KiB region is always written, so a smaller partition is refused
        // before anything touches the disk.
        if (provision.LengthBytes < EnvelopeDataLength)
        {
            throw new InvalidDataException("A GALVIREN_PROVISION vault túl kicsi.");
        }
        var payload = envelope.Serialize();
        // The envelope is copied to the start of a zero-filled 64 KiB buffer, so any leftover
        // bytes of an older, longer envelope are overwritten with zeros; a payload over 64 KiB
        // makes CopyTo throw.
        var fixedVault = new byte[EnvelopeDataLength];
        payload.CopyTo(fixedVault, 0);

        cancellationToken.ThrowIfCancellationRequested();
        disk.Position = provision.OffsetBytes;
        WriteExactlySynchronously(disk, fixedVault, cancellationToken);
        // Flushed before seeking back, so the verification read comes after the written bytes have
        // been pushed out of the stream.
        disk.Flush();

        disk.Position = provision.OffsetBytes;
        var back = new byte[EnvelopeDataLength];
        ReadExactlySynchronously(disk, back, cancellationToken);
        var parsedBack = ProvisioningEnvelope.Parse(back);
        // Only these three fields are compared; a mismatch raises IOException after the data has
        // already been written.
        if (!string.Equals(parsedBack.InstallationId, envelope.InstallationId, StringComparison.Ordinal) ||
            !string.Equals(parsedBack.LicenseCertificate, envelope.LicenseCertificate, StringComparison.Ordinal) ||
            parsedBack.RequestId != envelope.RequestId)
        {
            throw new IOException("A GPT provisioning vault visszaellenőrzése eltérést talált.");
        }
        // All the disk work above is synchronous; the method returns a task that is already
        // complete.
        await Task.CompletedTask;
    }

    public static ProvisioningEnvelope Read(
        Stream disk,
        long diskLength,
        CancellationToken cancellationToken = default)
    {
        if (!disk.CanRead || !disk.CanSeek)
        {
            throw new InvalidDataException("A GPT provisioning vault nem olvasható.");
        }
        var provision = InspectProvisionPartition(disk, diskLength);
        var data = new byte[EnvelopeDataLength];
        disk.Position = provision.OffsetBytes;
        ReadExactlySynchronously(disk, data, cancellationToken);
        return ProvisioningEnvelope.Parse(data);
    }

    private static GptPartitionEntry InspectProvisionPartition(Stream disk, long diskLength)
    {
        var table = GptPartitionTable.Read(disk, diskLength);
        try
        {
            // The single-system layout is tried first. If it rejects the table with
            // InvalidDataException, the A/B layout is tried, and that layout's exception
            // propagates if it fails too.
            return GalvirenGptSingleSystemLayout.Inspect(table).Provision;
        }
        catch (InvalidDataException)
        {
            return GalvirenGptAbLayout.Inspect(table).Provision;
        }
    }

    private static void ReadExactlySynchronously(
        Stream stream,
        byte[] destination,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < destination.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading; a result
            // of 0 means the stream ended before the buffer filled and raises
            // EndOfStreamException.
            var read = stream.Read(destination, total, destination.Length - total);
            if (read == 0)
            {
                throw new EndOfStreamException("A GPT provisioning vault olvasása megszakadt.");
            }
            total += read;
        }
    }

    private static void WriteExactlySynchronously(
        Stream stream,
        byte[] source,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < source.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Writes in pieces of at most 4 MiB so cancellation is checked between pieces; the 64
            // KiB vault buffer goes out in a single piece.
            var count = Math.Min(4 * 1024 * 1024, source.Length - total);
            stream.Write(source, total, count);
            total += count;
        }
    }
}

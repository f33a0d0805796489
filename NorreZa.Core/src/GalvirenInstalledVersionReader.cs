/*
 * Finds a version text file in the root directory of an ISO 9660 image and returns its contents if
 * they form a valid version string. ReadAsync checks the primary volume descriptor at sector 16,
 * takes the root directory record from it, reads the whole directory, and walks its records until
 * one names the version file, which ReadVersionFileAsync reads and validates. Malformed data,
 * out-of-range extents and I/O failures yield null rather than an exception. Every read sets the
 * shared stream position first, so concurrent calls on one stream would interfere.
 */
using System.Buffers.Binary;
using System.Text;

namespace NorreZa.Core;

/// <summary>
/// Reads the installed GALVIREN version from the trusted mounted plugin CD outside GALVIREN.
/// </summary>
public static class GalvirenInstalledVersionReader
{
    private const int IsoSectorSize = 2048;
    private const int PrimaryVolumeDescriptorSector = 16;
    private const int RootDirectoryRecordOffset = 156;
    private const int MaximumDirectoryBytes = 1024 * 1024;
    private const int MaximumVersionBytes = 256;
    private const string VersionFileIdentifier = "GALVIREN_VERSION.TXT;1";

    public static async Task<string?> ReadAsync(Stream media, long mediaLength, CancellationToken cancellationToken = default)
    {
        if (!media.CanRead || !media.CanSeek || mediaLength <= 0)
        {
            return null;
        }

        // At 2048 bytes per sector, sector 16 starts at byte 32768; a 30000-byte medium fails Fits
        // and returns null.
        var descriptorOffset = (long)PrimaryVolumeDescriptorSector * IsoSectorSize;
        if (!Fits(descriptorOffset, IsoSectorSize, mediaLength))
        {
            return null;
        }

        var descriptor = new byte[IsoSectorSize];
        if (!await TryReadExactlyAtAsync(media, descriptorOffset, descriptor, cancellationToken))
        {
            return null;
        }

        if (!IsPrimaryVolumeDescriptor(descriptor))
        {
            return null;
        }

        // The root record starts at byte 156 of the descriptor, and limiting it to the rest of the
        // sector keeps it inside the buffer.
        var root = ReadDirectoryRecord(descriptor, RootDirectoryRecordOffset, descriptor.Length - RootDirectoryRecordOffset, mediaLength);
        if (root is null || root.Value.Length <= 0 || root.Value.Length > MaximumDirectoryBytes)
        {
            return null;
        }

        // The 1 MiB cap checked above keeps this cast from overflowing.
        var directory = new byte[checked((int)root.Value.Length)];
        if (!await TryReadExactlyAtAsync(media, root.Value.Offset, directory, cancellationToken))
        {
            return null;
        }

        for (var position = 0; position < directory.Length;)
        {
            var recordSize = directory[position];
            if (recordSize == 0)
            {
                // A zero length byte marks padding to the end of the sector, since records do not
                // cross sector boundaries; position 2100 jumps to 4096.
                position = ((position / IsoSectorSize) + 1) * IsoSectorSize;
                continue;
            }

            // 34 bytes is the smallest record: 33 fixed bytes plus at least one identifier byte.
            if (recordSize < 34 || position + recordSize > directory.Length)
            {
                return null;
            }

            var entry = ReadDirectoryRecord(directory, position, recordSize, mediaLength);
            if (entry is null)
            {
                return null;
            }

            // The comparison includes the ";1" suffix and ignores case, a null identifier never
            // matches, and the first match wins.
            if (string.Equals(ReadIdentifier(directory, position, recordSize), VersionFileIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return await ReadVersionFileAsync(media, mediaLength, entry.Value, cancellationToken);
            }

            position += recordSize;
        }

        return null;
    }

    private static bool IsPrimaryVolumeDescriptor(byte[] descriptor)
    {
        // Type code 1, the standard identifier "CD001", then descriptor version 1.
        return descriptor.Length >= 7
            && descriptor[0] == 1
            && descriptor[1] == (byte)'C'
            && descriptor[2] == (byte)'D'
            && descriptor[3] == (byte)'0'
            && descriptor[4] == (byte)'0'
            && descriptor[5] == (byte)'1'
            && descriptor[6] == 1;
    }

    private static string? ReadIdentifier(byte[] buffer, int offset, int recordLength)
    {
        if (recordLength < 34 || offset < 0 || offset > buffer.Length - recordLength)
        {
            return null;
        }

        // The identifier length is at byte 32 and the identifier starts at byte 33, so a length of
        // 10 needs a record of at least 43 bytes.
        var length = buffer[offset + 32];
        if (length <= 0 || 33 + length > recordLength)
        {
            return null;
        }

        return Encoding.ASCII.GetString(buffer, offset + 33, length);
    }

    private static async Task<string?> ReadVersionFileAsync(
        Stream media,
        long mediaLength,
        DirectoryRecord entry,
        CancellationToken cancellationToken)
    {
        if (entry.Length <= 0 || entry.Length > MaximumVersionBytes || !Fits(entry.Offset, entry.Length, mediaLength))
        {
            return null;
        }

        var bytes = new byte[checked((int)entry.Length)];
        if (!await TryReadExactlyAtAsync(media, entry.Offset, bytes, cancellationToken))
        {
            return null;
        }

        // Padding NULs, line breaks and spaces are trimmed before validation, so "1.2.3\r\n"
        // becomes "1.2.3".
        var version = Encoding.UTF8
            .GetString(bytes)
            .Trim('\0', '\r', '\n', ' ', '\t');
        return GalvirenSemanticVersion.IsValid(version) ? version : null;
    }

    private static DirectoryRecord? ReadDirectoryRecord(byte[] buffer, int offset, int availableLength, long mediaLength)
    {
        if (offset < 0
            || availableLength < 34
            || offset > buffer.Length - availableLength
            || buffer[offset] < 34
            || buffer[offset] > availableLength)
        {
            return null;
        }

        // ISO 9660 stores these fields in both byte orders, and only the little-endian halves at
        // bytes 2 and 10 are read; extent 20 gives byte offset 40960.
        var extent = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 2, 4));
        var length = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 10, 4));
        var position = checked((long)extent * IsoSectorSize);
        return Fits(position, length, mediaLength)
            ? new DirectoryRecord(position, length)
            : null;
    }

    private static bool Fits(long offset, long length, long mediaLength)
    {
        // Comparing length with mediaLength - offset avoids overflowing offset + length.
        return offset >= 0 && length >= 0 && offset <= mediaLength && length <= mediaLength - offset;
    }

    private static async Task<bool> TryReadExactlyAtAsync(Stream stream, long offset, Memory<byte> destination, CancellationToken cancellationToken)
    {
        try
        {
            // ReadAsync may return fewer bytes than requested, hence the loop; a zero return
            // before the buffer fills means the medium ended early. Cancellation exceptions are
            // not caught and reach the caller.
            stream.Position = offset;
            var total = 0;
            while (total < destination.Length)
            {
                var read = await stream.ReadAsync(destination[total..], cancellationToken);
                if (read == 0)
                {
                    return false;
                }

                total += read;
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Byte offset and byte length of an extent, already checked against the medium length.
    /// </summary>
    private readonly record struct DirectoryRecord(long Offset, long Length);
}

/*
 * Checks GptFactoryImageInspector on GPT images that GptImage builds in memory or in temporary
 * files, and checks GalvirenInstalledVersionReader on a hand-made ISO 9660 volume. The A/B tests
 * read partition offsets, lengths and hidden flags, and corrupt single bytes to trip the CRC32
 * checks. The single-system tests build a sparse image with one system partition and a
 * provisioning partition. They check recognition, refusal when a slot partition is present or ext4
 * is missing, and a vault write and read round trip. The ISO tests lay out sectors and directory
 * records by hand to exercise version lookup, text checks and the length bound.
 */
using System.Buffers.Binary;

namespace NorreZa.Core.Tests;

public class GptFactoryImageInspectionTests
{
    [Fact]
    public void AbImageIsInspected()
    {
        using var image = GptImage.AbImage();

        var result = GptFactoryImageInspector.Inspect(image);

        Assert.Equal(image.Length, result.ImageLength);
        // 6144 sectors of 512 bytes put slot A at byte 3145728, and slot B must span 1 MiB.
        Assert.Equal(6144 * 512L, result.Layout.SystemA.OffsetBytes);
        Assert.Equal(1024 * 1024L, result.Layout.SystemB.LengthBytes);
        Assert.True(result.Layout.ProvisionIsWindowsHidden);
        // An A/B image must not also count as a single-system factory.
        Assert.False(GptFactoryImageInspector.IsSingleSystemFactory(image));
    }

    [Fact]
    public void DamagedHeaderOrEntryArrayCrcIsRefused()
    {
        using var header = GptImage.AbImage();
        // Byte 40 of the primary GPT header at LBA 1 is the low byte of the first usable LBA.
        // Changing it without updating the header CRC32 must be refused.
        header.Position = 512 + 40;
        header.WriteByte(35);
        using var entries = GptImage.AbImage();
        // The entry array begins at LBA 2, and byte 56 of the first entry starts its UTF-16 name,
        // so altering it breaks the entry-array CRC32.
        entries.Position = 1024 + 56;
        entries.WriteByte((byte)'X');

        Assert.Contains("CRC32", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.Inspect(header)).Message);
        Assert.Contains("CRC32", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.Inspect(entries)).Message);
    }
}

public class GptSingleSystemImageTests
{
    /// <summary>
    /// 2 GiB in 512-byte sectors is 4194304 sectors.
    /// </summary>
    private const long SystemSectors = 2L * 1024 * 1024 * 1024 / 512;

    /// <summary>A sparse single-system image file: the system partition must be at least 2 GiB.</summary>
    private static FileStream Image(params GptImage.Part[] extra)
    {
        var path = Path.Combine(TestData.TempDirectory(), "single.img");
        // DeleteOnClose removes the backing file when the test disposes the stream.
        var image = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        // The data partition starts right after the system partition, at LBA 6144 + 4194304 =
        // 4200448. The image ends 8192 sectors later, which holds the data and provision
        // partitions at 2048 sectors each.
        var dataLba = 6144 + SystemSectors;
        GptImage.Write(image, (dataLba + 8192) * 512, [
            new("GALVIREN_BIOS", GptImage.BiosBoot, 2048, 2048),
            new("GALVIREN_BOOT", GptImage.Efi, 4096, 2048),
            new("GALVIREN_SYSTEM", GptImage.Linux, 6144, SystemSectors),
            new("GALVIREN_DATA", GptImage.BasicData, dataLba, 2048, GptImage.Hidden),
            new("GALVIREN_PROVISION", GptImage.BasicData, dataLba + 2048, 2048, GptImage.Hidden),
            .. extra]);
        // The system and data partitions get an ext4 mark, and the provision partition starts with
        // the envelope magic at its first byte.
        GptImage.MarkExt4(image, 6144 * 512L);
        GptImage.MarkExt4(image, dataLba * 512);
        image.Position = (dataLba + 2048) * 512;
        image.Write(System.Text.Encoding.ASCII.GetBytes(ProvisioningEnvelope.Magic));
        // Rewinds so that callers start reading the stream at offset 0.
        image.Position = 0;
        return image;
    }

    [Fact]
    public async Task SingleSystemImageIsRecognisedAndItsVaultUsed()
    {
        using var image = Image();

        Assert.True(GptFactoryImageInspector.IsSingleSystemFactory(image));
        var result = GptFactoryImageInspector.InspectSingleSystem(image);
        Assert.Equal(SystemSectors * 512, result.Layout.System.LengthBytes);
        // The A/B inspector must refuse the same image, so the two inspections exclude each other.
        Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.Inspect(image));
        var envelope = Provisioning.Envelope();
        // The envelope written with the image length as the second argument must read back equal.
        await GptProvisioningVaultService.WriteProvisioningAsync(image, image.Length, envelope);
        Assert.Equal(envelope, GptProvisioningVaultService.Read(image, image.Length));
    }

    [Fact]
    public void SingleSystemWithSlotPartitionOrWithoutExt4IsRefused()
    {
        // Adds a SYSTEM_A partition at LBA 100 to an otherwise valid single-system image.
        using var withSlot = Image(new GptImage.Part("GALVIREN_SYSTEM_A", GptImage.Linux, 100, 1000));
        using var withoutExt4 = Image();
        // Writes the ext4 mark one byte before the system partition start; the test expects the
        // system partition then not to be accepted as ext4.
        GptImage.MarkExt4(withoutExt4, 6144 * 512L - 1);

        Assert.Contains("SYSTEM_A/SYSTEM_B", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.InspectSingleSystem(withSlot)).Message);
        Assert.Contains("nem ext4", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.InspectSingleSystem(withoutExt4)).Message);
        Assert.False(GptFactoryImageInspector.IsSingleSystemFactory(withoutExt4));
    }
}

public class GalvirenInstalledVersionReaderTests
{
    /// <summary>A minimal ISO 9660 volume: primary descriptor at sector 16, root directory at 18, file at 19.</summary>
    private static MemoryStream Iso(string fileName, string content)
    {
        var image = new byte[20 * 2048];
        var descriptor = image.AsSpan(16 * 2048, 2048);
        descriptor[0] = 1;
        "CD001"u8.CopyTo(descriptor[1..]);
        descriptor[6] = 1;
        WriteRecord(descriptor[156..], 18, 2048, "\0");
        var directory = image.AsSpan(18 * 2048, 2048);
        // The root directory starts with the self record (name byte 0) and the parent record (name
        // byte 1); the file record follows at the running offset.
        var length = WriteRecord(directory, 18, 2048, "\0");
        length += WriteRecord(directory[length..], 18, 2048, "\u0001");
        WriteRecord(directory[length..], 19, content.Length, fileName);
        // The content is placed at sector 19, matching the extent in the file's record.
        System.Text.Encoding.ASCII.GetBytes(content).CopyTo(image, 19 * 2048);
        return new MemoryStream(image);
    }

    private static int WriteRecord(Span<byte> target, uint extent, int size, string name)
    {
        // Records must have even length, so a pad byte is added when the name length is even. For
        // example, a 22-character name gives 33 + 22 + 1 = 56, and a 1-byte name gives 34.
        var length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
        target[0] = (byte)length;
        // ISO 9660 stores extent and size in both byte orders, little-endian then big-endian, at
        // offsets 2/6 and 10/14. Byte 32 holds the name length, and the name itself starts at byte
        // 33.
        BinaryPrimitives.WriteUInt32LittleEndian(target[2..], extent);
        BinaryPrimitives.WriteUInt32BigEndian(target[6..], extent);
        BinaryPrimitives.WriteUInt32LittleEndian(target[10..], (uint)size);
        BinaryPrimitives.WriteUInt32BigEndian(target[14..], (uint)size);
        target[32] = (byte)name.Length;
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(target[33..]);
        return length;
    }

    [Fact]
    public async Task VersionIsReadFromPluginCd()
    {
        using var iso = Iso("GALVIREN_VERSION.TXT;1", "2.3.1-rc.2\n");

        // The reader drops the trailing newline from the returned version.
        Assert.Equal("2.3.1-rc.2", await GalvirenInstalledVersionReader.ReadAsync(iso, iso.Length));
    }

    /// <summary>
    /// A version part with a leading zero, non-numeric text, or a file of another name each make
    /// the reader return null rather than throw.
    /// </summary>
    [Theory]
    [InlineData("GALVIREN_VERSION.TXT;1", "2.03.1")]
    [InlineData("GALVIREN_VERSION.TXT;1", "latest")]
    [InlineData("OTHER.TXT;1", "2.3.1")]
    public async Task BadVersionTextOrMissingFileGivesNull(string fileName, string content)
    {
        using var iso = Iso(fileName, content);

        Assert.Null(await GalvirenInstalledVersionReader.ReadAsync(iso, iso.Length));
    }

    [Fact]
    public async Task TruncatedMediumGivesNull()
    {
        using var iso = Iso("GALVIREN_VERSION.TXT;1", "2.3.1");

        // Passing 19 * 2048 as the medium length puts the file's sector just past the end, so the
        // reader must return null.
        Assert.Null(await GalvirenInstalledVersionReader.ReadAsync(iso, 19 * 2048));
    }
}

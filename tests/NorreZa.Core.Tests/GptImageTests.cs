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
        Assert.Equal(6144 * 512L, result.Layout.SystemA.OffsetBytes);
        Assert.Equal(1024 * 1024L, result.Layout.SystemB.LengthBytes);
        Assert.True(result.Layout.ProvisionIsWindowsHidden);
        Assert.False(GptFactoryImageInspector.IsSingleSystemFactory(image));
    }

    [Fact]
    public void DamagedHeaderOrEntryArrayCrcIsRefused()
    {
        using var header = GptImage.AbImage();
        header.Position = 512 + 40;
        header.WriteByte(35);
        using var entries = GptImage.AbImage();
        entries.Position = 1024 + 56;
        entries.WriteByte((byte)'X');

        Assert.Contains("CRC32", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.Inspect(header)).Message);
        Assert.Contains("CRC32", Assert.Throws<InvalidDataException>(() => GptFactoryImageInspector.Inspect(entries)).Message);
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
        var length = WriteRecord(directory, 18, 2048, "\0");
        length += WriteRecord(directory[length..], 18, 2048, "\u0001");
        WriteRecord(directory[length..], 19, content.Length, fileName);
        System.Text.Encoding.ASCII.GetBytes(content).CopyTo(image, 19 * 2048);
        return new MemoryStream(image);
    }

    private static int WriteRecord(Span<byte> target, uint extent, int size, string name)
    {
        var length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
        target[0] = (byte)length;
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

        Assert.Equal("2.3.1-rc.2", await GalvirenInstalledVersionReader.ReadAsync(iso, iso.Length));
    }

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

        Assert.Null(await GalvirenInstalledVersionReader.ReadAsync(iso, 19 * 2048));
    }
}

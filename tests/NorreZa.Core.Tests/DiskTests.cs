/*
 * Tests the disk-level services against synthetic images. These are GPT A/B images from the
 * GptImage helper, a real ext4 file system made by mkfs.ext4, and a hand-built MBR appliance
 * image. The tests cover writing the inactive system slot, the provisioning vault, reading
 * screenshots, backing up and restoring the data partition, the update transfer, and boot-area
 * verification. Each test builds its own image in memory or in a temporary folder. The shared
 * Provisioning and MbrImage helpers supply envelopes and MBR layouts.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace NorreZa.Core.Tests;

internal static class Provisioning
{
    /// <summary>
    /// The "SLI1-" prefix is followed by 32 lowercase hex digits; an uppercase variant is refused
    /// in MalformedInstallationIdOrBlockIsRefused.
    /// </summary>
    public const string InstallationId = "SLI1-0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Every call uses a new Guid and an expiry one hour ahead, and the license text carries the
    /// same installation id.
    /// </summary>
    public static ProvisioningEnvelope Envelope(string installationId = InstallationId) =>
        new ActivationReservation(installationId, "LIC-1",
            $"GALVIREN-LICENSE-1\ninstallation_id={installationId}\nedition=lite\nsignature=placeholder\n",
            Guid.NewGuid(), DateTimeOffset.UtcNow.AddHours(1)).Envelope();
}

public class GptAbSlotUpdateTests
{
    private static string SlotImage(bool ext4, int seed)
    {
        // 1 MiB of data, written below into slot B, which spans LBA 8192 to 10240 (2048 sectors of
        // 512 bytes).
        var data = TestData.Random(1024 * 1024, seed);
        // Offsets 1080 and 1081 hold the ext4 superblock magic 0xEF53 in little-endian order
        // (superblock at 1024 plus offset 56). Clearing byte 1080 leaves 0xEF00, which is not
        // ext4.
        data[1080] = ext4 ? (byte)0x53 : (byte)0;
        data[1081] = 0xEF;
        var path = Path.Combine(TestData.TempDirectory(), "slot.img");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task InactiveSlotIsWrittenAndReadBack()
    {
        using var disk = GptImage.AbImage();
        var slot = SlotImage(ext4: true, seed: 30);

        // Booted from slot A, the plan targets slot B.
        var plan = GalvirenGptAbSlotUpdateService.InspectPlan(disk, disk.Length, GalvirenSystemSlot.A);
        var result = await GalvirenGptAbSlotUpdateService.WriteInactiveSlotAsync(slot, disk, disk.Length, GalvirenSystemSlot.A);

        Assert.Equal(GalvirenSystemSlot.B, plan.TargetSlot);
        Assert.Equal("galviren-b", result.NextBootEntry);
        Assert.Equal(TestData.Sha256(File.ReadAllBytes(slot)), result.Sha256);
        // Bytes 4,194,304 to 5,242,880 of the disk must equal the image exactly.
        Assert.Equal(File.ReadAllBytes(slot), disk.ToArray()[(8192 * 512)..(10240 * 512)]);
        // Seen from slot B, the next boot entry points back at slot A.
        Assert.Equal("galviren-a", GalvirenGptAbSlotUpdateService.InspectPlan(disk, disk.Length, GalvirenSystemSlot.B).NextBootEntry);
    }

    [Fact]
    public async Task SlotImageWithoutExt4OrUnequalSlotsIsRefused()
    {
        using var disk = GptImage.AbImage();
        // Snapshot taken so the test can prove a refused write changed nothing.
        var before = disk.ToArray();
        // A second disk whose system slots differ in size, which InspectPlan refuses.
        using var unequal = GptImage.AbImage(slotSectors: 1024);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            GalvirenGptAbSlotUpdateService.WriteInactiveSlotAsync(SlotImage(ext4: false, seed: 31), disk, disk.Length, GalvirenSystemSlot.A));
        Assert.Equal(before, disk.ToArray());
        Assert.Contains("SYSTEM_A és SYSTEM_B", Assert.Throws<InvalidDataException>(() =>
            GalvirenGptAbSlotUpdateService.InspectPlan(unequal, unequal.Length, GalvirenSystemSlot.A)).Message);
    }
}

public class GptProvisioningVaultTests
{
    [Fact]
    public async Task EnvelopeIsWrittenToVaultAndReadBack()
    {
        using var disk = GptImage.AbImage();
        var envelope = Provisioning.Envelope();

        await GptProvisioningVaultService.WriteProvisioningAsync(disk, disk.Length, envelope);
        var read = GptProvisioningVaultService.Read(disk, disk.Length);

        Assert.Equal(envelope, read);
        // Writing the vault also leaves the provisioning partition hidden from Windows.
        Assert.True(GptFactoryImageInspector.Inspect(disk).Layout.ProvisionIsWindowsHidden);
    }

    [Fact]
    public async Task MalformedInstallationIdOrBlockIsRefused()
    {
        using var disk = GptImage.AbImage();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            GptProvisioningVaultService.WriteProvisioningAsync(disk, disk.Length, Provisioning.Envelope("SLI1-0123456789ABCDEF0123456789abcdef")));
        // A valid block as text; each variant below alters it in one way: an extra trailing line,
        // a changed end marker, or a different magic.
        var valid = Encoding.UTF8.GetString(Provisioning.Envelope().Serialize());
        Assert.Throws<InvalidDataException>(() => ProvisioningEnvelope.Parse(Encoding.UTF8.GetBytes(valid + "format=1\n")));
        Assert.Throws<InvalidDataException>(() => ProvisioningEnvelope.Parse(Encoding.UTF8.GetBytes(valid.Replace("end=1", "end=0"))));
        Assert.Throws<InvalidDataException>(() => ProvisioningEnvelope.Parse(Encoding.UTF8.GetBytes(valid.Replace(ProvisioningEnvelope.Magic, "GALVIREN-PROVISION-2"))));
        // The vault still only holds its marker, so nothing was written.
        Assert.Throws<InvalidDataException>(() => GptProvisioningVaultService.Read(disk, disk.Length));
    }
}

public class GalvirenScreenshotArchiveTests
{
    /// <summary>A GPT disk whose GALVIREN_DATA partition is an ext4 file system made by mkfs.ext4 -d.</summary>
    private static string Disk(Action<string> fill)
    {
        var directory = TestData.TempDirectory();
        var content = Path.Combine(directory, "content");
        Directory.CreateDirectory(content);
        fill(content);
        var ext4 = Path.Combine(directory, "data.ext4");
        // Falls back to a PATH lookup when /sbin holds no mkfs.ext4.
        var mkfs = File.Exists("/sbin/mkfs.ext4") ? "/sbin/mkfs.ext4" : "mkfs.ext4";
        // -q is quiet, -F forces writing to a regular file, -d fills the file system from the
        // folder, and 4M sets the size.
        using (var process = Process.Start(new ProcessStartInfo(mkfs, ["-q", "-F", "-t", "ext4", "-d", content, ext4, "4M"]) { RedirectStandardError = true })!)
        {
            process.WaitForExit();
            // On failure, mkfs's error output becomes the assertion message.
            Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        }

        var disk = Path.Combine(directory, "disk.img");
        using var stream = File.Create(disk);
        // An 8 MiB GPT disk with one hidden basic-data partition at LBA 2048 spanning 8192
        // sectors, exactly the 4 MiB ext4 file.
        GptImage.Write(stream, 8 * 1024 * 1024, [new GptImage.Part("GALVIREN_DATA", GptImage.BasicData, 2048, 8192, GptImage.Hidden)]);
        // 2048 × 512 = 1,048,576 bytes, the start of GALVIREN_DATA.
        stream.Position = 2048 * 512;
        stream.Write(File.ReadAllBytes(ext4));
        return disk;
    }

    private static void Picture(string directory, string name, byte[] bytes, DateTime modifiedUtc)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, bytes);
        // The modification time is what the reader reports as ModifiedAtUtc.
        File.SetLastWriteTimeUtc(path, modifiedUtc);
    }

    [Fact]
    public void ScreenshotsAreListedNewestFirstAndRead()
    {
        // 300 KiB spans many ext4 blocks, so reading it tests more than a single block.
        var large = TestData.Random(300 * 1024, 40);
        var disk = Disk(content =>
        {
            var shots = Path.Combine(content, "screenshots");
            Directory.CreateDirectory(shots);
            Picture(shots, "old.png", [1, 2, 3], new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // The uppercase extension still counts as a screenshot.
            Picture(shots, "new.JPG", large, new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            Picture(shots, "notes.txt", [4], new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc));
            Picture(shots, "empty.bmp", [], new DateTime(2026, 7, 1, 0, 0, 0, DateTimeKind.Utc));
        });
        using var stream = File.OpenRead(disk);

        var list = GalvirenScreenshotArchiveReader.List(stream, stream.Length);

        Assert.Equal(["new.JPG", "old.png"], list.Select(item => item.FileName));
        Assert.Equal(new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero), list[0].ModifiedAtUtc);
        Assert.Equal(large, GalvirenScreenshotArchiveReader.Read(stream, stream.Length, list[0]));
        Assert.Equal([1, 2, 3], GalvirenScreenshotArchiveReader.Read(stream, stream.Length, list[1]));
        // A length that no longer matches the stored file makes Read refuse.
        Assert.Throws<InvalidDataException>(() => GalvirenScreenshotArchiveReader.Read(stream, stream.Length, list[1] with { Length = 4 }));
    }

    [Fact]
    public void MissingFolderGivesEmptyListAndNonExt4DataIsRefused()
    {
        // The file system has no screenshots folder, which yields an empty list rather than an
        // error.
        var disk = Disk(content => File.WriteAllText(Path.Combine(content, "readme.txt"), "x"));
        using var stream = File.Open(disk, FileMode.Open, FileAccess.ReadWrite);

        Assert.Empty(GalvirenScreenshotArchiveReader.List(stream, stream.Length));
        // Byte 1080 of the partition is the low byte of the ext4 magic; zeroing it makes the
        // partition non-ext4.
        stream.Position = 2048 * 512 + 1080;
        stream.WriteByte(0);
        Assert.Throws<InvalidDataException>(() => GalvirenScreenshotArchiveReader.List(stream, stream.Length));
    }
}

/// <summary>
/// A 4 MiB MBR appliance image: boot code, GALVIREN_DATA (type 0x83, ext4 magic) at LBA 2048 and
/// the provisioning partition (type 0xDA, vault marker) at LBA 4096, each 1 MiB.
/// </summary>
internal static class MbrImage
{
    public static byte[] Create(int seed)
    {
        // 4 MiB of filler data, so any region the code under test fails to handle shows up as a
        // mismatch.
        var image = TestData.Random(4 * 1024 * 1024, seed);
        // Bytes 446 to 509 are the four 16-byte MBR partition entries; clearing them leaves only
        // the two written below.
        image.AsSpan(446, 64).Clear();
        Entry(image, 0, 0x83, 2048, 2048);
        Entry(image, 1, 0xDA, 4096, 2048);
        // 0x55 0xAA at bytes 510 and 511 is the MBR boot signature.
        image[510] = 0x55;
        image[511] = 0xAA;
        // ext4 magic in the superblock of the data partition, at 1,048,576 + 1080.
        image[2048 * 512 + 1080] = 0x53;
        image[2048 * 512 + 1081] = 0xEF;
        // The vault marker goes at the first byte of the provisioning partition, 4096 × 512 =
        // 2,097,152.
        Encoding.ASCII.GetBytes(ProvisioningEnvelope.Magic).CopyTo(image, 4096 * 512);
        image.AsSpan(4096 * 512 + 20, 512).Clear();
        return image;
    }

    /// <summary>
    /// Follows the MBR entry layout: type byte at 4, start LBA at 8 and sector count at 12, both
    /// little-endian. Status and CHS bytes stay zero from the earlier clear.
    /// </summary>
    private static void Entry(byte[] image, int slot, byte type, uint lba, uint sectors)
    {
        var entry = image.AsSpan(446 + slot * 16, 16);
        entry[4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], lba);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], sectors);
    }

    public static string Save(byte[] image)
    {
        var path = Path.Combine(TestData.TempDirectory(), "appliance.img");
        File.WriteAllBytes(path, image);
        return path;
    }
}

public class GalvirenDataPartitionServiceTests
{
    [Fact]
    public async Task DataIsBackedUpRestoredAndProvisioned()
    {
        var image = MbrImage.Create(50);
        // Seed 50 is the new image; the disk starts from seed 51, so its data partition differs
        // from the image.
        var imagePath = MbrImage.Save(image);
        using var disk = new MemoryStream(MbrImage.Create(51));
        var backupPath = Path.Combine(TestData.TempDirectory(), "backup", "data.bin");

        var layout = await GalvirenDataPartitionService.InspectImageAsync(imagePath);
        var backup = await GalvirenDataPartitionService.BackupAsync(disk, disk.Length, backupPath);
        // The old data partition, LBA 2048 to 4096 (1 MiB), which must survive the reflash.
        var preserved = disk.ToArray()[(2048 * 512)..(4096 * 512)];
        // Replacing the disk contents with the image stands in for flashing the new release.
        disk.SetLength(0);
        disk.Write(image);
        Assert.True(await GalvirenDataPartitionService.VerifySystemAreaAsync(imagePath, disk, disk.Length));
        // Right after flashing, the data area still equals the image; after the restore at 802 it
        // no longer does.
        Assert.True(await GalvirenDataPartitionService.VerifyGalvirenDataMatchesImageAsync(imagePath, disk, disk.Length));
        await GalvirenDataPartitionService.RestoreAsync(disk, disk.Length, backup!);
        await GalvirenDataPartitionService.WriteProvisioningAsync(disk, disk.Length, Provisioning.Envelope());

        // Partition indexes count from 1 in table order.
        Assert.Equal((1, 2), (layout.GalvirenDataPartition.Index, layout.ProvisionPartition.Index));
        Assert.Equal(preserved, disk.ToArray()[(2048 * 512)..(4096 * 512)]);
        Assert.False(await GalvirenDataPartitionService.VerifyGalvirenDataMatchesImageAsync(imagePath, disk, disk.Length));
        // The envelope is read from the first 64 KiB of the provisioning partition.
        Assert.Equal(Provisioning.InstallationId, ProvisioningEnvelope.Parse(disk.ToArray().AsSpan(4096 * 512, 64 * 1024)).InstallationId);
    }

    [Fact]
    public async Task ChangedBackupOrSystemAreaIsCaught()
    {
        var image = MbrImage.Create(52);
        var imagePath = MbrImage.Save(image);
        using var disk = new MemoryStream(image.ToArray());
        var backup = (await GalvirenDataPartitionService.BackupAsync(disk, disk.Length, Path.Combine(TestData.TempDirectory(), "data.bin")))!;
        var bytes = File.ReadAllBytes(backup.BackupPath);
        // Flipping one bit in the backup file must make the restore refuse.
        bytes[7] ^= 1;
        File.WriteAllBytes(backup.BackupPath, bytes);
        // Offset 300 lies in the boot code, before the partition table at 446, so the system-area
        // check must fail.
        disk.Position = 300;
        disk.WriteByte((byte)(image[300] ^ 1));

        await Assert.ThrowsAsync<InvalidDataException>(() => GalvirenDataPartitionService.RestoreAsync(disk, disk.Length, backup));
        Assert.False(await GalvirenDataPartitionService.VerifySystemAreaAsync(imagePath, disk, disk.Length));
    }

    [Fact]
    public async Task TwoExt4CandidatesAreAmbiguous()
    {
        var image = MbrImage.Create(53);
        // A second ext4 magic in the provisioning partition makes two candidates for
        // GALVIREN_DATA.
        image[4096 * 512 + 1080] = 0x53;
        image[4096 * 512 + 1081] = 0xEF;

        await Assert.ThrowsAsync<InvalidDataException>(() => GalvirenDataPartitionService.InspectImageAsync(MbrImage.Save(image)));
    }
}

public class GalvirenUpdateTransferServiceTests
{
    [Fact]
    public async Task ExistingDataIsRestoredIntoTheVerifiedLayout()
    {
        var image = MbrImage.Create(60);
        var imagePath = MbrImage.Save(image);
        using var disk = new MemoryStream(MbrImage.Create(61));
        var backup = (await GalvirenDataPartitionService.BackupAsync(disk, disk.Length, Path.Combine(TestData.TempDirectory(), "data.bin")))!;
        var preserved = File.ReadAllBytes(backup.BackupPath);
        var layout = await GalvirenDataPartitionService.InspectImageAsync(imagePath);
        disk.SetLength(0);
        disk.Write(image);
        var reports = new List<double>();

        Assert.True(await GalvirenUpdateTransferService.VerifySystemAreaAsync(imagePath, disk, disk.Length, layout.GalvirenDataPartition));
        await GalvirenUpdateTransferService.RestoreExistingDataAsync(disk, disk.Length, backup, layout.GalvirenDataPartition, new SyncProgress<double>(reports.Add));

        Assert.Equal(preserved, disk.ToArray()[(2048 * 512)..(4096 * 512)]);
        // Progress ends at 100 and never decreases.
        Assert.Equal(100, reports[^1]);
        Assert.Equal(reports.OrderBy(value => value), reports);
    }

    [Fact]
    public async Task ShiftedLayoutIsRefused()
    {
        var image = MbrImage.Create(62);
        var imagePath = MbrImage.Save(image);
        using var disk = new MemoryStream(image.ToArray());
        var backup = (await GalvirenDataPartitionService.BackupAsync(disk, disk.Length, Path.Combine(TestData.TempDirectory(), "data.bin")))!;
        // The expected partition is moved 8 sectors later than the real one, so the restore and
        // the system-area check must both refuse it.
        var expected = (await GalvirenDataPartitionService.InspectImageAsync(imagePath)).GalvirenDataPartition with { FirstLba = 2056 };

        await Assert.ThrowsAsync<InvalidDataException>(() => GalvirenUpdateTransferService.RestoreExistingDataAsync(disk, disk.Length, backup, expected));
        Assert.False(await GalvirenUpdateTransferService.VerifySystemAreaAsync(imagePath, disk, disk.Length, expected));
    }
}

public class RawImageBootAreaVerifierTests
{
    [Fact]
    public void MatchingBootAreaPassesAndOneDifferentByteIsReported()
    {
        var image = MbrImage.Create(70);
        using var source = new MemoryStream(image);
        using var disk = new MemoryStream(image.ToArray());

        // Identical copies give false. The byte at 1,500,000 changed below lies inside
        // GALVIREN_DATA (1,048,576 to 2,097,151). It still throws with its offset and is left
        // unrepaired, as the last assertion shows.
        Assert.False(RawImageBootAreaVerifier.VerifyAndRepair(source, disk, image.Length, disk.Length));

        disk.Position = 1_500_000;
        disk.WriteByte((byte)(image[1_500_000] ^ 0xFF));
        var mismatch = Assert.Throws<InvalidDataException>(() => RawImageBootAreaVerifier.VerifyAndRepair(source, disk, image.Length, disk.Length));
        Assert.Contains("offset=1500000", mismatch.Message);
        Assert.Equal((byte)(image[1_500_000] ^ 0xFF), disk.ToArray()[1_500_000]);
    }
}

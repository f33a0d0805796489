/*
 * Exercises the three downloaders against an in-memory ServedFiles server, with a fresh temporary
 * cache directory for each test. Where needed, a test seeds the cache with partial, segment or
 * finished files, calls DownloadAsync, and then checks three things: the returned file's bytes,
 * the requests the server recorded, and which cache files remain. The release tests cover ranged
 * segment downloads, resuming, hash refusal, a server without range support and cache hits. The
 * slot and factory tests cover rebuilding images from a chunk index and the legacy single-image
 * path, including resume from a partial. Progress reports are gathered into a list, and the last
 * one must equal the full size.
 */
namespace NorreZa.Core.Tests;

public class ReleaseDownloadTests
{
    private const string IsoUrl = "https://cdn.test/galviren-lite-1.2.0.iso";

    /// <summary>
    /// Builds a release manifest for the bytes served at IsoUrl, with size set to data.Length. The
    /// hash defaults to the true SHA-256 of data, so verification fails only when a test passes an
    /// explicit sha256.
    /// </summary>
    private static ReleaseManifest Manifest(byte[] data, string? sha256 = null) => new(
        1, "lite", "1.2.0", "galviren-lite-1.2.0.iso", new Uri(IsoUrl), data.Length,
        sha256 ?? TestData.Sha256(data), "1.0.0", "RSA-PSS-SHA256", Convert.ToBase64String(new byte[256]));

    [Fact]
    public async Task DownloadsThroughRangesAndResumesSegmentOnDisk()
    {
        // Uses 16 MiB + 10 = 16777226 bytes of seeded random data, which serves both as the served
        // content and as the expected result.
        var data = TestData.Random(16 * 1024 * 1024 + 10, 1);
        var server = new ServedFiles { Files = { [IsoUrl] = data } };
        var cache = TestData.TempDirectory();
        var partial = Path.Combine(cache, "galviren-lite-1.2.0.iso.partial");
        // Simulates an interrupted first segment: the segment00 file beside the .partial path
        // already holds bytes 0..999, so the download should continue at offset 1000.
        File.WriteAllBytes(partial + ".segment00", data[..1000]);
        var reports = new List<DownloadProgress>();

        var path = await new ReleaseDownloader(server.Client()).DownloadAsync(Manifest(data), cache, new SyncProgress<DownloadProgress>(reports.Add));

        Assert.Equal(data, File.ReadAllBytes(path));
        // A request starting at 1000 proves the segment was resumed. The next assertion forbids
        // any bounded range from 0, so those first 1000 bytes were not fetched again.
        Assert.Contains(server.Requests, request => request.Range is { From: 1000 });
        Assert.DoesNotContain(server.Requests, request => request.Range is { From: 0, To: > 0 });
        // After a successful download the segment file must be gone.
        Assert.False(File.Exists(partial + ".segment00"));
        // The final progress report must count every byte, including the 1000 that were already on
        // disk.
        Assert.Equal(data.Length, reports[^1].DownloadedBytes);
    }

    [Fact]
    public async Task WrongHashIsRefusedAndPartialRemoved()
    {
        var data = TestData.Random(16 * 1024 * 1024 + 10, 2);
        var server = new ServedFiles { Files = { [IsoUrl] = data } };
        var cache = TestData.TempDirectory();

        // A hash of 64 zeros cannot match the random data, so verification throws. The cache must
        // then hold no files at all: no image, partial or segment.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new ReleaseDownloader(server.Client()).DownloadAsync(Manifest(data, new string('0', 64)), cache));

        Assert.Empty(Directory.GetFiles(cache));
    }

    [Fact]
    public async Task ServerWithoutRangesFallsBackToOneSequentialStream()
    {
        var data = TestData.Random(16 * 1024 * 1024 + 10, 3);
        // With SupportsRanges false, exactly two requests in total may reach the server.
        var server = new ServedFiles { Files = { [IsoUrl] = data }, SupportsRanges = false };
        var cache = TestData.TempDirectory();

        var path = await new ReleaseDownloader(server.Client()).DownloadAsync(Manifest(data), cache);

        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(2, server.Requests.Count);
    }

    [Fact]
    public async Task ServerErrorOnResumeKeepsPartial()
    {
        var data = TestData.Random(4096, 5);
        var cache = TestData.TempDirectory();
        var partial = Path.Combine(cache, "galviren-lite-1.2.0.iso.partial");
        // Seeds a plain .partial with the first 1000 bytes. The server has no files, so the resume
        // request fails with HttpRequestException, and the partial must survive byte for byte for
        // a later retry.
        File.WriteAllBytes(partial, data[..1000]);

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new ReleaseDownloader(new ServedFiles().Client()).DownloadAsync(Manifest(data), cache));

        Assert.Equal(data[..1000], File.ReadAllBytes(partial));
    }

    [Fact]
    public async Task VerifiedFileInCacheIsReturnedWithoutRequest()
    {
        var data = TestData.Random(4096, 4);
        var server = new ServedFiles();
        var cache = TestData.TempDirectory();
        // The finished file carries the manifest's file name and matching content, so
        // DownloadAsync must return it without sending any request.
        File.WriteAllBytes(Path.Combine(cache, "galviren-lite-1.2.0.iso"), data);

        await new ReleaseDownloader(server.Client()).DownloadAsync(Manifest(data), cache);

        Assert.Empty(server.Requests);
    }
}

public class GptSlotDownloadTests
{
    private const string IndexUrl = "https://cdn.test/slots/index.json";
    private const string ChunkBase = "https://cdn.test/chunks/";

    /// <summary>
    /// Builds a chunked slot manifest. Fields that only the legacy form uses are null!, and
    /// slotSize fills both size positions. The index size and hash come from the served index
    /// bytes, so they verify unless a test overrides them with a with expression.
    /// </summary>
    private static GptSlotManifest Chunked(byte[] index, long slotSize) => new(
        3, "lite", "2.0.0", "gpt-ab-v1", GptSlotManifest.CurrentArtifact, null!, null!, slotSize, null!, slotSize,
        new Uri(IndexUrl), index.Length, TestData.Sha256(index), "1.0.0", "RSA-PSS-SHA256", "");

    [Fact]
    public async Task RebuildsSlotAFromChunkIndex()
    {
        var slotA = TestData.Random(2 * 1024 * 1024 + 512, 10);
        var slotB = TestData.Random(2 * 1024 * 1024 + 512, 11);
        var server = new ServedFiles();
        // Serves one index that lists both slots, plus their chunks under ChunkBase; the call
        // below asks only for slot A.
        var index = TestData.ServeChunkedIndex(server, IndexUrl, ChunkBase, ("A", slotA), ("B", slotB));
        var cache = TestData.TempDirectory();

        var path = await new GptSlotDownloader(server.Client()).DownloadAsync(Chunked(index, slotA.Length), GalvirenSystemSlot.A, cache);

        Assert.Equal(slotA, File.ReadAllBytes(path));
        // The output name is formed from the version and the slot letter.
        Assert.EndsWith("GalvirenLite-2.0.0-system-A.img", path);
        // A second call finds the verified image and sends no request.
        server.Requests.Clear();
        await new GptSlotDownloader(server.Client()).DownloadAsync(Chunked(index, slotA.Length), GalvirenSystemSlot.A, cache);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task ChunkWhoseBytesDoNotMatchItsHashIsRefused()
    {
        var slotA = TestData.Random(2 * 1024 * 1024, 12);
        var server = new ServedFiles();
        var index = TestData.ServeChunkedIndex(server, IndexUrl, ChunkBase, ("A", slotA));
        // Picks the first chunk URL and copies its array before flipping a byte, so the change
        // stays within this served entry. The chunk hashes in the index were computed earlier from
        // the original bytes.
        var chunkUrl = server.Files.Keys.First(url => url.StartsWith(ChunkBase));
        server.Files[chunkUrl] = server.Files[chunkUrl].ToArray();
        // Inverting the fifth-from-last byte keeps the chunk's length but no longer matches the
        // SHA-256 listed for it.
        server.Files[chunkUrl][^5] ^= 0xFF;
        var cache = TestData.TempDirectory();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new GptSlotDownloader(server.Client()).DownloadAsync(Chunked(index, slotA.Length), GalvirenSystemSlot.A, cache));

        Assert.DoesNotContain(Directory.GetFiles(cache), file => file.EndsWith(".img") || file.EndsWith(".partial"));
    }

    [Fact]
    public async Task IndexOfOtherSizeOrHashIsRefused()
    {
        var slotA = TestData.Random(1024 * 1024, 13);
        var server = new ServedFiles();
        var index = TestData.ServeChunkedIndex(server, IndexUrl, ChunkBase, ("A", slotA));
        var manifest = Chunked(index, slotA.Length);

        // Each call uses its own temporary cache, so no earlier file can satisfy the request. The
        // first two calls alter the declared index size by one byte and the index hash; the third
        // asks for slot B, which this index does not list.
        await Assert.ThrowsAsync<InvalidDataException>(() => new GptSlotDownloader(server.Client())
            .DownloadAsync(manifest with { ChunkIndexSize = index.Length - 1 }, GalvirenSystemSlot.A, TestData.TempDirectory()));
        await Assert.ThrowsAsync<InvalidDataException>(() => new GptSlotDownloader(server.Client())
            .DownloadAsync(manifest with { ChunkIndexSha256 = new string('a', 64) }, GalvirenSystemSlot.A, TestData.TempDirectory()));
        await Assert.ThrowsAsync<InvalidDataException>(() => new GptSlotDownloader(server.Client())
            .DownloadAsync(manifest, GalvirenSystemSlot.B, TestData.TempDirectory()));
    }

    [Fact]
    public async Task LegacySingleImageResumesFromPartial()
    {
        const string url = "https://cdn.test/slot.img";
        var data = TestData.Random(3 * 1024 * 1024, 14);
        var server = new ServedFiles { Files = { [url] = data } };
        var cache = TestData.TempDirectory();
        // A legacy partial named after file_name holds the first 5000 bytes, so exactly one
        // request must follow, ranged from offset 5000.
        File.WriteAllBytes(Path.Combine(cache, "slot.img.partial"), data[..5000]);
        // Format 2 legacy manifest: the URL, size and hash describe the whole image, while the
        // chunk index fields are null! or 0.
        var manifest = new GptSlotManifest(2, "lite", "2.0.0", "gpt-ab-v1", GptSlotManifest.LegacyArtifact, "slot.img",
            new Uri(url), data.Length, TestData.Sha256(data), data.Length, null!, 0, null!, "1.0.0", "RSA-PSS-SHA256", "");

        var path = await new GptSlotDownloader(server.Client()).DownloadAsync(manifest, cache);

        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(5000, server.Requests.Single().Range!.From);

        // A partial that already holds every byte (a stop before the rename) is verified and kept.
        File.Move(path, path + ".partial");
        Assert.Equal(data, File.ReadAllBytes(await new GptSlotDownloader(server.Client()).DownloadAsync(manifest, cache)));
    }
}

public class GptFactoryDownloadTests
{
    private const string IndexUrl = "https://cdn.test/factory/index.json";
    private const string ChunkBase = "https://cdn.test/factory/chunks";

    [Fact]
    public async Task RebuildsChunkedFactoryImage()
    {
        var image = TestData.Random(3 * 1024 * 1024 + 100, 20);
        var server = new ServedFiles();
        var index = TestData.ServeChunkedIndex(server, IndexUrl, ChunkBase + "/", ("factory", image));
        // The chunked factory manifest carries both the full image size and hash and the index
        // size and hash.
        var manifest = new GptFactoryManifest(4, "lite", "2.0.0", "gpt-ab-v1", GptFactoryManifest.CurrentArtifact, "factory.img",
            null, image.Length, TestData.Sha256(image), new Uri(IndexUrl), index.Length, TestData.Sha256(index),
            "1.0.0", "RSA-PSS-SHA256", "");
        var reports = new List<DownloadProgress>();

        var path = await new GptFactoryDownloader(server.Client()).DownloadAsync(manifest, TestData.TempDirectory(), new SyncProgress<DownloadProgress>(reports.Add));

        Assert.Equal(image, File.ReadAllBytes(path));
        // The last progress report must equal the image length, not the index size.
        Assert.Equal(image.Length, reports[^1].DownloadedBytes);
    }

    [Fact]
    public async Task LegacyImageWithWrongHashIsRefusedAndRemoved()
    {
        const string url = "https://cdn.test/factory.img";
        var image = TestData.Random(1024 * 1024, 21);
        var server = new ServedFiles { Files = { [url] = image } };
        var cache = TestData.TempDirectory();
        // Local builder for a format 3 legacy manifest that differs only in the expected hash; its
        // chunk index fields are null and 0.
        GptFactoryManifest Legacy(string sha) => new(3, "lite", "2.0.0", "gpt-ab-v1", GptFactoryManifest.LegacyArtifact, "factory.img",
            new Uri(url), image.Length, sha, null, 0, null, "1.0.0", "RSA-PSS-SHA256", "");

        // The refused attempt must leave the cache empty, and the correct download that follows
        // into the same cache must still succeed.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new GptFactoryDownloader(server.Client()).DownloadAsync(Legacy(new string('0', 64)), cache));
        Assert.Empty(Directory.GetFiles(cache));

        var path = await new GptFactoryDownloader(server.Client()).DownloadAsync(Legacy(TestData.Sha256(image)), cache);
        Assert.Equal(image, File.ReadAllBytes(path));

        // Renaming the finished image back to .partial checks that a complete partial is returned
        // with identical bytes.
        File.Move(path, path + ".partial");
        Assert.Equal(image, File.ReadAllBytes(await new GptFactoryDownloader(server.Client()).DownloadAsync(Legacy(TestData.Sha256(image)), cache)));
    }
}

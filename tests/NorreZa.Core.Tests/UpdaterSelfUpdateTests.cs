using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NorreZa.Core.Tests;

public class UpdaterSelfUpdateTests
{
    private const string ManifestUrl = "https://updates.test/dradadex/latest.json";
    private const string PackageUrl = "https://updates.test/dradadex/DradaDex-1.4.0.zip";
    /// <summary>
    /// One key per test run signs every manifest, and its public PEM is what the client verifies
    /// against.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    private static byte[] Package(params string[] names)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposal must come
        // first so the central directory is written before ToArray.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var name in names)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes("content of " + name));
            }
        }
        return output.ToArray();
    }

    /// <summary>Builds the manifest JSON, signed with the test key over its canonical payload.</summary>
    private static string SignedJson(string version, byte[] package, Func<string, string>? tamper = null)
    {
        // The signature field stays empty here because only CanonicalPayload is signed; the JSON
        // below must repeat the same field values or verification fails.
        var manifest = new UpdaterSelfUpdateManifest(1, "DradaDex", version, "DradaDex-" + version + ".zip", new Uri(PackageUrl),
            package.Length, TestData.Sha256(package), "win-x64", "RSA-PSS-SHA256", "");
        var signature = Convert.ToBase64String(Key.SignData(manifest.CanonicalPayload(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        var json = $$"""
            {"format":1,"product":"DradaDex","version":"{{version}}","file_name":"{{manifest.FileName}}","download_url":"{{PackageUrl}}",
             "size":{{package.Length}},"sha256":"{{manifest.Sha256}}","platform":"win-x64","signature_algorithm":"RSA-PSS-SHA256","signature":"{{signature}}"}
            """;
        // Tampering runs after signing, so any edit yields a manifest whose signature no longer
        // covers its text.
        return tamper is null ? json : tamper(json);
    }

    private static UpdaterSelfUpdateClient Client(string json, byte[] package) =>
        new(new ServedFiles { Files = { [ManifestUrl] = Encoding.UTF8.GetBytes(json), [PackageUrl] = package } }.Client());

    [Fact]
    public async Task NewerSignedManifestIsDownloadedVerifiedAndExtracted()
    {
        var package = Package("DradaDex.exe", "assistant-config.json", "release-public.pem", "lib/helper.dll");
        var client = Client(SignedJson("1.4.0", package), package);

        var manifest = await client.CheckAsync(new Uri(ManifestUrl), Key.ExportSubjectPublicKeyInfoPem(), new Version(1, 3, 9));
        Assert.NotNull(manifest);
        var cache = TestData.TempDirectory();
        var zip = await client.DownloadVerifiedPackageAsync(manifest, cache);
        var staging = Path.Combine(cache, "staging");
        UpdaterSelfUpdatePackageExtractor.Extract(zip, staging);

        Assert.Equal("content of lib/helper.dll", File.ReadAllText(Path.Combine(staging, "lib", "helper.dll")));
        // The package is saved in the cache under the manifest's file name.
        Assert.Equal(Path.Combine(cache, "DradaDex-1.4.0.zip"), zip);
    }

    [Theory]
    [InlineData("1.4.0", 1, 4, 0)]
    [InlineData("1.4.0-rc.1", 1, 4, 0)]
    [InlineData("1.3.5", 1, 4, 0)]
    public async Task ManifestNotNewerGivesNull(string offered, int major, int minor, int build)
    {
        var package = Package("DradaDex.exe");
        var client = Client(SignedJson(offered, package), package);

        Assert.Null(await client.CheckAsync(new Uri(ManifestUrl), Key.ExportSubjectPublicKeyInfoPem(), new Version(major, minor, build)));
    }

    [Fact]
    public async Task BadSignatureOrUnknownFieldOrPlainHttpThrows()
    {
        var package = Package("DradaDex.exe");
        var pem = Key.ExportSubjectPublicKeyInfoPem();
        var otherKey = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(SignedJson("1.4.0", package), package).CheckAsync(new Uri(ManifestUrl), otherKey, new Version(1, 0)));
        // Changing the platform after signing must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(SignedJson("1.4.0", package, json => json.Replace("win-x64", "win-arm64")), package).CheckAsync(new Uri(ManifestUrl), pem, new Version(1, 0)));
        // A leading '*' is not valid Base64, so the signature cannot even be decoded.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(SignedJson("1.4.0", package, json => json.Replace("\"signature\":\"", "\"signature\":\"*")), package).CheckAsync(new Uri(ManifestUrl), pem, new Version(1, 0)));
        // An extra "channel" field is rejected even though every signed field is unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(SignedJson("1.4.0", package, json => json.Replace("{\"format\"", "{\"channel\":\"beta\",\"format\"")), package).CheckAsync(new Uri(ManifestUrl), pem, new Version(1, 0)));
        // The same manifest fetched over plain http is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(SignedJson("1.4.0", package), package).CheckAsync(new Uri("http://updates.test/dradadex/latest.json"), pem, new Version(1, 0)));
    }

    [Fact]
    public async Task PackageWithOtherHashIsNotKept()
    {
        var package = Package("DradaDex.exe", "assistant-config.json", "release-public.pem");
        var client = Client(SignedJson("1.4.0", package), package);
        var manifest = (await client.CheckAsync(new Uri(ManifestUrl), Key.ExportSubjectPublicKeyInfoPem(), new Version(1, 0)))!;
        var cache = TestData.TempDirectory();

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.DownloadVerifiedPackageAsync(manifest with { Sha256 = new string('1', 64) }, cache));
        Assert.Empty(Directory.GetFiles(cache));
    }

    [Fact]
    public void ExtractorRefusesEscapingPathsAndMissingRequiredFiles()
    {
        var directory = TestData.TempDirectory();
        var escaping = Path.Combine(directory, "escaping.zip");
        File.WriteAllBytes(escaping, Package("DradaDex.exe", "assistant-config.json", "release-public.pem", "../outside.txt"));
        var incomplete = Path.Combine(directory, "incomplete.zip");
        File.WriteAllBytes(incomplete, Package("DradaDex.exe", "assistant-config.json"));

        Assert.Throws<InvalidDataException>(() => UpdaterSelfUpdatePackageExtractor.Extract(escaping, Path.Combine(directory, "a")));
        // The escaping entry must fail without anything being written beside the target directory.
        Assert.False(File.Exists(Path.Combine(directory, "outside.txt")));
        var missing = Assert.Throws<InvalidDataException>(() => UpdaterSelfUpdatePackageExtractor.Extract(incomplete, Path.Combine(directory, "b")));
        // The missing required entry is named in the error.
        Assert.Contains("release-public.pem", missing.Message);
    }
}

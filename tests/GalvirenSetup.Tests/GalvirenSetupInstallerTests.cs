/*
 * Tests GalvirenSetupInstaller against files served from memory. The manifest is signed per run
 * with a fresh 2048-bit RSA key, and that key's public PEM is handed to the installer as its
 * embedded key. One test runs a successful install and checks the installed files, the state file
 * and the ordered progress messages. Another covers the rollback after a cancellation, and another
 * the refusal of bad folders, channels or keys before any folder is made. The last confines
 * relative paths with ResolveInside. The shared static Key lets every Release() signature verify
 * against Key's PEM.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GalvirenSetup.Windows;
using NorreZa.Core;
using NorreZa.Core.Tests;

namespace GalvirenSetup.Tests;

public class GalvirenSetupInstallerTests
{
    private const string ManifestUrl = "https://updates.test/dradadex/latest.json";
    /// <summary>
    /// Must equal the download_url written into the served manifest, or the package is not found.
    /// </summary>
    private const string PackageUrl = "https://updates.test/dradadex/DradaDex-3.1.0.zip";
    /// <summary>
    /// Created once and shared, so signatures made in Release() match the PEM passed to each
    /// installer.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    private static SetupOptions Options(string directory) => new(directory, true, true, false);

    /// <summary>
    /// Records every message and lets a test react to one by its text, as the cancellation test
    /// does.
    /// </summary>
    private static IProgress<SetupProgress> Progress(List<string> messages, Action<string>? onMessage = null) =>
        new SyncProgress<SetupProgress>(value => { messages.Add(value.Message); onMessage?.Invoke(value.Message); });

    /// <summary>Serves a signed manifest of version 3.1.0 and its package.</summary>
    private static HttpClient Release()
    {
        byte[] package;
        using (var output = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal must
            // come before ToArray, because it writes the archive's central directory.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var name in new[] { "DradaDex.exe", "assistant-config.json", "release-public.pem", "runtimes/native.dll" })
                {
                    using var entry = zip.CreateEntry(name).Open();
                    // Each entry holds "new " plus its name, so tests can tell installed files
                    // from older ones.
                    entry.Write(Encoding.UTF8.GetBytes("new " + name));
                }
            }
            package = output.ToArray();
        }
        // The record is built with an empty signature only to produce the bytes to sign. The size
        // and hash describe this exact package, and the JSON below repeats the same values, so the
        // signature verifies.
        var manifest = new UpdaterSelfUpdateManifest(1, "DradaDex", "3.1.0", "DradaDex-3.1.0.zip", new Uri(PackageUrl),
            package.Length, TestData.Sha256(package), "win-x64", "RSA-PSS-SHA256", "");
        var signature = Convert.ToBase64String(Key.SignData(manifest.CanonicalPayload(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        // $$ makes single braces plain JSON text and {{ }} the interpolation holes.
        var json = $$"""
            {"format":1,"product":"DradaDex","version":"3.1.0","file_name":"DradaDex-3.1.0.zip","download_url":"{{PackageUrl}}",
             "size":{{package.Length}},"sha256":"{{manifest.Sha256}}","platform":"win-x64","signature_algorithm":"RSA-PSS-SHA256","signature":"{{signature}}"}
            """;
        return new ServedFiles { Files = { [ManifestUrl] = Encoding.UTF8.GetBytes(json), [PackageUrl] = package } }.Client();
    }

    [Fact]
    public async Task InstallPlacesVerifiedPackageAndRecordsState()
    {
        // A subfolder that does not exist yet, so the install must create it.
        var root = Path.Combine(TestData.TempDirectory(), "DradaDex");
        var messages = new List<string>();
        using var installer = new GalvirenSetupInstaller(Release(), ManifestUrl, Key.ExportSubjectPublicKeyInfoPem());

        var result = await installer.InstallAsync(Options(root), Progress(messages), CancellationToken.None);

        Assert.Equal("3.1.0", result.Version);
        Assert.Equal(Path.Combine(root, "DradaDex.exe"), result.UpdaterPath);
        Assert.Equal("new runtimes/native.dll", File.ReadAllText(Path.Combine(root, "runtimes", "native.dll")));
        var state = File.ReadAllText(Path.Combine(root, "galviren-setup-state.json"));
        Assert.Contains("\"UpdaterVersion\":\"3.1.0\"", state);
        Assert.Contains("DradaDex.exe", state);
        // Distinct keeps first-occurrence order, so this checks the order of steps while allowing
        // a message to be reported more than once.
        Assert.Equal(
            ["Legfrissebb DradaDex ellenőrzése...", "DradaDex 3.1.0 letöltése...", "Csomag ellenőrizve. Kicsomagolás...",
             "Telepítési hely előkészítése...", "DradaDex telepítése...", "Windows integráció beállítása...", "Telepítés kész"],
            messages.Distinct());
        // Without a Windows registry and shell each integration step only warns.
        Assert.Contains(result.Warnings, warning => warning.StartsWith("A Windows Alkalmazások eltávolítási bejegyzése nem készült el: "));
        Assert.Contains(result.Warnings, warning => warning.StartsWith("Az asztali parancsikon nem készült el: "));
    }

    [Fact]
    public async Task CancelledInstallPutsBackWhatItChanged()
    {
        var root = Path.Combine(TestData.TempDirectory(), "DradaDex");
        Directory.CreateDirectory(root);
        // An older installed file that must survive the cancelled install unchanged.
        File.WriteAllText(Path.Combine(root, "DradaDex.exe"), "old");
        using var cancellation = new CancellationTokenSource();
        // Cancels at the install step, after the download and extraction have already completed.
        var progress = Progress([], message => { if (message == "DradaDex telepítése...") cancellation.Cancel(); });
        using var installer = new GalvirenSetupInstaller(Release(), ManifestUrl, Key.ExportSubjectPublicKeyInfoPem());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.InstallAsync(Options(root), progress, cancellation.Token));

        // Only the original file remains: no temporary folders and no state file are left behind.
        Assert.Equal(["DradaDex.exe"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "DradaDex.exe")));
    }

    [Fact]
    public async Task FolderAndEmbeddedReleaseChannelAreCheckedFirst()
    {
        var folder = Path.Combine(TestData.TempDirectory(), "DradaDex");
        var pem = Key.ExportSubjectPublicKeyInfoPem();
        // Disposes the installer and returns the message of whatever exception InstallAsync
        // throws.
        async Task<string> Refusal(GalvirenSetupInstaller installer, string directory)
        {
            using (installer)
                return (await Assert.ThrowsAnyAsync<Exception>(() => installer.InstallAsync(Options(directory), Progress([]), CancellationToken.None))).Message;
        }

        // A whitespace-only folder is refused first.
        Assert.Equal("Válassz telepítési helyet.", await Refusal(new GalvirenSetupInstaller(Release(), ManifestUrl, pem), "  "));
        // A drive root is refused even though the channel and key are valid.
        Assert.Equal("A Galviren Setup nem telepíthető közvetlenül egy meghajtó gyökerébe.",
            await Refusal(new GalvirenSetupInstaller(Release(), ManifestUrl, pem), Path.GetPathRoot(folder)!));
        // This build carries neither an address nor a key.
        Assert.Equal("A GalvirenSetup.exe nem tartalmaz érvényes HTTPS updater manifest címet.", await Refusal(new GalvirenSetupInstaller(), folder));
        // An http manifest address gets the same message as having no address at all.
        Assert.Equal("A GalvirenSetup.exe nem tartalmaz érvényes HTTPS updater manifest címet.",
            await Refusal(new GalvirenSetupInstaller(Release(), "http://updates.test/dradadex/latest.json", pem), folder));
        // A null key and a whitespace-only key give two different messages.
        Assert.Equal("A GalvirenSetup.exe buildjéből hiányzik a beágyazott Galviren release nyilvános kulcs.",
            await Refusal(new GalvirenSetupInstaller(Release(), ManifestUrl, null), folder));
        Assert.Equal("A GalvirenSetup.exe beágyazott release nyilvános kulcsa üres.",
            await Refusal(new GalvirenSetupInstaller(Release(), ManifestUrl, " \n"), folder));
        // None of the refusals created the target folder.
        Assert.False(Directory.Exists(folder));
    }

    [Theory]
    [InlineData("../outside.exe")]
    [InlineData("sub/../../outside.exe")]
    [InlineData("/etc/passwd")]
    public void PathsOutsideTheFolderAreRefused(string relative)
    {
        var root = TestData.TempDirectory();

        var refusal = Assert.Throws<InvalidDataException>(() => GalvirenSetupInstaller.ResolveInside(root, relative, "Tiltott Galviren telepítési fájlútvonal."));

        Assert.Equal("Tiltott Galviren telepítési fájlútvonal.", refusal.Message);
        // A normal forward-slash path resolves under the root with the platform's separators.
        Assert.Equal(Path.Combine(root, "sub", "DradaDex.exe"), GalvirenSetupInstaller.ResolveInside(root, "sub/DradaDex.exe", "x"));
    }
}

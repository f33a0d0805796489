/*
 * Installs DradaDex from a signed release. InstallAsync validates the chosen folder and the
 * embedded manifest address and key. It lets UpdaterSelfUpdateClient find and download the newest
 * package into a per-instance temp folder, then extracts it. It copies every file into the root
 * through InstallChanges, so a failure or cancellation up to and including placing the state file
 * rolls the folder back; shortcuts and the uninstall entry after that only add warnings.
 * UninstallAsync reads the recorded state back, resolves each listed path inside the root, and
 * deletes those files, the shortcuts, the registry entry and the state file, while Dispose removes
 * the temp folder.
 */
using Microsoft.Win32;
using NorreZa.Core;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace GalvirenSetup.Windows;

/// <summary>
/// Installs the newest signed DradaDex package into one folder and records every file it placed,
/// so the uninstaller removes exactly those. The Galviren media are never touched.
/// </summary>
internal sealed class GalvirenSetupInstaller : IDisposable
{
    /// <summary>
    /// Key under HKEY_LOCAL_MACHINE that RegisterUninstallEntry creates and both
    /// FindInstalledLocation and UninstallAsync use; its InstallLocation value is how a later
    /// uninstall finds the root.
    /// </summary>
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DradaDex";
    /// <summary>
    /// Placed in the install root last; its presence marks a folder as installed, and its list of
    /// relative paths is all that the uninstaller deletes from the package.
    /// </summary>
    private const string StateFileName = "galviren-setup-state.json";
    private const string SetupCopyFileName = "GalvirenSetup.exe";
    private const string UpdaterFileName = "DradaDex.exe";
    private const string ShortcutFileName = "DradaDex.lnk";

    private readonly HttpClient _http;
    private readonly string? _manifestUrl;
    private readonly string? _publicKeyPem;
    /// <summary>
    /// Each instance gets its own temp folder, named with a 32-hex-digit GUID, which holds the
    /// download, staging, backups and the state draft; Dispose deletes it.
    /// </summary>
    private readonly string _workDirectory = Path.Combine(Path.GetTempPath(), "GalvirenSetup-" + Guid.NewGuid().ToString("N"));

    public GalvirenSetupInstaller()
        : this(new HttpClient(), EmbeddedManifestUrl(), EmbeddedPublicKey())
    {
    }

    /// <summary>
    /// Takes the HTTP client, manifest address and key directly, while the public constructor fills
    /// them from assembly metadata and the embedded resource; Dispose disposes the client in both
    /// cases.
    /// </summary>
    internal GalvirenSetupInstaller(HttpClient http, string? manifestUrl, string? publicKeyPem)
    {
        _http = http;
        _manifestUrl = manifestUrl;
        _publicKeyPem = publicKeyPem;
    }

    public static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DradaDex");

    /// <summary>
    /// The location recorded in the uninstall entry, but only while that folder still holds the
    /// install state; null otherwise, and on systems without a registry.
    /// </summary>
    public static string? FindInstalledLocation()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UninstallRegistryPath);
            return key?.GetValue("InstallLocation") is string location &&
                   File.Exists(Path.Combine(location, StateFileName))
                ? location
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public async Task<SetupInstallResult> InstallAsync(
        SetupOptions options,
        IProgress<SetupProgress> progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(options.InstallDirectory))
            throw new InvalidOperationException("Válassz telepítési helyet.");
        // Trims spaces, resolves a relative path against the current directory and drops a
        // trailing separator, so the prefix checks and the registry value all use one form.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.InstallDirectory.Trim()));
        // Compared case-insensitively with its own path root, so D:\ or d:\ is refused while
        // D:\Apps is accepted.
        if (string.Equals(root, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root) ?? string.Empty), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A Galviren Setup nem telepíthető közvetlenül egy meghajtó gyökerébe.");
        // A null or relative embedded address fails TryCreate, and any scheme other than https is
        // refused before a request is made.
        if (!Uri.TryCreate(_manifestUrl, UriKind.Absolute, out var manifestUrl) || manifestUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("A GalvirenSetup.exe nem tartalmaz érvényes HTTPS updater manifest címet.");
        if (_publicKeyPem is null)
            throw new InvalidDataException("A GalvirenSetup.exe buildjéből hiányzik a beágyazott Galviren release nyilvános kulcs.");
        if (string.IsNullOrWhiteSpace(_publicKeyPem))
            throw new InvalidDataException("A GalvirenSetup.exe beágyazott release nyilvános kulcsa üres.");

        progress.Report(new SetupProgress("Legfrissebb DradaDex ellenőrzése...", 2));
        var client = new UpdaterSelfUpdateClient(_http);
        // Any published version is newer than nothing installed.
        var manifest = await client.CheckAsync(manifestUrl, _publicKeyPem, new Version(0, 0, 0), cancellationToken)
            ?? throw new InvalidDataException("Az R2 latest manifest nem tartalmaz telepíthető DradaDex verziót.");

        var downloadMessage = "DradaDex " + manifest.Version + " letöltése...";
        progress.Report(new SetupProgress(downloadMessage, 5));
        // Download progress is mapped onto 5 to 70 percent: with 30 of 60 MB done, 5 + 65 × 0.5 =
        // 37.5. Math.Max turns a total of 0 into a divisor of 1 instead of dividing by zero.
        var package = await client.DownloadVerifiedPackageAsync(
            manifest,
            Path.Combine(_workDirectory, "download"),
            new Progress<DownloadProgress>(value => progress.Report(new SetupProgress(
                downloadMessage,
                5 + 65.0 * value.DownloadedBytes / Math.Max(1, value.TotalBytes)))),
            cancellationToken);

        progress.Report(new SetupProgress("Csomag ellenőrizve. Kicsomagolás...", 72, "RSA-PSS és SHA-256 rendben"));
        var staging = Path.Combine(_workDirectory, "staging");
        // The extractor writes the verified package into staging, and every file found there is
        // installed, so finding none aborts the install.
        UpdaterSelfUpdatePackageExtractor.Extract(package, staging);
        var stagedFiles = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
        if (stagedFiles.Length == 0)
            throw new InvalidDataException("A DradaDex telepítési csomag üres.");
        cancellationToken.ThrowIfCancellationRequested();

        progress.Report(new SetupProgress("Telepítési hely előkészítése...", 80));
        // Backups of replaced files go to the temp folder, not the root, so they never become part
        // of the installed tree.
        var changes = new InstallChanges(root, Path.Combine(_workDirectory, "backup"));
        try
        {
            changes.CreateRoot();

            progress.Report(new SetupProgress("DradaDex telepítése...", 84));
            var managedFiles = new List<string>();
            foreach (var source in stagedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(staging, source);
                // A package entry that resolves outside the root throws here, and the catch below
                // undoes the files already placed.
                changes.Place(source, ResolveInside(root, relative, "Tiltott Galviren telepítési fájlútvonal."));
                managedFiles.Add(relative);
            }

            // Only package files are listed; UninstallAsync deletes the state file and the setup
            // copy separately.
            var state = new SetupInstallState(1, "DradaDex", manifest.Version, DateTimeOffset.UtcNow, root, managedFiles.ToArray());
            var stateSource = Path.Combine(_workDirectory, StateFileName);
            // Written to the temp folder first and then placed like a package file, so an older
            // state file that it replaces is backed up and restored on rollback.
            await File.WriteAllTextAsync(stateSource, JsonSerializer.Serialize(state), cancellationToken);
            changes.Place(stateSource, Path.Combine(root, StateFileName));
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            changes.Rollback();
            throw;
        }

        // From here on the program is in place; Windows integration failures only warn.
        progress.Report(new SetupProgress("Windows integráció beállítása...", 96));
        var updaterPath = Path.Combine(root, UpdaterFileName);
        var warnings = new List<string>();
        if (options.DesktopShortcut)
        {
            TryStep(warnings, "Az asztali parancsikon nem készült el: ",
                () => CreateShortcut(Environment.SpecialFolder.CommonDesktopDirectory, updaterPath, root));
        }
        if (options.StartMenuShortcut)
        {
            TryStep(warnings, "A Start menü parancsikon nem készült el: ",
                () => CreateShortcut(Environment.SpecialFolder.CommonPrograms, updaterPath, root));
        }
        // Unlike the shortcuts, the uninstall entry is attempted on every install, whatever the
        // options say.
        TryStep(warnings, "A Windows Alkalmazások eltávolítási bejegyzése nem készült el: ",
            () => RegisterUninstallEntry(root, manifest.Version, updaterPath));

        progress.Report(new SetupProgress("Telepítés kész", 100));
        return new SetupInstallResult(manifest.Version, root, updaterPath, warnings);
    }

    /// <summary>
    /// Removes what the state file lists, the shortcuts and the uninstall entry; returns the
    /// install root so the caller can remove the folder once this process has exited.
    /// </summary>
    public async Task<string> UninstallAsync(IProgress<SetupProgress> progress, CancellationToken cancellationToken)
    {
        var root = FindInstalledLocation()
            ?? throw new InvalidOperationException("A DradaDex telepítése nem található.");
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var statePath = Path.Combine(root, StateFileName);
        // A state file whose JSON is the literal null deserializes to null and is rejected; a
        // missing or unreadable file throws from the read itself.
        var state = JsonSerializer.Deserialize<SetupInstallState>(await File.ReadAllTextAsync(statePath, cancellationToken))
            ?? throw new InvalidDataException("A Galviren telepítési állapot hibás.");
        // Every path is checked before anything is deleted, so a tampered state removes nothing.
        var targets = state.ManagedFiles
            .Select(relative => ResolveInside(root, relative, "A Galviren telepítési állapot tiltott fájlútvonalat tartalmaz."))
            .ToArray();

        progress.Report(new SetupProgress("DradaDex eltávolítása...", 20));
        var running = Environment.ProcessPath is { } processPath ? Path.GetFullPath(processPath) : null;
        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The running uninstaller is left for the self-removal script.
            if (!string.Equals(target, running, StringComparison.OrdinalIgnoreCase) && File.Exists(target))
                File.Delete(target);
        }

        progress.Report(new SetupProgress("Windows integráció eltávolítása...", 80));
        foreach (var folder in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms })
        {
            var shortcut = Path.Combine(Environment.GetFolderPath(folder), ShortcutFileName);
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }
        Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryPath, throwOnMissingSubKey: false);
        var setupCopy = Path.Combine(root, SetupCopyFileName);
        // When this process is the setup copy, as when started through UninstallString, the copy
        // stays for the caller to remove after exit.
        if (!string.Equals(setupCopy, running, StringComparison.OrdinalIgnoreCase) && File.Exists(setupCopy))
            File.Delete(setupCopy);
        // Because the state goes last, a failure before the registry entry is removed leaves the
        // install findable for another attempt.
        File.Delete(statePath);

        progress.Report(new SetupProgress("DradaDex eltávolítva", 100));
        return root;
    }

    public void Dispose()
    {
        _http.Dispose();
        try
        {
            // Only IOException is ignored here, so a file that is still open does not make Dispose
            // throw; the folder then stays in the temp path.
            if (Directory.Exists(_workDirectory)) Directory.Delete(_workDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The full path of relative under root; a rooted path or one that climbs out throws with the
    /// given message.
    /// </summary>
    internal static string ResolveInside(string root, string relative, string message)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var target = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // Example: root C:\Program Files\DradaDex with ..\Other\a.dll resolves to C:\Program
        // Files\Other\a.dll, which lacks the prefix C:\Program Files\DradaDex\ and throws. The
        // appended separator also refuses a sibling such as ..\DradaDexOld\x. A relative path of .
        // resolves to the root itself and throws as well.
        if (Path.IsPathRooted(relative) ||
            !target.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(message);
        }
        return target;
    }

    private static void TryStep(List<string> warnings, string prefix, Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception)
        {
            // Any exception becomes one warning line made of the prefix plus the message; whatever
            // the step did before failing is left as it is.
            warnings.Add(prefix + exception.Message);
        }
    }

    /// <summary>A .lnk through the Windows Script Host, which every supported Windows has.</summary>
    private static void CreateShortcut(Environment.SpecialFolder folder, string target, string workingDirectory)
    {
        // Looked up by ProgID and driven through dynamic COM calls; without a registered
        // WScript.Shell the step throws PlatformNotSupportedException, which TryStep records as a
        // warning.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("A Windows Script Host nem érhető el.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(folder), ShortcutFileName));
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Save();
    }

    /// <summary>
    /// Writes the entry under the key GalvirenUninstallerProvisioner later points at its own
    /// uninstaller; until then the setup copy in the folder uninstalls with --uninstall.
    /// </summary>
    private static void RegisterUninstallEntry(string root, string version, string updaterPath)
    {
        var setupCopy = Path.Combine(root, SetupCopyFileName);
        var currentExecutable = Environment.ProcessPath
            ?? throw new InvalidOperationException("A futó GalvirenSetup.exe elérési útja nem állapítható meg.");
        // The copy is skipped when this process already runs from the setup copy, since File.Copy
        // of a file onto itself fails.
        if (!string.Equals(Path.GetFullPath(currentExecutable), setupCopy, StringComparison.OrdinalIgnoreCase))
            File.Copy(currentExecutable, setupCopy, overwrite: true);

        using var key = Registry.LocalMachine.CreateSubKey(UninstallRegistryPath, writable: true);
        key.SetValue("DisplayName", "DradaDex");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "Galviren");
        key.SetValue("InstallLocation", root);
        key.SetValue("DisplayIcon", updaterPath);
        // The path is quoted because the root may contain spaces, as under Program Files.
        key.SetValue("UninstallString", $"\"{setupCopy}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{setupCopy}\" --uninstall --quiet");
        // NoModify and NoRepair set to 1 make Windows offer only removal for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static string? EmbeddedManifestUrl() =>
        typeof(GalvirenSetupInstaller).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "GalvirenUpdaterManifestUrl")?.Value;

    /// <summary>Null when the build carried no key, empty text when it carried an empty one.</summary>
    private static string? EmbeddedPublicKey()
    {
        using var stream = typeof(GalvirenSetupInstaller).Assembly.GetManifestResourceStream("GalvirenSetup.release-public.pem");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Remembers what the install changed in the folder, so a failed or cancelled install can
    /// put back the files it replaced and remove the ones it added.
    /// </summary>
    private sealed class InstallChanges(string root, string backupDirectory)
    {
        private readonly List<string> _added = [];
        private readonly List<(string Target, string Backup)> _replaced = [];
        /// <summary>
        /// True only if CreateRoot found no folder, so rollback never deletes a folder that existed
        /// before the install.
        /// </summary>
        private bool _createdRoot;

        public void CreateRoot()
        {
            _createdRoot = !Directory.Exists(root);
            Directory.CreateDirectory(root);
        }

        public void Place(string source, string target)
        {
            // Subfolders created here are not recorded; they disappear on rollback only when the
            // whole root was new.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                // Backups are named 0, 1, 2 and so on by the count of earlier replacements, so
                // each replaced file gets its own copy.
                var backup = Path.Combine(backupDirectory, _replaced.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Directory.CreateDirectory(backupDirectory);
                File.Copy(target, backup, overwrite: true);
                _replaced.Add((target, backup));
            }
            else
            {
                _added.Add(target);
            }
            // Overwrites only after the previous contents were copied to the backup, so rollback
            // can restore them.
            File.Copy(source, target, overwrite: true);
        }

        public void Rollback()
        {
            // Added files that still exist are deleted first, then replaced files are restored
            // from their backups, and last a newly created root is deleted with everything in it.
            foreach (var added in _added.Where(File.Exists))
                File.Delete(added);
            foreach (var (target, backup) in _replaced)
                File.Copy(backup, target, overwrite: true);
            if (_createdRoot && Directory.Exists(root))
                Directory.Delete(root, recursive: true);
        }
    }
}

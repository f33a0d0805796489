/*
 * Picks at startup between the setup window and the uninstall window, based on the executable's
 * own file name and its command-line switches, and declares immutable records for setup choices,
 * progress, install results and saved install state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GalvirenSetup.Windows;

/// <summary>
/// Started as GalvirenUninstaller.exe, the copy that GalvirenUninstallerProvisioner places in the
/// install folder, or with --uninstall, it opens the uninstaller; --quiet keeps it hidden.
/// </summary>
public partial class GalvirenTelepitoApp : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Trimming and lowercasing each argument lets variants such as " --Uninstall" match the
        // lowercase checks below.
        var arguments = e.Args.Select(argument => argument.Trim().ToLowerInvariant()).ToArray();
        // If Environment.ProcessPath is null, GetFileName returns null, the comparison is false,
        // and the setup window opens.
        var startedAsUninstaller = string.Equals(
            System.IO.Path.GetFileName(Environment.ProcessPath),
            "GalvirenUninstaller.exe",
            StringComparison.OrdinalIgnoreCase);

        // The quiet switch is read only on the uninstall path; the setup window ignores it.
        Window window = startedAsUninstaller || arguments.Contains("--uninstall")
            ? new UninstallWindow(arguments.Contains("--quiet"))
            : new MainWindow();
        MainWindow = window;
        window.Show();
    }
}

internal sealed record SetupOptions(
    string InstallDirectory,
    bool DesktopShortcut,
    bool StartMenuShortcut,
    bool LaunchAfterInstall);

internal sealed record SetupProgress(
    string Message,
    double? Percentage = null,
    string? Detail = null);

internal sealed record SetupInstallResult(
    string Version,
    string InstallDirectory,
    string UpdaterPath,
    IReadOnlyList<string> Warnings);

internal sealed record SetupInstallState(
    int Format,
    string Product,
    string UpdaterVersion,
    DateTimeOffset InstalledAtUtc,
    string InstallRoot,
    string[] ManagedFiles);

/*
 * Drives a window that removes the installed application, either interactively or, in quiet mode,
 * invisibly as soon as it loads, with the process exit code reporting the outcome.
 * RunUninstallAsync wraps the installer's asynchronous removal between SetBusy calls and feeds
 * progress reports to the status texts and progress bar through ApplyProgress. On success it
 * starts a detached PowerShell script that cleans up after this process exits. The _busy and
 * _finished flags are shared by the button handlers and OnClosing: _busy blocks closing and a
 * second run while work is going on, and _finished turns the main button into a close button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GalvirenSetup.Windows;

public partial class UninstallWindow : Window
{
    private readonly bool _quietMode;
    /// <summary>
    /// Owned by this window and disposed in OnClosed.
    /// </summary>
    private readonly GalvirenSetupInstaller _installer = new();
    private bool _busy;
    private bool _finished;

    public UninstallWindow(bool quietMode)
    {
        _quietMode = quietMode;
        InitializeComponent();
        var location = GalvirenSetupInstaller.FindInstalledLocation();
        InstallLocationText.Text = location is null
            ? "Telepítési hely: nem található"
            : "Telepítési hely: " + location;

        if (_quietMode)
        {
            ShowInTaskbar = false;
            // The window is made transparent rather than left unshown, so Loaded still fires and
            // starts the uninstall without user input.
            Opacity = 0;
            Loaded += async (_, _) => await RunUninstallAsync();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_busy)
        {
            // Refusing to close while busy keeps the controls alive for the awaited continuation
            // in RunUninstallAsync, which still writes to them.
            e.Cancel = true;
            StatusTitleText.Text = "Eltávolítás folyamatban";
            StatusDetailText.Text = "Várd meg, amíg a DradaDex eltávolítása biztonságosan befejeződik.";
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _installer.Dispose();
        base.OnClosed(e);
    }

    private void UninstallHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks during a run, so a double click cannot start two uninstalls.
        if (_busy) return;
        if (_finished)
        {
            Close();
            return;
        }
        await RunUninstallAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) Close();
    }

    private async Task RunUninstallAsync()
    {
        SetBusy(true);
        // Progress<T> created here captures the UI synchronization context, so ApplyProgress runs
        // on the UI thread and may touch controls directly.
        var progress = new Progress<SetupProgress>(ApplyProgress);
        try
        {
            var installRoot = await _installer.UninstallAsync(progress, CancellationToken.None);
            // Cleanup is scheduled only after a successful uninstall; an exception from here lands
            // in the catch below and is shown as a failure.
            ScheduleSelfRemoval(installRoot, Environment.ProcessId);

            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 100;
            ProgressPercentText.Text = "100%";
            StatusTitleText.Text = "DradaDex eltávolítva";
            StatusDetailText.Text = "A Galviren pendrive és a rajta lévő adatok változatlanok maradtak.";
            // Set before the finally block's SetBusy(false), so SetBusy keeps the cancel button
            // hidden and leaves the close caption in place.
            _finished = true;

            if (_quietMode)
            {
                // Quiet mode reports success with exit code 0 and failure with 1.
                Application.Current.Shutdown(0);
            }
            else
            {
                UninstallButton.Content = "Bezárás";
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception exception)
        {
            ProgressBar.IsIndeterminate = false;
            ProgressPercentText.Text = "";
            StatusTitleText.Text = "Az eltávolítás nem sikerült";
            StatusDetailText.Text = exception.Message;
            _finished = true;

            if (_quietMode)
            {
                Application.Current.Shutdown(1);
            }
            else
            {
                UninstallButton.Content = "Bezárás";
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ApplyProgress(SetupProgress value)
    {
        StatusTitleText.Text = value.Message;
        StatusDetailText.Text = string.IsNullOrWhiteSpace(value.Detail) ? "Folyamatban..." : value.Detail;
        // A report without a percentage switches the bar to indeterminate. With a percentage, 150
        // shows as 100% and -3 as 0%.
        if (value.Percentage is { } percentage)
        {
            var clamped = Math.Clamp(percentage, 0, 100);
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = clamped;
            ProgressPercentText.Text = $"{clamped:0}%";
        }
        else
        {
            ProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        CancelButton.Visibility = busy || _finished ? Visibility.Collapsed : Visibility.Visible;
        UninstallButton.IsEnabled = !busy;
        if (busy)
        {
            UninstallButton.Content = "Eltávolítás...";
            ProgressBar.IsIndeterminate = false;
            // The bar starts at 5% until the first progress report arrives.
            ProgressBar.Value = 5;
            ProgressPercentText.Text = "5%";
            StatusTitleText.Text = "Eltávolítás előkészítése...";
            StatusDetailText.Text = "A telepített DradaDex ellenőrzése folyamatban...";
        }
        else if (!_finished)
        {
            UninstallButton.Content = "Eltávolítás";
        }
    }

    private static void ScheduleSelfRemoval(string installRoot, int processId)
    {
        var currentPath = Environment.ProcessPath;
        // Without a known executable path nothing is scheduled, so the install root is not cleaned
        // either.
        if (string.IsNullOrWhiteSpace(currentPath)) return;

        // The GUID makes the script name unique for each run.
        var scriptPath = Path.Combine(Path.GetTempPath(), "GalvirenUninstaller-cleanup-" + Guid.NewGuid().ToString("N") + ".ps1");
        // The script waits for this process to exit so the executable is no longer locked, then
        // deletes it. It removes only empty folders, deepest first by path length, so nested empty
        // folders go before their parents. The root is removed only if it ends up empty, and the
        // script finally deletes itself. The encoding writes no byte order mark.
        File.WriteAllText(scriptPath, """
param(
    [Parameter(Mandatory=$true)][int]$ProcessId,
    [Parameter(Mandatory=$true)][string]$SelfPath,
    [Parameter(Mandatory=$true)][string]$InstallRoot
)
$ErrorActionPreference = 'SilentlyContinue'
Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 500
Remove-Item -LiteralPath $SelfPath -Force -ErrorAction SilentlyContinue
$root = [IO.Path]::GetFullPath($InstallRoot).TrimEnd('\\')
if (Test-Path -LiteralPath $root) {
    $directories = @(Get-ChildItem -LiteralPath $root -Directory -Recurse -ErrorAction SilentlyContinue | Sort-Object { $_.FullName.Length } -Descending)
    foreach ($directory in $directories) {
        if (-not @(Get-ChildItem -LiteralPath $directory.FullName -Force -ErrorAction SilentlyContinue).Count) {
            Remove-Item -LiteralPath $directory.FullName -Force -ErrorAction SilentlyContinue
        }
    }
    if (-not @(Get-ChildItem -LiteralPath $root -Force -ErrorAction SilentlyContinue).Count) {
        Remove-Item -LiteralPath $root -Force -ErrorAction SilentlyContinue
    }
}
Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
""", new UTF8Encoding(false));

        // Builds the full path under the system folder instead of relying on a PATH lookup.
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // The process is not awaited and keeps running after this application shuts down.
        // ArgumentList passes each value as a separate argument, and the process id is formatted
        // with the invariant culture.
        Process.Start(new ProcessStartInfo
        {
            FileName = powerShell,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", scriptPath,
                "-ProcessId", processId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-SelfPath", currentPath,
                "-InstallRoot", installRoot
            }
        });
    }
}

/*
 * A three-page WPF setup wizard: the user picks a folder, chooses shortcut and launch options,
 * then watches the install run. The current page, the busy flag and the finished flag live in this
 * window's fields and decide which controls are enabled and which text is kept. Every visible
 * string is picked between Hungarian and English by Text at the moment it is set, so ApplyLanguage
 * must rewrite all labels after a toggle. RunInstallAsync builds SetupOptions from the controls
 * and awaits the installer, routing progress to ApplyProgress. It then sets up an uninstaller and
 * may launch the program, turning failures of those two steps into warnings rather than errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace GalvirenSetup.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by the window for its whole lifetime and disposed in OnClosed.
    /// </summary>
    private readonly GalvirenSetupInstaller _installer = new();
    /// <summary>
    /// A new source is created for each install run after the previous one is disposed; within this
    /// window only OnClosed cancels it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// True from SetBusy(true) until SetBusy(false); while set, closing, navigation, browsing, the
    /// language toggle and a second install are refused.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when a run ends in success, cancellation or failure, so ApplyLanguage and
    /// UpdateCurrentPageText keep the result text; cleared when going back from page 3 or starting
    /// a new run.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// 1 is location, 2 is options, 3 is progress; it drives the page titles, the back button and
    /// the step bars.
    /// </summary>
    private int _currentPage = 1;
    private SetupLanguage _language = SetupLanguage.Hungarian;

    public MainWindow()
    {
        InitializeComponent();

        // An existing installation's folder is preferred, so a reinstall targets the same place; a
        // null result falls back to the default directory.
        string? installedLocation = GalvirenSetupInstaller.FindInstalledLocation();
        InstallPathTextBox.Text = installedLocation ?? GalvirenSetupInstaller.DefaultInstallDirectory;

        // Labels are set before the first page is shown; ShowLocationPage then refreshes the page
        // title for page 1.
        ApplyLanguage();
        ShowLocationPage();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Covers every close path, including the Close button and the title bar, since they all go
        // through OnClosing; the status text tells the user why nothing happened.
        if (_busy)
        {
            e.Cancel = true;
            StatusTitleText.Text = Text("Művelet folyamatban", "Operation in progress");
            StatusDetailText.Text = Text(
                "Várd meg, amíg a folyamat biztonságosan befejeződik.",
                "Wait until the operation finishes safely.");
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels any token still handed to the installer before disposing it; because closing is
        // refused while busy, normally no run is active here.
        _operationCancellation?.Cancel();
        _operationCancellation?.Dispose();
        _installer.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Any language other than English yields the Hungarian text, so Hungarian is the fallback.
    /// </summary>
    private string Text(string hungarian, string english) =>
        _language == SetupLanguage.English ? english : hungarian;

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        // After a run the result text was built in one language and ApplyLanguage does not rebuild
        // it, so the toggle is ignored rather than leaving mixed languages.
        if (_busy || _finished)
        {
            return;
        }

        _language = _language == SetupLanguage.Hungarian
            ? SetupLanguage.English
            : SetupLanguage.Hungarian;
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        Title = Text("Galviren Telepítő", "Galviren Installer");
        HeaderBrandBadgeText.Text = Text("TELEPÍTŐ", "INSTALLER");
        HeaderBackButton.ToolTip = Text("Vissza", "Back");
        LanguageButton.ToolTip = Text(
            "Nyelv: Magyar · váltás angolra",
            "Language: English · switch to Hungarian");
        MinimizeButton.ToolTip = Text("Kis méret", "Minimize");
        CloseButton.ToolTip = Text("Bezárás", "Close");

        LocationSectionTitleText.Text = Text("Telepítési hely", "Installation location");
        LocationSectionBodyText.Text = Text(
            "Ebben a mappában lesznek a program fájljai.",
            "The program files will be stored in this folder.");
        BrowseButton.Content = Text("Tallózás", "Browse");
        PathErrorText.Text = Text("Adj meg egy telepítési helyet.", "Choose an installation location.");
        NextButton.Content = Text("Tovább", "Next");

        OptionsSectionTitleText.Text = Text("Mit telepítsen?", "What should be installed?");
        DesktopShortcutCheckBox.Content = Text("Asztali parancsikon létrehozása", "Create desktop shortcut");
        StartMenuShortcutCheckBox.Content = Text("Start menü parancsikon létrehozása", "Create Start menu shortcut");
        LaunchAfterInstallCheckBox.Content = Text(
            "DradaDex indítása a telepítés után",
            "Launch DradaDex after installation");
        InstallButton.Content = Text("Telepítés", "Install");

        FinishButton.Content = Text("Bezárás", "Close");

        // Skipped while busy or finished so live progress text or the final result is not
        // overwritten by the idle placeholder.
        if (!_busy && !_finished)
        {
            StatusTitleText.Text = Text("Telepítés előkészítése...", "Preparing installation...");
            StatusDetailText.Text = Text("Ellenőrzés folyamatban...", "Checking...");
        }

        UpdateCurrentPageText();
    }

    private void UpdateCurrentPageText()
    {
        switch (_currentPage)
        {
            case 1:
                PageTitleText.Text = Text("Telepítési hely", "Installation location");
                PageSubtitleText.Text = Text(
                    "Válaszd ki, hová kerüljön a DradaDex.",
                    "Choose where DradaDex will be installed.");
                break;
            case 2:
                PageTitleText.Text = Text("Mit telepítsen?", "What should be installed?");
                PageSubtitleText.Text = Text(
                    "Válaszd ki a létrehozandó elemeket.",
                    "Choose which items to create.");
                break;
            case 3:
                PageTitleText.Text = Text("Telepítés", "Installation");
                // Once finished, the subtitle holds the result set by RunInstallAsync and must not
                // be reset to the in-progress text.
                if (!_finished)
                {
                    PageSubtitleText.Text = Text(
                        "A DradaDex telepítése folyamatban.",
                        "DradaDex is being installed.");
                }
                break;
        }
    }

    private void SetupHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so the check keeps it from being called in
        // any other state.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void HeaderBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Back steps one page at a time: 3 goes to 2, 2 goes to 1, and page 1 has no back target.
        if (_currentPage == 3)
        {
            ShowOptionsPage();
            return;
        }

        if (_currentPage == 2)
        {
            ShowLocationPage();
        }
    }

    private void ShowLocationPage()
    {
        _currentPage = 1;
        UpdateCurrentPageText();
        LocationPage.Visibility = Visibility.Visible;
        OptionsPage.Visibility = Visibility.Collapsed;
        ProgressPage.Visibility = Visibility.Collapsed;
        HeaderBackButton.Visibility = Visibility.Collapsed;
        HeaderBackButton.IsEnabled = false;
        LanguageButton.IsEnabled = !_busy;
        SetSteps(1);
    }

    private void ShowOptionsPage()
    {
        // Returning from a finished run clears the flag so the language toggle and status
        // placeholders work again and a new install can be started.
        if (_currentPage == 3 && _finished) _finished = false;

        _currentPage = 2;
        UpdateCurrentPageText();
        LocationPage.Visibility = Visibility.Collapsed;
        OptionsPage.Visibility = Visibility.Visible;
        ProgressPage.Visibility = Visibility.Collapsed;
        HeaderBackButton.Visibility = Visibility.Visible;
        HeaderBackButton.IsEnabled = !_busy;
        LanguageButton.IsEnabled = !_busy;
        SetSteps(2);
    }

    private void ShowProgressPage()
    {
        _currentPage = 3;
        UpdateCurrentPageText();
        LocationPage.Visibility = Visibility.Collapsed;
        OptionsPage.Visibility = Visibility.Collapsed;
        ProgressPage.Visibility = Visibility.Visible;
        HeaderBackButton.Visibility = Visibility.Visible;
        HeaderBackButton.IsEnabled = !_busy;
        // The Finish button stays hidden until a run ends; SetBusy(false) or the catch blocks show
        // it again.
        FinishButton.Visibility = Visibility.Collapsed;
        SetSteps(3);
    }

    private void SetSteps(int completedThrough)
    {
        // Out-of-range input is clamped, so at least the first bar is always coloured; for
        // example, SetSteps(2) colours bars 1 and 2 with the accent brush and bar 3 with the
        // border brush.
        int normalized = Math.Clamp(completedThrough, 1, 3);

        // The brushes are looked up on each call; FindResource throws if either key is absent from
        // the resources.
        Brush activeBrush = (Brush)FindResource("AccentBrush");
        Brush inactiveBrush = (Brush)FindResource("BorderBrush");
        Step1Bar.Background = normalized >= 1 ? activeBrush : inactiveBrush;
        Step2Bar.Background = normalized >= 2 ? activeBrush : inactiveBrush;
        Step3Bar.Background = normalized >= 3 ? activeBrush : inactiveBrush;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Only an empty or blank path is rejected here; rules such as refusing a drive root come
        // back from the installer as exception messages.
        if (string.IsNullOrWhiteSpace(InstallPathTextBox.Text))
        {
            PathErrorText.Visibility = Visibility.Visible;
            InstallPathTextBox.Focus();
            return;
        }

        PathErrorText.Visibility = Visibility.Collapsed;
        ShowOptionsPage();
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e) => Close();

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        using Forms.FolderBrowserDialog dialog = new()
        {
            Description = Text(
                "Válaszd ki a DradaDex telepítési mappáját",
                "Choose the DradaDex installation folder"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = Directory.Exists(InstallPathTextBox.Text)
                ? InstallPathTextBox.Text
                : GalvirenSetupInstaller.DefaultInstallDirectory
        };

        // A cancelled dialog or an empty selection leaves the current path untouched.
        if (dialog.ShowDialog() == Forms.DialogResult.OK &&
            !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            InstallPathTextBox.Text = dialog.SelectedPath;
            PathErrorText.Visibility = Visibility.Collapsed;
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // The busy check stops a second click from starting an overlapping run while the first is
        // awaited.
        if (_busy) return;
        await RunInstallAsync();
    }

    private async Task RunInstallAsync()
    {
        // Cleared before ShowProgressPage so UpdateCurrentPageText writes the in-progress subtitle
        // instead of keeping an old result.
        _finished = false;
        ShowProgressPage();
        // ShowProgressPage runs first while _busy is still false, then SetBusy disables the back
        // button and the inputs and resets the progress display.
        SetBusy(true);

        _operationCancellation?.Dispose();
        _operationCancellation = new CancellationTokenSource();
        // Progress created on the UI thread posts each report back to it, so ApplyProgress may
        // touch controls directly.
        IProgress<SetupProgress> progress = new Progress<SetupProgress>(ApplyProgress);
        bool closeAfterSuccess = false;

        try
        {
            // The launch flag is read here and acted on after installing; the options record gets
            // false as its fourth argument.
            bool launchAfterInstall = LaunchAfterInstallCheckBox.IsChecked == true;
            SetupOptions options = new(
                InstallPathTextBox.Text,
                DesktopShortcutCheckBox.IsChecked == true,
                StartMenuShortcutCheckBox.IsChecked == true,
                false);

            SetupInstallResult result = await _installer.InstallAsync(
                options,
                progress,
                _operationCancellation.Token);

            // Copied into a mutable list so the uninstaller and launch steps can append their own
            // warnings.
            List<string> warnings = result.Warnings.ToList();

            try
            {
                // By this point the program is already installed, so a failure here only adds a
                // warning and does not fail the run.
                GalvirenUninstallerProvisioner.Install(result);
            }
            catch (Exception uninstallerException)
            {
                warnings.Add(Text(
                    "A külön Galviren eltávolító nem készült el; a telepített Setup marad tartalék eltávolítóként: " + uninstallerException.Message,
                    "The dedicated Galviren uninstaller could not be created; the installed Setup remains available as a fallback uninstaller: " + TranslateInstallerText(uninstallerException.Message)));
            }

            // Starts result.UpdaterPath through the shell with the install directory as its
            // working directory; a start failure becomes a warning.
            if (launchAfterInstall)
            {
                try
                {
                    ProcessStartInfo startInfo = new()
                    {
                        FileName = result.UpdaterPath,
                        WorkingDirectory = result.InstallDirectory,
                        UseShellExecute = true
                    };

                    Process.Start(startInfo);
                }
                catch (Exception launchException)
                {
                    warnings.Add(Text(
                        "A DradaDex automatikus indítása nem sikerült: " + launchException.Message,
                        "DradaDex could not be launched automatically: " + TranslateInstallerText(launchException.Message)));
                }
            }

            // Used only for the English detail text; the Hungarian branch joins the untranslated
            // warnings.
            List<string> localizedWarnings = warnings.Select(TranslateInstallerText).ToList();

            SetupProgressBar.IsIndeterminate = false;
            SetupProgressBar.Value = 100;
            ProgressPercentText.Text = "100%";
            StatusTitleText.Text = Text(
                "DradaDex " + result.Version + " telepítve",
                "DradaDex " + result.Version + " installed");
            // With no warnings the detail shows the install location; with two warnings it shows
            // the installed sentence followed by both messages joined by single spaces.
            StatusDetailText.Text = warnings.Count == 0
                ? Text("Telepítési hely: " + result.InstallDirectory, "Installation location: " + result.InstallDirectory)
                : Text("A program telepítve. " + string.Join(" ", warnings), "The program was installed. " + string.Join(" ", localizedWarnings));
            PageSubtitleText.Text = Text("A telepítés befejeződött.", "Installation completed.");
            _finished = true;
            // Only a run with no warnings closes the window by itself; otherwise the user reads
            // the warnings and presses Finish.
            closeAfterSuccess = warnings.Count == 0;
        }
        catch (OperationCanceledException)
        {
            // Must come before the general Exception handler, which would otherwise catch
            // cancellation as a failure.
            SetupProgressBar.IsIndeterminate = false;
            SetupProgressBar.Value = 0;
            ProgressPercentText.Text = "";
            StatusTitleText.Text = Text("Telepítés megszakítva", "Installation cancelled");
            StatusDetailText.Text = Text(
                "A félkész módosításokat a Galviren Telepítő visszaállította.",
                "Galviren Installer rolled back the incomplete changes.");
            _finished = true;
            FinishButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            SetupProgressBar.IsIndeterminate = false;
            SetupProgressBar.Value = 0;
            ProgressPercentText.Text = "";
            StatusTitleText.Text = Text("A telepítés nem sikerült", "Installation failed");
            StatusDetailText.Text = TranslateInstallerText(ex.Message);
            PageSubtitleText.Text = Text(
                "A telepítés hibával leállt.",
                "The installation stopped with an error.");
            _finished = true;
            FinishButton.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on every outcome; since _finished is already true by then, SetBusy(false) also
            // shows the Finish button.
            SetBusy(false);
        }

        // Closing comes after the finally block, so _busy is already false and OnClosing does not
        // cancel the close. A successful install without warnings therefore shuts the window at
        // once, while warnings, a failure or a cancellation stay open with the Finish button.
        if (closeAfterSuccess)
        {
            Close();
        }
    }

    private void ApplyProgress(SetupProgress value)
    {
        // Message is always shown translated; a blank Detail is replaced with a generic
        // in-progress line.
        StatusTitleText.Text = TranslateInstallerText(value.Message);
        StatusDetailText.Text = string.IsNullOrWhiteSpace(value.Detail)
            ? Text("Folyamatban...", "In progress...")
            : TranslateInstallerText(value.Detail);

        // A null percentage switches the bar to indeterminate. A value of 142.6 clamps to 100 and
        // shows "100%", while 42.6 shows "43%" through the "0" format.
        if (value.Percentage is double percentage)
        {
            double normalized = Math.Clamp(percentage, 0, 100);
            SetupProgressBar.IsIndeterminate = false;
            SetupProgressBar.Value = normalized;
            ProgressPercentText.Text = $"{normalized:0}%";
        }
        else
        {
            SetupProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
        }
    }

    private string TranslateInstallerText(string value)
    {
        // In Hungarian mode, and for blank input, the text is returned unchanged, because the
        // installer's messages are already Hungarian.
        if (_language != SetupLanguage.English || string.IsNullOrWhiteSpace(value)) return value;

        // Whole-string, case-sensitive matches only; any other text passes through unchanged to
        // the suffix and prefix rules below.
        string translated = value switch
        {
            "Legfrissebb DradaDex ellenőrzése..." => "Checking the latest DradaDex...",
            "Csomag ellenőrizve. Kicsomagolás..." => "Package verified. Extracting...",
            "RSA-PSS és SHA-256 rendben" => "RSA-PSS and SHA-256 verified",
            "Telepítési hely előkészítése..." => "Preparing installation location...",
            "DradaDex telepítése..." => "Installing DradaDex...",
            "Windows integráció beállítása..." => "Configuring Windows integration...",
            "Telepítés kész" => "Installation complete",
            "Válassz telepítési helyet." => "Choose an installation location.",
            "A Galviren Setup nem telepíthető közvetlenül egy meghajtó gyökerébe." =>
                "Galviren Setup cannot be installed directly to the root of a drive.",
            "Az R2 latest manifest nem tartalmaz telepíthető DradaDex verziót." =>
                "The R2 latest manifest does not contain an installable DradaDex version.",
            "A DradaDex telepítési csomag üres." =>
                "The DradaDex installation package is empty.",
            "A futó GalvirenSetup.exe elérési útja nem állapítható meg." =>
                "The path of the running GalvirenSetup.exe could not be determined.",
            "A GalvirenSetup.exe nem tartalmaz érvényes HTTPS updater manifest címet." =>
                "GalvirenSetup.exe does not contain a valid HTTPS updater manifest address.",
            "A GalvirenSetup.exe buildjéből hiányzik a beágyazott Galviren release nyilvános kulcs." =>
                "The embedded Galviren release public key is missing from the GalvirenSetup.exe build.",
            "A GalvirenSetup.exe beágyazott release nyilvános kulcsa üres." =>
                "The embedded Galviren release public key in GalvirenSetup.exe is empty.",
            "Tiltott Galviren telepítési fájlútvonal." =>
                "The Galviren installation contains a forbidden file path.",
            "A Galviren telepítési állapot tiltott fájlútvonalat tartalmaz." =>
                "The Galviren installation state contains a forbidden file path.",
            _ => value
        };

        // Runs after the exact-match table, so an unmatched Hungarian "DradaDex <version>
        // letöltése..." still passes through here. It becomes "Downloading DradaDex
        // <version>..." by dropping the Hungarian suffix and keeping the rest.
        if (translated.StartsWith("DradaDex ", StringComparison.Ordinal) &&
            translated.EndsWith(" letöltése...", StringComparison.Ordinal))
            return "Downloading " + translated[..^" letöltése...".Length] + "...";

        // The prefix rules apply one after another, each replacing only the leading Hungarian
        // phrase and keeping the tail, such as an exception message, as it was.
        translated = TranslatePrefix(
            translated,
            "A Windows Alkalmazások eltávolítási bejegyzése nem készült el: ",
            "The Windows Apps uninstall registration could not be created: ");
        translated = TranslatePrefix(
            translated,
            "Az asztali parancsikon nem készült el: ",
            "The desktop shortcut could not be created: ");
        translated = TranslatePrefix(
            translated,
            "A Start menü parancsikon nem készült el: ",
            "The Start menu shortcut could not be created: ");
        return translated;
    }

    /// <summary>
    /// For example, "Az asztali parancsikon nem készült el: X" becomes "The desktop shortcut could
    /// not be created: X"; text without the prefix is returned as is.
    /// </summary>
    private static string TranslatePrefix(string value, string hungarianPrefix, string englishPrefix) =>
        value.StartsWith(hungarianPrefix, StringComparison.Ordinal)
            ? englishPrefix + value[hungarianPrefix.Length..]
            : value;

    /// <summary>
    /// Central switch for the busy state; every input and navigation control is toggled here so no
    /// path can edit options mid-run.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;

        InstallPathTextBox.IsEnabled = !busy;
        BrowseButton.IsEnabled = !busy;
        DesktopShortcutCheckBox.IsEnabled = !busy;
        StartMenuShortcutCheckBox.IsEnabled = !busy;
        LaunchAfterInstallCheckBox.IsEnabled = !busy;
        NextButton.IsEnabled = !busy;
        InstallButton.IsEnabled = !busy;
        // The language toggle stays disabled after a finished run, matching the guard in
        // LanguageButton_Click.
        LanguageButton.IsEnabled = !busy && !_finished;
        // The back button is enabled only when not busy and not on page 1, which has no previous
        // page.
        HeaderBackButton.IsEnabled = !busy && _currentPage > 1;

        // Entering the busy state resets the progress display to an indeterminate bar with the
        // preparing text until the first report arrives.
        if (busy)
        {
            SetupProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
            StatusTitleText.Text = Text("Telepítés előkészítése...", "Preparing installation...");
            StatusDetailText.Text = Text("Ellenőrzés folyamatban...", "Checking...");
        }
        else if (_finished)
        {
            FinishButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Text checks only for English, so any other value reads as Hungarian.
    /// </summary>
    private enum SetupLanguage
    {
        Hungarian,
        English
    }
}

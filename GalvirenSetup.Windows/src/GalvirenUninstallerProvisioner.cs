/*
 * Copies the running setup executable into the install directory as the uninstaller, checks that
 * the copy exists and is non-empty, and registers its normal and quiet command lines under a
 * machine-wide uninstall key. It then removes a leftover setup executable from that directory and
 * returns the uninstaller path.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace GalvirenSetup.Windows;

internal static class GalvirenUninstallerProvisioner
{
    private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DradaDex";
    private const string UninstallerFileName = "GalvirenUninstaller.exe";
    private const string LegacySetupFileName = "GalvirenSetup.exe";

    public static string Install(SetupInstallResult result)
    {
        string currentExecutable = Environment.ProcessPath
            ?? throw new InvalidOperationException("A futó GalvirenSetup.exe elérési útja nem állapítható meg.");
        string installDirectory = Path.GetFullPath(result.InstallDirectory);
        string uninstallerPath = Path.Combine(installDirectory, UninstallerFileName);

        Directory.CreateDirectory(installDirectory);

        // The copy is skipped when the process already runs as the uninstaller, because copying a
        // file onto itself cannot work.
        if (!Path.GetFullPath(currentExecutable).Equals(Path.GetFullPath(uninstallerPath), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(currentExecutable, uninstallerPath, overwrite: true);
        }

        if (!File.Exists(uninstallerPath) || new FileInfo(uninstallerPath).Length == 0)
        {
            throw new IOException("A GalvirenUninstaller.exe nem jött létre megfelelően.");
        }

        // Writing under LocalMachine needs administrative rights; CreateSubKey opens the key if it
        // already exists.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallRegistryPath, writable: true)
            ?? throw new InvalidOperationException("A Windows uninstall registry kulcs nem nyitható meg."))
        {
            // The quotes keep an install path that contains spaces as one argument.
            key.SetValue("UninstallString", $"\"{uninstallerPath}\"");
            key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --quiet");
        }

        string legacyPath = Path.Combine(installDirectory, LegacySetupFileName);
        // The path comparison stops the process from deleting its own executable.
        if (File.Exists(legacyPath)
            && !Path.GetFullPath(legacyPath).Equals(Path.GetFullPath(currentExecutable), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(legacyPath);
        }

        return uninstallerPath;
    }
}

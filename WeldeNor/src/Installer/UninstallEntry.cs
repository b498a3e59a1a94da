/*
 * Keeps the HKLM uninstall key that lists the product in Apps and Features. Write creates or
 * updates every value and measures the install folder as it stands at call time. Delete removes
 * the whole key, while Exists and GetInstalledVersion only read it.
 */
using Microsoft.Win32;

namespace WeldeNor.Installer;

/// <summary>The «Apps and Features» entry of the installation (HKLM).</summary>
internal static class UninstallEntry
{
    public static void Write(string version, InstallerProgress progress)
    {
        // The executable path is quoted so spaces in it survive; the quiet variant below appends
        // --silent.
        string uninstaller = $"\"{InstallPaths.InstalledInstallerExe}\" --uninstall";
        // EstimatedSize is in kilobytes.
        long sizeKb = FileSystemHelpers.GetDirectorySize(InstallPaths.InstallDir) / 1024;

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallPaths.UninstallRegistryKey, true))
        {
            key.SetValue("DisplayName", InstallPaths.ProductName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", InstallPaths.Publisher);
            // Falls back to the UI executable when no icon file was installed.
            key.SetValue("DisplayIcon", File.Exists(InstallPaths.InstalledIconFile)
                ? InstallPaths.InstalledIconFile : InstallPaths.InstalledUiExe);
            key.SetValue("InstallLocation", InstallPaths.InstallDir);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("URLInfoAbout", InstallPaths.ProductPage);
            key.SetValue("UninstallString", uninstaller);
            key.SetValue("QuietUninstallString", uninstaller + " --silent");
            // Clamped so the cast cannot overflow: a size above int.MaxValue kilobytes is stored
            // as int.MaxValue.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        progress.Log($"Sovellukset-luettelon merkintä kirjoitettu: HKLM\\{InstallPaths.UninstallRegistryKey}.");
    }

    public static void Delete(InstallerProgress progress)
    {
        // With false, a missing key raises no error.
        Registry.LocalMachine.DeleteSubKeyTree(InstallPaths.UninstallRegistryKey, false);
        progress.Log($"Sovellukset-luettelon merkintä poistettu.");
    }

    public static bool Exists()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallPaths.UninstallRegistryKey);
        return key != null;
    }

    /// <summary>The DisplayVersion of the entry, or null when there is no entry or no version.</summary>
    public static string? GetInstalledVersion()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallPaths.UninstallRegistryKey);
        // A value of another registry type also yields null.
        return key?.GetValue("DisplayVersion") as string;
    }
}

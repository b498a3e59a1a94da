using System;
using System.IO;

namespace WeldeNor.Installer;

/// <summary>The names and paths of an installation.</summary>
internal static class InstallPaths
{
    public const string ProductName = "WeldeNor";
    public const string Publisher = "Calnovan Oy";
    public const string PrinterName = "WeldeNor PDF";

    public const string ProductPage = "https://p2a.example/weldenor";
    public const string TermsPage = "https://p2a.example/weldenor/kayttoehdot";

    public const string UiExeName = "WeldeNor.UI.exe";
    public const string InstallerDirName = "Installer";
    public const string InstallerExeName = "WeldeNor.Installer.exe";
    public const string PrinterDirName = "printer";
    public const string SetupHelperExeName = "SetupHelper.exe";
    /// <summary>The WebView2 Runtime installer.</summary>
    public const string WebView2BootstrapperName = "MicrosoftEdgeWebView2Setup.exe";
    public const string IconFileName = "WeldeNor.ico";

    /// <summary>The port monitor the virtual printer is tied to.</summary>
    public const string PortMonitorName = "P2AMON";
    /// <summary>The DLL of the port monitor.</summary>
    public const string PortMonitorDll = "p2amon.dll";
    /// <summary>The name of the port monitor's DLL in earlier installer versions.</summary>
    public const string LegacyPortMonitorDll = "clawmon.dll";

    /// <summary>Per-machine registry key of an installation.</summary>
    public const string MachineRegistryKey = @"SOFTWARE\WeldeNor";

    /// <summary>The entry shown in «Apps and Features».</summary>
    public const string UninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WeldeNor";

    /// <summary>
    /// Resolves to the Program Files folder of the process's bitness, so a 32-bit run gets the x86
    /// folder.
    /// </summary>
    public static string ProgramFilesDir => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    /// <summary>
    /// All installed paths below are built on this, so changing ProductName moves the whole
    /// installation.
    /// </summary>
    public static string InstallDir => Path.Combine(ProgramFilesDir, ProductName);

    public static string InstalledUiExe => Path.Combine(InstallDir, UiExeName);
    public static string InstalledIconFile => Path.Combine(InstallDir, IconFileName);
    /// <summary>
    /// The installer sits in its own subfolder of the installation directory.
    /// </summary>
    public static string InstalledInstallerExe => Path.Combine(InstallDir, InstallerDirName, InstallerExeName);
    public static string InstalledPrinterDir => Path.Combine(InstallDir, PrinterDirName);

    /// <summary>Mail inbox and other state (<c>C:\ProgramData\WeldeNor</c>).</summary>
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
    public static string InboxDir => Path.Combine(DataDir, "inbox");
    /// <summary>
    /// The install log lives under DataDir, so removing the data also removes these logs.
    /// </summary>
    public static string LogDir => Path.Combine(DataDir, "Logs");

    /// <summary>
    /// Placed in the all-users Start menu, matching the per-machine installation.
    /// </summary>
    public static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "WeldeNor.lnk");
}

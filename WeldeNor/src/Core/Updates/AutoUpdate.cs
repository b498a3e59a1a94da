/*
 * Holds the names, scheduled task paths, command-line switches, registry locations and folders
 * that the program and its installer share for self-update. It also reads the machine policy that
 * can turn updating off.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WeldeNor.Core.Updates;

/// <summary>Itsepäivityksen vakiot, jotka ohjelma ja asennusohjelma jakavat keskenään.</summary>
public static class AutoUpdate
{
    public const string ProductName = "WeldeNor";

    public const string UpdaterDirName = "Updater";
    public const string UpdaterExeName = "WeldeNor.Updater.exe";

    /// <summary>
    /// A task path is the folder followed by the task name, so the background task resolves to
    /// \WeldeNor\Update.
    /// </summary>
    public const string TaskFolder = @"\WeldeNor\";
    public const string BackgroundTaskName = "Update";
    public const string NowTaskName = "UpdateNow";
    public const string BackgroundTaskPath = TaskFolder + BackgroundTaskName;
    public const string NowTaskPath = TaskFolder + NowTaskName;

    public const string BackgroundArgument = "--background";
    public const string NowArgument = "--now";
    public const string UpdatedArgument = "--p2a-updated";

    public const string PolicyKey = @"SOFTWARE\Policies\WeldeNor";
    public const string PolicyValue = "AutoUpdate";

    public const string MachineKey = @"SOFTWARE\WeldeNor";
    public const string EndpointOverrideValue = "UpdateEndpoint";

    /// <summary>
    /// This is the full updates URL with no platform parameter; GartaRo.UpdatesEndpoint builds its
    /// own URL from BaseUri instead of using this value.
    /// </summary>
    public const string DefaultEndpoint = "https://service.example/api/updates/weldenor";

    /// <summary>
    /// The per-machine data folder under the common application data folder reuses the background
    /// task name as its last segment, and StatusFile lives inside it.
    /// </summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ProductName, BackgroundTaskName);

    /// <summary>
    /// Sits next to the product folder under Program Files, with a '.update' suffix.
    /// </summary>
    public static string RunRootDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ProductName + ".update");

    public static string StatusFile => Path.Combine(DataDir, "status.json");

    public static string UpdaterExe(string installDir) => Path.Combine(installDir, UpdaterDirName, UpdaterExeName);

    /// <summary>Onko automaattinen päivitys poistettu käytöstä konekohtaisella käytännöllä (DWORD 0).</summary>
    [SupportedOSPlatform("windows")]
    public static bool IsDisabledByPolicy()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            // Only a DWORD of exactly 0 turns updating off. A missing key or value, any other
            // number, a string value or a registry read error all leave updating on.
            return key?.GetValue(PolicyValue) is int value && value == 0;
        }
        catch
        {
            return false;
        }
    }
}

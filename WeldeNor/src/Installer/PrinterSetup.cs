using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WeldeNor.Installer;

/// <summary>
/// The "WeldeNor PDF" printer: the port monitor (its DLLs in System32 and its registration with
/// the port in the registry), the PostScript class driver from the Windows driver store and the
/// printer queue itself.
/// </summary>
internal static class PrinterSetup
{
    /// <summary>The port of the printer, served by the port monitor.</summary>
    private const string PortName = "P2A:";

    /// <summary>Windowsin oma PostScript-luokka-ajuri; tulostustyöt tulevat monitorille PostScriptinä.</summary>
    private const string DriverName = "Microsoft PS Class Driver";

    private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";
    private const string MonitorKey = PrintKey + @"\Monitors\" + InstallPaths.PortMonitorName;
    private const string PrinterKey = PrintKey + @"\Printers\" + InstallPaths.PrinterName;

    private const string BridgeExeName = "WeldeNor.PdfPrinter.Bridge.exe";
    private static readonly string[] PrinterProcessNames = ["WeldeNor.PdfPrinter", "WeldeNor.PdfPrinter.Bridge"];

    private const int PrinterAllAccess = 0x000F000C;
    private const int PrinterControlPurge = 3;
    private const int PrinterAttributeLocal = 0x00000040;
    private const int ErrorPrinterAlreadyExists = 1802;

    public static bool IsPrinterInstalled() => KeyExists(PrinterKey);

    public static bool IsPortMonitorInstalled() => KeyExists(MonitorKey);

    /// <summary>
    /// Registers the port monitor from <paramref name="printerDir"/> and adds the printer. False
    /// (with the reason in the log) when the printer could not be added.
    /// </summary>
    public static bool Add(string printerDir, InstallerProgress progress)
    {
        try
        {
            string monitorDir = MonitorSourceDir(printerDir);
            // The spooler loads the monitors listed in the registry when it starts, so the DLLs are
            // replaced and the monitor and its port are written while it is stopped.
            using (PrintSpooler.Pause(progress))
            {
                foreach (string dll in Directory.GetFiles(monitorDir, "*.dll"))
                {
                    string target = Path.Combine(Environment.SystemDirectory, Path.GetFileName(dll));
                    FileSystemHelpers.CopyFile(dll, target);
                    progress.Log($"Kopioitu {dll} -> {target}");
                }

                using RegistryKey monitor = Registry.LocalMachine.CreateSubKey(MonitorKey, true);
                monitor.SetValue("Driver", InstallPaths.PortMonitorDll);
                using RegistryKey port = monitor.CreateSubKey(PortName, true);
                // The monitor writes each job into the inbox as the printing user and hands the
                // file to the bridge, which brings it to the user's WeldeNor as a PDF.
                port.SetValue("OutputPath", InstallPaths.InboxDir);
                port.SetValue("FilePattern", "%Y%m%d_%H%n%s_%j.ps");
                port.SetValue("Overwrite", 0, RegistryValueKind.DWord);
                port.SetValue("UserCommand", $"\"{Path.Combine(printerDir, BridgeExeName)}\" \"%f\"");
                port.SetValue("ExecPath", printerDir);
                port.SetValue("WaitTermination", 0, RegistryValueKind.DWord);
                port.SetValue("PipeData", 0, RegistryValueKind.DWord);
                port.SetValue("HideProcess", 1, RegistryValueKind.DWord);
                progress.Log($"Porttimonitori {InstallPaths.PortMonitorName} ja portti {PortName} rekisteröity.");
            }

            int hr = InstallPrinterDriverFromPackage(null, null, DriverName, null, 0);
            if (hr < 0)
            {
                progress.Log($"Tulostinajurin \"{DriverName}\" asennus epäonnistui: 0x{hr:X8}.");
                return false;
            }
            progress.Log($"Tulostinajuri \"{DriverName}\" asennettu.");

            var info = new PrinterInfo2
            {
                pPrinterName = InstallPaths.PrinterName,
                pPortName = PortName,
                pDriverName = DriverName,
                pComment = "Tulosta kuitti tälle tulostimelle, niin se avautuu WeldeNoriin.",
                pPrintProcessor = "winprint",
                pDatatype = "RAW",
                Attributes = PrinterAttributeLocal,
            };
            IntPtr printer = AddPrinter(null, 2, ref info);
            if (printer == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorPrinterAlreadyExists)
                {
                    progress.Log($"Tulostimen lisäys epäonnistui: {new Win32Exception(error).Message} ({error}).");
                    return false;
                }
                progress.Log("Tulostin oli jo olemassa.");
            }
            else
            {
                ClosePrinter(printer);
                progress.Log($"Tulostin \"{InstallPaths.PrinterName}\" lisätty.");
            }
            return IsPrinterInstalled();
        }
        catch (Exception e)
        {
            progress.Log($"Tulostimen asennus epäonnistui: {e}");
            return false;
        }
    }

    /// <summary>
    /// Deletes the printer, the port monitor's registration and the monitor DLLs that
    /// <paramref name="printerDir"/> ships (and the earlier name). True when neither the printer
    /// nor the monitor is left.
    /// </summary>
    public static bool Remove(string printerDir, InstallerProgress progress)
    {
        try
        {
            if (IsPrinterInstalled())
                DeletePrinterQueue(progress);
            StopPrinterProcesses(progress);

            IEnumerable<string> dllNames = new[] { InstallPaths.PortMonitorDll, InstallPaths.LegacyPortMonitorDll };
            string monitorDir = MonitorSourceDir(printerDir);
            if (Directory.Exists(monitorDir))
                dllNames = dllNames.Concat(Directory.GetFiles(monitorDir, "*.dll").Select(f => Path.GetFileName(f)));

            // Stopped, the spooler has the monitor DLLs unloaded, so they can be deleted.
            using (PrintSpooler.Pause(progress))
            {
                Registry.LocalMachine.DeleteSubKeyTree(MonitorKey, false);
                foreach (string name in dllNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string path = Path.Combine(Environment.SystemDirectory, name);
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        File.Delete(path);
                        progress.Log("Poistettu " + path);
                    }
                    catch (Exception e)
                    {
                        NativeMethods.MoveFileEx(path, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT);
                        progress.Log($"Poistetaan uudelleenkäynnistyksessä: {path} ({e.Message})");
                    }
                }
            }
        }
        catch (Exception e)
        {
            progress.Log($"Tulostimen poisto epäonnistui: {e}");
        }

        bool removed = !IsPrinterInstalled() && !IsPortMonitorInstalled();
        progress.Log(removed ? "Tulostin ja porttimonitori poistettu." : "Tulostin tai porttimonitori jäi järjestelmään.");
        return removed;
    }

    /// <summary>Ends the printer's own processes, which run from the printer folder.</summary>
    public static void StopPrinterProcesses(InstallerProgress progress)
    {
        foreach (Process process in PrinterProcessNames.SelectMany(Process.GetProcessesByName))
        {
            using (process)
            {
                try
                {
                    progress.Log($"Lopetetaan {process.ProcessName} (PID {process.Id}).");
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    progress.Log("  Lopetus epäonnistui: " + e.Message);
                }
            }
        }
    }

    /// <summary>The monitor DLLs for this machine's architecture in a printer folder.</summary>
    private static string MonitorSourceDir(string printerDir) =>
        Path.Combine(printerDir, "clawmon", RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    private static void DeletePrinterQueue(InstallerProgress progress)
    {
        var defaults = new PrinterDefaults { DesiredAccess = PrinterAllAccess };
        if (!OpenPrinter(InstallPaths.PrinterName, out IntPtr printer, ref defaults))
        {
            progress.Log($"Tulostinta ei voitu avata poistoa varten: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
            return;
        }
        try
        {
            // Waiting jobs would keep the queue alive until they finish.
            SetPrinter(printer, 0, IntPtr.Zero, PrinterControlPurge);
            if (DeletePrinter(printer))
                progress.Log($"Tulostin \"{InstallPaths.PrinterName}\" poistettu.");
            else
                progress.Log($"Tulostimen poisto epäonnistui: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static bool KeyExists(string path)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path);
        return key != null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterDefaults
    {
        public string? pDatatype;
        public IntPtr pDevMode;
        public int DesiredAccess;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string? pServerName;
        public string? pPrinterName;
        public string? pShareName;
        public string? pPortName;
        public string? pDriverName;
        public string? pComment;
        public string? pLocation;
        public IntPtr pDevMode;
        public string? pSepFile;
        public string? pPrintProcessor;
        public string? pDatatype;
        public string? pParameters;
        public IntPtr pSecurityDescriptor;
        public int Attributes;
        public int Priority;
        public int DefaultPriority;
        public int StartTime;
        public int UntilTime;
        public int Status;
        public int cJobs;
        public int AveragePPM;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, ref PrinterDefaults defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeletePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetPrinter(IntPtr printer, int level, IntPtr info, int command);

    [DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddPrinter(string? serverName, int level, ref PrinterInfo2 info);

    /// <summary>Installs a driver from the driver store; a null INF path takes the inbox driver of that name.</summary>
    [DllImport("winspool.drv", EntryPoint = "InstallPrinterDriverFromPackageW", CharSet = CharSet.Unicode)]
    private static extern int InstallPrinterDriverFromPackage(string? server, string? infPath, string driverName, string? environment, int flags);
}

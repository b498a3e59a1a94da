/*
 * Starts the installer and decides, before any work is done, whether this process may continue. It
 * requires administrator rights, moves an uninstaller out of the install folder, refuses installs
 * started from that folder, and holds a machine-wide mutex against concurrent runs. Each refusal
 * ends the process, with an exit code in silent mode or with a message box otherwise. Past these
 * checks, silent mode runs on a background task that exits the process itself, while interactive
 * mode opens the main window.
 */
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WeldeNor.Installer;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        // Unhandled exceptions are logged and marked handled, so the app keeps running instead of
        // terminating.
        UnhandledException += (_, e) =>
        {
            WriteStartupLog("UnhandledException: " + e.Exception);
            e.Handled = true;
        };
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            WriteStartupLog("InitializeComponent epäonnistui, käytetään XamlControlsResources-oletuksia: " + ex);
            try
            {
                // When the XAML resources fail to load, the default control resources are merged
                // directly so controls can still be styled.
                Resources.MergedDictionaries.Add(new XamlControlsResources());
            }
            catch (Exception resourceException)
            {
                WriteStartupLog("XamlControlsResources: " + resourceException);
            }
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Options are parsed outside the try block, so the catch block can still choose between
        // silent and interactive error reporting.
        InstallerOptions options = InstallerOptions.Parse(Environment.GetCommandLineArgs().Skip(1));
        WriteStartupLog("Käynnistys: " + Environment.CommandLine);

        try
        {
            if (!InstallerLogic.IsRunningAsAdministrator())
            {
                if (options.Silent)
                {
                    ExitSilent(options, 740, "Hiljainen asennus ja poisto vaativat järjestelmänvalvojan oikeudet.");
                    return;
                }

                WriteStartupLog("Ei korotettu, käynnistetään uudelleen korotettuna.");
                // A process that was already relaunched with --elevated and still lacks rights
                // does not relaunch again; it falls through to the message, which avoids an
                // endless loop.
                if (!options.Elevated
                    && InstallerLogic.RestartElevated(options.Arguments.Append("--elevated")))
                {
                    // Once the elevated copy has been started, this unelevated instance exits with
                    // 0.
                    Environment.Exit(0);
                    return;
                }

                NativeMethods.ShowMessage(
                    "WeldeNorin asennus ja poisto vaativat järjestelmänvalvojan oikeudet. Käynnistä ohjelma uudelleen ja vastaa Windowsin käyttöoikeuskyselyyn Kyllä.",
                    NativeMethods.MbIconWarning);
                Environment.Exit(2);
                return;
            }

            // An uninstaller running from the install folder is relaunched from a temp copy; a run
            // marked relocated skips this step.
            if (options.Uninstall && !options.Relocated && InstallerLogic.IsRunningFromInstallDirectory())
            {
                WriteStartupLog("Siirretään poisto-ohjelma väliaikaiskansioon.");
                int relaunchResult = InstallerLogic.RelaunchUninstallerFromTemp(options.Arguments, options.Silent);
                // In silent mode, the relaunched run's exit code is passed through, and on success
                // a folder that still exists is scheduled for deletion. Interactive mode always
                // exits with 0 here.
                if (options.Silent && relaunchResult == 0 && Directory.Exists(InstallPaths.InstallDir))
                    InstallerLogic.ScheduleDirectoryDeletion(InstallPaths.InstallDir);
                Environment.Exit(options.Silent ? relaunchResult : 0);
                return;
            }

            if (!options.Uninstall && InstallerLogic.IsRunningFromInstallDirectory())
            {
                if (options.Silent)
                {
                    ExitSilent(options, 2, "Asennusohjelma käynnistettiin asennuskansiosta. Asenna WeldeNor-Setup-tiedostolla tai poista ohjelma valinnalla --uninstall.");
                    return;
                }

                NativeMethods.ShowMessage(
                    "WeldeNor on jo asennettu tälle tietokoneelle. Uuden version saat asennettua lataamalla asennusohjelman uudelleen. Ohjelman voi poistaa Windowsin asetuksista (Sovellukset).",
                    NativeMethods.MbIconInformation);
                Environment.Exit(0);
                return;
            }

            // A relocated run waits up to 15 seconds for the mutex; any other run gives up at once
            // if another process holds it.
            if (!AcquireSingleInstance(options.Relocated ? TimeSpan.FromSeconds(15) : TimeSpan.Zero))
            {
                if (options.Silent)
                {
                    ExitSilent(options, 1618, "WeldeNorin asennus tai poisto on jo käynnissä.");
                    return;
                }
                NativeMethods.ShowMessage(
                    "WeldeNorin asennus tai poisto on jo käynnissä. Odota, että se valmistuu.",
                    NativeMethods.MbIconWarning);
                Environment.Exit(2);
                return;
            }

            if (options.Silent)
            {
                WriteStartupLog("Hiljainen tila.");
                // Silent work runs off the UI thread and ends the process with its own exit code.
                // A relocated run also schedules deletion of the folder it runs from.
                Task.Run(() =>
                {
                    int exitCode = SilentMode.Run(options);
                    if (options.Relocated)
                        InstallerLogic.ScheduleDirectoryDeletion(AppContext.BaseDirectory);
                    WriteStartupLog($"Hiljainen tila päättyi, exit code {exitCode}.");
                    Environment.Exit(exitCode);
                });
            }
            else
            {
                _window = new MainWindow(options);
                _window.Activate();
            }
        }
        catch (Exception ex)
        {
            // Any exception during the startup checks ends the process with exit code 1 in either
            // mode.
            WriteStartupLog("OnLaunched-virhe: " + ex);
            if (options.Silent)
                ExitSilent(options, 1, "Asennusohjelman käynnistys epäonnistui: " + ex.Message);
            else
            {
                NativeMethods.ShowMessage(
                    "Asennusohjelman käynnistys epäonnistui: " + ex.Message + "\n\nLisätiedot: " + StartupLogPath,
                    NativeMethods.MbIconError);
                Environment.Exit(1);
            }
        }
    }

    /// <summary>Globaali mutex: kaksi asennusta tai poistoa ei voi olla käynnissä yhtä aikaa.</summary>
    private static System.Threading.Mutex? _singleInstance;

    /// <summary>
    /// The mutex is kept in a static field so it stays owned for the life of the process.
    /// </summary>
    private static bool AcquireSingleInstance(TimeSpan wait)
    {
        const string name = @"Global\WeldeNor.Installer";
        try
        {
            _singleInstance = new System.Threading.Mutex(false, name);
            try
            {
                return _singleInstance.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner ended without releasing it; the wait
                // has still granted ownership, so this run proceeds.
                return true;
            }
        }
        catch (Exception ex)
        {
            WriteStartupLog("Mutex-virhe: " + ex);
            return true; // Mutexin virhe ei estä asennusta.
        }
    }

    /// <summary>
    /// The caller's return after this call is never reached, because Environment.Exit ends the
    /// process.
    /// </summary>
    private static void ExitSilent(InstallerOptions options, int exitCode, string message)
    {
        string line = $"{message} Exit code {exitCode}.";
        WriteStartupLog(line);
        if (options.LogPath is not null)
        {
            try
            {
                // If the log path has no folder part, this call throws and the line is skipped by
                // the catch below.
                Directory.CreateDirectory(Path.GetDirectoryName(options.LogPath)!);
                File.AppendAllText(options.LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}{Environment.NewLine}", System.Text.Encoding.UTF8);
            }
            catch
            {
                // Hiljainen tila palauttaa mieluummin exit coden kuin kaatuu lokin kirjoitusvirheeseen.
            }
        }
        Environment.Exit(exitCode);
    }

    private static readonly string StartupLogPath = Path.Combine(Path.GetTempPath(), "WeldeNor-Installer-startup.log");

    private static void WriteStartupLog(string message)
    {
        try
        {
            File.AppendAllText(StartupLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
        catch
        {
            // Käynnistyslokin kirjoittaminen ei voi kaataa ohjelmaa.
        }
    }
}

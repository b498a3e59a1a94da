/*
 * Installs, upgrades and uninstalls the application on Windows. Install finds the package
 * directory and cleans up leftovers of an interrupted run. It then copies the new version into a
 * timestamped staging directory beside the install directory and swaps the two directories while
 * the print spooler is paused. After that it registers the printer and writes settings, the
 * shortcut, the uninstall entry and the update tasks. Timestamped sibling directories of the kinds
 * old, new and failed are the only state carried between runs; their names let a later run find
 * and delete them. Failures that leave a known state throw InstallerException with a FailureState,
 * while non-critical steps only add warnings to the result.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using WeldeNor.Core.Updates;

namespace WeldeNor.Installer;

/// <summary>
/// The installer itself: what is copied where, the installed printer, settings and
/// uninstallation.
/// </summary>
internal static class InstallerLogic
{
    /// <summary>Installed binaries copied from the application's publish output.</summary>
    private static readonly string[] RequiredFiles =
    [
        "WeldeNor.UI.exe",
        "WeldeNor.UI.dll",
        "WeldeNor.UI.deps.json",
        "WeldeNor.UI.runtimeconfig.json",
        "WeldeNor.UI.pri",
        "App.xbf",
        @"printer\SetupHelper.exe",
        @"printer\WeldeNor.PdfPrinter.exe",
        @"printer\WeldeNor.PdfPrinter.Bridge.exe",
        @"printer\clawmon\x64\p2amon.dll",
        @"printer\clawmon\x64\p2amonui.dll",
        @"Updater\WeldeNor.Updater.exe"
    ];

    /// <summary>
    /// Names without the ".exe" extension, which is the form Process.GetProcessesByName expects;
    /// used both to close the application before files move and to count running copies.
    /// </summary>
    private static readonly string[] AppProcessNames = ["WeldeNor.UI", "WeldeNor.Launcher"];

    /// <summary>Shared data files from earlier versions that now live per user.</summary>
    private static readonly string[] ObsoleteSharedSettingsFiles =
        ["posting-rules.json", "saved-cards.json", "ProcountorVatStatus.json", "ProcountorBuckets.json"];

    /// <summary>
    /// Stopped only by Uninstall, and only after the update tasks have been deleted.
    /// </summary>
    private const string UpdaterProcessName = "WeldeNor.Updater";

    private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Added to the result at most once per install: either when the bundled setup is missing or
    /// when the runtime is still absent after running it.
    /// </summary>
    private const string WebView2Warning =
        "PDF-esikatselu vaatii Microsoft Edge WebView2 -komponentin, jonka asennus ei onnistunut " +
        "(se tarvitsee internetyhteyden). Asenna se osoitteesta " + WebView2DownloadUrl +
        " – kuittien tiliöinti toimii ilman sitä.";

    /// <summary>Per-user PdfPrinter settings key, relative to each user's registry hive.</summary>
    private const string PdfPrinterSettingsRegPath = @"Software\WeldeNor\PdfPrinter\Settings";

    /// <summary>
    /// Installs or upgrades the application. Throws <see cref="InstallerException"/> on failure (with the
    /// state the user is left in).
    /// 
    /// The new version is staged next to the old one and swapped in as a whole: if moving it fails, the
    /// previous version is put back. If the new printer cannot be registered, the installation is rolled
    /// back to the previous version. Settings are written only after a successful copy.
    /// </summary>
    public static InstallerResult Install(InstallerProgress progress)
    {
        // Collects non-fatal warnings only; fatal problems leave the method as an
        // InstallerException instead.
        var result = new InstallerResult();
        string installDir = InstallPaths.InstallDir;

        progress.Log($"Asennetaan WeldeNor {AppVersion.Current} kansioon {installDir}; data {InstallPaths.DataDir}.");

        // Step sets the status text and the overall percentage; the percentages used through this
        // method only rise, from 2 to 100.
        progress.Step("Tarkistetaan asennuspaketti...", 2);
        // The package is located and checked before anything on the machine changes, so a failure
        // here reports the Unchanged state.
        string sourceDir = ResolveSourceDirectory(progress);
        // The running installer's own directory stands in for the package's Installer folder,
        // matching what StageFiles copies into the staged Installer folder.
        VerifyLayout(sourceDir, AppContext.BaseDirectory,
            "Asennuspaketti on puutteellinen", FailureState.Unchanged);
        // Checked before any change, because later steps pause the spooler and register the
        // printer.
        PrintSpooler.EnsureUsable(progress);

        // Must run before staging. If a previous run stopped between the two directory moves, this
        // restores the newest old backup. It also deletes stale siblings so they are not confused
        // with this run's directories.
        RecoverInterruptedUpdate(progress);

        progress.Step("Suljetaan WeldeNor...", 5);
        // The application is closed before the swap so that its files can be moved.
        StopAppProcesses(progress);

        // Copy the replacement version next to the current one; the current version keeps running.
        // Moving the whole directory later is what makes the swap atomic.
        progress.Step("Kopioidaan ohjelmatiedostoja...", 8);
        // The staging directory gets a timestamped name in the same parent as InstallDir, so it
        // lies on the same volume, which a directory move requires.
        string stagingDir = NewSiblingDirectory("new");
        try
        {
            // Staging takes the progress range from 8 to 45 percent of the overall bar.
            StageFiles(sourceDir, stagingDir, progress,
                fromPercent: 8, toPercent: 45);
            // Rechecks the copied result itself, this time with the staged Installer folder as the
            // installer location.
            VerifyLayout(stagingDir, Path.Combine(stagingDir, "Installer"),
                "Ohjelmatiedostojen kopiointi epäonnistui", FailureState.Unchanged);
        }
        catch (Exception e)
        {
            // Any partial staging directory is removed first. An InstallerException keeps its own
            // message and state; any other error is wrapped as Unchanged, because the installed
            // version has not been touched yet.
            FileSystemHelpers.TryDeleteDirectory(stagingDir, progress, attempts: 4);
            if (e is InstallerException) throw;
            throw new InstallerException("Ohjelmatiedostojen kopiointi epäonnistui: " + e.Message,
                FailureState.Unchanged, e);
        }

        // Captured before the printer removal and the swap; these values later decide whether
        // there is a backup to restore and a printer to register again on rollback.
        bool hadOldVersion = Directory.Exists(installDir);
        bool hadOldPrinter = PrinterSetup.IsPrinterInstalled();

        // A port monitor left over without a printer also triggers removal.
        if (hadOldPrinter || PrinterSetup.IsPortMonitorInstalled())
        {
            progress.Step("Poistetaan vanha tulostin...", 48);
            // The staged version's printer tools perform the removal. The installed printer
            // directory is where the old printer is registered from again if the removal fails.
            RemoveOldPrinter(Path.Combine(stagingDir, "printer"),
                InstallPaths.InstalledPrinterDir, hadOldPrinter, stagingDir, progress);
        }

        progress.Step("Otetaan uusi versio käyttöön...", 58);
        string? backupDir = null;
        try
        {
            // The using block disposes the pause handle however the block ends, including on
            // exceptions.
            using (PrintSpooler.Pause(progress))
            {
                // Printer processes are stopped inside the pause, right before the directories
                // move.
                PrinterSetup.StopPrinterProcesses(progress);
                if (hadOldVersion)
                {
                    // backupDir is assigned before the move, so the restore path can see a name
                    // whose directory was never created. The current version must move aside first
                    // because InstallDir has to be free before the staged version can take its
                    // name.
                    backupDir = NewSiblingDirectory("old");
                    FileSystemHelpers.MoveDirectoryWithRetry(installDir, backupDir, progress, 6);
                }

                FileSystemHelpers.MoveDirectoryWithRetry(stagingDir, installDir, progress, 6);
            }
        }
        catch (Exception e)
        {
            progress.Log($"Kansioiden vaihto epäonnistui: {e}");
            // backupDir tells the restore how far the swap got. It is null when there was no old
            // version to move aside.
            FailureState state = RestoreAfterFailedSwap(backupDir, stagingDir, hadOldPrinter, progress);
            throw new InstallerException(
                "Uutta versiota ei voitu ottaa käyttöön, koska jokin ohjelma piti " +
                "WeldeNorin tiedostoja auki. Sulje kaikki ohjelmat (tai käynnistä tietokone " +
                "uudelleen) ja aja asennus uudelleen.", state, e);
        }

        progress.Step("Asennetaan tulostin \"WeldeNor PDF\"...", 68);
        // Registers the printer from the newly installed files; on failure the whole swap is
        // reversed.
        if (!PrinterSetup.Add(InstallPaths.InstalledPrinterDir, progress))
        {
            FailureState state = RollBackAfterFailedPrinter(backupDir, hadOldPrinter, progress);
            throw new InstallerException(
                "Tulostimen \"WeldeNor PDF\" asennus epäonnistui. Tarkista, että Windowsin " +
                "tulostuspalvelu toimii (esim. muut tulostimet näkyvät), käynnistä tietokone uudelleen " +
                "ja aja asennus uudelleen.", state);
        }
        // backupDir is non-null only when an old version existed and was moved aside.
        if (backupDir != null)
        {
            progress.Step("Poistetaan edellisen version tiedostot...", 76);
            // Only after the replacement printer is registered, so nothing is left referencing deleted files.
            if (!FileSystemHelpers.DeleteDirectoryOrScheduleOnReboot(backupDir, progress))
                progress.Log("Edellisen version kansio poistetaan uudelleenkäynnistyksessä: " + backupDir);
        }

        progress.Step("Luodaan kuittikansio...", 80);
        // If the inbox cannot be created, this throws with the Incomplete state, because the new
        // version is already in place.
        EnsureDataFolders(progress, result);

        progress.Step("Tallennetaan asetukset...", 84);
        // Paths are overwritten on every install, so they always match the current InstallPaths.
        WriteMachineSettings(progress);
        // Clears the printer settings of every loaded user, so that no signed-in user keeps
        // settings written under the previous version.
        ResetPdfPrinterSettings(progress);

        progress.Step("Lisätään WeldeNor Käynnistä-valikkoon...", 88);
        try
        {
            // Falls back to the exe as the icon source when the separate icon file is absent.
            string iconPath = File.Exists(InstallPaths.InstalledIconFile)
                ? InstallPaths.InstalledIconFile : InstallPaths.InstalledUiExe;
            Shortcut.Create(InstallPaths.StartMenuShortcut, InstallPaths.InstalledUiExe, installDir,
                            "Kuittien tiliöinti Procountoriin", iconPath);
            progress.Log($"Pikakuvake luotu: {InstallPaths.StartMenuShortcut}");
        }
        catch (Exception e)
        {
            // A missing shortcut is only a warning, since the program can still be started from
            // its folder.
            progress.Log($"Pikakuvakkeen luonti epäonnistui: {e}");
            result.Warnings.Add("Käynnistä-valikon kuvaketta ei voitu luoda. WeldeNor löytyy " +
                                $"kansiosta {installDir}.");
        }

        try
        {
            // Records the current version, which GetInstalledVersion later asks UninstallEntry for
            // first.
            UninstallEntry.Write(AppVersion.Current, progress);
        }
        catch (Exception e)
        {
            progress.Log($"Sovellukset-luettelon merkinnän kirjoitus epäonnistui: {e}");
            result.Warnings.Add("WeldeNoria ei voitu lisätä Windowsin Sovellukset-luetteloon. " +
                                $"Ohjelman voi poistaa ajamalla \"{InstallPaths.InstalledInstallerExe}\" --uninstall.");
        }

        progress.Step("Otetaan automaattiset päivitykset käyttöön...", 90);
        try
        {
            // Failure here leaves a working installation without automatic updates, so it only
            // adds a warning.
            UpdateTasks.Register(installDir, progress);
        }
        catch (Exception e)
        {
            progress.Log($"Automaattipäivityksen tehtävien rekisteröinti epäonnistui: {e}");
            result.Warnings.Add("Automaattisia päivityksiä ei voitu ottaa käyttöön. WeldeNor toimii, " +
                                "mutta uudet versiot on ladattava ja asennettava itse osoitteesta " +
                                "https://weldenor.example.");
        }

        progress.Step("Tarkistetaan PDF-esikatselun WebView2-komponentti...", 92);
        // Runs last because it may wait up to ten minutes for a separate setup; it never fails the
        // installation.
        EnsureWebView2Runtime(sourceDir, progress, result);

        progress.Step("Asennus valmis.", 100);
        // The final log line repeats every warning, each on its own line.
        progress.Log(result.Warnings.Count == 0
            ? "Asennus valmis."
            : "Asennus valmis, varoitukset:" + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings));
        return result;
    }

    /// <summary>
    /// Removes the previous version's printer. If that fails while the printer is still installed, the old
    /// printer is restored and the upgrade is cancelled.
    /// </summary>
    private static void RemoveOldPrinter(string removerPrinterDir, string oldPrinterDir, bool hadOldPrinter, string stagingDir, InstallerProgress progress)
    {
        // Success means nothing more needs to be done.
        if (PrinterSetup.Remove(removerPrinterDir, progress))
            return;
        // Removal reported failure but the printer itself is gone. Only the port monitor remains,
        // and that does not block the upgrade.
        if (!PrinterSetup.IsPrinterInstalled())
        {
            progress.Log("VAROITUS: vanha porttimonitori jäi rekisteriin; jatketaan.");
            return;
        }

        progress.Log("Vanhan tulostimen poisto epäonnistui; palautetaan vanha tulostin ja perutaan asennus.");
        // Nothing has been swapped yet, so discarding the staging directory and restoring the
        // printer returns the machine to its prior state.
        FileSystemHelpers.TryDeleteDirectory(stagingDir, progress, attempts: 4);
        // With no printer before the run (only a monitor), there is nothing to restore and the
        // result counts as RolledBack. Otherwise it counts as RolledBack only if re-adding the
        // printer from the old directory succeeds.
        bool restored = !hadOldPrinter || PrinterSetup.Add(oldPrinterDir, progress);
        throw new InstallerException(
            "Vanhan \"WeldeNor PDF\" -tulostimen poisto epäonnistui, joten päivitystä ei tehty. " +
            "Käynnistä tietokone uudelleen ja aja asennus uudelleen.",
            restored ? FailureState.RolledBack : FailureState.Incomplete);
    }

    /// <summary>
    /// Puts the previous version back when the new version could not be swapped in, and re-registers
    /// the printer if there was one.
    /// </summary>
    private static FailureState RestoreAfterFailedSwap(string? backupDir, string stagingDir, bool hadOldPrinter, InstallerProgress progress)
    {
        string installDir = InstallPaths.InstallDir;
        // Becomes false when any restore step fails; it decides between RolledBack and Incomplete.
        bool consistent = true;

        try
        {
            // Directory.Exists covers a failure on the first move, where backupDir names a
            // directory that was never created.
            if (backupDir != null && Directory.Exists(backupDir))
            {
                // If the staged version already took InstallDir, it is moved aside as a failed
                // sibling to free the name for the backup.
                if (Directory.Exists(installDir))
                    FileSystemHelpers.MoveDirectoryWithRetry(installDir, NewSiblingDirectory("failed"), progress, 6);
                FileSystemHelpers.MoveDirectoryWithRetry(backupDir, installDir, progress, 6);
            }
        }
        catch (Exception e)
        {
            progress.Log($"Vanhan version palautus epäonnistui: {e}");
            consistent = false;
        }

        // The staging directory still exists if the failure came before its own move.
        FileSystemHelpers.TryDeleteDirectory(stagingDir, progress, attempts: 4);
        // Deletes the failed directory just created, along with any older ones.
        CleanUpSiblingDirectories("failed", progress);

        // The old printer was removed before the swap, so it is registered again from the restored
        // files. This is not attempted when the files could not be restored.
        if (hadOldPrinter && consistent)
            consistent = PrinterSetup.Add(InstallPaths.InstalledPrinterDir, progress);

        return consistent ? FailureState.RolledBack : FailureState.Incomplete;
    }

    /// <summary>The printer replacement failed, so the installation is swapped back to the state before this run.</summary>
    private static FailureState RollBackAfterFailedPrinter(string? backupDir, bool hadOldPrinter, InstallerProgress progress)
    {
        string installDir = InstallPaths.InstallDir;
        bool consistent = true;

        progress.Log("Perutaan asennus: poistetaan keskeneräinen tulostin ja palautetaan edellinen tila.");
        // Removes whatever part of the new printer got registered; the result is not checked
        // because the file restore follows anyway.
        if (PrinterSetup.IsPrinterInstalled() || PrinterSetup.IsPortMonitorInstalled())
            PrinterSetup.Remove(InstallPaths.InstalledPrinterDir, progress);

        try
        {
            using (PrintSpooler.Pause(progress))
            {
                PrinterSetup.StopPrinterProcesses(progress);
                // InstallDir holds the new version here, because the swap succeeded; it is moved
                // aside as failed.
                FileSystemHelpers.MoveDirectoryWithRetry(installDir, NewSiblingDirectory("failed"), progress, 6);
                // With no previous version, the install directory is simply left absent.
                if (backupDir != null)
                    FileSystemHelpers.MoveDirectoryWithRetry(backupDir, installDir, progress, 6);
            }
        }
        catch (Exception e)
        {
            progress.Log($"Palautus epäonnistui: {e}");
            consistent = false;
        }

        CleanUpSiblingDirectories("failed", progress);

        // The previous printer is registered again only when the old files are back in InstallDir.
        if (consistent && hadOldPrinter)
            consistent = PrinterSetup.Add(InstallPaths.InstalledPrinterDir, progress);

        return consistent ? FailureState.RolledBack : FailureState.Incomplete;
    }

    /// <summary>Cleans up leftovers of an update that was interrupted, restoring the newest backup if the installation is missing.</summary>
    private static void RecoverInterruptedUpdate(InstallerProgress progress)
    {
        string installDir = InstallPaths.InstallDir;
        // A missing InstallDir together with an old sibling means an earlier run stopped after
        // moving the old version aside and before the new one took its place.
        if (!Directory.Exists(installDir))
        {
            // Picks the newest backup: ordinal descending order on the names is time order,
            // because the timestamps have fixed-width digits.
            string? backupDir = GetSiblingDirectories("old").OrderByDescending(d => d, StringComparer.Ordinal).FirstOrDefault();
            if (backupDir != null)
            {
                progress.Log($"Edellinen päivitys oli jäänyt kesken; palautetaan {backupDir}.");
                FileSystemHelpers.MoveDirectoryWithRetry(backupDir, installDir, progress, 6);
            }
        }

        // After the possible restore, every remaining sibling is a leftover and is deleted, or
        // scheduled for deletion on reboot.
        foreach (string kind in new[] { "old", "new", "failed" })
            CleanUpSiblingDirectories(kind, progress);
    }

    /// <summary>
    /// Copies the contents of the distribution directory and the running installer to the staging directory,
    /// reporting progress between the given percentages.
    /// </summary>
    private static void StageFiles(string sourceDir, string stagingDir, InstallerProgress progress,
        int fromPercent, int toPercent)
    {
        string installerSourceDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Only the files that belong to the installation; the WebView2 installer and debug symbols stay out.
        var fileList = Directory.EnumerateFiles(sourceDir).Where(IncludeRootFile).ToList();
        // The package's "Installer" folder is skipped; the running installer's own directory is copied in its place.
        var folderList = Directory.EnumerateDirectories(sourceDir)
            .Where(d => !Path.GetFileName(d).Equals("Installer", StringComparison.OrdinalIgnoreCase)).ToList();
        // The total sums the root files, the files of every subfolder and the files of the
        // installer directory, which are the same three sources copied below.
        int total = fileList.Count + folderList.Sum(FileSystemHelpers.CountFiles) + FileSystemHelpers.CountFiles(installerSourceDir);
        int copied = 0;
        progress.Log($"Kopioidaan {total} tiedostoa: {sourceDir} -> {stagingDir}");

        void FileCopied()
        {
            copied++;
            // For example, with fromPercent 8, toPercent 45, total 200 and copied 50, the report
            // is 8 + 37*50/200 = 8 + 9 = 17. The long cast keeps the product from overflowing, and
            // Math.Max avoids dividing by zero when total is 0.
            progress.Report(fromPercent + (int)((long)(toPercent - fromPercent) * copied / Math.Max(1, total)));
        }

        // Must exist before the root files are copied into it.
        Directory.CreateDirectory(stagingDir);
        foreach (string file in fileList)
        {
            FileSystemHelpers.CopyFile(file, Path.Combine(stagingDir, Path.GetFileName(file)));
            FileCopied();
        }
        foreach (string folder in folderList)
        {
            // FileCopied is passed as a callback so that progress advances inside each folder
            // copy.
            FileSystemHelpers.CopyDirectory(folder, Path.Combine(stagingDir, Path.GetFileName(folder)), FileCopied);
        }
        // The running installer's directory becomes the staged Installer folder, which
        // VerifyLayout checks for WeldeNor.Installer.exe.
        FileSystemHelpers.CopyDirectory(installerSourceDir, Path.Combine(stagingDir, "Installer"), FileCopied);
        progress.Log($"Kopioitu {copied} tiedostoa.");
    }

    /// <summary>True for files in the package root that are installed (not the WebView2 installer or debug symbols).</summary>
    private static bool IncludeRootFile(string path)
    {
        // Both comparisons ignore case.
        string name = Path.GetFileName(path);
        return !name.Equals("MicrosoftEdgeWebView2Setup.exe", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Confirms that staged or installed application files are present (only the files needed by the entry point,
    /// the logic and the printer drivers). A missing file means the package is incomplete, and the installer
    /// refuses to continue rather than producing a half-working version.
    /// </summary>
    private static void VerifyLayout(string root, string installerDir, string messagePrefix, FailureState state)
    {
        // Entries in RequiredFiles are relative to root and may include subfolders such as printer
        // or Updater.
        var missing = RequiredFiles.Where(f => !File.Exists(Path.Combine(root, f))).ToList();
        // The installer is checked in installerDir, which for the package check is the running
        // installer's directory rather than root's Installer folder.
        if (!File.Exists(Path.Combine(installerDir, @"WeldeNor.Installer.exe")))
            missing.Add(@"Installer\WeldeNor.Installer.exe");
        // The message lists every missing file, not only the first one.
        if (missing.Count > 0)
            throw new InstallerException(
                messagePrefix + " (puuttuu: " + string.Join(", ", missing) + "). Lataa asennusohjelma uudelleen.", state);
    }

    /// <summary>A valid distribution directory contains both the UI exe and the printer (install contents).</summary>
    private static bool IsValidSourceDir(string? dir) =>
        dir != null && File.Exists(Path.Combine(dir, "WeldeNor.UI.exe")) &&
        Directory.Exists(Path.Combine(dir, "printer"));

    /// <summary>
    /// Finds the distribution directory: the parent of the installer's directory, the installer's own directory,
    /// or a "WeldeNor" folder next to it.
    /// </summary>
    private static string ResolveSourceDirectory(InstallerProgress progress)
    {
        string installerDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string? parentDir = Path.GetDirectoryName(installerDir);
        // Candidates are tried in this order and the first valid one wins. For example, an
        // installer inside Package\Installer finds Package first. A null parent or a null third
        // entry simply fails the check.
        foreach (string? candidate in new[] { parentDir, installerDir, parentDir != null ? Path.Combine(parentDir, "WeldeNor") : null })
        {
            if (IsValidSourceDir(candidate))
            {
                progress.Log("Jakelupaketti: " + candidate);
                // candidate cannot be null here, because IsValidSourceDir returned true for it.
                return candidate!;
            }
        }
        throw new InstallerException(
            "Asennustiedostoja ei löytynyt. Käynnistä asennus ladatusta WeldeNor-Setup-tiedostosta.",
            FailureState.Unchanged);
    }

    /// <summary>Creates the receipt inbox, restricts access to the data folder and removes obsolete shared settings.</summary>
    private static void EnsureDataFolders(InstallerProgress progress, InstallerResult result)
    {
        try
        {
            // Does nothing when the folder already exists, so repeated installs pass this step.
            Directory.CreateDirectory(InstallPaths.InboxDir);
        }
        catch (Exception e)
        {
            // Incomplete: the new version is already installed when this runs.
            throw new InstallerException("Kuittikansiota " + InstallPaths.InboxDir + " ei voitu luoda: " + e.Message,
                FailureState.Incomplete, e);
        }

        try
        {
            // Failure to restrict access leaves the folder usable, so it only adds a warning.
            DataFolderSecurity.Apply(InstallPaths.DataDir, InstallPaths.InboxDir, progress, true);
        }
        catch (Exception e)
        {
            progress.Log($"Käyttöoikeuksien asetus epäonnistui: {e}");
            result.Warnings.Add("Kuittikansion " + InstallPaths.DataDir + " käyttöoikeuksia ei voitu rajata. " +
                                "Kaikki tämän koneen käyttäjät voivat lukea tulostetut kuitit.");
        }

        // Runs even when the access restriction failed.
        RemoveObsoleteSharedSettings(progress);
    }

    /// <summary>Deletes shared settings files of earlier versions (and their variants) from the data folder.</summary>
    private static void RemoveObsoleteSharedSettings(InstallerProgress progress)
    {
        string[] files;
        try
        {
            // Only the top level of DataDir is searched; if the folder cannot be listed, the whole
            // step is skipped.
            files = Directory.GetFiles(InstallPaths.DataDir);
        }
        catch (Exception e)
        {
            progress.Log("Vanhojen asetustiedostojen haku epäonnistui (ei kriittinen): " + e.Message);
            return;
        }

        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            // Matches exact names and names that continue with a dot. For example,
            // "saved-cards.json.bak" matches "saved-cards.json", but "saved-cards.json2" does not.
            if (!ObsoleteSharedSettingsFiles.Any(obsolete =>
                    string.Equals(name, obsolete, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(obsolete + ".", StringComparison.OrdinalIgnoreCase)))
                continue;

            try
            {
                // Each file is tried on its own, so one failure does not stop the rest.
                File.Delete(file);
                progress.Log("Vanha yhteinen asetustiedosto poistettu: " + file);
            }
            catch (Exception e)
            {
                progress.Log("Vanhan asetustiedoston " + file + " poisto epäonnistui (ei kriittinen): " + e.Message);
            }
        }
    }

    /// <summary>Writes the install and inbox paths to HKLM.</summary>
    private static void WriteMachineSettings(InstallerProgress progress)
    {
        // CreateSubKey opens the key if it already exists.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WeldeNor", true))
        {
            key.SetValue("InstallPath", InstallPaths.InstallDir);
            key.SetValue("InboxPath", InstallPaths.InboxDir);
            progress.Log(@"HKLM\SOFTWARE\WeldeNor: InstallPath, InboxPath kirjoitettu.");
        }
    }

    /// <summary>Deletes the PdfPrinter settings of every loaded user hive.</summary>
    private static void ResetPdfPrinterSettings(InstallerProgress progress)
    {
        int resetCount = 0;
        // Registry.Users lists only the hives currently loaded, so users whose hive is not loaded
        // keep their settings.
        foreach (string hiveName in Registry.Users.GetSubKeyNames())
        {
            // Entries ending in "_Classes" are per-user class hives, not user profiles.
            if (hiveName.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                using (RegistryKey? hive = Registry.Users.OpenSubKey(hiveName, true))
                {
                    // Checked first so that only hives that actually had settings are counted.
                    if (hive?.OpenSubKey(PdfPrinterSettingsRegPath) == null)
                        continue;
                    // Passing false means a key that disappears in the meantime does not throw.
                    hive.DeleteSubKeyTree(PdfPrinterSettingsRegPath, false);
                    resetCount++;
                }
            }
            catch (Exception e)
            {
                progress.Log("PdfPrinter-asetusten nollaus hivestä " + hiveName + " ei onnistunut (ei kriittinen): " + e.Message);
            }
        }
        progress.Log($"PdfPrinter-asetukset nollattu {resetCount} käyttäjältä.");
    }

    /// <summary>Installs the WebView2 runtime from the package when it is missing; adds a warning if it is still missing.</summary>
    private static void EnsureWebView2Runtime(string sourceDir, InstallerProgress progress, InstallerResult result)
    {
        if (IsWebView2RuntimeInstalled())
        {
            progress.Log("WebView2 Runtime on jo asennettu.");
            return;
        }

        // The same file that IncludeRootFile keeps out of the installation.
        string setupPath = Path.Combine(sourceDir, "MicrosoftEdgeWebView2Setup.exe");
        if (!File.Exists(setupPath))
        {
            progress.Log("WebView2-asennin puuttuu paketista: " + setupPath);
            result.Warnings.Add(WebView2Warning);
            return;
        }

        progress.Log("Käynnistetään WebView2-asennin: " + setupPath + " /silent /install");
        try
        {
            // UseShellExecute set to false together with CreateNoWindow keeps the silent setup
            // from opening a console window.
            var startInfo = new ProcessStartInfo(setupPath, "/silent /install")
            {
                WorkingDirectory = sourceDir,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process? setup = Process.Start(startInfo))
            {
                if (setup == null)
                {
                    progress.Log("WebView2-asentimen käynnistys epäonnistui.");
                }
                else if (!setup.WaitForExit((int)TimeSpan.FromMinutes(10).TotalMilliseconds))
                {
                    progress.Log("WebView2-asennin ei valmistunut 10 minuutissa; lopetetaan.");
                    try
                    {
                        // Kill(true) ends the whole process tree. Its failure is ignored because
                        // the registry check below decides the outcome.
                        setup.Kill(true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    progress.Log($"WebView2-asennin päättyi, exit code {setup.ExitCode}.");
                }
            }
        }
        catch (Exception e)
        {
            // Any start or wait error is only logged; the registry check below still runs.
            progress.Log("WebView2-asennus epäonnistui: " + e.Message);
        }

        // Success is judged by the registry, not by the setup's exit code.
        if (IsWebView2RuntimeInstalled())
        {
            progress.Log("WebView2 Runtime asennettu.");
            return;
        }
        result.Warnings.Add(WebView2Warning);
    }

    /// <summary>True when the WebView2 runtime is registered for the machine or the current user.</summary>
    public static bool IsWebView2RuntimeInstalled() =>
        new[]
        {
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        }.Any(path => HasWebView2Version(Registry.LocalMachine, path) || HasWebView2Version(Registry.CurrentUser, path));

    /// <summary>
    /// Removes the printer, the program files, shortcuts, the HKLM settings, the automatic-update tasks and the
    /// Programs and Features entry. The data folder is only removed when <paramref name="removeData"/> is set.
    /// </summary>
    public static InstallerResult Uninstall(bool removeData, InstallerProgress progress)
    {
        // Uninstall collects warnings instead of throwing, so every removal step gets its chance.
        var result = new InstallerResult();
        string installDir = InstallPaths.InstallDir;
        progress.Log($"Poistetaan WeldeNor kansiosta {installDir}; koneen tiedot poistetaan: {removeData}.");

        progress.Step("Suljetaan WeldeNor...", 5);
        StopAppProcesses(progress);
        // TryRun keeps going when a step throws; the failure is only logged.
        TryRun(() => UpdateTasks.Delete(progress), "Automaattipäivityksen tehtävien poisto", progress);
        StopProcesses([UpdaterProcessName], progress);

        if (PrinterSetup.IsPrinterInstalled() || PrinterSetup.IsPortMonitorInstalled())
        {
            progress.Step("Poistetaan tulostin \"WeldeNor PDF\"...", 15);
            // An exception counts the same as a false result: a warning telling the user to remove
            // the printer by hand.
            bool printerRemoved = false;
            try
            {
                printerRemoved = PrinterSetup.Remove(InstallPaths.InstalledPrinterDir, progress);
            }
            catch (Exception e)
            {
                progress.Log($"Tulostimen poisto epäonnistui: {e}");
            }
            if (!printerRemoved)
                result.Warnings.Add("Tulostimen \"WeldeNor PDF\" poisto ei onnistunut kokonaan. Poista tulostin " +
                                    "Windowsin asetuksista (Bluetooth ja laitteet > Tulostimet ja skannerit).");
        }

        progress.Step("Poistetaan ohjelmatiedostot...", 45);
        // Printer processes are stopped again right before their files are deleted.
        PrinterSetup.StopPrinterProcesses(progress);
        // &= keeps filesRemoved false once any deletion has only been scheduled for reboot.
        bool filesRemoved = FileSystemHelpers.DeleteDirectoryOrScheduleOnReboot(installDir, progress);
        foreach (string kind in new[] { "old", "new", "failed" })
            filesRemoved &= CleanUpSiblingDirectories(kind, progress);
        // The update run directory lies outside InstallDir and is removed separately.
        if (Directory.Exists(AutoUpdate.RunRootDir))
            filesRemoved &= FileSystemHelpers.DeleteDirectoryOrScheduleOnReboot(AutoUpdate.RunRootDir, progress);
        if (!filesRemoved)
            result.Warnings.Add("Osa ohjelmatiedostoista poistetaan vasta, kun tietokone käynnistetään uudelleen.");

        progress.Step("Poistetaan Käynnistä-valikon kuvake ja rekisteritiedot...", 75);
        TryRun(() => Shortcut.Delete(InstallPaths.StartMenuShortcut), "Pikakuvakkeen poisto", progress);
        // removeData decides whether the whole key goes or only the two path values.
        TryRun(() => RemoveMachineSettings(removeData, progress), "HKLM-asetusten poisto", progress);
        TryRun(() => UninstallEntry.Delete(progress), "Sovellukset-merkinnän poisto", progress);

        if (removeData)
        {
            progress.Step("Poistetaan koneelle tallennetut kuitit ja asetukset...", 85);
            if (!FileSystemHelpers.DeleteDirectoryOrScheduleOnReboot(InstallPaths.DataDir, progress))
                result.Warnings.Add("Osa kansion " + InstallPaths.DataDir + " tiedostoista poistetaan vasta uudelleenkäynnistyksessä.");
        }

        progress.Step("Poisto valmis.", 100);
        return result;
    }

    /// <summary>Removes the HKLM settings: all of them, or only the install paths (and the key if it is then empty).</summary>
    private static void RemoveMachineSettings(bool removeAll, InstallerProgress progress)
    {
        if (removeAll)
        {
            // Passing false means an absent key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WeldeNor", false);
            progress.Log(@"HKLM\SOFTWARE\WeldeNor poistettu.");
            return;
        }

        bool empty;
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WeldeNor", true))
        {
            if (key == null)
                return;
            key.DeleteValue("InstallPath", false);
            key.DeleteValue("InboxPath", false);
            // Computed while the key is still open. The key itself is deleted only after the using
            // block has closed it.
            empty = key.ValueCount == 0 && key.SubKeyCount == 0;
        }
        if (empty)
            Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\WeldeNor", false);
        progress.Log(@"HKLM\SOFTWARE\WeldeNor: asennuspolut poistettu.");
    }

    /// <summary>True when any part of an installation is present.</summary>
    public static bool IsAnythingInstalled() =>
        Directory.Exists(InstallPaths.InstallDir) || UninstallEntry.Exists() ||
        PrinterSetup.IsPrinterInstalled() || File.Exists(InstallPaths.StartMenuShortcut);

    /// <summary>The installed version, an empty string when the version is unknown, or null when nothing is installed.</summary>
    public static string? GetInstalledVersion()
    {
        // There are three outcomes: the uninstall entry's version, an empty string when only the
        // UI exe shows an installation, or null when neither exists.
        string? version = UninstallEntry.GetInstalledVersion();
        if (version != null)
            return version;
        if (!File.Exists(InstallPaths.InstalledUiExe))
            return null;
        return "";
    }

    /// <summary>Counts the running application processes.</summary>
    public static int CountRunningAppProcesses()
    {
        int count = 0;
        foreach (string name in AppProcessNames)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                // Each Process is disposed right after it is counted.
                using (process)
                {
                    count++;
                }
            }
        }
        return count;
    }

    private static void StopAppProcesses(InstallerProgress progress) => StopProcesses(AppProcessNames, progress);

    /// <summary>Asks the processes to close, waits up to ten seconds and kills those still running.</summary>
    private static void StopProcesses(IEnumerable<string> names, InstallerProgress progress)
    {
        // Gathers the processes of all names into one list, so a single shared deadline applies to
        // all of them.
        List<Process> processes = names.SelectMany(name => Process.GetProcessesByName(name)).ToList();
        if (processes.Count == 0)
            return;

        try
        {
            foreach (Process process in processes)
            {
                try
                {
                    progress.Log($"Suljetaan {process.ProcessName} (PID {process.Id}).");
                    // CloseMainWindow only sends a close request. A process without a main window
                    // waits out the deadline and is then killed.
                    process.CloseMainWindow();
                }
                catch (Exception e)
                {
                    progress.Log("  " + e.Message);
                }
            }

            // Waits up to ten seconds, polling every 250 ms, and stops early once every process
            // has exited.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && processes.Any(p => !HasExited(p)))
                Thread.Sleep(250);

            foreach (Process process in processes.Where(p => !HasExited(p)))
            {
                try
                {
                    progress.Log($"  {process.ProcessName} (PID {process.Id}) ei sulkeutunut; lopetetaan.");
                    // Kill(true) also ends child processes, then waits up to five seconds for the
                    // exit.
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    progress.Log("  Lopetus epäonnistui: " + e.Message);
                }
            }
        }
        finally
        {
            // The finally block disposes every Process object, including those whose close or kill
            // failed.
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// An exception while reading HasExited counts as exited, so both the wait loop and the kill
    /// step skip that process.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Any failure while reading the identity counts as not elevated.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        try
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Starts the installer again with elevation and the given arguments.</summary>
    public static bool RestartElevated(IEnumerable<string> args)
    {
        try
        {
            // Environment.ProcessPath can be null; the fallback uses WeldeNor.Installer.exe in the
            // base directory.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath ??
                                                 Path.Combine(AppContext.BaseDirectory, "WeldeNor.Installer.exe"))
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            Process.Start(startInfo)?.Dispose();
            // true means only that the start call returned, not that the elevated run succeeded.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsRunningFromInstallDirectory()
    {
        string baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        // A trailing separator is added so that a sibling such as "WeldeNor.old-…" does not count
        // as being inside "WeldeNor".
        string installPrefix = Path.GetFullPath(InstallPaths.InstallDir).TrimEnd(Path.DirectorySeparatorChar) +
                               Path.DirectorySeparatorChar;
        return baseDir.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Copies the installer's own files into an administrators-only directory under the temp folder and runs the uninstaller from there.</summary>
    public static int RelaunchUninstallerFromTemp(IEnumerable<string> args, bool waitForExit)
    {
        string executableDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The first 12 hex characters of a new GUID give each run its own folder name.
        string tempDir = Path.Combine(Path.GetTempPath(),
            "WeldeNor-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        // The directory is created with its restricted access before any file is copied into it.
        DataFolderSecurity.CreateAdminOnlyDirectory(tempDir);
        // A null callback means no progress is reported for this copy.
        FileSystemHelpers.CopyDirectory(executableDir, tempDir, null);

        var startInfo = new ProcessStartInfo(Path.Combine(tempDir, "WeldeNor.Installer.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = tempDir
        };
        foreach (string arg in args)
            startInfo.ArgumentList.Add(arg);
        // Always appended after the caller's arguments.
        startInfo.ArgumentList.Add("--relocated");

        using (Process? process = Process.Start(startInfo))
        {
            // Without waiting, this returns 0 as soon as the start call returns, even if no
            // process object came back.
            if (!waitForExit)
                return 0;
            // Returns 1 when waiting was requested but no process object was returned.
            if (process == null)
                return 1;
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>Deletes the directory a few seconds after this process has exited.</summary>
    public static void ScheduleDirectoryDeletion(string dir)
    {
        try
        {
            // A path containing a quote or a percent sign is not scheduled at all, since both
            // characters are special on the cmd command line.
            if (dir.IndexOfAny(['"', '%']) >= 0)
                return;
            string systemDir = Environment.SystemDirectory;
            // PING with -n 4 to the loopback address takes about three seconds, which gives this
            // process time to exit before rmdir runs. /d skips cmd AutoRun commands, and the outer
            // quote pair follows cmd /c quoting rules.
            string arguments = $"/d /c \"\"{Path.Combine(systemDir, "PING.EXE")}\" -n 4 127.0.0.1 >nul & " +
                               $"rmdir /s /q \"{dir.TrimEnd(Path.DirectorySeparatorChar)}\"\"";
            var startInfo = new ProcessStartInfo(Path.Combine(systemDir, "cmd.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = systemDir
            };
            // Only the handle is disposed; the cmd process keeps running after this process exits.
            // Any failure is swallowed.
            Process.Start(startInfo)?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Names take the form "&lt;InstallDir&gt;.&lt;kind&gt;-&lt;timestamp&gt;". The timestamp is
    /// fixed-width digits, so ordinal string order is also time order. GetSiblingDirectories finds
    /// them only while InstallDir is the "WeldeNor" folder directly under ProgramFilesDir.
    /// </summary>
    private static string NewSiblingDirectory(string kind) =>
        $"{InstallPaths.InstallDir}.{kind}-{DateTime.Now:yyyyMMddHHmmssfff}";

    private static IEnumerable<string> GetSiblingDirectories(string kind)
    {
        try
        {
            // Returns full paths. A missing or unreadable ProgramFilesDir gives an empty list.
            return Directory.GetDirectories(InstallPaths.ProgramFilesDir, "WeldeNor." + kind + "-*");
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Deletes the sibling directories of the given kind; false if some are only deleted on reboot.</summary>
    private static bool CleanUpSiblingDirectories(string kind, InstallerProgress progress)
    {
        bool allDeleted = true;
        foreach (string dir in GetSiblingDirectories(kind))
        {
            progress.Log("Siivotaan: " + dir);
            // &= keeps allDeleted false once any directory is only scheduled for reboot.
            allDeleted &= FileSystemHelpers.DeleteDirectoryOrScheduleOnReboot(dir, progress);
        }
        return allDeleted;
    }

    private static void TryRun(Action action, string description, InstallerProgress progress)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            // Logs only the exception message, not the stack trace, unlike the catch blocks in
            // Install.
            progress.Log(description + " epäonnistui: " + e.Message);
        }
    }

    internal static bool HasWebView2Version(RegistryKey root, string path)
    {
        try
        {
            using (RegistryKey? key = root.OpenSubKey(path))
            {
                string? version = key?.GetValue("pv") as string;
                return !string.IsNullOrWhiteSpace(version) && version != "0.0.0.0";
            }
        }
        catch
        {
            return false;
        }
    }
}

/*
 * Registers and removes the two Task Scheduler entries by running schtasks.exe. Register first
 * checks that the updater is installed. For each task it writes the definition from UpdateTaskXml
 * to a temporary XML file beside the updater, removes any existing task and creates the new one
 * from that file. Every schtasks call goes through Schtasks, which enforces a shared timeout;
 * RunSchtasks logs each call and throws on a nonzero exit. Delete removes both tasks, then uses
 * the Schedule.Service COM object to drop the folder once it is empty.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using WeldeNor.Core.Updates;

namespace WeldeNor.Installer;

/// <summary>
/// Rekisteröi Tehtävänhallintaan kaksi päivitystehtävää WeldeNor-kansioon
/// — "Update" (ajastettu) ja "UpdateNow" (välitön) — schtasks.exe:n kautta, ja poistaa ne.
/// Olemassa oleva samanniminen tehtävä korvataan aina uudella, jotta tehtävä osoittaa
/// nykyisen asennuskansion päivitysohjelmaan.
/// </summary>
internal static class UpdateTasks
{
    /// <summary>
    /// The surrounding backslashes let a name be appended directly; the COM calls in Delete trim
    /// them, so GetFolder receives "\WeldeNor" and DeleteFolder receives "WeldeNor".
    /// </summary>
    private const string TaskFolder = "\\WeldeNor\\";
    private const string TaskNameUpdate = "Update";
    private const string TaskNameUpdateNow = "UpdateNow";

    private static readonly TimeSpan SchtasksTimeout = TimeSpan.FromSeconds(60);

    public static void Register(string installDir, InstallerProgress progress)
    {
        string updaterExe = AutoUpdate.UpdaterExe(installDir);
        // Checked before any task is touched, so a missing updater leaves the existing tasks as
        // they were.
        if (!System.IO.File.Exists(updaterExe)) { throw new FileNotFoundException("päivitysohjelma puuttuu asennuksesta", updaterExe); }

        foreach ((string name, string xml) in new[]
        {
            (TaskNameUpdate, UpdateTaskXml.Build(updaterExe, scheduled: true)),
            (TaskNameUpdateNow, UpdateTaskXml.Build(updaterExe, scheduled: false)),
        })
        {
            string taskPath = TaskFolder + name;
            // The file is written with Encoding.Unicode, which is UTF-16 with a byte order mark.
            string xmlPath = Path.Combine(Path.GetDirectoryName(updaterExe)!, name + ".task.xml");
            File.WriteAllText(xmlPath, xml, Encoding.Unicode);
            try
            {
                // Uudelleenasennus yliajaa aina — Create /F korvaa saman nimisen olemassa olevan.
                if (Exists(taskPath)) { RunSchtasks(progress, "/Delete", "/TN", taskPath, "/F"); }

                // A failure here throws out of the loop after the finally block runs, so UpdateNow
                // is not created if Update fails.
                RunSchtasks(progress, "/Create", "/TN", taskPath, "/XML", xmlPath, "/F");
            }
            finally
            {
                // A failed cleanup is swallowed so it cannot replace an exception thrown by
                // schtasks.
                try { File.Delete(xmlPath); } catch { }
            }
        }

        progress.Log($"Automaattipäivityksen tehtävät rekisteröity: {TaskFolder + TaskNameUpdate}, {TaskFolder + TaskNameUpdateNow}.");
    }

    /// <summary>Poistaa molemmat tehtävät ja tyhjäksi jääneen tehtäväkansion.</summary>
    public static void Delete(InstallerProgress progress)
    {
        foreach (string taskPath in new[] { TaskFolder + TaskNameUpdate, TaskFolder + TaskNameUpdateNow })
        {
            // A task that is not found is skipped. A delete that fails throws, which skips the
            // folder removal and the final log line.
            if (Exists(taskPath)) { RunSchtasks(progress, "/Delete", "/TN", taskPath, "/F"); }
        }

        // Tyhjä kansio jäisi haamuunsa tehtäväkirjastoon — poistetaan, jos ei ole muita tehtäviä siellä.
        // Helpoin IDispatch-kautta.
        try
        {
            Type? serviceType = Type.GetTypeFromProgID("Schedule.Service");
            if (serviceType != null)
            {
                dynamic service = Activator.CreateInstance(serviceType)!;
                service.Connect();
                dynamic folder = service.GetFolder(TaskFolder.TrimEnd('\\'));
                // GetTasks(1) also counts hidden tasks. The folder is removed only when it holds
                // no tasks and no subfolders.
                if (folder.GetTasks(1).Count == 0 && folder.GetFolders(0).Count == 0)
                {
                    service.GetFolder("\\").DeleteFolder(TaskFolder.Trim('\\'), 0);
                }
            }
        }
        catch (Exception e) { progress.Log($"Tehtäväkansiota {TaskFolder} ei poistettu (ei kriittinen): {e.Message}"); }

        progress.Log($"Automaattipäivityksen tehtävät poistettu.");
    }

    public static bool Exists(string taskPath)
    {
        // A timeout (-1), a nonzero exit or any exception all count as "not present".
        try { return Schtasks(out _, "/Query", "/TN", taskPath) == 0; } catch { return false; }
    }

    private static void RunSchtasks(InstallerProgress progress, params string[] args)
    {
        int code = Schtasks(out string output, args);
        progress.Log($"schtasks {string.Join(' ', args)} -> {code}: {output.Trim()}");
        if (code != 0) { throw new InvalidOperationException($"schtasks {args[0]} epäonnistui (exit code {code}): {output.Trim()}"); }
    }

    private static int Schtasks(out string output, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe")) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string arg in args) { psi.ArgumentList.Add(arg); }

        using Process p = Process.Start(psi) ?? throw new InvalidOperationException("schtasks.exe ei käynnistynyt");
        // Both streams are read before waiting, so a full output pipe cannot stall schtasks until
        // the timeout.
        Task<string> stdoutTask = p.StandardOutput.ReadToEndAsync(), stderrTask = p.StandardError.ReadToEndAsync();
        // On timeout the process is killed and -1 is returned, which makes RunSchtasks throw.
        if (!p.WaitForExit(SchtasksTimeout)) { try { p.Kill(); } catch { } output = "aikakatkaisu"; return -1; }
        output = stdoutTask.Result + stderrTask.Result;
        return p.ExitCode;
    }
}

using System.Diagnostics;
using WeldeNor.Core;
using WeldeNor.Core.Updates;

namespace WeldeNor.UI.Services;

/// <summary>
/// Käyttöliittymän puoli automaattipäivityksestä. Varsinaisen päivityksen tekee erillinen
/// päivitysohjelma (ks. <see cref="AutoUpdate"/>), jota ajetaan Windowsin ajastetuilla tehtävillä.
///
/// UI ei lataa eikä asenna mitään. Se käynnistää tehtävän ja lukee tehtävän
/// kirjoittamaa tilatiedostoa.
/// </summary>
internal static class AutoUpdateClient
{
    private const string TaskPathNow = @"\WeldeNor\UpdateNow";

    /// <summary>Onko päivitysohjelma asennettu eikä automaattipäivitystä ole estetty käytännöllä.</summary>
    public static bool IsAvailable => File.Exists(AutoUpdate.UpdaterExe(AppContext.BaseDirectory)) && !AutoUpdate.IsDisabledByPolicy();

    /// <summary>Onko automaattipäivitys kytketty pois päältä käytännöllä.</summary>
    public static bool IsDisabledByPolicy => AutoUpdate.IsDisabledByPolicy();

    /// <summary>
    /// Pyytää päivitysohjelmaa tarkistamaan nyt ja odottaa valmistumista.
    ///
    /// Heittää <see cref="InvalidOperationException"/>, jos tehtävää ei saatu käynnistettyä.
    /// Palauttaa <c>null</c>, jos tehtävä ei aloittanut ajoaan ajoissa, ja muuten viimeisen
    /// luetun tilan. Odotus päättyy, kun päivitys on valmis tai tila on
    /// <see cref="UpdateState.Replacing"/>.
    ///
    /// <paramref name="onProgress"/> kutsutaan aina, kun luettu tila muuttuu.
    /// </summary>
    public static async Task<UpdateStatus?> RunNowAsync(Action<UpdateStatus> onProgress, CancellationToken ct = default)
    {
        // The trigger time is taken before the task starts, so a status written by an earlier run
        // is not taken as this run's progress.
        DateTimeOffset triggered = DateTimeOffset.UtcNow;

        string? failure = await Task.Run(StartTask, ct);
        if (failure is not null) throw new InvalidOperationException(failure);

        DateTime lastStart = DateTime.UtcNow;
        DateTime deadline = DateTime.UtcNow + RunTimeout;
        UpdateStatus? last = null;

        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PollInterval, ct);
            UpdateStatus? s = UpdateStatus.TryRead(AutoUpdate.StatusFile);

            if (s is null || !s.IsNowRunStartedAfter(triggered))
            {
                // Gives up only if no run of ours has been seen within 90 seconds; once a status
                // has been seen, the 60-minute deadline applies instead.
                if (last is null && DateTime.UtcNow - triggered.UtcDateTime > StartTimeout)
                    return null;

                // Tehtävä ei ole vielä aloittanut: pyydetään käynnistystä uudelleen.
                if (last is null && DateTime.UtcNow - lastStart > RetryStartAfter)
                {
                    // A failure from the repeated start is ignored here; the start timeout still
                    // ends the wait if the task never begins.
                    await Task.Run(StartTask, ct);
                    lastStart = DateTime.UtcNow;
                }

                continue;
            }

            // Record inequality means the callback fires only when some field of the read status
            // differs from the last one.
            if (s != last) onProgress(s);
            last = s;

            // Replacing ends the wait, because the updater is then swapping program files and no
            // further status is expected while this process runs.
            if (s.IsFinished || s.State == UpdateState.Replacing) return s;
        }

        // On reaching the deadline, this is the last status seen, which may still be an unfinished
        // state.
        return last;
    }

    /// <summary>
    /// Kuvaus edellisen automaattipäivityksen lopputuloksesta, tai <c>null</c>, jos kerrottavaa ei ole.
    /// </summary>
    public static string? DescribeFinishedUpdate()
    {
        UpdateStatus? s = UpdateStatus.TryRead(AutoUpdate.StatusFile);
        // A missing or unreadable status file gives null, as does every state other than UpToDate
        // or Failed.
        return s?.State switch
        {
            UpdateState.UpToDate => $"WeldeNor päivitettiin versioon {s.Version}.",
            UpdateState.Failed => s.Message,
            _ => null,
        };
    }

    /// <summary>Käynnistää taustapäivityksen tehtävän odottamatta sen valmistumista.</summary>
    public static void StartBackgroundUpdate()
    {
        try
        {
            // The process handle is disposed right away; the task keeps running on its own.
            Process.Start(SchtasksRun(@"\WeldeNor\Update", redirect: false))?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Error("[AutoUpdate] Taustapäivityksen käynnistys: " + ex.Message);
        }
    }

    private static ProcessStartInfo SchtasksRun(string taskPath, bool redirect)
    {
        ProcessStartInfo psi = new(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
        };
        // ArgumentList quotes each argument separately, so a task path with backslashes or spaces
        // is passed as a single value.
        foreach (string arg in new[] { "/Run", "/TN", taskPath }) psi.ArgumentList.Add(arg);
        return psi;
    }

    // null tarkoittaa käynnistynyttä. Palauttaa vikaviestin eikä heitä, koska tätä ajetaan Task.Runissa.
    private static string? StartTask()
    {
        try
        {
            using Process? p = Process.Start(SchtasksRun(TaskPathNow, redirect: true));
            // Starting schtasks only asks the Task Scheduler to begin the task; a zero exit code
            // does not mean the update has run.
            if (p is null) return "Päivitystä ei voitu käynnistää.";

            // Luetaan tulosteet loppuun, ettei puskurien täyttyminen pysäytä prosessia.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync();
            Task<string> stderr = p.StandardError.ReadToEndAsync();

            // The 30-second wait is only for schtasks itself, not for the update task.
            if (!p.WaitForExit(30_000)) return "Päivitystä ei voitu käynnistää (Windowsin tehtävien ajoitus ei vastannut).";

            if (p.ExitCode == 0) return null;

            // By this point the process has exited, so both reads have reached end of stream and
            // Result does not block for long.
            AppLog.Error($"[AutoUpdate] schtasks /Run {TaskPathNow} -> {p.ExitCode}: {stdout.Result} {stderr.Result}".Trim());
            return "Päivitystä ei voitu käynnistää: automaattipäivityksen tehtävä puuttuu tai siihen ei ole oikeuksia.";
        }
        catch (Exception ex)
        {
            AppLog.Error("[AutoUpdate] schtasks: " + ex.Message);
            return "Päivitystä ei voitu käynnistää: " + ex.Message;
        }
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(700);

    // Kuinka kauan odotetaan, ennen kuin tehtävää pyydetään uudelleen käynnistämään.
    private static readonly TimeSpan RetryStartAfter = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The start timeout must be longer than RetryStartAfter, or no restart would ever be
    /// attempted.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(60);
}

using System;
using System.IO;
using System.Text;
using WeldeNor.Core;

namespace WeldeNor.Installer;

/// <summary>The installer's progress log: every step and message goes both to the window and to the log file. If the log file cannot be created, a file in the TEMP folder is tried, and failing that logging continues to the window only.</summary>
internal sealed class InstallerProgress
{
    private readonly Action<string, int>? _onStep;
    private readonly Action<int>? _onPercent;
    private readonly Action<string>? _onLog;
    private readonly object _fileLock = new();
    /// <summary>
    /// Starts at -1 so the first Report call, even with 0, always reaches the callback.
    /// </summary>
    private int _lastPercent = -1;

    private InstallerProgress(string? logFilePath, Action<string, int>? onStep, Action<int>? onPercent, Action<string>? onLog)
    {
        _onStep = onStep;
        _onPercent = onPercent;
        _onLog = onLog;
        LogFilePath = TryCreateLogFile(logFilePath);
    }

    public string? LogFilePath { get; }

    /// <summary>Installation: to <c>C:\ProgramData\WeldeNor\Logs\install_…log</c> (or the given path).</summary>
    public static InstallerProgress ForInstall(Action<string, int>? onStep, Action<int>? onPercent, Action<string>? onLog, string? logPath = null)
        => new(logPath ?? Path.Combine(InstallPaths.LogDir, $"install_{DateTime.Now:yyyyMMdd_HHmmss}.log"), onStep, onPercent, onLog);

    /// <summary>Uninstall: to the TEMP folder (or the given path), as the data folders may be removed during the uninstall.</summary>
    public static InstallerProgress ForUninstall(Action<string, int>? onStep, Action<int>? onPercent, Action<string>? onLog, string? logPath = null)
        => new(logPath ?? Path.Combine(Path.GetTempPath(), $"WeldeNor-uninstall_{DateTime.Now:yyyyMMdd_HHmmss}.log"), onStep, onPercent, onLog);

    public void Step(string text, int percent)
    {
        Log("--- " + text);
        // Recorded so a Report with the same percent right after a step does not invoke the
        // callback again.
        _lastPercent = percent;
        _onStep?.Invoke(text, percent);
    }

    public void Report(int percent)
    {
        // Repeated values are filtered so the window is not updated for every unchanged report.
        if (percent == _lastPercent) return;
        _lastPercent = percent;
        _onPercent?.Invoke(percent);
    }

    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        if (LogFilePath is not null)
        {
            // Log may be called from several threads; the lock keeps each line whole in the file.
            lock (_fileLock)
            {
                try { File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8); }
                catch { /* log problems must not stop the installation */ }
            }
        }
        // The window still gets the line when the file cannot be written or there is no file at
        // all.
        _onLog?.Invoke(line);
    }

    private static string? TryCreateLogFile(string? preferred)
    {
        var header = $"WeldeNor {AppVersion.Current} – {DateTime.Now:O}{Environment.NewLine}" +
                     $"Ohjelma: {Environment.ProcessPath}{Environment.NewLine}" +
                     $"Komentorivi: {Environment.CommandLine}{Environment.NewLine}{Environment.NewLine}";

        // The preferred path is tried first and then a TEMP file; a null preferred path is
        // skipped.
        foreach (var candidate in new[] { preferred, Path.Combine(Path.GetTempPath(), $"WeldeNor-installer_{DateTime.Now:yyyyMMdd_HHmmss}.log") })
        {
            if (string.IsNullOrEmpty(candidate)) continue;
            try
            {
                // The directory is created first so a missing Logs folder does not force the TEMP
                // fallback.
                Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                // Writing the header doubles as the test that the file is writable; only a path
                // that took the header is used.
                File.AppendAllText(candidate, header, Encoding.UTF8);
                return candidate;
            }
            catch { /* next */ }
        }
        // Null means the file logging is off and Log writes to the window only.
        return null;
    }
}

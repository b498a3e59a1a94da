using System.Globalization;
using System.Net;
using System.Text;
using WeldeNor.Core;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-yhteyden oma loki käyttäjän sovellushakemistossa (Logs\WeldeNor_Procountor.log).
/// Uuden lokitiedoston ensimmäinen rivi on tukitietojen otsake (<see cref="ProcountorSupportInfo"/>).
/// Lokiin ei kirjoiteta pyyntöjen tai vastausten sisältöä, vain toiminto, tila, kesto ja virhekoodit.
/// Kirjoitusvirhe ei koskaan kaada ohjelmaa.
/// </summary>
internal static class ProcountorLog
{
    private static readonly object Lock = new();

    /// <summary>
    /// Above this size the file is renamed to a ".1" backup at the next write.
    /// </summary>
    private const long MaxLogSizeBytes = 2_000_000;

    internal static string LogFilePath =>
        Path.Combine(ProcountorEnvironment.LocalDataDirectory, "Logs", "WeldeNor_Procountor.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("VIRHE", message);

    /// <summary>
    /// One line per HTTP call. A null status means no answer arrived (network failure or timeout).
    /// </summary>
    public static void ApiCall(
        string method,
        string path,
        HttpStatusCode? status,
        TimeSpan elapsed,
        string operation,
        IReadOnlyList<string>? errorCodes,
        bool retried)
    {
        var line = new StringBuilder()
            .Append(method).Append(' ').Append(path).Append(" -> ")
            .Append(status is { } s ? ((int)s).ToString(CultureInfo.InvariantCulture) : "ei vastausta")
            .Append(", ").Append(((long)elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)).Append(" ms")
            .Append(" (").Append(operation).Append(')');
        if (errorCodes is { Count: > 0 })
        {
            line.Append(", koodit=").Append(string.Join(",", errorCodes));
        }

        if (retried)
        {
            line.Append(", uusintayritys");
        }

        Write(status is null || (int)status.Value >= 400 ? "VIRHE" : "INFO", line.ToString());
    }

    private static void Write(string level, string message)
    {
        lock (Lock)
        {
            try
            {
                var path = LogFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                RotateIfNeeded(path);
                var text = new StringBuilder();
                // A new file, also one just started by rotation, begins with the support header.
                if (!File.Exists(path) && ProcountorSupportInfo.LogHeaderForLogStart() is { } header)
                {
                    text.Append(Line("INFO", header));
                }

                text.Append(Line(level, message));
                File.AppendAllText(path, text.ToString(), Encoding.UTF8);
            }
            // Lokin kirjoitusvirhe ei saa kaataa ohjelmaa
            catch { }
        }
    }

    private static string Line(string level, string message)
        => $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {level} {AppLog.Truncate(message, AppLog.MaxMessageLength)}{Environment.NewLine}";

    private static void RotateIfNeeded(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= MaxLogSizeBytes) return;
        try { File.Move(path, path + ".1", overwrite: true); }
        catch
        {
            try { info.Delete(); } catch { }
        }
    }
}

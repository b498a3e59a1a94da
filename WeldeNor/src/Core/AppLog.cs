using System.IO;
using System.Text;
using System.Text.RegularExpressions;
namespace WeldeNor.Core;
/// <summary>
/// Ohjelman virheloki: WeldeNor_Errors.log paikalliseen sovellushakemistoon
/// (%LOCALAPPDATA%\WeldeNor\Logs). Lokin kirjoittaminen ei koskaan kaada ohjelmaa.
///
/// Viestit kulkevat sanitoituina: sk- -alkuiset API-avaimet peitetään ja liian pitkä
/// viesti katkaistaan.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// One lock serializes the rotation check and the append, so two threads can't both rename the
    /// file or write into a file that is being moved.
    /// </summary>
    private static readonly object Lock = new();

    // Yksittäisen lokiviestin enimmäispituus.
    public const int MaxMessageLength = 2000;
    // Ohjelman virheloki kohtuusuuruiseksi: ylittäessä nimetään .1-varakopioksi.
    private const long MaxLogSizeBytes = 5_000_000;

    /// <summary>Normaalisti sovellushakemistoon, testeissä voidaan ohjata tilapäiskansioon.</summary>
    internal static string? LogFilePathOverride { get; set; }
    internal static string LogFilePath => LogFilePathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WeldeNor", "Logs", "WeldeNor_Errors.log");

    /// <summary>
    /// sk- -alkuiset API-avaimet, jotka peitetään ennen lokiin kirjoittamista.
    /// </summary>
    private static readonly Regex ApiKeyPattern =
        new(@"\bsk-[A-Za-z0-9_\-]{12,}", RegexOptions.Compiled);

    public static void Error(string message)
    {
        lock (Lock)
        {
            try
            {
                // The path is read on every call, so setting the override in a test takes effect
                // at the next write.
                var path = LogFilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Rotation runs before the append, so the file can pass the limit by one message
                // and is renamed at the next write. There is only one backup, and each rotation
                // overwrites it.
                RotateIfNeeded(path);
                File.AppendAllText(path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {Sanitize(message)}{Environment.NewLine}",
                    Encoding.UTF8);
            }
            // Lokin kirjoitusvirhe ei saa kaataa ohjelmaa
            catch { }
        }
    }

    /// <summary>
    /// Katkaisee tekstin yhdeksi riviksi annettuun enimmäispituuteen.
    /// </summary>
    public static string Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (maxLength < 1) maxLength = 1;
        // CR and LF become spaces, so a message can't start a forged log line. The suffix reports
        // how many characters were dropped. For example, 2500 characters with max 2000 becomes the
        // first 2000 plus "(+500 merkkiä)".
        var text = value.Replace("\r", " ").Replace("\n", " ");
        return text.Length <= maxLength
            ? text
            : $"{text[..maxLength]}… (+{text.Length - maxLength} merkkiä)";
    }

    /// <summary>Avainten peittäminen ja katkaisu yhdessä lokiin kirjoitettaville viesteille.</summary>
    internal static string Sanitize(string? message)
    {
        // Keys are masked before truncation, so a key that straddles the cut is still hidden. A
        // key needs at least 12 characters after "sk-" to be masked.
        var masked = ApiKeyPattern.Replace(message ?? string.Empty, "sk-***");
        return masked.Length <= MaxMessageLength
            ? masked
            : $"{masked[..MaxMessageLength]}… (+{masked.Length - MaxMessageLength} merkkiä)";
    }

    private static void RotateIfNeeded(string path)
    {
        var info = new FileInfo(path);
        // A missing file or one at most 5,000,000 bytes is left as it is. The limit is checked,
        // not enforced exactly.
        if (!info.Exists || info.Length <= MaxLogSizeBytes) return;
        var backup = path + ".1";
        // If the rename fails, the file is deleted, so the log still stays bounded at the cost of
        // the old entries.
        try { File.Move(path, backup, overwrite: true); }
        catch
        {
            // Jos varakopion nimeäminen epäonnistuu, vanha loki poistetaan
            try { info.Delete(); } catch { }
        }
    }
}

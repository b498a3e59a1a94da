using System.Globalization;
using System.Text.Json;

namespace WeldeNor.Core;

/// <summary>
/// Käyttäjän asetustiedostot (%LOCALAPPDATA%\WeldeNor): yhteinen lukko, luku joka ei kaada
/// ohjelmaa ja kirjoitus, joka korvaa tiedoston vasta kun uusi sisältö on kokonaan levyllä.
/// </summary>
public static class SettingsFileStore
{
    public enum ReadStatus
    {
        Ok,
        Missing,
        /// <summary>The file is there but is not valid JSON; a copy was attempted (see BackupPath).</summary>
        Corrupt,
        /// <summary>The file could not be read at all (access, I/O).</summary>
        Unreadable
    }

    /// <summary>Result of <see cref="Read{T}"/>; <c>Error</c> is the user-facing reason when not Ok.</summary>
    public sealed record ReadResult<T>(ReadStatus Status, T? Value, string? Error, string? BackupPath);

    // One lock for every settings file, so a read-modify-write never interleaves with another write.
    private static readonly object Lock = new();

    /// <summary>Normaalisti käyttäjän paikallinen sovelluskansio, testeissä tilapäiskansio.</summary>
    internal static string? UserDirectoryOverride { get; set; }

    public static string UserDirectory => UserDirectoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeNor");

    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static T WithLock<T>(Func<T> action)
    {
        lock (Lock)
        {
            return action();
        }
    }

    public static void WithLock(Action action)
    {
        lock (Lock)
        {
            action();
        }
    }

    /// <summary>
    /// Reads and deserializes a settings file. A corrupt file is copied aside before the caller
    /// can overwrite it; the copy's path is returned so the caller knows the content is safe.
    /// </summary>
    public static ReadResult<T> Read<T>(string path, string displayName)
    {
        string json;
        try
        {
            if (!File.Exists(path))
            {
                return new ReadResult<T>(ReadStatus.Missing, default, null, null);
            }
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new ReadResult<T>(ReadStatus.Unreadable, default, displayName + " lukeminen epäonnistui: " + ex.Message, null);
        }

        try
        {
            return new ReadResult<T>(ReadStatus.Ok, JsonSerializer.Deserialize<T>(json, JsonOptions), null, null);
        }
        catch (JsonException ex)
        {
            var backup = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            try
            {
                File.Copy(path, backup, overwrite: true);
            }
            catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
            {
                AppLog.Error($"[SettingsFileStore] Vioittuneesta tiedostosta ei saatu varmuuskopiota: {copyEx.Message}");
                backup = null;
            }
            var error = displayName + " on vioittunut: " + ex.Message
                + (backup is null ? string.Empty : " Alkuperäinen tiedosto tallennettiin nimellä " + Path.GetFileName(backup) + ".");
            AppLog.Error("[SettingsFileStore] " + error);
            return new ReadResult<T>(ReadStatus.Corrupt, default, error, backup);
        }
    }

    /// <summary>
    /// Writes the whole file beside the target and then moves it over, so a crash mid-write
    /// leaves the old file intact.
    /// </summary>
    public static void WriteAtomic(string path, string contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        File.Move(temp, path, overwrite: true);
    }
}

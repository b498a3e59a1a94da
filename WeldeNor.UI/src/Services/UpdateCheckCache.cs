/*
 * Stores the result of the latest update check as indented JSON in a fixed file under the user's
 * local application data. Load gives null when the file is missing, unreadable or malformed. Save
 * creates the folder when needed and logs I/O and access errors instead of throwing, so a cache
 * failure never reaches the caller.
 */
using System.Text.Json;

namespace WeldeNor.UI.Services;

/// <summary>
/// Viimeisimmän päivitystarkistuksen tulos, tallennettuna käyttäjän paikalliseen
/// sovelluskansioon.
/// </summary>
internal sealed record UpdateCheckCache(DateTimeOffset CheckedUtc, string Version, string Page)
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeNor",
        "update-check.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static UpdateCheckCache? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UpdateCheckCache>(File.ReadAllText(FilePath), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            // Listed read and parse errors all mean "no cached result"; other exception types
            // still propagate.
            return null;
        }
    }

    public void Save()
    {
        try
        {
            // Creates the WeldeNor folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Välimuisti on vain nopeutus: tallennusvirhe kirjataan lokiin.
            Core.AppLog.Error("[UpdateCheck] Tarkistuksen tulosta ei voitu tallentaa: " + ex.Message);
        }
    }
}

using System.Text.Json;

namespace WeldeNor.Core;

/// <summary>saved-cards.json: kortit (4 viimeistä numeroa), joille maksutapa on valittu.</summary>
public sealed class SavedCardsConfig
{
    public List<SavedCardEntry>? Cards { get; set; } = new();
}

public sealed class SavedCardEntry
{
    public string Last4Digits { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
}

/// <summary>
/// Tunnettujen korttien tallennus käyttäjän asetuskansioon. Lukeminen ei kaada ohjelmaa:
/// puuttuva tai vioittunut tiedosto antaa tyhjän listan ja virhe jää <see cref="LastLoadError"/>:iin.
/// </summary>
public static class SavedCards
{
    private const string FileName = "saved-cards.json";
    private const string DisplayName = "Korttien tiedosto";

    public static string FilePath => Path.Combine(SettingsFileStore.UserDirectory, FileName);

    /// <summary>Set when the last <see cref="Load"/> could not read an existing file; <c>null</c> otherwise.</summary>
    public static string? LastLoadError { get; private set; }

    public static SavedCardsConfig Load()
    {
        var result = SettingsFileStore.WithLock(() => SettingsFileStore.Read<SavedCardsConfig>(FilePath, DisplayName));
        LastLoadError = result.Error;
        return result.Status == SettingsFileStore.ReadStatus.Ok && result.Value is not null
            ? result.Value
            : new SavedCardsConfig();
    }

    public static void Save(SavedCardsConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        SettingsFileStore.WithLock(() =>
            SettingsFileStore.WriteAtomic(FilePath, JsonSerializer.Serialize(config, SettingsFileStore.JsonOptions)));
        LastLoadError = null;
    }

    /// <summary>
    /// Digits only, as in masked text such as "**** 1234"; of more than four, the last four.
    /// </summary>
    public static string NormalizeLast4(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length > 4 ? digits[^4..] : digits;
    }

    public static SavedCardEntry? FindByLast4(SavedCardsConfig config, string last4)
    {
        var wanted = NormalizeLast4(last4);
        return wanted.Length != 4
            ? null
            : config.Cards?.FirstOrDefault(c => c is not null && NormalizeLast4(c.Last4Digits) == wanted);
    }
}

using System.Text.Json;
using WeldeNor.Core;

namespace WeldeNor.UI;

/// <summary>
/// Muistaa, millä maksutavalla kunkin kortin (neljä viimeistä numeroa) kuitit on tallennettu, ja
/// kortit, joita käyttäjä ei halua muistettavan. Tästä syntyy tallennuksen jälkeinen ehdotus
/// kortin muistamisesta.
/// </summary>
internal static class CardHistory
{
    /// <summary>Näin monen peräkkäisen kuitin on oltava samalla maksutavalla ennen ehdotusta.</summary>
    public const int SuggestAfter = 5;

    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(PostingRules.RulesDirectory, "card-history.json");

    /// <summary>
    /// Kirjaa tallennetun kuitin maksutavan kortille ja palauttaa true, kun kortin viimeiset
    /// <see cref="SuggestAfter"/> kuittia on tallennettu tällä maksutavalla eikä korttia ole kielletty.
    /// </summary>
    public static bool RecordSave(string last4, string paymentMethod)
    {
        lock (Gate)
        {
            var cards = Load();
            if (!cards.TryGetValue(last4, out var card))
            {
                card = new CardRecord();
                cards[last4] = card;
            }
            card.Methods.Add(paymentMethod);
            // Only the latest methods matter, so the list never grows past the window.
            if (card.Methods.Count > SuggestAfter)
            {
                card.Methods.RemoveRange(0, card.Methods.Count - SuggestAfter);
            }
            Save(cards);
            return !card.Never
                && card.Methods.Count == SuggestAfter
                && card.Methods.All(m => string.Equals(m, paymentMethod, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Merkitsee kortin sellaiseksi, jota ei ehdoteta muistettavaksi.</summary>
    public static void Never(string last4)
    {
        lock (Gate)
        {
            var cards = Load();
            if (!cards.TryGetValue(last4, out var card))
            {
                card = new CardRecord();
                cards[last4] = card;
            }
            card.Never = true;
            Save(cards);
        }
    }

    private static Dictionary<string, CardRecord> Load()
    {
        var result = SettingsFileStore.WithLock(() => SettingsFileStore.Read<Dictionary<string, CardRecord>>(FilePath, "Korttihistoria"));
        if (result.Status == SettingsFileStore.ReadStatus.Unreadable)
        {
            // An unreadable history only delays the suggestion; it starts over.
            AppLog.Error("[CardHistory] " + result.Error);
        }
        return result.Value ?? new Dictionary<string, CardRecord>();
    }

    private static void Save(Dictionary<string, CardRecord> cards)
    {
        SettingsFileStore.WithLock(() =>
            SettingsFileStore.WriteAtomic(FilePath, JsonSerializer.Serialize(cards, SettingsFileStore.JsonOptions)));
    }

    private sealed class CardRecord
    {
        public List<string> Methods { get; set; } = new();

        public bool Never { get; set; }
    }
}

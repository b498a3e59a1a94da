using System.Text.Json;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Yhteydettömien tositteiden pöytäkirja: kauden tositteet, joista osa on jo ilmoitettu palvelulle.
/// Tiedosto luetaan ja kirjoitetaan jokaisella kutsulla; kutsuja (<see cref="VoucherClient"/>) sarjallistaa kutsut.
/// </summary>
internal sealed class OfflineVoucherLog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _file;

    public OfflineVoucherLog(string file)
    {
        _file = file ?? throw new ArgumentNullException(nameof(file));
    }

    /// <summary>Kauden kaikki tositteet, ilmoitetut mukaan lukien.</summary>
    public int Total(string period) => Find(Load(), period)?.Total ?? 0;

    /// <summary>Kaudet, joilla on ilmoittamattomia tositteita.</summary>
    public IReadOnlyList<OfflineVoucherEntry> Pending() => [.. Load().Where(e => e.Unreported > 0)];

    public void Add(string period)
    {
        var entries = Load();
        var entry = Find(entries, period);
        Replace(entries, entry, entry is null
            ? new OfflineVoucherEntry(period, 1, 0, null, 0)
            : entry with { Total = entry.Total + 1 });
        Save(entries);
    }

    /// <summary>Poistaa yhden ilmoittamattoman tositteen (tosite jäi syntymättä).</summary>
    public void Remove(string? period)
    {
        var entries = Load();
        if (period is null || Find(entries, period) is not { Unreported: > 0 } entry) return;
        Replace(entries, entry, entry with { Total = entry.Total - 1, LeaseCount = Math.Min(entry.LeaseCount, entry.Unreported - 1) });
        Save(entries);
    }

    /// <summary>
    /// Varaa kauden ilmoittamattomat tositteet (enintään <paramref name="max"/>) yhdelle ilmoitukselle.
    /// Kesken jäänyt ilmoitus uusitaan samalla tunnuksella, jotta palvelu ei laske samoja tositteita kahdesti.
    /// </summary>
    /// <returns><c>null</c>, kun ilmoitettavaa ei ole.</returns>
    public (string Nonce, int Count)? BeginReport(string period, int max, Func<string> newNonce)
    {
        var entries = Load();
        if (Find(entries, period) is not { Unreported: > 0 } entry) return null;
        if (entry is { LeaseNonce: { } nonce, LeaseCount: > 0 }) return (nonce, entry.LeaseCount);

        var leased = entry with { LeaseNonce = newNonce(), LeaseCount = Math.Min(entry.Unreported, max) };
        Replace(entries, entry, leased);
        Save(entries);
        return (leased.LeaseNonce!, leased.LeaseCount);
    }

    public void MarkReported(string period, int count)
    {
        var entries = Load();
        if (Find(entries, period) is not { } entry) return;
        Replace(entries, entry, entry with
        {
            Reported = Math.Min(entry.Total, entry.Reported + count),
            LeaseNonce = null,
            LeaseCount = 0,
        });
        Save(entries);
    }

    /// <summary>Poistaa kaudet, jotka ovat vanhempia kuin <paramref name="oldestKept"/> ja joilla ei ole ilmoittamatonta.</summary>
    public void Prune(string oldestKept)
    {
        var entries = Load();
        var removed = entries.RemoveAll(e => string.CompareOrdinal(e.Period, oldestKept) < 0 && e.Unreported == 0);
        if (removed > 0) Save(entries);
    }

    private static OfflineVoucherEntry? Find(List<OfflineVoucherEntry> entries, string period) =>
        entries.FirstOrDefault(e => string.Equals(e.Period, period, StringComparison.Ordinal));

    private static void Replace(List<OfflineVoucherEntry> entries, OfflineVoucherEntry? old, OfflineVoucherEntry entry)
    {
        if (old is not null) entries.Remove(old);
        entries.Add(entry);
    }

    private List<OfflineVoucherEntry> Load()
    {
        try
        {
            if (!File.Exists(_file)) return [];
            return JsonSerializer.Deserialize<List<OfflineVoucherEntry>>(File.ReadAllText(_file), Json)?
                .Where(e => e is { Period: not null, Total: >= 0, Reported: >= 0 } && e.Reported <= e.Total)
                .ToList() ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"[Vouchers] Yhteydettömien tositteiden pöytäkirjaa ei voitu lukea: {ex.GetType().Name}");
            return [];
        }
    }

    // Written to a temporary file first, so an interrupted write never leaves half a log.
    private void Save(List<OfflineVoucherEntry> entries) =>
        SettingsFileStore.WriteAtomic(_file, JsonSerializer.Serialize(entries, Json));
}

/// <summary>Yhden kauden yhteydettömät tositteet ja kesken oleva ilmoitus.</summary>
internal sealed record OfflineVoucherEntry(string Period, int Total, int Reported, string? LeaseNonce, int LeaseCount)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public int Unreported => Total - Reported;
}

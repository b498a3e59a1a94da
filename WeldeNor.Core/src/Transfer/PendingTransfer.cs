using System.Text.Json;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Tältä koneelta luotu, vielä noutamaton siirto. Koodia tai salasanaa ei tallenneta; tunniste
/// ja perumistunnus riittävät siirron perumiseen.
/// </summary>
public sealed record PendingTransfer(
    string Lookup,
    string CancelToken,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    TransferMode Mode,
    bool DeviceSwap);

/// <summary>Noutamattomat siirrot (pending-transfers.json); vanhentuneet jäävät pois.</summary>
public sealed class PendingTransferStore
{
    private const string DisplayName = "Odottavien siirtojen tiedosto";

    private readonly string _path;
    private readonly TimeProvider _time;

    public PendingTransferStore(string path, TimeProvider? time = null)
    {
        _path = path;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Builds a new store on every access, on the system clock. All instances go through the same
    /// settings lock.
    /// </summary>
    public static PendingTransferStore Default => new(Path.Combine(SettingsFileStore.UserDirectory, "pending-transfers.json"));

    /// <summary>Voimassa olevat siirrot, vanhin ensin. Lukematon tiedosto antaa tyhjän listan.</summary>
    public IReadOnlyList<PendingTransfer> Load() =>
        SettingsFileStore.WithLock(() => Valid(ReadAll()));

    public void Add(PendingTransfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        // Read, change and write run under one lock, so Add and Remove calls going through it do
        // not interleave and lose each other's entry.
        SettingsFileStore.WithLock(() =>
        {
            var list = Valid(ReadAll());
            // Re-adding a lookup replaces the old entry instead of duplicating it.
            list.RemoveAll(t => t.Lookup == transfer.Lookup);
            list.Add(transfer);
            Write(list);
        });
    }

    public void Remove(string lookup) =>
        SettingsFileStore.WithLock(() =>
        {
            // Every write also drops expired entries from the file.
            var list = Valid(ReadAll());
            list.RemoveAll(t => t.Lookup == lookup);
            Write(list);
        });

    private List<PendingTransfer> ReadAll()
    {
        var result = SettingsFileStore.Read<List<PendingTransfer>>(_path, DisplayName);
        // A missing, unreadable or null file reads as empty, and the next Add or Remove then
        // overwrites it. Null entries are skipped.
        return result.Status == SettingsFileStore.ReadStatus.Ok && result.Value is not null
            ? result.Value.Where(t => t is not null).ToList()
            : new List<PendingTransfer>();
    }

    private List<PendingTransfer> Valid(List<PendingTransfer> list)
    {
        var now = _time.GetUtcNow();
        // Expiry must be strictly later than now, so an entry expiring exactly now already counts
        // as gone.
        return list.Where(t => t.ExpiresAt > now).OrderBy(t => t.CreatedAt).ToList();
    }

    private void Write(List<PendingTransfer> list) =>
        SettingsFileStore.WriteAtomic(_path, JsonSerializer.Serialize(list, SettingsFileStore.JsonOptions));
}

/*
 * Keeps per-account tickets in a dictionary keyed by slot (environment plus account hash), loaded
 * lazily from a JSON file on the first access and rewritten in full after every change. Each value
 * is encrypted with DPAPI for the current Windows user and stored as base64. All reads and writes
 * of the dictionary go through `_gate`. The `Changed` event is raised outside the lock, and only
 * when a slot's stored value actually differed. Without a file, or off Windows, the tickets live
 * only in memory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Yritystunnisteet (valtenor.ai:n antama yrityksen Procountor-tunniste), tallennettuna
/// Procountor-ympäristön ja API-avaimen tiivisteen mukaan. Windowsissa tunnisteet suojataan
/// DPAPI:lla (CurrentUser) kuten muutkin salaisuudet.
/// </summary>
public sealed class CompanyTicketStore
{
    /// <summary>
    /// Allows 1 to 4096 characters from a fixed set of letters, digits and `._~+/=-`, so any space,
    /// control character or other symbol fails the whole ticket.
    /// </summary>
    private static readonly Regex TicketPattern = new("^[A-Za-z0-9._~+/=-]{1,4096}$", RegexOptions.Compiled);
    /// <summary>
    /// Extra entropy passed to both `Protect` and `Unprotect`. A value protected with different
    /// entropy fails to decrypt and aborts loading.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeNor/company-ticket/v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string? _file;
    /// <summary>
    /// Null until `Tickets()` first runs. After that it is the in-memory copy that later changes
    /// update, while the file is only written to.
    /// </summary>
    private Dictionary<string, string>? _tickets;

    /// <param name="file">Tallennustiedosto; <c>null</c> pitää tunnisteet vain muistissa.</param>
    public CompanyTicketStore(string? file)
    {
        _file = file;
    }

    /// <summary>Sovelluksen oma tallennus, sama hakemisto kuin lisenssitiedostoilla.</summary>
    public static CompanyTicketStore Default { get; } = new(OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeNor", "company-tickets.json")
        : null);

    /// <summary>Tunnisteet muuttuivat.</summary>
    public event EventHandler? Changed;

    /// <summary>Kelpaako teksti lähetettäväksi tunnisteena: ei tyhjä, ei välilyöntejä eikä ohjausmerkkejä.</summary>
    public static bool IsValidTicket([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? ticket) =>
        ticket is not null && TicketPattern.IsMatch(ticket);

    /// <summary>API-avaimen tiiviste; itse avainta ei tallenneta.</summary>
    public static string AccountHash(string apiKey) =>
        GartaRo.Sha256Hex("weldenor-procountor-account:" + apiKey.Trim());

    /// <summary>
    /// `account` must already be an `AccountHash` result, because `Set` hashes the raw key before
    /// building the same slot.
    /// </summary>
    public string? GetForAccount(string environment, string account)
    {
        lock (_gate)
        {
            return Tickets().TryGetValue(Slot(environment, account), out var ticket) ? ticket : null;
        }
    }

    /// <summary>Tallentaa ympäristön ja API-avaimen tunnisteen; kelvoton tunniste poistaa sen.</summary>
    public void Set(string environment, string apiKey, string? ticket)
    {
        var slot = Slot(environment, AccountHash(apiKey));
        bool changed;
        lock (_gate)
        {
            var tickets = Tickets();
            tickets.TryGetValue(slot, out var old);
            if (IsValidTicket(ticket)) tickets[slot] = ticket;
            else tickets.Remove(slot);
            // Compares the old value with what the slot now holds (the ticket, or null when it was
            // removed), so setting the same ticket again or removing a missing one saves nothing
            // and raises no event.
            changed = !string.Equals(old, IsValidTicket(ticket) ? ticket : null, StringComparison.Ordinal);
            if (changed) Save(tickets);
        }
        // Raised even if `Save` logged a failure, because the in-memory tickets did change.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear() => RemoveWhere(_ => true);

    /// <summary>Poistaa muiden ympäristöjen ja avainten tunnisteet.</summary>
    public void ClearUnlessFor(string environment, string apiKey)
    {
        var kept = Slot(environment, AccountHash(apiKey));
        // Only an ordinal exact match with the kept slot survives.
        RemoveWhere(slot => !string.Equals(slot, kept, StringComparison.Ordinal));
    }

    private void RemoveWhere(Func<string, bool> remove)
    {
        bool changed;
        lock (_gate)
        {
            var tickets = Tickets();
            var slots = tickets.Keys.Where(remove).ToList();
            foreach (var slot in slots) tickets.Remove(slot);
            changed = slots.Count > 0;
            // A failed save is only logged, so memory and file can differ until the next
            // successful save.
            if (changed) Save(tickets);
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For example, environment `E` and hash `H` give `E|H`.
    /// </summary>
    private static string Slot(string environment, string account) => environment + "|" + account;

    private Dictionary<string, string> Tickets()
    {
        if (_tickets is not null) return _tickets;
        _tickets = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null file, a non-Windows system or a missing file leaves an empty dictionary, which is
        // kept for later calls.
        if (_file is null || !OperatingSystem.IsWindows() || !File.Exists(_file)) return _tickets;
        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file), Json) ?? [];
            foreach (var (slot, value) in stored)
            {
                // One entry that fails base64 or DPAPI throws and ends the loop. Entries read
                // before it stay loaded, later ones are skipped, and the failure is only logged.
                var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
                // A decrypted value that is no longer a valid ticket is dropped silently.
                if (IsValidTicket(plain)) _tickets[slot] = plain;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or CryptographicException or FormatException)
        {
            AppLog.Error("[CompanyTicket] Yritystunnisteita ei voitu lukea: " + ex.GetType().Name);
        }
        return _tickets;
    }

    private void Save(Dictionary<string, string> tickets)
    {
        if (_file is null || !OperatingSystem.IsWindows()) return;
        try
        {
            // Every slot is protected again on each save, so the file always mirrors the whole
            // dictionary.
            var stored = tickets.ToDictionary(
                t => t.Key,
                t => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(t.Value), Entropy, DataProtectionScope.CurrentUser)));
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(stored, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            AppLog.Error("[CompanyTicket] Yritystunnisteita ei voitu tallentaa: " + ex.GetType().Name);
        }
    }
}

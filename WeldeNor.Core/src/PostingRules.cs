#nullable enable

namespace WeldeNor.Core;

using System.Text.Json;

/// <summary>
/// Manages the on-disk posting rules configuration.
/// Load and save are thread-safe and fault-tolerant: a corrupt or missing
/// config file falls back to built-in defaults rather than crashing.
/// </summary>
public static class PostingRules
{
    private const string FileName = "posting-rules.json";
    private const string DisplayName = "Tiliöintisääntöjen tiedosto";

    /// <summary>The per-user directory holding the rules file.</summary>
    public static string RulesDirectory => SettingsFileStore.UserDirectory;

    public static string RulesPath => Path.Combine(RulesDirectory, FileName);

    /// <summary>
    /// Set when <see cref="Load()"/> could not read an existing file and fell back
    /// to defaults; <c>null</c> when the file was read successfully or absent.
    /// </summary>
    public static string? LastLoadError { get; private set; }

    /// <summary>
    /// Loads the generic config.
    /// Falls back to built-in defaults if the file is missing or corrupt.
    /// </summary>
    public static PostingRulesConfig Load() => Load(companyName: null);

    /// <summary>
    /// Loads the config for the given company.
    /// Checks for a company-specific entry first; falls back to generic.
    /// </summary>
    public static PostingRulesConfig Load(string? companyName)
    {
        // LastLoadError always reflects the most recent load and is overwritten each time, set
        // back to null after a clean read.
        var config = LoadFrom(RulesPath, companyName, out var error);
        LastLoadError = error;
        return config;
    }

    internal static PostingRulesConfig LoadFrom(string path, string? companyName, out string? loadError)
    {
        try
        {
            // Reading inside the shared lock serialises with SaveTo and ReplaceRoot, so a load
            // never interleaves with their read-modify-write.
            var result = SettingsFileStore.WithLock(() => SettingsFileStore.Read<PostingRulesRoot>(path, DisplayName));
            loadError = result.Error;

            // A missing, unreadable or null file yields defaults. The store's error text is still
            // kept in loadError, so the caller can report it.
            if (result.Status != SettingsFileStore.ReadStatus.Ok || result.Value is null)
            {
                return CreateDefault();
            }

            var root = Normalize(result.Value);

            // The company lookup ignores case, and the first match wins if names repeat. An entry
            // whose Rules is null falls through to the generic set.
            if (!string.IsNullOrWhiteSpace(companyName) && root.Companies is { Count: > 0 })
            {
                var entry = root.Companies.FirstOrDefault(c =>
                    string.Equals(c.CompanyName, companyName, StringComparison.OrdinalIgnoreCase));

                if (entry?.Rules is not null)
                {
                    // Company rules are returned as stored. They are not merged with the generic
                    // fields, so anything unset there stays unset.
                    return entry.Rules;
                }
            }

            return root.ToConfig();
        }
        catch (Exception ex)
        {
            // Any exception, including one from Normalize, is turned into defaults plus an error
            // string instead of crashing the caller.
            loadError = "Tiliöintisääntöjen tiedosto lukeminen epäonnistui: " + ex.Message;
            AppLog.Error("[PostingRules.Load] " + loadError);
            return CreateDefault();
        }
    }

    /// <summary>Saves as the global (non-company-specific) config.</summary>
    public static void Save(PostingRulesConfig config) => Save(config, companyName: null);

    /// <summary>Saves config for a specific company.</summary>
    public static void Save(PostingRulesConfig config, string? companyName)
    {
        // LastLoadError is cleared only after the write succeeded. If SaveTo throws, the previous
        // error is left in place.
        SaveTo(RulesPath, config, companyName);
        LastLoadError = null;
    }

    internal static void SaveTo(string path, PostingRulesConfig config, string? companyName)
    {
        ArgumentNullException.ThrowIfNull(config);

        SettingsFileStore.WithLock(() =>
        {
            // The file is re-read inside the same lock as the write. Without this, entries for
            // other companies saved since the last load would be lost.
            var existing = SettingsFileStore.Read<PostingRulesRoot>(path, DisplayName);
            // A corrupt file that has been backed up is recoverable; any other
            // unreadable state would erase existing data.
            PostingRulesRoot root;
            switch (existing.Status)
            {
                case SettingsFileStore.ReadStatus.Ok:
                    root = Normalize(existing.Value!);
                    break;
                case SettingsFileStore.ReadStatus.Missing:
                    root = new PostingRulesRoot();
                    break;
                // A corrupt file with no backup falls through to the default case and throws, so
                // the unreadable content is never overwritten.
                case SettingsFileStore.ReadStatus.Corrupt when existing.BackupPath is not null:
                    AppLog.Error("[PostingRules.Save] Korvataan vioittunut tiedosto, varmuuskopio: " + existing.BackupPath);
                    root = new PostingRulesRoot();
                    break;
                default:
                    throw new IOException(
                        "Tiliöintisääntöjen tiedosto ei voitu lukea, joten tallennusta ei tehty, " +
                        "ettei olemassa oleva sisältö katoa. " + existing.Error);
            }

            if (!string.IsNullOrWhiteSpace(companyName))
            {
                // The Companies list is created on the first company-specific save.
                root.Companies ??= [];
                var existingEntry = root.Companies.FirstOrDefault(c =>
                    string.Equals(c.CompanyName, companyName, StringComparison.OrdinalIgnoreCase));

                if (existingEntry is not null)
                {
                    existingEntry.Rules = config;
                }
                else
                {
                    root.Companies.Add(new CompanyPostingRules
                    {
                        CompanyName = companyName,
                        Rules = config
                    });
                }
            }
            else
            {
                // A generic save replaces only the root fields and never touches Companies. Lists
                // and objects are assigned by reference, not copied.
                root.PaymentMethods = config.PaymentMethods;
                root.ExpenseTypeAccounts = config.ExpenseTypeAccounts;
                root.DefaultSaveMode = config.DefaultSaveMode;
                root.DefaultExpensePartnerId = config.DefaultExpensePartnerId;
                root.DefaultExpenseBankAccount = config.DefaultExpenseBankAccount;
                root.DefaultExpenseVatStatus = config.DefaultExpenseVatStatus;
                root.AlwaysSuggestedExpenseAccount = config.AlwaysSuggestedExpenseAccount;
                root.AppliedSponsorSettings = config.AppliedSponsorSettings;
                root.AppliedCompanySettings = config.AppliedCompanySettings;
            }

            var json = JsonSerializer.Serialize(root, SettingsFileStore.JsonOptions);
            SettingsFileStore.WriteAtomic(path, json);
        });
    }

    /// <summary>
    /// Reads the full on-disk tree — the generic root plus every company branch —
    /// for the manager UI. Returns <c>null</c> when the file is missing or cannot be read.
    /// </summary>
    public static PostingRulesRoot? ReadRoot(out string? error)
    {
        var result = SettingsFileStore.WithLock(() => SettingsFileStore.Read<PostingRulesRoot>(RulesPath, DisplayName));
        error = result.Error;
        if (result.Status != SettingsFileStore.ReadStatus.Ok || result.Value is null)
        {
            return null;
        }

        return Normalize(result.Value);
    }

    /// <summary>Replaces the whole on-disk tree (manager UI save).</summary>
    public static void ReplaceRoot(PostingRulesRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // Normalize modifies the passed root in place, so the caller's instance is changed too.
        var normalized = Normalize(root);
        SettingsFileStore.WithLock(() =>
        {
            SettingsFileStore.WriteAtomic(RulesPath,
                JsonSerializer.Serialize(normalized, SettingsFileStore.JsonOptions));
        });
        LastLoadError = null;
    }

    private static PostingRulesRoot Normalize(PostingRulesRoot root)
    {
        root.PaymentMethods = NormalizePaymentMethods(root.PaymentMethods);
        // Null list items are dropped, and a null list becomes an empty one.
        root.ExpenseTypeAccounts = root.ExpenseTypeAccounts?.Where(x => x is not null).ToList()
                                   ?? new List<ExpenseTypeAccountRule>();

        if (root.Companies is not null)
        {
            root.Companies = root.Companies.Where(c => c is not null).ToList();
            foreach (var entry in root.Companies)
            {
                // A null company name becomes empty, so the case-insensitive lookups never compare
                // against null.
                entry.CompanyName ??= string.Empty;
                if (entry.Rules is not null)
                {
                    entry.Rules.PaymentMethods = NormalizePaymentMethods(entry.Rules.PaymentMethods);
                    entry.Rules.ExpenseTypeAccounts = entry.Rules.ExpenseTypeAccounts?.Where(x => x is not null).ToList()
                                                      ?? new List<ExpenseTypeAccountRule>();
                }
            }
        }

        return root;
    }

    private static List<PaymentMethodRule> NormalizePaymentMethods(List<PaymentMethodRule>? list)
    {
        // A null list gives the full defaults, while an empty list stays empty. Otherwise the
        // result is exactly the five default methods in default order, each replaced by the first
        // stored rule with the same name, ignoring case. Stored methods outside the five are
        // dropped.
        if (list is null) return CreateDefault().PaymentMethods;

        var normalized = list.Where(x => x is not null).ToList();
        if (normalized.Count == 0) return normalized;

        return CreateDefault().PaymentMethods
            .Select(defaultRule => normalized.FirstOrDefault(rule =>
                    string.Equals(rule.PaymentMethod, defaultRule.PaymentMethod, StringComparison.OrdinalIgnoreCase))
                ?? defaultRule)
            .ToList();
    }

    /// <summary>
    /// Returns the default liability account for a payment method label seen in extracted text.
    /// Case-insensitive, trims whitespace.
    /// </summary>
    public static string GetDefaultLiabilityAccount(string paymentMethod) =>
        paymentMethod?.Trim().ToUpperInvariant() switch
        {
            "BANK_TRANSFER" or "DEBIT_CARD" => "1750",
            "CASH" or "CREDIT_CARD" => "1777",
            "OTHER" => "2870",
            _ => throw new ArgumentException("Maksutapaa ei ole valittu.", nameof(paymentMethod))
        };

    /// <summary>
    /// The input is trimmed and compared without regard to case, so " cash " counts. "CARD" is not
    /// supported.
    /// </summary>
    public static bool IsSupportedPaymentMethod(string? method) =>
        method?.Trim().ToUpperInvariant() is "DEBIT_CARD" or "CREDIT_CARD" or "CASH" or "BANK_TRANSFER" or "OTHER";

    /// <summary>
    /// Example: " card " gets the debit-or-credit-card prompt, while null, "" or any other
    /// unsupported value gets "Valitse maksutapa.".
    /// </summary>
    public static string? PaymentMethodSelectionError(string? method) =>
        IsSupportedPaymentMethod(method)
            ? null
            : method?.Trim().ToUpperInvariant() == "CARD"
                ? "Valitse maksutavaksi yrityksen debitkortti tai luottokortti."
                : "Valitse maksutapa.";

    /// <summary>Returns a new config populated with built-in payment method defaults.</summary>
    public static PostingRulesConfig CreateDefault() => new()
    {
        PaymentMethods =
        [
            new PaymentMethodRule { PaymentMethod = "DEBIT_CARD", Label = "Yrityksen debitkortilla", LiabilityAccount = "1750" },
            new PaymentMethodRule { PaymentMethod = "CREDIT_CARD", Label = "Yrityksen luottokortilla", LiabilityAccount = "1777" },
            new PaymentMethodRule { PaymentMethod = "CASH", Label = "Yrityksen käteisellä", LiabilityAccount = "1777" },
            new PaymentMethodRule { PaymentMethod = "BANK_TRANSFER", Label = "Yrityksen pankkitililtä", LiabilityAccount = "1750" },
            new PaymentMethodRule { PaymentMethod = "OTHER", Label = "Omalla rahalla", LiabilityAccount = "2870" }
        ]
    };
}

/*
 * Holds a company settings package and converts it to and from JSON bytes and PostingRulesConfig.
 * Parse deserializes into the private Dto classes and checks format, version, expense types,
 * payment accounts and save mode. It stops at the first problem, returning null and a user-facing
 * message. FromRules builds a package from current rules and skips blank or repeated entries
 * instead of rejecting them. ToJsonBytes writes the Dto shape with the current format and version.
 * IdOf hashes the raw bytes, so identical files share an id and any byte change, whitespace
 * included, gives a new one.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeNor.Core.CompanySettings;

/// <summary>
/// Yrityksen asetuspaketti (.p2asettings): kulutyypit, aina ehdotettava tili, maksutapojen
/// vastatilit ja oletustallennustapa. Tilitoimisto tai pääkäyttäjä vie sen tiedostoon
/// (<see cref="FromRules"/>), tai se tulee valtenor.ai:sta (<see cref="CompanySettingsClient"/>).
/// Kululaskun saaja, IBAN ja kortit eivät kuulu pakettiin.
/// </summary>
public sealed class CompanySettingsPackage
{
    /// <summary>
    /// Parse compares the format field ordinally, so a different case is rejected.
    /// </summary>
    public const string FormatName = "WeldeNor-company-settings";
    /// <summary>
    /// Parse accepts versions 1 through this value; a higher version asks the user to update.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string FileExtension = ".p2asettings";

    /// <summary>
    /// Used for both reading and writing, so files need camelCase property names. Null properties
    /// are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    public string? Issuer { get; private init; }
    /// <summary>Yritys, jolle paketti on tehty; vain varoitusta varten.</summary>
    public string? Company { get; private init; }
    public DateTimeOffset? Created { get; private init; }
    public IReadOnlyList<CompanyExpenseType> ExpenseTypes { get; private init; } = [];
    /// <summary><c>null</c>: ei muuteta; tyhjä: tekoäly ehdottaa.</summary>
    public string? AlwaysSuggestedExpenseAccount { get; private init; }
    /// <summary>Maksutapa (DEBIT_CARD, CREDIT_CARD, CASH, BANK_TRANSFER, OTHER) → vastatili.</summary>
    public IReadOnlyDictionary<string, string> PaymentAccounts { get; private init; } = new Dictionary<string, string>();
    /// <summary>"Memo" tai "ExpenseClaim"; <c>null</c>: ei muuteta.</summary>
    public string? DefaultSaveMode { get; private init; }

    /// <summary>Paketin tunniste: raakatavujen SHA-256, 64 pientä heksamerkkiä.</summary>
    public static string IdOf(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Lukee ja tarkistaa paketin; <c>null</c> ja syy <paramref name="error"/>:ssa, kun se ei kelpaa.</summary>
    public static CompanySettingsPackage? Parse(byte[] bytes, out string? error)
    {
        error = null;
        Dto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<Dto>(bytes, Json);
        }
        catch (JsonException)
        {
            // A file holding only JSON null also gives a null dto and takes the same error path.
            dto = null;
        }
        if (dto is null || dto.Format != FormatName)
        {
            error = "Tiedosto ei ole WeldeNorin asetuspaketti.";
            return null;
        }
        // A version of 0, or none at all, is reported as missing.
        if (dto.Version is not { } version || version < 1)
        {
            error = "Asetuspaketin versio puuttuu.";
            return null;
        }
        if (version > CurrentVersion)
        {
            error = "Asetuspaketti on tehty uudemmalla WeldeNorin versiolla. Päivitä ohjelma ja yritä uudelleen.";
            return null;
        }

        var expenseTypes = new List<CompanyExpenseType>();
        // A null list means a package with no expense types, which is valid. A null item has no
        // account code and is rejected.
        foreach (var e in dto.ExpenseTypes ?? [])
        {
            var code = e?.AccountCode?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                error = "Asetuspaketissa on kulutyyppi ilman tilinumeroa.";
                return null;
            }
            // Each item is keyed by account code, so a repeated code would be applied twice.
            if (expenseTypes.Any(x => x.AccountCode == code))
            {
                error = $"Kulutyyppi {code} on asetuspaketissa kahdesti.";
                return null;
            }
            // e! holds because a null item already failed the account code check. A missing name
            // becomes empty, and VatNonDeductible keeps null, meaning the VAT setting is left
            // unchanged.
            expenseTypes.Add(new CompanyExpenseType(code, e!.Name?.Trim() ?? string.Empty, e.Enabled, e.VatNonDeductible));
        }

        var paymentAccounts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (method, account) in dto.PaymentAccounts ?? [])
        {
            // Keys are trimmed and uppercased, so " debit_card " becomes DEBIT_CARD. Keys such as
            // "cash" and "CASH" then collide and are rejected as duplicates.
            var normalized = method.Trim().ToUpperInvariant();
            if (!PostingRules.IsSupportedPaymentMethod(normalized) || string.IsNullOrWhiteSpace(account) || paymentAccounts.ContainsKey(normalized))
            {
                error = $"Asetuspaketin maksutavan {method} vastatili ei kelpaa.";
                return null;
            }
            paymentAccounts[normalized] = account.Trim();
        }

        // An exact, case-sensitive match; a missing value is allowed and means the save mode is
        // left unchanged.
        if (dto.DefaultSaveMode is not (null or "Memo" or "ExpenseClaim"))
        {
            error = $"Asetuspaketin tallennustapa {dto.DefaultSaveMode} ei kelpaa.";
            return null;
        }

        // The always-suggested account is only trimmed, so a blank value stays empty (the AI
        // suggests) while a missing one stays null (no change).
        return new CompanySettingsPackage
        {
            Issuer = NullIfBlank(dto.Issuer),
            Company = NullIfBlank(dto.Company),
            Created = dto.Created,
            ExpenseTypes = expenseTypes,
            AlwaysSuggestedExpenseAccount = dto.AlwaysSuggestedExpenseAccount?.Trim(),
            PaymentAccounts = paymentAccounts,
            DefaultSaveMode = dto.DefaultSaveMode
        };
    }

    /// <summary>Paketti nykyisistä säännöistä vientiä varten. Omat tiedot (saaja, IBAN) jäävät pois.</summary>
    public static CompanySettingsPackage FromRules(PostingRulesConfig rules, string? issuer, string? company, DateTimeOffset created)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var expenseTypes = new List<CompanyExpenseType>();
        foreach (var rule in rules.ExpenseTypeAccounts)
        {
            var code = rule?.AccountCode?.Trim();
            // Unlike Parse, a blank or repeated account code is skipped; the first rule with a
            // code wins.
            if (!string.IsNullOrEmpty(code) && expenseTypes.All(x => x.AccountCode != code))
            {
                expenseTypes.Add(new CompanyExpenseType(code, rule!.Name?.Trim() ?? string.Empty, rule.IsEnabled, rule.VatNonDeductible));
            }
        }

        var paymentAccounts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var method in rules.SelectablePaymentMethods)
        {
            // Same normalization as in Parse. A method with a blank liability account is left out,
            // and the first non-blank account per method wins.
            var normalized = method.PaymentMethod.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(method.LiabilityAccount) && !paymentAccounts.ContainsKey(normalized))
            {
                paymentAccounts[normalized] = method.LiabilityAccount.Trim();
            }
        }

        // Here a blank always-suggested account becomes null (no change), not the empty value
        // Parse keeps. Save modes other than the two known ones also become null.
        return new CompanySettingsPackage
        {
            Issuer = NullIfBlank(issuer),
            Company = NullIfBlank(company),
            Created = created,
            ExpenseTypes = expenseTypes,
            AlwaysSuggestedExpenseAccount = NullIfBlank(rules.AlwaysSuggestedExpenseAccount),
            PaymentAccounts = paymentAccounts,
            DefaultSaveMode = rules.DefaultSaveMode is "Memo" or "ExpenseClaim" ? rules.DefaultSaveMode : null
        };
    }

    /// <summary>"WeldeNor-asetukset Esimerkki Oy 2026-05-24.p2asettings"; merkit, jotka eivät käy tiedostonimeen, jäävät pois.</summary>
    public static string SuggestedFileName(string? company, DateTimeOffset created)
    {
        // The Windows-reserved characters are added to the platform's own list, so the name avoids
        // them on any platform.
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        // Example: "A/B Oy." loses '/' and its trailing dot, giving "AB Oy". A null or fully
        // stripped company leaves the name as the prefix plus the created date in yyyy-MM-dd.
        var name = new string((company ?? string.Empty).Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        return "WeldeNor-asetukset" + (name.Length == 0 ? string.Empty : " " + name)
            + " " + created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + FileExtension;
    }

    /// <summary>
    /// Always writes FormatName and CurrentVersion, whatever the package was read from. The payment
    /// accounts are copied into a new dictionary.
    /// </summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(new Dto
    {
        Format = FormatName,
        Version = CurrentVersion,
        Issuer = Issuer,
        Company = Company,
        Created = Created,
        ExpenseTypes = ExpenseTypes.Select(e => (ExpenseDto?)new ExpenseDto
        {
            AccountCode = e.AccountCode,
            Name = e.Name,
            Enabled = e.Enabled,
            VatNonDeductible = e.VatNonDeductible
        }).ToList(),
        AlwaysSuggestedExpenseAccount = AlwaysSuggestedExpenseAccount,
        PaymentAccounts = new Dictionary<string, string>(PaymentAccounts),
        DefaultSaveMode = DefaultSaveMode
    }, Json);

    /// <summary>
    /// Unlike NullIfBlank in AppSettings, this returns the value trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Every field is nullable, so Parse can tell a missing value apart from a default one.
    /// </summary>
    private sealed class Dto
    {
        public string? Format { get; set; }
        public int? Version { get; set; }
        public string? Issuer { get; set; }
        public string? Company { get; set; }
        public DateTimeOffset? Created { get; set; }
        public List<ExpenseDto?>? ExpenseTypes { get; set; }
        public string? AlwaysSuggestedExpenseAccount { get; set; }
        public Dictionary<string, string>? PaymentAccounts { get; set; }
        public string? DefaultSaveMode { get; set; }
    }

    private sealed class ExpenseDto
    {
        public string? AccountCode { get; set; }
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Enabled is not nullable, so a missing field reads as false; VatNonDeductible stays null
        /// when missing.
        /// </summary>
        public bool? VatNonDeductible { get; set; }
    }
}

/// <summary>Paketin kulutyyppi. <c>VatNonDeductible</c> null: ALV-asetusta ei muuteta.</summary>
public sealed record CompanyExpenseType(string AccountCode, string Name, bool Enabled, bool? VatNonDeductible);

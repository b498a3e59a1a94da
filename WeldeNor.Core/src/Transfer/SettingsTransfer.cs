/*
 * Gathers this machine's settings into transfer inputs, turns a received bundle into preview
 * lines, and writes a bundle into local settings. ReadCurrent and the private Safe helpers read
 * each value separately, so one failing read only blanks that value. Apply calls Backup first, and
 * only if that succeeds does it hand each bundle section to Run in a fixed order: license,
 * Procountor connection, AI keys, posting rules, saved cards. Run isolates failures, so one report
 * can list some sections as applied and others as errors. MergeRules builds the posting-rules root
 * that Apply writes.
 */
using System.Text.Json;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Lukee nykyiset asetukset siirtopakettia varten, näyttää paketin sisällön ja ottaa
/// paketin vastaan toisella koneella.
///
/// Palautus: ennen ensimmäistä muutosta nykyisistä asetuksista otetaan varmuuskopio
/// omaan kansioonsa.
/// </summary>
public static class SettingsTransfer
{
    /// <summary>
    /// Lukee nykyiset asetukset pakettia varten. Jokainen arvo luetaan erikseen: jos
    /// lukeminen epäonnistuu, kyseinen kohta jää tyhjäksi.
    /// </summary>
    public static TransferInputs ReadCurrent(string procountorEnvironment) => new()
    {
        LicenseKey = Safe(AppSettings.GetLicenseKey),
        LicenseBusinessId = Safe(AppSettings.GetLicenseBusinessId),
        ProcountorApiKey = Safe(AppSettings.GetProcountorApiKey),
        ProcountorBaseUrl = Safe(AppSettings.GetProcountorBaseUrlOverride),
        ProcountorEnvironment = procountorEnvironment,
        ProcountorCompanyName = Safe(AppSettings.GetProcountorCompanyName),
        ProcountorClientId = Safe(AppSettings.GetProcountorClientId),
        ProcountorClientSecret = Safe(AppSettings.GetProcountorClientSecret),
        ProcountorRedirectUri = Safe(AppSettings.GetProcountorRedirectUri),
        AiProvider = Safe(AppSettings.GetReceiptExtractorProvider),
        ClaudeApiKey = Safe(() => AppSettings.HasClaudeApiKey() ? AppSettings.GetClaudeApiKey() : null),
        MoonshotApiKey = Safe(AppSettings.GetMoonshotApiKey),
        PostingRules = SafeRules(),
        SavedCards = SafeCards(),
        AppVersion = GartaRo.Display(GartaRo.AppVersion),
        Platform = OperatingSystem.IsMacOS() ? "mac" : "win",
        Computer = Environment.MachineName
    };

    /// <summary>Mitä paketti sisältää, käyttäjälle näytettävänä luettelona.</summary>
    public static TransferPreview Preview(SettingsBundle bundle, string? verifiedCompany, string? licenseHolder)
    {
        // Lines come only from sections present in the bundle, so an absent section adds nothing
        // to the list.
        var lines = new List<string>();
        if (bundle.License is { } license)
        {
            // A non-blank license holder name is shown instead of the key; otherwise the key is
            // passed through LicenseKey.Mask.
            lines.Add("Lisenssi: " + (string.IsNullOrWhiteSpace(licenseHolder)
                ? LicenseKey.Mask(license.Key)
                : licenseHolder));
        }

        if (bundle.Procountor is { } procountor)
        {
            // The name confirmed by the caller wins over the name stored in the bundle, which wins
            // over the fixed placeholder.
            var company = verifiedCompany ?? procountor.CompanyName ?? "yritys ei tiedossa";
            // A production URL adds no suffix. Any other URL shows its host if it parses as an
            // absolute URI, and a generic test-environment note if it does not.
            var environment = SettingsBundle.IsProductionProcountorUrl(procountor.BaseUrl)
                ? string.Empty
                : Uri.TryCreate(procountor.BaseUrl, UriKind.Absolute, out var uri) ? " (testiympäristö " + uri.Host + ")" : " (testiympäristö)";
            lines.Add("Procountor: " + company + environment + (verifiedCompany != null ? " (tarkistettu Procountorista)" : string.Empty));
            // Only the presence of a client ID is reported; neither the ID nor the secret is put
            // into the preview.
            if (procountor.ClientId != null)
            {
                lines.Add("Oma Procountor-integraatiotunnus");
            }
        }

        // This is checked apart from the Procountor section, so the rejection line appears even
        // when that section is null.
        if (bundle.ProcountorRejected)
        {
            lines.Add("Procountor-yhteys ohitetaan: paketin Procountor-osoite ei ole procountor.com-palvelussa");
        }

        if (bundle.Ai is { } ai)
        {
            var keys = new List<string>();
            if (ai.ClaudeApiKey != null)
            {
                keys.Add("Claude");
            }
            if (ai.MoonshotApiKey != null)
            {
                keys.Add("Moonshot");
            }
            // Both keys give "Claude ja Moonshot"; an AI section with neither key still adds this
            // line, with nothing after the colon.
            lines.Add("Tekoälyavain: " + string.Join(" ja ", keys));
        }

        var rules = bundle.Company?.PostingRules;
        if (rules != null)
        {
            // Enabled expense types are counted at the top level and in every company, and a
            // company whose Rules is null counts as zero. Example: 3 enabled at the top level,
            // plus companies with 2 and with null Rules, gives 5.
            var enabled = rules.ExpenseTypeAccounts.Count(a => a.IsEnabled)
                + (rules.Companies ?? new List<CompanyPostingRules>()).Sum(c => c.Rules?.ExpenseTypeAccounts.Count(a => a.IsEnabled) ?? 0);
            // Payment methods are counted across the same levels, but all of them, without an
            // enabled filter.
            var methods = rules.PaymentMethods.Count + (rules.Companies ?? new List<CompanyPostingRules>()).Sum(c => c.Rules?.PaymentMethods.Count ?? 0);
            lines.Add($"Tiliöintiasetukset: {enabled} kulutyyppiä käytössä, {methods} maksutapaa");
        }

        if (bundle.Personal is { } personalSection)
        {
            // Each personal rule gets its own line, but only if it has a payee or an account; a
            // rule with neither is skipped.
            foreach (var personal in personalSection.Rules)
            {
                var parts = new List<string>();
                if (personal.ExpensePartnerId != null)
                {
                    parts.Add("saaja valittu");
                }
                if (personal.ExpenseBankAccount is { } iban)
                {
                    // Only the masked form of the account number reaches the preview.
                    parts.Add("tili " + MaskIban(iban));
                }
                if (parts.Count > 0)
                {
                    lines.Add("Kululaskut: " + string.Join(", ", parts) + (string.IsNullOrEmpty(personal.CompanyName) ? string.Empty : " (" + personal.CompanyName + ")"));
                }
            }

            // The pattern requires a non-null card list holding at least one card.
            if (personalSection.SavedCards is { Cards.Count: > 0 } cards)
            {
                lines.Add($"Tunnetut kortit: {cards.Cards.Count}");
            }
        }

        // This is null when the bundle has no source. The computer part is dropped when it is
        // blank, and the time is dropped when CreatedAt is default. The time is converted to the
        // local zone and printed as day.month.year and hour.minute, with no leading zeros on day,
        // month or hour.
        var source = bundle.Source is null
            ? null
            : "Siirto tehty" + (string.IsNullOrWhiteSpace(bundle.Source.Computer) ? string.Empty : " koneella " + bundle.Source.Computer)
                + (bundle.CreatedAt == default ? string.Empty : " " + TimeZoneInfo.ConvertTime(bundle.CreatedAt, TimeZoneInfo.Local).ToString("d.M.yyyy 'klo' H.mm", System.Globalization.CultureInfo.InvariantCulture))
                + ".";
        return new TransferPreview(lines, source);
    }

    /// <summary>IBAN näytettäväksi: maan tunnus ja kaksi viimeistä merkkiä näkyviin, muu piiloon.</summary>
    public static string MaskIban(string iban)
    {
        // Spaces and punctuation are removed and the rest uppercased before the length check.
        // Example: "fi12 3456 7890 1234 56" becomes "FI1234567890123456", so the result is "FI**
        // •••• •••• •••• 56".
        var value = new string(iban.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Below 6 characters everything is hidden; from 6 up, the slices below always have 2
        // country characters and at least 4 after them.
        if (value.Length < 6)
        {
            return "••••";
        }
        var country = value[..2];
        var rest = value[2..];
        // The middle groups are fixed, so the output does not show how long the real number is.
        return country + "** •••• •••• •••• " + rest[^2..];
    }

    /// <summary>
    /// Ottaa paketin vastaan. Palauttaa raportin; yksittäisen kohdan virhe ei estä
    /// muita kohtia. Ensin varmuuskopio: ilman sitä yksikään kirjoitus ei ala.
    /// </summary>
    public static TransferApplyReport Apply(SettingsBundle bundle, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Everything below works on the ForImport result, not on the bundle the caller passed in.
        bundle = bundle.ForImport();

        var applied = new List<string>();
        var errors = new List<string>();
        string? backup;
        try
        {
            // Backup runs before any setter. If it throws, nothing is applied and the report has a
            // null backup directory.
            backup = Backup(now);
        }
        catch (Exception ex)
        {
            AppLog.Error($"[Transfer] Varmuuskopio epäonnistui: {ex.GetType().Name}: {ex.Message}");
            errors.Add("Nykyisistä asetuksista ei voitu tehdä varmuuskopiota, joten mitään ei otettu käyttöön: " + ex.Message);
            return new TransferApplyReport(applied, errors, null);
        }

        // A missing section gives a null action, which Run skips without adding it to either list.
        Run("Lisenssi", applied, errors, bundle.License == null ? null : () =>
        {
            AppSettings.SetLicenseKey(bundle.License!.Key);
            AppSettings.SetLicenseBusinessId(bundle.License!.BusinessId);
        });
        // This only adds an error text; the Procountor step below still runs if that section is
        // present.
        if (bundle.ProcountorRejected)
        {
            errors.Add("Procountor-yhteys: paketin Procountor-osoite ei kelpaa, joten yhteyttä ei otettu käyttöön.");
        }
        Run("Procountor-yhteys", applied, errors, bundle.Procountor == null ? null : () =>
        {
            var procountor = bundle.Procountor!;
            // Riippumatta siitä mitä paketti sanoo: Procountor hyväksyy vain oman
            // palvelunsa. Muu osoite päätyisi myös Bearer-tunnuksen ja Basic-salaisen
            // lähtöpäähän, eli koko tunnuspari lähtisi väärään paikkaan.
            if (procountor.BaseUrl != null && !SettingsBundle.IsProcountorUrl(procountor.BaseUrl))
            {
                // Throwing before any setter means no Procountor value is written, and Run reports
                // the section as an error.
                throw new InvalidOperationException("Procountor-osoite ei kelpaa.");
            }
            // The URL, API key and company name are passed to their setters even when null.
            AppSettings.SetProcountorBaseUrl(procountor.BaseUrl);
            AppSettings.SetProcountorApiKey(procountor.ApiKey);
            AppSettings.SetProcountorCompanyName(procountor.CompanyName);
            // Client ID and secret are written only as a pair, and the redirect URI only together
            // with them; otherwise the local values stay.
            if (procountor.ClientId != null && procountor.ClientSecret != null)
            {
                AppSettings.SetProcountorClientId(procountor.ClientId);
                AppSettings.SetProcountorClientSecret(procountor.ClientSecret);
                if (procountor.RedirectUri != null)
                {
                    AppSettings.SetProcountorRedirectUri(procountor.RedirectUri);
                }
            }
        });
        Run("Tekoälyavain", applied, errors, bundle.Ai == null ? null : () =>
        {
            var ai = bundle.Ai!;
            // Each key is written only when present, so a key missing from the bundle leaves the
            // local key unchanged.
            if (ai.ClaudeApiKey != null)
            {
                AppSettings.SetClaudeApiKey(ai.ClaudeApiKey);
            }
            if (ai.MoonshotApiKey != null)
            {
                AppSettings.SetMoonshotApiKey(ai.MoonshotApiKey);
            }
            // The provider changes only for these exact, case-sensitive values; any other value
            // keeps the current provider.
            if (ai.Provider is "Claude" or "Moonshot")
            {
                AppSettings.SetReceiptExtractorProvider(ai.Provider);
            }
        });
        // A null Personal or Rules makes the lifted comparison false, so this step runs only for
        // company rules or at least one personal rule.
        var posting = bundle.Company != null || bundle.Personal?.Rules?.Count > 0;
        Run(bundle.Company != null ? "Tiliöintiasetukset" : "Kululaskujen saaja ja tili", applied, errors, !posting ? null : () =>
        {
            var existing = PostingRules.ReadRoot(out var lastError);
            // If the local rules could not be read and the bundle has no company rules, the merge
            // would start from defaults, and replacing the root would drop the local rules, so
            // this becomes an error instead. When the bundle does carry company rules, those
            // become the base and a read failure does not block.
            if (existing == null && lastError != null && bundle.Company == null)
            {
                throw new IOException(lastError);
            }
            PostingRules.ReplaceRoot(MergeRules(bundle, existing));
        });
        // When present, the bundle's card list is saved as a whole.
        Run("Tunnetut kortit", applied, errors, bundle.Personal?.SavedCards == null ? null : () => SavedCards.Save(bundle.Personal!.SavedCards!));

        // The backup directory is returned even when every section failed.
        return new TransferApplyReport(applied, errors, backup);
    }

    /// <summary>
    /// Yhdistää tuodut asetukset paikallisiin sääntöihin. Kululaskujen oletussaaja ja
    /// -tili kirjoitetaan yleisiin oletuksiin tai nimeltä löytyvän yrityksen sääntöihin.
    /// </summary>
    internal static PostingRulesRoot MergeRules(SettingsBundle bundle, PostingRulesRoot? existing)
    {
        // The base is a clone of the bundle's company rules, else a clone of the local root, else
        // a new root holding only the default payment methods. Cloning leaves both inputs
        // unchanged.
        var target = bundle.Company?.PostingRules is { } synced
            ? SettingsBundle.Clone(synced)
            : existing == null
                ? new PostingRulesRoot { PaymentMethods = PostingRules.CreateDefault().PaymentMethods }
                : SettingsBundle.Clone(existing);

        // Täydessä siirrossa käytetään paketin henkilökohtaisia sääntöjä; muuten
        // säilytetään paikalliset.
        var personalSource = bundle.TransferMode == TransferMode.Complete
            ? bundle.Personal
            : null;
        // In Complete mode with a personal section, the bundle's rules are used; otherwise the
        // local rules from existing are used, or none. Writing local rules onto a base cloned from
        // the bundle keeps this machine's payee and account in other modes.
        var personal = personalSource != null
            ? personalSource.Rules
            : existing == null ? new List<BundlePersonalRules>() : SettingsBundle.PersonalRulesOf(existing);
        foreach (var rule in personal)
        {
            // A rule with no company name sets the top-level defaults, and a later such rule
            // overwrites an earlier one. Null values are copied too, so they clear the default.
            if (rule.CompanyName == null)
            {
                target.DefaultExpensePartnerId = rule.ExpensePartnerId;
                target.DefaultExpenseBankAccount = rule.ExpenseBankAccount;
                continue;
            }
            // The first company whose name matches, ignoring case, is updated; a rule with no
            // match or with null Rules is dropped without notice.
            var company = target.Companies?.FirstOrDefault(c =>
                string.Equals(c.CompanyName, rule.CompanyName, StringComparison.OrdinalIgnoreCase));
            if (company?.Rules != null)
            {
                company.Rules.DefaultExpensePartnerId = rule.ExpensePartnerId;
                company.Rules.DefaultExpenseBankAccount = rule.ExpenseBankAccount;
            }
        }
        return target;
    }

    /// <summary>
    /// Runs one section's action and records its name in applied or its message in errors.
    /// </summary>
    private static void Run(string name, List<string> applied, List<string> errors, Action? action)
    {
        if (action == null)
        {
            return;
        }
        try
        {
            action();
            // The name is added only after the action returns. Writes done before an exception are
            // not undone, and that section appears only in errors.
            applied.Add(name);
        }
        catch (Exception ex)
        {
            // Both the log entry and the error text carry the exception message.
            AppLog.Error($"[Transfer] {name}: {ex.GetType().Name}: {ex.Message}");
            errors.Add(name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Kirjoittaa nykyisistä asetuksista varmuuskopion omaan kansioonsa: säännöt,
    /// kortit, asetusten raaka-arvot sekä tiedon salaisuuksien varmuuskopiosta.
    /// </summary>
    private static string Backup(DateTimeOffset now)
    {
        // The folder name comes from local time to the second, so a second Apply in the same
        // second reuses the folder, and the overwrite flag replaces the copies.
        var directory = Path.Combine(SettingsFileStore.UserDirectory, "before-transfer-" + now.ToLocalTime().ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(directory);
        // Files that do not exist yet are skipped.
        foreach (var file in new[] { PostingRules.RulesPath, SavedCards.FilePath })
        {
            if (File.Exists(file))
            {
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)), overwrite: true);
            }
        }
        // Raw setting values go to registry.json on Windows and to settings.json on every other
        // platform.
        File.WriteAllText(
            Path.Combine(directory, OperatingSystem.IsWindows() ? "registry.json" : "settings.json"),
            JsonSerializer.Serialize(AppSettings.ReadRawValuesForBackup(), new JsonSerializerOptions { WriteIndented = true }));
        // The note is written only when BackupSecrets, called with the folder name, returns a
        // non-null name; it records that name.
        if (AppSettings.BackupSecrets(Path.GetFileName(directory)) is { } secretsName)
        {
            File.WriteAllText(Path.Combine(directory, "keychain.txt"), "Aiemmat avaimet: " + secretsName + Environment.NewLine);
        }
        return directory;
    }

    private static PostingRulesRoot? SafeRules()
    {
        try
        {
            // The read error is discarded, and whatever ReadRoot returns is exported.
            return PostingRules.ReadRoot(out _);
        }
        catch (Exception ex)
        {
            AppLog.Error("[Transfer] Tiliöintisääntöjä ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }

    private static SavedCardsConfig? SafeCards()
    {
        try
        {
            var cards = SavedCards.Load();
            // If the load reported an error, the cards are left out even when an object was
            // returned.
            return SavedCards.LastLoadError == null ? cards : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("[Transfer] Kortteja ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Only the exception type is logged, so message text from a failing read never reaches the
    /// log; null leaves that input empty.
    /// </summary>
    private static string? Safe(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            AppLog.Error("[Transfer] Asetusta ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }
}

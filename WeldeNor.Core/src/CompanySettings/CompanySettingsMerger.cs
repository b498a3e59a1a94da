/*
 * Compares a company settings package with the posting rules, and either previews the differences
 * or applies them. Items turns each package entry into an Item with a string key, string values, a
 * display function and a writer. The entries are expense type enablement, VAT deductibility, the
 * always-suggested account, payment liability accounts and the default save mode. Decide sorts
 * each Item as unchanged, automatic, needing confirmation or previously declined. Plan only
 * collects these results, while Apply writes the taken ones and records taken values and explicit
 * refusals in rules.AppliedCompanySettings. A later Decide uses those records as the baseline that
 * shows whether the customer has edited an item since.
 */
namespace WeldeNor.Core.CompanySettings;

/// <summary>
/// Yritysasetuspaketin muutosten suunnittelu ja soveltaminen kirjaussääntöihin.
/// </summary>
public static class CompanySettingsMerger
{
    public const string SourceFile = "file";
    public const string SourceGartaRo = "valtenor.ai";

    /// <summary>
    /// Muutokset, jotka paketti toisi sääntöihin, sekä aiemmin torjuttujen kohtien määrä. Mitään ei kirjoiteta tässä.
    /// Arvo, joka on jo paketin mukainen, ei näy muutoksena.
    /// </summary>
    public static CompanySettingsPlan Plan(PostingRulesConfig rules, CompanySettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(package);

        var changes = new List<CompanySettingChange>();
        var declined = 0;
        // Items is a lazy iterator, so each item's current value is read from the rules only when
        // the loop reaches it.
        foreach (var item in Items(rules, package))
        {
            switch (Decide(rules, item))
            {
                case Decision.Automatic:
                    changes.Add(item.Change(false));
                    break;
                case Decision.Confirm:
                    changes.Add(item.Change(true));
                    break;
                case Decision.Unchanged:
                    break;
                default:
                    // Only Decision.Declined lands here: the package offers the same value the
                    // customer refused before, so it is counted but not listed.
                    declined++;
                    break;
            }
        }

        return new CompanySettingsPlan(changes, declined);
    }

    /// <summary>
    /// Soveltaa paketin valitut muutokset. Hyväksytty arvo kirjataan kohdan rinnalle;
    /// torjuttu arvo muistetaan vain, kun työntekijä torjuu sen nimenomaan. Kohta, jota ei hyväksytä
    /// eikä torjuta, jää odottamaan ja näkyy uudelleen.
    /// </summary>
    public static CompanySettingsApplyResult Apply(
        PostingRulesConfig rules,
        CompanySettingsPackage package,
        string packageId,
        string source,
        IReadOnlySet<string> accepted,
        IReadOnlySet<string> declined,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(package);

        // A freshly created record counts as a change even if no item gets written, so AppliedAt
        // is set.
        var changed = rules.AppliedCompanySettings is null;
        var applied = rules.AppliedCompanySettings ?? new AppliedCompanySettings();
        rules.AppliedCompanySettings = applied;

        var appliedCount = 0;
        var declinedCount = 0;
        var deferred = 0;

        // Decide reads the AppliedCompanySettings that this loop is updating, and Items reads
        // rules after earlier items have been written.
        foreach (var item in Items(rules, package))
        {
            var decision = Decide(rules, item);
            // Values refused in an earlier call are skipped silently; declinedCount counts only
            // refusals made in this call.
            if (decision == Decision.Declined)
            {
                continue;
            }

            // Acceptance is checked first, so a key present in both accepted and declined is
            // taken.
            var take = decision == Decision.Unchanged
                || decision == Decision.Automatic
                || accepted.Contains(item.Key);
            if (!take)
            {
                if (declined.Contains(item.Key))
                {
                    // Storing the refused value makes Decide return Declined for it next time,
                    // while a different package value for the same key is asked again.
                    changed |= Remember(applied.Declined, item.Key, item.PackageValue);
                    declinedCount++;
                    continue;
                }

                // Nothing is recorded for an item that is neither accepted nor declined, so Plan
                // lists it again.
                deferred++;
                continue;
            }

            // Unchanged items are not written, but their value is still recorded below so that it
            // serves as a baseline.
            if (decision != Decision.Unchanged)
            {
                item.Write(rules);
                appliedCount++;
                changed = true;
            }

            // The recorded value lets a later package with a new value update this item
            // automatically while the customer keeps it; taking the item also cancels an earlier
            // refusal of the key.
            changed |= Remember(applied.Values, item.Key, item.PackageValue);
            changed |= applied.Declined.Remove(item.Key);
        }

        // The package identity is updated even when no item changed, and that alone counts as a
        // change.
        if (applied.PackageId != packageId || applied.Source != source || applied.Issuer != package.Issuer)
        {
            applied.PackageId = packageId;
            applied.Source = source;
            applied.Issuer = package.Issuer;
            changed = true;
        }

        // Reapplying the same package with the same choices records nothing new, so AppliedAt
        // stays as it was.
        if (changed)
        {
            applied.AppliedAt = now;
        }

        return new CompanySettingsApplyResult(appliedCount, declinedCount, deferred, changed);
    }

    private static Decision Decide(PostingRulesConfig rules, Item item)
    {
        // This check comes first, so a value that already matches wins over any earlier refusal of
        // it.
        if (item.Current == item.PackageValue)
        {
            // Arvo on jo paketin mukainen.
            return Decision.Unchanged;
        }

        // Juuri tämä arvo on torjuttu; uusi arvo kysytään uudelleen.
        if (rules.AppliedCompanySettings?.Declined.TryGetValue(item.Key, out var once) == true
            && once == item.PackageValue)
        {
            return Decision.Declined;
        }

        if (item.Current is null)
        {
            // Kohta puuttuu säännöistä kokonaan.
            return Decision.Automatic;
        }

        // Example: the recorded suggested value is 4000, the current value is 4000 and the package
        // gives 4010, so the result is Automatic. Had the customer set 4200, the result would be
        // Confirm. Without a baseline, the item's CurrentIsDefault decides.
        var baseline = Baseline(rules, item.Key);
        var restated = baseline is not null ? item.Current == baseline : item.CurrentIsDefault;
        if (restated)
        {
            // Asiakas ei ole muuttanut arvoa.
            return Decision.Automatic;
        }

        return Decision.Confirm;
    }

    /// <summary>
    /// Returns the value Apply last recorded for the key. Failing that, it gives an
    /// AppliedSponsorSettings value for the suggested and payment keys only, and otherwise null.
    /// </summary>
    private static string? Baseline(PostingRulesConfig rules, string key)
    {
        if (rules.AppliedCompanySettings?.Values.TryGetValue(key, out var value) == true)
        {
            return value;
        }

        // Aiemmin sovelletut sponsoriasetukset toimivat pohjana, jos paketin arvoa ei ole vielä kirjattu.
        var sa = rules.AppliedSponsorSettings;
        if (sa is null)
        {
            return null;
        }

        if (key == "suggested")
        {
            return sa.AlwaysSuggestedExpenseAccount;
        }

        // The method name after the prefix is looked up in the sponsor payment accounts exactly as
        // it appears in the key.
        if (key.StartsWith("payment:", StringComparison.Ordinal)
            && sa.PaymentAccounts.TryGetValue(key["payment:".Length..], out var account))
        {
            return account;
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the stored value is missing or different, so equal values never set
    /// Apply's changed flag.
    /// </summary>
    private static bool Remember(Dictionary<string, string> values, string key, string value)
    {
        if (values.TryGetValue(key, out var current) && current == value)
        {
            return false;
        }

        values[key] = value;
        return true;
    }

    /// <summary>
    /// Paketin kohdat yhtenäisessä muodossa. Arvot ovat merkkijonoja, jotta hyväksytyt ja torjutut
    /// arvot voidaan muistaa samalla tavalla kaikille kohdille.
    /// </summary>
    private static IEnumerable<Item> Items(PostingRulesConfig rules, CompanySettingsPackage package)
    {
        // These are the account codes the package manages itself; the suggested-account writer
        // leaves them to their own expense items.
        var managedExpenses = new HashSet<string>(package.ExpenseTypes.Select(x => x.AccountCode), StringComparer.Ordinal);

        foreach (var e in package.ExpenseTypes)
        {
            var existing = FindExpense(rules, e.AccountCode);
            // A non-empty name already on the customer's row is kept for titles instead of the
            // package name.
            var name = existing?.Name is { Length: > 0 } existingName ? existingName : e.Name;
            var title = $"Kulutyyppi {AccountLabel(e.AccountCode, name)}";
            var packageEnabled = e.Enabled ? "1" : "0";

            // The new row carries the package VAT flag directly, so no separate vat item is
            // produced for it.
            if (existing is null)
            {
                // Kulutyyppi puuttui säännöistä kokonaan, joten sen lisääminen ei tarvitse valintaa.
                yield return new Item(
                    $"expense:{e.AccountCode}",
                    packageEnabled,
                    null,
                    CurrentIsDefault: true,
                    title,
                    v => v is null ? "ei listalla" : v == "1" ? "käytössä" : "ei käytössä",
                    r =>
                    {
                        // The writer checks again against the rules it is given, so it never adds
                        // a second row for a code already present.
                        if (FindExpense(r, e.AccountCode) is not null)
                        {
                            return;
                        }

                        r.ExpenseTypeAccounts.Add(new ExpenseTypeAccountRule
                        {
                            AccountCode = e.AccountCode,
                            Name = e.Name,
                            IsEnabled = e.Enabled,
                            VatNonDeductible = e.VatNonDeductible is { } packageNonDeductible
                                ? ExpenseTypeAccountRule.StoredVatNonDeductible(e.Name, packageNonDeductible)
                                : null
                        });
                    });
                continue;
            }

            var currentEnabled = existing.IsEnabled ? "1" : "0";

            yield return new Item(
                $"expense:{e.AccountCode}",
                packageEnabled,
                currentEnabled,
                currentEnabled == "0",
                title,
                v => v == "1" ? "käytössä" : "ei käytössä",
                r => { var row = FindExpense(r, e.AccountCode); if (row is not null) { row.IsEnabled = e.Enabled; } });

            // A package without a VAT flag for this type leaves VAT out of the plan.
            if (e.VatNonDeductible is not { } nonDeductible)
            {
                continue;
            }

            yield return new Item(
                $"vat:{e.AccountCode}",
                nonDeductible ? "1" : "0",
                existing.IsVatNonDeductible ? "1" : "0",
                existing.VatNonDeductible is null,
                $"ALV, kulutyyppi {AccountLabel(e.AccountCode, name)}",
                v => v == "1" ? "ei vähennettävä" : "vähennettävä",
                r =>
                {
                    var row = FindExpense(r, e.AccountCode);
                    if (row is not null)
                    {
                        row.VatNonDeductible = ExpenseTypeAccountRule.StoredVatNonDeductible(row.Name, nonDeductible);
                    }
                });
        }

        if (package.AlwaysSuggestedExpenseAccount is { } suggested)
        {
            // Trimming makes a whitespace-only setting equal to the empty string, which the
            // package uses to mean no fixed account and which is written as null.
            var current = rules.AlwaysSuggestedExpenseAccount?.Trim() ?? string.Empty;
            yield return new Item(
                "suggested",
                suggested,
                current,
                current.Length == 0,
                "Aina ehdotettava tili",
                v => string.IsNullOrEmpty(v) ? "tekoäly ehdottaa" : AccountLabel(v, FindExpense(rules, v)?.Name
                    ?? package.ExpenseTypes.FirstOrDefault(x => x.AccountCode == v)?.Name),
                r =>
                {
                    r.AlwaysSuggestedExpenseAccount = suggested.Length == 0 ? null : suggested;
                    // A package-managed code is left to its own expense item, so only other rows
                    // are switched on here.
                    if (suggested.Length > 0 && !managedExpenses.Contains(suggested))
                    {
                        // Ehdotettava tili otetaan käyttöön, jos se on pois päältä.
                        var row = FindExpense(r, suggested);
                        if (row is not null && !row.IsEnabled)
                        {
                            row.IsEnabled = true;
                        }
                    }
                });
        }

        foreach (var (method, account) in package.PaymentAccounts)
        {
            var existing = FindPayment(rules, method);
            var defaultAccount = PostingRules.GetDefaultLiabilityAccount(method);
            // A blank or missing liability account is treated as the method's default account, and
            // holding that default counts as untouched.
            var current = existing?.LiabilityAccount?.Trim() is { Length: > 0 } trimmed ? trimmed : defaultAccount;
            var label = existing?.Label is { Length: > 0 } existingLabel
                ? existingLabel
                : PostingRules.CreateDefault().PaymentMethods.FirstOrDefault(p => p.PaymentMethod == method)?.Label ?? method;
            yield return new Item(
                $"payment:{method}",
                account,
                current,
                current == defaultAccount,
                $"Vastatili ({label})",
                v => v ?? string.Empty,
                r =>
                {
                    var row = FindPayment(r, method);
                    if (row is not null)
                    {
                        row.LiabilityAccount = account;
                        return;
                    }

                    // A method absent from the rules is added with the label of its entry in the
                    // default rules.
                    var template = PostingRules.CreateDefault().PaymentMethods.First(p => p.PaymentMethod == method);
                    r.PaymentMethods.Add(new PaymentMethodRule
                    {
                        PaymentMethod = method,
                        Label = template.Label,
                        LiabilityAccount = account
                    });
                });
        }

        if (package.DefaultSaveMode is { } mode)
        {
            // An unrecognised or null save mode compares as Memo, so null rules and a Memo package
            // give Unchanged and nothing is written.
            var current = rules.DefaultSaveMode is "Memo" or "ExpenseClaim" ? rules.DefaultSaveMode : null;
            yield return new Item(
                "saveMode",
                mode,
                current ?? "Memo",
                current is null,
                "Oletustallennustapa",
                v => v == "ExpenseClaim" ? "kululasku" : "muistiotosite",
                r => r.DefaultSaveMode = mode);
        }
    }

    /// <summary>
    /// Stored codes are trimmed before the ordinal comparison, but the code being looked up is not.
    /// </summary>
    private static ExpenseTypeAccountRule? FindExpense(PostingRulesConfig rules, string code) =>
        rules.ExpenseTypeAccounts.FirstOrDefault(a => string.Equals(a.AccountCode?.Trim(), code, StringComparison.Ordinal));

    /// <summary>
    /// Payment methods match without regard to case, unlike expense account codes.
    /// </summary>
    private static PaymentMethodRule? FindPayment(PostingRulesConfig rules, string method) =>
        rules.PaymentMethods.FirstOrDefault(r => string.Equals(r.PaymentMethod, method, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example: code 4000 with name " Travel " gives "4000 Travel", and a blank name gives just
    /// "4000".
    /// </summary>
    private static string AccountLabel(string code, string? name) =>
        string.IsNullOrWhiteSpace(name) ? code : $"{code} {name.Trim()}";

    /// <summary>
    /// Declined means the package value equals the one the customer refused for this key.
    /// </summary>
    private enum Decision { Unchanged, Automatic, Confirm, Declined }

    private sealed record Item(
        string Key,
        string PackageValue,
        string? Current,
        bool CurrentIsDefault,
        string Title,
        Func<string?, string> Display,
        Action<PostingRulesConfig> Write)
    {
        /// <summary>
        /// Both sides go through the item's Display, so the plan shows readable text, such as "1"
        /// shown as "käytössä" for an expense type.
        /// </summary>
        public CompanySettingChange Change(bool needsConfirmation) => new(
            Key,
            Title,
            Display(Current),
            Display(PackageValue),
            needsConfirmation);
    }
}

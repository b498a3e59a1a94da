using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.CompanySettings;

/// <summary>
/// Vie tilitoimiston lisenssin mukana tulleet oletukset (<see cref="SponsorSettings"/>)
/// kirjaussääntöihin: aina ehdotettavan tilin ja maksutapojen vastatilit. Käyttäjän itse
/// muuttama arvo säilyy; aiemmin viety arvo (<see cref="AppliedSponsorSettings"/>) ja
/// oletusarvo lasketaan koskemattomiksi.
/// </summary>
public static class SponsorSettingsApplier
{
    /// <summary>Returns whether <paramref name="rules"/> changed and should be saved.</summary>
    public static bool Apply(PostingRulesConfig rules, SponsorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(settings);

        var applied = rules.AppliedSponsorSettings ?? new AppliedSponsorSettings();
        var changed = false;

        if (settings.AlwaysSuggestedExpenseAccount?.Trim() is { Length: > 0 } suggested)
        {
            var current = rules.AlwaysSuggestedExpenseAccount?.Trim() ?? string.Empty;
            // An empty value or the one taken from the sponsor last time is not the user's own.
            if (current.Length == 0 || current == applied.AlwaysSuggestedExpenseAccount)
            {
                if (current != suggested)
                {
                    rules.AlwaysSuggestedExpenseAccount = suggested;
                    changed = true;
                }
                // The always-suggested account is an enabled expense type as well.
                var row = rules.ExpenseTypeAccounts.FirstOrDefault(a => a.AccountCode?.Trim() == suggested);
                if (row is { IsEnabled: false })
                {
                    row.IsEnabled = true;
                    changed = true;
                }
                if (applied.AlwaysSuggestedExpenseAccount != suggested)
                {
                    applied.AlwaysSuggestedExpenseAccount = suggested;
                    changed = true;
                }
            }
        }

        foreach (var (method, account) in settings.PaymentAccounts ?? new Dictionary<string, string>())
        {
            var value = account?.Trim();
            if (string.IsNullOrEmpty(value) || !PostingRules.IsSupportedPaymentMethod(method))
            {
                continue;
            }

            var row = rules.PaymentMethods.FirstOrDefault(r => string.Equals(r.PaymentMethod?.Trim(), method.Trim(), StringComparison.OrdinalIgnoreCase));
            var defaultAccount = PostingRules.GetDefaultLiabilityAccount(method);
            // A blank account is the method's default, as in CompanySettingsMerger.
            var current = row?.LiabilityAccount?.Trim() is { Length: > 0 } trimmed ? trimmed : defaultAccount;
            applied.PaymentAccounts.TryGetValue(method, out var before);
            if (current != defaultAccount && current != before)
            {
                continue;
            }

            if (row is null)
            {
                var template = PostingRules.CreateDefault().PaymentMethods
                    .First(p => string.Equals(p.PaymentMethod, method.Trim(), StringComparison.OrdinalIgnoreCase));
                rules.PaymentMethods.Add(new PaymentMethodRule
                {
                    PaymentMethod = template.PaymentMethod,
                    Label = template.Label,
                    LiabilityAccount = value,
                });
                changed = true;
            }
            else if (row.LiabilityAccount != value)
            {
                row.LiabilityAccount = value;
                changed = true;
            }
            if (before != value)
            {
                applied.PaymentAccounts[method] = value;
                changed = true;
            }
        }

        if (changed)
        {
            rules.AppliedSponsorSettings = applied;
        }
        return changed;
    }
}

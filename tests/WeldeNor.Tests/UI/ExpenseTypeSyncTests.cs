/*
 * Checks how expense-type rules are reconciled with a chart of accounts, and how sponsor settings
 * are layered onto posting rules. ExpenseTypeSync.MergeWithChart builds a list in the chart's
 * order. RemoveMissing drops from a PostingRulesConfig whatever the chart lacks and returns the
 * rules it dropped. SponsorSettingsApplier.Apply fills in values and returns whether anything
 * changed, so a repeated call with the same settings reports nothing new.
 */
using WeldeNor.Core;
using WeldeNor.Core.CompanySettings;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Tests.UI;

/// <summary>The expense types AppServices and the Kulutyypit page keep in step with Procountor.</summary>
public class ExpenseTypeSyncTests
{
    /// <summary>
    /// Builds a rule with defaults that each test overrides by name; a null nonDeductible leaves
    /// VAT deductibility unset.
    /// </summary>
    private static ExpenseTypeAccountRule Rule(string code, bool enabled = true, bool? nonDeductible = null, string name = "Kulu")
        => new() { AccountCode = code, Name = name, IsEnabled = enabled, VatNonDeductible = nonDeductible };

    [Fact]
    public void ChartDecidesTheAccountsAndTheUsersChoicesStay()
    {
        var chart = new[] { Rule("7000", name: "Uusi nimi"), Rule("7100"), Rule("8450", enabled: false) };
        // The padded code is matched to the chart's 7000, so the user's disabled flag and true
        // non-deductibility survive while the name comes from the chart; 7900 is absent from the
        // chart and is dropped.
        var current = new List<ExpenseTypeAccountRule> { Rule(" 7000 ", enabled: false, nonDeductible: true), Rule("7900") };

        var merged = ExpenseTypeSync.MergeWithChart(current, chart);

        Assert.Equal(["7000", "7100", "8450"], merged.Select(r => r.AccountCode));
        Assert.Equal(("Uusi nimi", false, (bool?)true), (merged[0].Name, merged[0].IsEnabled, merged[0].VatNonDeductible));
        Assert.True(merged[1].IsEnabled);
        Assert.False(merged[2].IsEnabled);

        var rules = new PostingRulesConfig { ExpenseTypeAccounts = current };
        // Only 7900 is missing from the chart, so it is the single rule returned, and the 7000
        // entry stays in the config.
        var removed = ExpenseTypeSync.RemoveMissing(rules, chart);
        Assert.Equal("7900", Assert.Single(removed).AccountCode);
        Assert.False(Assert.Single(rules.ExpenseTypeAccounts).IsEnabled); // kept as the user left it
    }

    [Fact]
    public void SponsorDefaultsFillUntouchedValuesAndNeverOverrideTheUsers()
    {
        var rules = PostingRules.CreateDefault();
        rules.ExpenseTypeAccounts.Add(Rule("6300", enabled: false));
        rules.PaymentMethods.Single(p => p.PaymentMethod == "CASH").LiabilityAccount = "1900"; // the user's own
        var settings = new SponsorSettings("6300", new Dictionary<string, string> { ["CREDIT_CARD"] = "1780", ["CASH"] = "1781", ["CARD"] = "1" });

        // Apply returns true because it set something: credit card takes the sponsor's 1780, while
        // the user's 1900 for cash is left alone.
        Assert.True(SponsorSettingsApplier.Apply(rules, settings));
        Assert.Equal("6300", rules.AlwaysSuggestedExpenseAccount);
        Assert.True(rules.ExpenseTypeAccounts[0].IsEnabled);
        Assert.Equal("1780", rules.PaymentMethods.Single(p => p.PaymentMethod == "CREDIT_CARD").LiabilityAccount);
        Assert.Equal("1900", rules.PaymentMethods.Single(p => p.PaymentMethod == "CASH").LiabilityAccount);
        Assert.False(SponsorSettingsApplier.Apply(rules, settings)); // nothing new the second time

        // A newer sponsor value replaces the one it gave before, but not a value the user chose since.
        rules.AlwaysSuggestedExpenseAccount = "6500";
        Assert.True(SponsorSettingsApplier.Apply(rules, settings with { AlwaysSuggestedExpenseAccount = "6400", PaymentAccounts = new Dictionary<string, string> { ["CREDIT_CARD"] = "1790" } }));
        Assert.Equal("6500", rules.AlwaysSuggestedExpenseAccount);
        Assert.Equal("1790", rules.PaymentMethods.Single(p => p.PaymentMethod == "CREDIT_CARD").LiabilityAccount);
    }
}

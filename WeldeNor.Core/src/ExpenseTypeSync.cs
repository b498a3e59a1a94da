namespace WeldeNor.Core;

/// <summary>
/// Keeps the expense types in step with the company's chart of accounts: a type whose account is
/// no longer in the chart goes, the choices made on the others stay.
/// </summary>
public static class ExpenseTypeSync
{
    /// <summary>
    /// The chart's expense accounts in the chart's order. An account that is already a type keeps
    /// its on/off and VAT choice; a new one comes as the chart gives it; a type whose account the
    /// chart lacks is left out.
    /// </summary>
    public static List<ExpenseTypeAccountRule> MergeWithChart(
        IReadOnlyList<ExpenseTypeAccountRule> current,
        IReadOnlyList<ExpenseTypeAccountRule> chart)
    {
        var byCode = new Dictionary<string, ExpenseTypeAccountRule>(StringComparer.Ordinal);
        foreach (var rule in current)
        {
            byCode.TryAdd(Code(rule), rule);
        }

        return chart
            .Select(account => byCode.TryGetValue(Code(account), out var existing)
                ? new ExpenseTypeAccountRule
                {
                    AccountCode = account.AccountCode,
                    Name = account.Name,
                    IsEnabled = existing.IsEnabled,
                    VatNonDeductible = existing.VatNonDeductible,
                }
                : account)
            .ToList();
    }

    /// <summary>
    /// Removes from <paramref name="rules"/> the expense types whose account is not in
    /// <paramref name="chart"/> and returns them; the other types are left as they are.
    /// </summary>
    public static List<ExpenseTypeAccountRule> RemoveMissing(
        PostingRulesConfig rules,
        IReadOnlyCollection<ExpenseTypeAccountRule> chart)
    {
        var codes = new HashSet<string>(chart.Select(Code), StringComparer.Ordinal);
        var removed = rules.ExpenseTypeAccounts.Where(a => !codes.Contains(Code(a))).ToList();
        rules.ExpenseTypeAccounts.RemoveAll(a => !codes.Contains(Code(a)));
        return removed;
    }

    // Codes compare trimmed and ordinally, as in CompanySettingsMerger.
    private static string Code(ExpenseTypeAccountRule rule) => rule.AccountCode?.Trim() ?? string.Empty;
}

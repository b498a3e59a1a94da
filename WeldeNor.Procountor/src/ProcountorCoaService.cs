/*
 * Fetches the Procountor chart of accounts and turns it into ledger accounts and expense-account
 * rules. LoadChartOfAccountsAsync sends a GET to /api/coa through a ProcountorApiConnection built
 * on the configured base URL. ParseChartOfAccounts then reduces the JSON to one active, named
 * account per code, sorted by code. ExpenseAccountsFrom keeps the cost accounts and marks a fixed
 * set of them disabled, and both LoadOtherBusinessExpenseAccountsAsync (live) and
 * ParseExpenseAccounts (from a string) run these steps in that order.
 */
using System.Net.Http;
using System.Text.Json;
using WeldeNor.Core;

namespace WeldeNor.Procountor;

public static class ProcountorCoaService
{
    public static async Task<List<ExpenseTypeAccountRule>> LoadOtherBusinessExpenseAccountsAsync(
        HttpClient httpClient,
        IProcountorAuthService authService,
        CancellationToken cancellationToken = default)
    {
        var plan = await LoadChartOfAccountsAsync(httpClient, authService, cancellationToken).ConfigureAwait(false);
        return ExpenseAccountsFrom(plan);
    }

    public static async Task<List<LedgerAccount>> LoadChartOfAccountsAsync(
        HttpClient httpClient,
        IProcountorAuthService authService,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = AppSettings.GetProcountorBaseUrl();
        var connection = new ProcountorApiConnection(httpClient, authService, baseUrl, null);
        var http = await connection.SendAsync(
                HttpMethod.Get,
                "/api/coa",
                null,
                "Tilikartan haku",
                cancellationToken,
                false)
            .ConfigureAwait(false);
        // Only the response body is used; JsonDocument.Parse in ParseChartOfAccounts throws on a
        // body that is not JSON, as nothing there catches it.
        return ParseChartOfAccounts(http.Body);
    }

    /// <summary>Costs are accounts 7xxx and 8xxx.</summary>
    public static List<ExpenseTypeAccountRule> ExpenseAccountsFrom(IEnumerable<LedgerAccount> chart)
    {
        // Matching is on the first character only, so "7000" and "89" are kept but "6990" is not;
        // the ordinal sort compares characters, so "8010" comes before "810".
        return chart
            .Where(a => a.Code.StartsWith('7') || a.Code.StartsWith('8'))
            .Select(a => new ExpenseTypeAccountRule
            {
                AccountCode = a.Code,
                Name = a.Name,
                IsEnabled = !DefaultDisabledExpenseAccounts.Contains(a.Code)
            })
            .OrderBy(r => r.AccountCode, StringComparer.Ordinal)
            .ToList();
    }

    // These accounts start disabled.
    private static readonly HashSet<string> DefaultDisabledExpenseAccounts =
        new(StringComparer.Ordinal) { "8010", "8450", "8730", "8790", "8800", "8850", "8890", "8990" };

    // /api/coa returns the whole chart under "ledgerAccounts". The same code can appear more than
    // once, so de-duplicate by code.
    internal static List<ExpenseTypeAccountRule> ParseExpenseAccounts(string json)
    {
        return ExpenseAccountsFrom(ParseChartOfAccounts(json));
    }

    internal static List<LedgerAccount> ParseChartOfAccounts(string json)
    {
        using var document = JsonDocument.Parse(json);
        // A root with no ledgerAccounts array yields an empty chart rather than an error.
        if (!document.RootElement.TryGetProperty("ledgerAccounts", out var accounts) || accounts.ValueKind != JsonValueKind.Array)
        {
            return new List<LedgerAccount>();
        }

        var byCode = new Dictionary<string, LedgerAccount>(StringComparer.Ordinal);
        foreach (var account in accounts.EnumerateArray())
        {
            // A numeric ledgerAccountCode is not accepted; only string codes pass.
            if (!account.TryGetProperty("ledgerAccountCode", out var codeEl) || codeEl.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var code = codeEl.GetString()?.Trim() ?? string.Empty;
            if (code.Length == 0)
            {
                continue;
            }
            // Only an explicit false skips the entry; a missing or non-boolean active field counts
            // as active.
            if (account.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.False)
            {
                continue;
            }

            var name = account.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? nameEl.GetString()?.Trim() ?? string.Empty
                : string.Empty;
            // A blank or missing name falls back to the code, so the name is never empty.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = code;
            }

            // TryAdd keeps the first entry for a code, so later duplicates and their names are
            // dropped.
            byCode.TryAdd(code, new LedgerAccount(code, name));
        }

        return byCode.Values.OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
    }
}

using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Filters and resolves chart-of-accounts entries for the account combo box: numeric terms match the
/// account number by prefix, every other term matches the name case-insensitively, and all terms must
/// match (AND).
/// </summary>
public static class LedgerAccountSearch
{
    /// <summary>Accounts matching <paramref name="query"/>, ordered by code.</summary>
    public static List<LedgerAccount> Filter(IEnumerable<LedgerAccount> accounts, string? query)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        string[] terms = Terms(query);
        // Sorting by code first gives a stable base order, so the later re-sort keeps accounts in
        // code order within each group.
        IOrderedEnumerable<LedgerAccount> sorted = accounts.OrderBy(a => a.Code, StringComparer.Ordinal);
        if (terms.Length == 0)
        {
            return sorted.ToList();
        }

        // Accounts whose code starts with the first term come before name-only matches; for
        // example "40" lists 4000 before an account whose name merely contains "40".
        return sorted
            .Where(a => terms.All(t => Matches(a, t)))
            .OrderBy(a => a.Code.StartsWith(terms[0], StringComparison.Ordinal) ? 0 : 1)
            .ToList();
    }

    /// <summary>
    /// Resolves combo-box text to exactly one account: its display string, its number or any unique match.
    /// Returns <c>null</c> when nothing matches or several accounts match, leaving the choice open.
    /// </summary>
    public static LedgerAccount? Resolve(IReadOnlyList<LedgerAccount> accounts, string? text)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        string? trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        LedgerAccount? byDisplay = accounts.FirstOrDefault(a => string.Equals(a.Display, trimmed, StringComparison.OrdinalIgnoreCase));
        if (byDisplay is not null)
        {
            return byDisplay;
        }
        // An exact number typed with extra words still resolves, because only the first term is
        // compared against the code.
        LedgerAccount? byCode = accounts.FirstOrDefault(a => a.Code == Terms(trimmed)[0]);
        if (byCode is not null)
        {
            return byCode;
        }

        // Falls back to the AND search and resolves only when the match is unique, so ambiguous
        // text never picks an account silently.
        List<LedgerAccount> matches = Filter(accounts, trimmed);
        return matches.Count == 1 ? matches[0] : null;
    }

    private static string[] Terms(string? query) => string.IsNullOrWhiteSpace(query)
        ? []
        : query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A numeric term can still match through the name, so "40" also finds a name containing "40".
    /// </summary>
    private static bool Matches(LedgerAccount account, string term)
        => term.All(char.IsDigit) && account.Code.StartsWith(term, StringComparison.Ordinal)
           || account.Name.Contains(term, StringComparison.OrdinalIgnoreCase);
}

/*
 * Immutable records that carry a connection result, a defaults-setup result with its display text,
 * and a settings package with its id and list of changes.
 */
using WeldeNor.Core.CompanySettings;

namespace WeldeNor.UI.Services;

public sealed record ProcountorConnectionResult(bool Success, string CompanyName, string Environment, string Message);

public sealed record ProcountorDefaultsResult(bool VatReady, int ExpenseAccountsAdded, string Warning, string Error)
{
    public string ToDisplayText()
    {
        // Parts are added in fixed order (VAT, accounts, warning, error) and joined by single
        // spaces. For example, VatReady true with 3 accounts gives two sentences, and nothing set
        // gives an empty string.
        var parts = new List<string>();
        if (VatReady) parts.Add("ALV-asetukset ovat valmiina.");
        if (ExpenseAccountsAdded > 0) parts.Add($"Kulutilit haettu tilikartasta ({ExpenseAccountsAdded} käytössä).");
        if (!string.IsNullOrWhiteSpace(Warning)) parts.Add(Warning);
        if (!string.IsNullOrWhiteSpace(Error)) parts.Add(Error);
        return string.Join(" ", parts);
    }
}

public sealed record PendingCompanySettings(
    CompanySettingsPackage Package,
    string PackageId,
    IReadOnlyList<CompanySettingChange> Confirmations);

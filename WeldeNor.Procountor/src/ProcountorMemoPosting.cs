using System.Text.Json;

namespace WeldeNor.Procountor;

/// <summary>
/// Journal entry built from a finished posting: ready‑to‑send transactions and the gross total.
/// </summary>
internal sealed record MemoPosting(
    List<TransactionDto> Transactions,
    decimal GrossTotal);

/// <summary>
/// Memo expense target: name, legacy name and bucket key.
/// </summary>
internal sealed record MemoTarget(
    string Name,
    string LegacyName,
    string BucketKey);

/// <summary>
/// One row of a project's expense invoice (Projektin kulujenlaskun rivi): account, net sum and VAT.
/// </summary>
internal sealed record ExpenseRowAccount(
    int RowNumber,
    string Account,
    decimal NetAmount,
    decimal VatPercent);

/// <summary>
/// One posting of an expense claim: the invoice request and its row accounts.
/// </summary>
internal sealed record ExpenseClaimPosting(
    InvoiceRequest Request,
    IReadOnlyList<ExpenseRowAccount> Rows);

using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Reads a receipt PDF into <see cref="ReceiptData"/> with one AI service.
/// </summary>
public interface IReceiptExtractor
{
    /// <summary>
    /// Extracts the receipt. <paramref name="expenseTypes"/> are the expense type accounts the
    /// model may suggest per line; null or empty leaves the suggestion out.
    /// </summary>
    Task<ReceiptData> ExtractAsync(
        string pdfPath,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null);
}

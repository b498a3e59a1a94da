using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.UI.Services;

/// <summary>
/// Korvike <see cref="IReceiptExtractor"/>:lle silloin, kun tulkintaa ei voida tällä koneella
/// käyttää. Jokainen tulkintapyyntö päättyy <see cref="ReceiptExtractionException"/>-poikkeukseen,
/// joka kertoo syyn.
/// </summary>
public sealed class UnavailableReceiptExtractor(string errorCode, string message) : IReceiptExtractor
{
    /// <summary>
    /// Error code for the case where the AI extraction is turned off.
    /// </summary>
    public const string AiDisabledCode = "AI_DISABLED";

    public string ErrorCode { get; } = errorCode;

    public string Message { get; } = message;

    public Task<ReceiptData> ExtractAsync(
        string pdfPath,
        CancellationToken cancellationToken = default,
        IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        // The error comes back in a faulted task rather than being thrown, so it appears only when
        // the caller awaits the task.
        return Task.FromException<ReceiptData>(
            new ReceiptExtractionException(ErrorCode, Message, "-"));
    }
}

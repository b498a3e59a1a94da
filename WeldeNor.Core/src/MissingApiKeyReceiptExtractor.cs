using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Placeholder extractor used when neither a Moonshot nor a Claude API key is configured.
/// Always returns the "API key missing" error so the UI can prompt the user to open Settings.
/// </summary>
public sealed class MissingApiKeyReceiptExtractor : IReceiptExtractor
{
    /// <summary>
    /// Parameters are ignored because the call never reaches any service.
    /// </summary>
    public Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        // Throws instead of returning a faulted task, so the error surfaces synchronously at the
        // call, before any await.
        throw new ReceiptExtractionException(
            "API_KEY_MISSING",
            "Kuitintunnistuksen API-avainta ei ole asetettu. Avaa Asetukset → API ja syötä Claude- tai Moonshot-avain.",
            "-");
    }
}

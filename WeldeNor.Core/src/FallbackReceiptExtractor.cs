using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Reads the receipt with the primary service and, when it cannot answer, with the fallback the
/// user has allowed. A cancelled extraction, a bad PDF and a licence refusal are not sent
/// elsewhere: the other service would not help, and the licence problem must reach the user.
/// </summary>
public sealed class FallbackReceiptExtractor(
    IReceiptExtractor primary,
    IReceiptExtractor fallback,
    string primaryName,
    string fallbackName) : IReceiptExtractor
{
    public async Task<ReceiptData> ExtractAsync(string pdfPath, CancellationToken cancellationToken = default, IReadOnlyList<ExpenseTypeAccountRule>? expenseTypes = null)
    {
        try
        {
            return await primary.ExtractAsync(pdfPath, cancellationToken, expenseTypes).ConfigureAwait(false);
        }
        catch (Exception ex) when (ShouldFallBack(ex, cancellationToken))
        {
            AppLog.Error($"[Tunnistus] {primaryName} epäonnistui ({ex.GetType().Name}: {ex.Message}); käytetään varapalvelua {fallbackName}.");
        }

        return await fallback.ExtractAsync(pdfPath, cancellationToken, expenseTypes).ConfigureAwait(false);
    }

    private static bool ShouldFallBack(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        OperationCanceledException when cancellationToken.IsCancellationRequested => false,
        ReceiptExtractionException { IsInputError: true } => false,
        FileNotFoundException => false,
        GartaRoLicenseException => false,
        _ => true,
    };
}

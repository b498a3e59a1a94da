using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Reads a receipt PDF with the configured company's expense types.
/// </summary>
public interface IReceiptProcessingService
{
    Task<ReceiptData> LoadAndExtractAsync(string pdfPath, CancellationToken cancellationToken = default);
}

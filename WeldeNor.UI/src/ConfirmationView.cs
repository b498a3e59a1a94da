namespace WeldeNor.UI;

/// <summary>One-shot confirmation request from the view model to the current MainPage.</summary>
public sealed record ConfirmationRequest(
    string Title,
    string Message,
    string PrimaryButtonText,
    string CloseButtonText = "Peruuta");

/// <summary>OCR result with an optional error code.</summary>
public sealed class ReceiptReadEventArgs : System.EventArgs
{
    /// <summary>
    /// The error code may be null; Result is passed through as given.
    /// </summary>
    public ReceiptReadEventArgs(Core.Licensing.ScanResult result, string? errorCode)
    {
        Result = result;
        ErrorCode = errorCode;
    }

    public Core.Licensing.ScanResult Result { get; }
    public string? ErrorCode { get; }
}

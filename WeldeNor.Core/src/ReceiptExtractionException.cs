/*
 * Defines an exception for failed receipt extraction that carries a machine-readable error code,
 * the provider name, an optional HTTP status code, a retry hint and the provider's own error type.
 * Callers branch on ErrorCode, and IsInputError groups the file-related codes.
 */
namespace WeldeNor.Core;

/// <summary>
/// Strukturoitu tositteen purkuvirhe. <c>ErrorCode</c> kertoo virheen lajin, ja <c>IsTransient</c>
/// kertoo, voiko uudelleenyritys auttaa.
/// </summary>
public sealed class ReceiptExtractionException : Exception
{
    /// <summary>
    /// The codes are plain strings. IsInputError treats any code starting with "PDF_" as an input
    /// error, so a new input-file code needs that prefix and other codes must avoid it.
    /// </summary>
    public const string ParseFailed = "PARSE_FAILED";
    public const string Truncated = "TRUNCATED";
    public const string Refused = "REFUSED";
    public const string HttpError = "HTTP_ERROR";
    public const string NetworkError = "NETWORK_ERROR";
    public const string Timeout = "TIMEOUT";
    public const string EmptyResult = "EMPTY_RESULT";
    public const string ApiKeyMissing = "API_KEY_MISSING";
    public const string PdfNotFound = "PDF_NOT_FOUND";
    public const string PdfUnreadable = "PDF_UNREADABLE";
    public const string PdfInvalid = "PDF_INVALID";
    public const string PdfTooLarge = "PDF_TOO_LARGE";

    /// <summary>
    /// Only errorCode, message and provider are required, so an exception is non-transient unless
    /// the caller passes isTransient.
    /// </summary>
    public ReceiptExtractionException(
        string errorCode,
        string message,
        string provider,
        int? statusCode = null,
        bool isTransient = false,
        TimeSpan? retryAfter = null,
        string? providerErrorType = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        Provider = provider;
        StatusCode = statusCode;
        IsTransient = isTransient;
        RetryAfter = retryAfter;
        ProviderErrorType = providerErrorType;
    }

    public string ErrorCode { get; }

    public int? StatusCode { get; }

    public bool IsTransient { get; }

    /// <summary>
    /// The constructor does not check RetryAfter against IsTransient, so either can be set without
    /// the other.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public string Provider { get; }

    public string? ProviderErrorType { get; }

    /// <summary>
    /// Syötetiedostoon liittyvä virhe (PDF_-alkuiset koodit: puuttuva, lukukelvoton, virheellinen
    /// tai liian suuri tiedosto).
    /// </summary>
    public bool IsInputError => ErrorCode.StartsWith("PDF_", StringComparison.Ordinal);
}

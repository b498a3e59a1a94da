/*
 * Carries an OpenRouter failure as one of the string codes below, with optional HTTP status,
 * provider code, limit source, Retry-After hint and transient flag; BuildMessage assembles the
 * base message before the constructor stores the values.
 */
#nullable enable
using System;
using System.Globalization;

namespace WeldeNor.Core;

/// <summary>
/// OpenRouterin (chat/completions) virhe yhdenmukaisilla koodeilla (vakiot alla).
/// </summary>
public sealed class OpenRouterException : Exception
{
    public const string TokenRejected = "token_rejected";
    public const string Unavailable = "ai_unavailable";
    public const string Moderation = "moderation";
    public const string RateLimited = "rate_limited";
    public const string ServerError = "server_error";
    public const string Network = "network";
    public const string Timeout = "timeout";
    public const string BadRequest = "bad_request";

    /// <summary>
    /// Internal, so only this assembly raises it; a failure is transient only when the caller
    /// passes true.
    /// </summary>
    internal OpenRouterException(
        string code,
        int? statusCode,
        string? providerCode = null,
        string? limitSource = null,
        TimeSpan? retryAfter = null,
        bool isTransient = false,
        Exception? inner = null)
        : base(BuildMessage(code, statusCode, providerCode), inner)
    {
        Code = code;
        StatusCode = statusCode;
        ProviderCode = providerCode;
        LimitSource = limitSource;
        RetryAfter = retryAfter;
        IsTransient = isTransient;
    }

    public string Code { get; }
    public int? StatusCode { get; }
    public string? ProviderCode { get; }

    public string? LimitSource { get; }

    public TimeSpan? RetryAfter { get; }

    public bool IsTransient { get; }

    private static string BuildMessage(string code, int? statusCode, string? providerCode)
    {
        var httpPart = statusCode is null
            ? string.Empty
            : ", tila " + statusCode.Value.ToString(CultureInfo.InvariantCulture);
        // The provider code is cut to 40 characters, and a null status or empty code drops its
        // part: code "timeout", status 504, no provider code gives "(timeout, tila 504)".
        var providerPart = string.IsNullOrEmpty(providerCode)
            ? string.Empty
            : ", koodi " + AppLog.Truncate(providerCode, 40);
        return $"OpenRouter: kuitin tunnistus epäonnistui ({code}{httpPart}{providerPart}).";
    }
}

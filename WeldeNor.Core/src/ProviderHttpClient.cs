#nullable enable

using System.Net;
using System.Text.Json;

namespace WeldeNor.Core;

/// <summary>
/// Retry + Retry-After wrapper around <see cref="HttpClient"/> for the model providers.
///
/// Transient HTTP failures are retried a bounded number of times, honoring a capped
/// <c>Retry-After</c> hint, and the cancellation token is passed straight through
/// so user cancellation is never retried as a failure. The response body is read
/// as a string; JSON deserialization stays in each client's existing error path.
/// </summary>
internal sealed class ProviderHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly string _provider;

    internal ProviderHttpClient(HttpClient httpClient, string provider)
    {
        // Neither argument is checked for null here.
        _httpClient = httpClient;
        _provider = provider;
    }

    /// <summary>Total attempts minus one; bounded so the caller never spins.</summary>
    internal int MaxRetries { get; init; } = 2;

    /// <summary>Upper bound on an honored Retry-After hint.</summary>
    internal TimeSpan MaxRetryAfter { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Fallback backoff base when no Retry-After hint is present (1s, 2s).</summary>
    internal TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Delay seam so tests never actually wait.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        (duration, token) => Task.Delay(duration, token);

    /// <summary>
    /// Transient statuses worth retrying.
    /// 529 ("overloaded") is transient despite its unusual code.
    /// </summary>
    internal static bool IsTransientStatus(int statusCode) => statusCode switch
    {
        (int)HttpStatusCode.RequestTimeout => true,            // 408
        (int)HttpStatusCode.TooManyRequests => true,           // 429
        (int)HttpStatusCode.InternalServerError => true,       // 500
        (int)HttpStatusCode.BadGateway => true,                // 502
        (int)HttpStatusCode.ServiceUnavailable => true,        // 503
        (int)HttpStatusCode.GatewayTimeout => true,            // 504
        529 => true,                                           // overloaded
        _ => false,
    };

    /// <summary>
    /// Sends a request and returns the response body on success. Transient
    /// failures are retried up to <see cref="MaxRetries"/> with the
    /// server-advertised Retry-After hint when present (capped, with a fallback
    /// exponential backoff of 1s, 2s). A final non-success status throws
    /// <see cref="ReceiptExtractionException"/> carrying the raw status,
    /// provider message and Retry-After hint for a graceful UI message.
    /// Cancellation is propagated immediately and never retried.
    /// </summary>
    internal async Task<string> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        string operation,
        CancellationToken cancellationToken)
    {
        // The loop exits only by return or throw. The total number of attempts is MaxRetries + 1,
        // which is 3 by default.
        for (var attempt = 0; ; attempt++)
        {
            // A new request is built for every attempt, because an HttpRequestMessage that has
            // been sent cannot be sent again.
            using var request = requestFactory();

            HttpResponseMessage response;
            try
            {
                // An HttpRequestException is retried only while attempts remain and no
                // cancellation has been requested. On the last attempt it propagates unwrapped,
                // not as ReceiptExtractionException.
                response = await _httpClient
                    .SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < MaxRetries && !cancellationToken.IsCancellationRequested)
            {
                // Network hiccup on a retryable request — back off and try again.
                await Delay(BackoffDelay(attempt, null), cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The body is read before the status check so that an error can quote it.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var statusCode = (int)response.StatusCode;
            var retryAfter = ReadRetryAfter(response);

            // The cancellation check skips a pointless wait. A cancel during Delay throws from
            // Delay itself.
            if (IsTransientStatus(statusCode) && attempt < MaxRetries && !cancellationToken.IsCancellationRequested)
            {
                await Delay(BackoffDelay(attempt, retryAfter), cancellationToken).ConfigureAwait(false);
                continue;
            }

            // A non-transient status, or a transient one with retries used up, ends the loop here.
            throw CreateHttpError(response, body, operation);
        }

        TimeSpan BackoffDelay(int attempt, TimeSpan? retryAfter)
        {
            // Server hint wins; otherwise exponential fallback 1s, 2s (…).
            var hint = retryAfter ?? TimeSpan.FromTicks(BaseDelay.Ticks * (1 << Math.Min(attempt, 5)));
            // Example: with no hint, attempt 0 waits 1s and attempt 1 waits 2s. The shift stops at
            // 5, so the delay grows to at most 32s before this cap cuts it to 20s. A Retry-After
            // of 60s also becomes 20s.
            return hint > MaxRetryAfter ? MaxRetryAfter : hint;
        }
    }

    /// <summary>
    /// Builds a provider-qualified, Finnish diagnostic from a non-success HTTP
    /// status — never a raw stack trace. The provider's own message and code
    /// are surfaced when the body is the standard <c>{"error":{...}}</c> shape.
    /// </summary>
    internal ReceiptExtractionException CreateHttpError(
        HttpResponseMessage response,
        string? body,
        string operation)
    {
        var statusCode = (int)response.StatusCode;
        var (errorCode, errorMessage) = ReadErrorBody(body);
        // Example: status 429 with type "rate_limit" and message "slow down" gives "X: op
        // epäonnistui, palvelu palautti virheen 429 (rate_limit). Vastaus: slow down".
        var codePart = string.IsNullOrEmpty(errorCode) ? string.Empty : $" ({errorCode})";
        // A parsed provider message is kept up to 500 chars. Otherwise the raw body is shown,
        // capped at 300.
        var detail = !string.IsNullOrWhiteSpace(errorMessage)
            ? AppLog.Truncate(errorMessage!, 500)
            : AppLog.Truncate(body, 300);

        var message = $"{_provider}: {operation} epäonnistui, palvelu palautti virheen " +
                      $"{statusCode}{codePart}.";
        if (!string.IsNullOrEmpty(detail))
        {
            message += $" Vastaus: {detail}";
        }

        return new ReceiptExtractionException(
            "HTTP_ERROR",
            message,
            _provider,
            statusCode,
            IsTransientStatus(statusCode),
            ReadRetryAfter(response),
            errorCode);
    }

    /// <summary>
    /// Reads the standard <c>{"error":{"message":"…","type":"…"}}</c> envelope
    /// used for non-2xx responses.
    /// </summary>
    internal static (string? Code, string? Message) ReadErrorBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            // {"error": {"type": "...", "message": "..."}}
            if (doc.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.Object)
                {
                    // "type" is preferred over "code" when both are strings.
                    var code = error.TryGetProperty("type", out var typeProp) &&
                               typeProp.ValueKind == JsonValueKind.String
                        ? typeProp.GetString()
                        : null;

                    if (code is null &&
                        error.TryGetProperty("code", out var codeProp) &&
                        codeProp.ValueKind == JsonValueKind.String)
                    {
                        code = codeProp.GetString();
                    }

                    var message = error.TryGetProperty("message", out var messageProp) &&
                                  messageProp.ValueKind == JsonValueKind.String
                        ? messageProp.GetString()
                        : null;

                    return (code, message);
                }

                // Scalar error message.
                if (error.ValueKind == JsonValueKind.String)
                {
                    return (null, error.GetString());
                }
            }

            // Some gateways put the message at the top level.
            if (doc.RootElement.TryGetProperty("message", out var topMessage) &&
                topMessage.ValueKind == JsonValueKind.String)
            {
                return (null, topMessage.GetString());
            }
        }
        catch (JsonException)
        {
            // Non-JSON error body — fall back to the raw detail below.
        }

        return (null, null);
    }

    /// <summary>
    /// Parses a <c>Retry-After</c> header: delta-seconds or an HTTP-date.
    /// Returns <c>null</c> when absent or unparseable.
    /// </summary>
    internal static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
        {
            return null;
        }

        if (retryAfter.Delta is { } delta)
        {
            // A negative delta or a past date becomes zero, meaning retry without waiting.
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        if (retryAfter.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow;
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        return null;
    }
}

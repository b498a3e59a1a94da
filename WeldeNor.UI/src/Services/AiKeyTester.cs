/*
 * Checks whether an Anthropic or Moonshot API key is accepted by sending one authenticated GET to
 * that service's model-listing endpoint, and returns a success flag with a Finnish message for the
 * user. Each public method only supplies a factory that builds its request with its own auth
 * headers. SendAsync creates the request, bounds it by a timeout linked to the caller's token, and
 * maps the response status or failure to a message.
 */
using System.Net;
using WeldeNor.Core;

namespace WeldeNor.UI.Services;

/// <summary>Tarkistaa Claude/Moonshot-avaimen henkilölle ymmärrettävällä suomella.</summary>
public static class AiKeyTester
{
    /// <summary>
    /// Used both for CancelAfter and in the timeout message, so the two always match.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private const string AnthropicModelsUrl = "https://api.anthropic.com/v1/models?limit=1";
    private const string MoonshotModelsUrl = "https://api.moonshot.ai/v1/models";

    public static Task<(bool Ok, string Message)> TestClaudeAsync(HttpClient http, string apiKey, CancellationToken ct = default) =>
        SendAsync(http, "Anthropic", ct, () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, AnthropicModelsUrl);
            // Trim drops whitespace picked up when a key is pasted; the same applies to the
            // Moonshot bearer token.
            req.Headers.Add("x-api-key", apiKey.Trim());
            req.Headers.Add("anthropic-version", "2023-06-01");
            return req;
        });

    public static Task<(bool Ok, string Message)> TestMoonshotAsync(HttpClient http, string apiKey, CancellationToken ct = default) =>
        SendAsync(http, "Moonshot", ct, () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, MoonshotModelsUrl);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey.Trim());
            return req;
        });

    private static async Task<(bool Ok, string Message)> SendAsync(HttpClient http, string service, CancellationToken ct, Func<HttpRequestMessage> createRequest)
    {
        // The linked source aborts the request on either the caller's cancellation or the timeout,
        // whichever fires first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            using var req = createRequest();
            using var response = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // Arm order matters: the 5xx arm must precede the catch-all, so 503 gives the
            // service-disruption text while 404 falls through to the generic "vastasi virheellä
            // 404".
            return response.StatusCode switch
            {
                HttpStatusCode.OK => (true, $"Avain toimii: {service} hyväksyi sen. (Testi ei tarkista tilin saldoa.)"),
                HttpStatusCode.Unauthorized => (false, $"{service} ei hyväksynyt avainta. Tarkista, että kopioit koko avaimen."),
                HttpStatusCode.Forbidden => (false, $"{service} hyväksyi avaimen, mutta sillä ei ole käyttöoikeutta. Tarkista tilisi asetukset palvelussa."),
                HttpStatusCode.TooManyRequests => (false, $"{service} pyysi odottamaan hetken. Yritä uudelleen hetken kuluttua."),
                var s when (int)s >= 500 => (false, $"{service}-palvelussa on häiriö (virhe {(int)s}). Yritä myöhemmin uudelleen."),
                var s => (false, $"{service} vastasi virheellä {(int)s}."),
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter leaves the caller's own cancellation to propagate; otherwise only the
            // timeout can have cancelled, so this is reported as no response.
            return (false, $"{service} ei vastannut {Timeout.TotalSeconds:0} sekunnissa. Tarkista verkkoyhteys.");
        }
        catch (HttpRequestException ex)
        {
            // Yksityiskohta päiväkirjaan (ei tokeneita); avain ei kuulu poikkeusviestiin.
            AppLog.Error($"[AiKeyTester] {service}: {ex.GetType().Name}: {ex.Message}");
            // Connection failures are logged with exception type and message only, and the user
            // gets a generic network hint; other exception types propagate.
            return (false, $"{service}-palveluun ei saatu yhteyttä. Tarkista verkkoyhteys.");
        }
    }
}

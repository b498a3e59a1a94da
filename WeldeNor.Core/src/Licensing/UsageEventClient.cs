/*
 * Posts one JSON usage event per receipt scan to the service, after checking privacy acceptance
 * and, when enabled, the dev override. The payload holds the device hash, result, tier, app
 * version and, for failures only, a cleaned error code. Every exception, cancellation and the
 * ten-second timeout included, is caught and logged, so callers never see one.
 */
using System.Text;
using System.Text.Json;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Käyttötapahtumat valtenor.ai:hin: kuitin tunnistuksen lopputulos ja sen virhekoodi, ei kuitin sisältöä.
/// Tapahtumia lähetetään vain, kun tietosuojailmoitus on hyväksytty.
/// </summary>
public sealed class UsageEventClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly Func<bool> _privacyAccepted;
    private readonly Uri _endpoint;
    private readonly bool _allowDevOverride;

    /// <param name="allowDevOverride"><c>true</c>, jos huoltotunnuksella avattu käyttö jättää tapahtumat lähettämättä.</param>
    public UsageEventClient(HttpClient http, Func<bool> privacyAccepted, Uri? baseUri = null, bool allowDevOverride = false)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _privacyAccepted = privacyAccepted ?? throw new ArgumentNullException(nameof(privacyAccepted));
        // The relative path resolves against the base URI, so a base without a trailing slash
        // loses its last segment.
        _endpoint = baseUri is null ? GartaRo.UsageEventEndpoint : new Uri(baseUri, "api/weldenor/event");
        _allowDevOverride = allowDevOverride;
    }

    /// <summary>Ilmoittaa yhden tunnistuksen lopputuloksen. Ei heitä: virheet vain kirjataan lokiin.</summary>
    public async Task ReportScanAsync(ScanResult result, string? errorCode, LicenseTier tier, CancellationToken ct = default)
    {
        try
        {
            // These checks sit inside the try, so a throwing privacy delegate is logged rather
            // than escaping.
            if (!_privacyAccepted() || (_allowDevOverride && LicenseClient.IsDevOverrideActive())) return;

            var payload = new Dictionary<string, string>
            {
                ["device"] = DeviceId.Hash,
                ["event"] = "scan",
                ["result"] = result == ScanResult.Succeeded ? "ok" : "failed",
                ["tier"] = tier.ToWireName(),
                ["ver"] = GartaRo.Display(GartaRo.AppVersion),
            };
            // The error code is sent only for failures, and only when CleanErrorCode returns a
            // value.
            if (result != ScanResult.Succeeded && VoucherClient.CleanErrorCode(errorCode) is { } code) payload["error"] = code;

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };
            // The user agent is set per request only when the shared client has none, so it never
            // appears twice.
            if (_http.DefaultRequestHeaders.UserAgent.Count is 0) request.Headers.UserAgent.ParseAdd(GartaRo.UserAgent);
            // Linked to the caller's token, so either the caller or the ten-second limit ends the
            // send.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                AppLog.Error($"[Usage] Käyttötapahtuma: tila {(int)response.StatusCode}.");
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            AppLog.Error($"[Usage] Käyttötapahtumaa ei voitu lähettää: {ex.GetType().Name}.");
        }
    }
}

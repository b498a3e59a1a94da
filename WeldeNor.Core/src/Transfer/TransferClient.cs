using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Transfer;

/// <summary>Result of redeeming a transfer code.</summary>
public sealed record TransferRedeemResult(
    TransferRedeemOutcome Outcome,
    string Message,
    byte[]? Payload = null,
    int? AttemptsLeft = null,
    DateTimeOffset? CreatedAt = null,
    string? DeviceSwap = null)
{
    /// <summary>True when the payload is available to install.</summary>
    public bool IsSuccess => Outcome == TransferRedeemOutcome.Redeemed && Payload != null;

    /// <summary>True when the server switched this device's licence.</summary>
    public bool DeviceSwapped => string.Equals(DeviceSwap, "done", StringComparison.Ordinal);
}

/// <summary>
/// Talks to the valtenor.ai settings-transfer API: create, redeem and cancel. Shares the HTTP client
/// and origin with the licensing API (<see cref="GartaRo"/>).
/// </summary>
/// <remarks>
/// The two entry points differ in what they carry: redeem carries the device hash
/// (informational), create additionally carries the active licence (for an optional device swap).
/// </remarks>
public sealed class TransferClient
{
    /// <summary>Largest payload accepted for upload, in bytes.</summary>
    public const int MaxPayloadBytes = 49152;

    /// <summary>Minimum compatible reader version. Raised when the value format changes; redeeming
    /// then fails predictably on older installations ("made with a newer version").</summary>
    public static readonly Version MinReaderVersion = new(2026, 10, 17, 0);

    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _deviceHash;
    private readonly string _version;

    /// <param name="http">HTTP client shared with licensing.</param>
    /// <param name="baseUri">valtenor.ai origin.</param>
    /// <param name="deviceHash">v1 device hash (sent in the body; informational).</param>
    /// <param name="version">Application version string for requests and minReader.</param>
    public TransferClient(HttpClient http, Uri baseUri, string deviceHash, string version)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        _deviceHash = deviceHash ?? throw new ArgumentNullException(nameof(deviceHash));
        _version = version ?? throw new ArgumentNullException(nameof(version));
    }

    /// <summary>
    /// The valtenor.ai origin is also used by installations that have no transfer feature (only
    /// licensing). A transfer reader follows — and may raise — this version on create requests,
    /// which makes those installations refuse every transfer. So the follow value is limited to the
    /// versions that actually understand the transfer format.
    /// </summary>
    internal static Version MinVersionFor(string senderVersion)
    {
        // Versions that fail to parse fall back to MinReaderVersion. A sender older than
        // MinReaderVersion sends its own version instead, so the value never rises above what the
        // sender itself can read.
        return GartaRo.TryParseVersion(senderVersion, out Version? own) && own < MinReaderVersion
            ? own
            : MinReaderVersion;
    }

    /// <summary>
    /// Production instance, for the app's DI. Rather than beat the header-less defaults into place,
    /// it shares the single HTTP client the licensing API uses — the same origin and connection.
    /// </summary>
    public TransferClient()
        : this(GartaRo.Http, GartaRo.BaseUri, DeviceId.Hash, GartaRo.Display(GartaRo.AppVersion))
    {
    }

    private Uri CreateEndpoint => new(_baseUri, "api/weldenor/transfer");
    private Uri RedeemEndpoint => new(_baseUri, "api/weldenor/transfer/redeem");
    private Uri CancelEndpoint => new(_baseUri, "api/weldenor/transfer/cancel");

    /// <summary>Uploads encrypted settings; returns the cancel token and expiry time.</summary>
    public async Task<TransferCreateResult> CreateAsync(TransferKeys keys, byte[] payload,
        string? licenseKeyForSwap, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(payload);

        if (payload.Length > MaxPayloadBytes)
        {
            return new TransferCreateResult(TransferCreateOutcome.TooLarge,
                "Asetuksia on liikaa siirrettäväksi kerralla. Poista valinta Tiliöintiasetukset tai ota yhteyttä tukeen (tuki@calnovan.fi).");
        }

        var body = new
        {
            app = "WeldeNor",
            deviceHash = _deviceHash,
            version = _version,
            lookup = keys.Lookup,
            authHash = keys.AuthHash,
            minReader = GartaRo.Display(MinVersionFor(_version)),
            acceptDeviceSwap = licenseKeyForSwap != null,
            payload = Convert.ToBase64String(payload)
        };

        var (status, json) = await PostAsync(CreateEndpoint, body, licenseKeyForSwap, ct).ConfigureAwait(false);
        if (status == null)
        {
            return new TransferCreateResult(TransferCreateOutcome.Unavailable,
                UnavailableText);
        }

        // A 200 with a body that is not a JSON object yields a null json. That case falls through
        // to the error mapping below and ends as Unavailable.
        if (status == HttpStatusCode.OK && json != null)
        {
            JsonElement root = json.Value;
            // AssumeUniversal means a timestamp without an offset is read as UTC rather than local
            // time.
            DateTimeOffset? expiresAt = DateTimeOffset.TryParse(Text(root, "expiresAt"), System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
                ? parsed
                : null;
            string? cancelToken = Text(root, "cancelToken");
            // Without both the expiry and the cancel token the sender could not show or cancel the
            // transfer, so a partial success counts as an unreadable reply.
            if (expiresAt == null || string.IsNullOrEmpty(cancelToken))
            {
                return new TransferCreateResult(TransferCreateOutcome.Unavailable, UnreadableText);
            }

            // Only a JSON true counts as a swap. A missing flag, a string "true" or any other kind
            // reads as false.
            bool deviceSwap = root.TryGetProperty("deviceSwap", out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
            return new TransferCreateResult(TransferCreateOutcome.Created, "Siirtokoodi luotu.",
                expiresAt, cancelToken, deviceSwap);
        }

        string? errorCode = ErrorCode(json);
        // The server may signal size either by status 413 or by the error code. Both map to
        // TooLarge, the same outcome as the local MaxPayloadBytes check.
        if (status == HttpStatusCode.RequestEntityTooLarge || errorCode == "payload_too_large")
        {
            return new TransferCreateResult(TransferCreateOutcome.TooLarge, TooLargeText);
        }
        if (errorCode == "too_many_pending")
        {
            return new TransferCreateResult(TransferCreateOutcome.TooManyPending,
                "Tältä koneelta odottaa jo kolme noutamatonta siirtoa. Peru jokin niistä tai odota, että ne vanhenevat.");
        }
        if (errorCode == "license_inactive")
        {
            return new TransferCreateResult(TransferCreateOutcome.LicenseInactive,
                "Lisenssi ei ole voimassa tällä koneella, joten konetta ei voi poistaa lisenssin käytöstä. Poista valinta \"Poista tämä kone lisenssin käytöstä\" ja yritä uudelleen.");
        }
        // Specific error codes are checked before the generic status mapping. A 400 or 429 that
        // carries a known error code therefore keeps its specific message.
        return status == HttpStatusCode.TooManyRequests
            ? new TransferCreateResult(TransferCreateOutcome.RateLimited, RateLimitedText)
            : status == HttpStatusCode.BadRequest
                ? new TransferCreateResult(TransferCreateOutcome.InvalidRequest, InvalidRequestText)
                : new TransferCreateResult(TransferCreateOutcome.Unavailable, UnavailableText);
    }

    /// <summary>
    /// Fetches encrypted settings with the short code. Outcomes: redeemed, wrongCode (with
    /// AttemptsLeft), notFound, tooNew, rateLimited, invalidRequest, unavailable.
    /// </summary>
    public async Task<TransferRedeemResult> RedeemAsync(TransferKeys keys, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        var body = new
        {
            app = "WeldeNor",
            deviceHash = _deviceHash,
            version = _version,
            lookup = keys.Lookup,
            auth = keys.Auth
        };

        // Redeem and cancel never send the licence key as a bearer. Only create can, and only when
        // a swap is requested.
        var (status, json) = await PostAsync(RedeemEndpoint, body, bearer: null, ct).ConfigureAwait(false);
        if (status == null)
        {
            return new TransferRedeemResult(TransferRedeemOutcome.Unavailable,
                UnavailableText);
        }

        if (status == HttpStatusCode.OK && json != null)
        {
            JsonElement root = json.Value;
            byte[]? payloadBytes = null;
            try
            {
                string? b64 = Text(root, "payload");
                // A missing or empty payload leaves payloadBytes null, and so does invalid Base64.
                // Both end as UnreadableText and are never treated as an empty payload.
                if (!string.IsNullOrEmpty(b64))
                {
                    payloadBytes = Convert.FromBase64String(b64);
                }
            }
            catch (FormatException)
            {
                payloadBytes = null;
            }
            if (payloadBytes == null)
            {
                return new TransferRedeemResult(TransferRedeemOutcome.Unavailable,
                    UnreadableText);
            }

            // A missing or unparsable createdAt does not fail the redeem. It only leaves CreatedAt
            // null.
            DateTimeOffset? createdAt = DateTimeOffset.TryParse(Text(root, "createdAt"), System.Globalization.CultureInfo.InvariantCulture,
                                            System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
                ? parsed
                : null;
            return new TransferRedeemResult(TransferRedeemOutcome.Redeemed, "Asetukset haettu.", payloadBytes,
                CreatedAt: createdAt, DeviceSwap: Text(root, "deviceSwap"));
        }

        string? errorCode = ErrorCode(json);
        if (errorCode == "wrong_secret")
        {
            // AttemptsLeft stays null unless the body holds an integer attemptsLeft.
            int? attemptsLeft = json.HasValue && json.Value.TryGetProperty("attemptsLeft", out JsonElement left) && left.ValueKind == JsonValueKind.Number && left.TryGetInt32(out int value)
                ? value
                : null;
            // Only a positive count shows as attempts remaining. A null, zero or negative count
            // gets the message that the transfer was deleted.
            return new TransferRedeemResult(TransferRedeemOutcome.WrongCode,
                attemptsLeft is > 0
                    ? $"Salasana ei kelpaa. Yrityksiä jäljellä: {attemptsLeft}."
                    : "Salasana ei kelpaa, eikä yrityksiä ole enää jäljellä, joten siirto poistettiin. Tee siirto uudelleen toimivalla koneella.",
                AttemptsLeft: attemptsLeft);
        }
        // The NotFound arm comes before the Conflict/app_too_old arm. A 404 carrying app_too_old
        // is therefore reported as NotFound.
        return status switch
        {
            HttpStatusCode.NotFound => new TransferRedeemResult(TransferRedeemOutcome.NotFound,
                "Siirtoa ei löytynyt. Se on jo otettu käyttöön, peruttu tai vanhentunut, tai koodissa on virhe. Tarkista koodi tai tee siirto uudelleen toimivalla koneella."),
            _ when status == HttpStatusCode.Conflict || errorCode == "app_too_old" => new TransferRedeemResult(TransferRedeemOutcome.TooNew,
                "Siirto on tehty uudemmalla WeldeNorin versiolla. Päivitä ohjelma (Asetukset → Tietoja → Tarkista päivitykset) ja yritä uudelleen. Siirto on yhä tallessa."),
            HttpStatusCode.TooManyRequests => new TransferRedeemResult(TransferRedeemOutcome.RateLimited,
                RateLimitedText),
            HttpStatusCode.BadRequest => new TransferRedeemResult(TransferRedeemOutcome.InvalidRequest,
                InvalidRequestText),
            _ => new TransferRedeemResult(TransferRedeemOutcome.Unavailable,
                UnavailableText)
        };
    }

    /// <summary>
    /// Deletes the transfer using the token shown when it was created. A transfer that is already
    /// gone gives NotFound; an unreachable service gives Unavailable.
    /// </summary>
    public async Task<TransferCancelOutcome> CancelAsync(string lookup, string cancelToken, CancellationToken ct = default)
    {
        var body = new { app = "WeldeNor", deviceHash = _deviceHash, version = _version, lookup, cancelToken };
        // Only the status is used here. Any status besides 200 and 404, including a null one, maps
        // to Unavailable.
        HttpStatusCode? status = (await PostAsync(CancelEndpoint, body, bearer: null, ct).ConfigureAwait(false)).Status;

        return status switch
        {
            HttpStatusCode.OK => TransferCancelOutcome.Cancelled,
            HttpStatusCode.NotFound => TransferCancelOutcome.NotFound,
            _ => TransferCancelOutcome.Unavailable
        };
    }

    /// <summary>Posts JSON and returns the HTTP status and parsed body.</summary>
    /// <returns>Status null when the service could not be reached.</returns>
    private async Task<(HttpStatusCode? Status, JsonElement? Json)> PostAsync(Uri endpoint, object body,
        string? bearer, CancellationToken ct)
    {
        try
        {
            // The request is built inside the try so that serialization and send failures can be
            // filtered by the catch below.
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (bearer != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }

            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            JsonElement? json = null;
            try
            {
                // An empty or whitespace body is parsed as "{}", so a bodyless error response
                // still yields an object and the status alone decides the outcome.
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Clone detaches the element from the document, which is disposed at the end
                    // of this block.
                    json = document.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                json = null;
            }
            return (response.StatusCode, json);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Only the exception type name is logged, never the message or the request body.
            AppLog.Error("[Transfer] valtenor.ai ei vastannut: " + ex.GetType().Name);
            return (null, null);
        }
    }

    /// <summary>The "error" field of a response body, if any.</summary>
    private static string? ErrorCode(JsonElement? json)
    {
        return json.HasValue ? Text(json.Value, "error") : null;
    }

    /// <summary>A string property of the body, or null when missing or not a string.</summary>
    private static string? Text(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private const string UnavailableText =
        "valtenor.ai:hin ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä hetken kuluttua uudelleen.";
    private const string UnreadableText = "valtenor.ai:n vastausta ei voitu lukea. Yritä hetken kuluttua uudelleen.";
    private const string RateLimitedText = "Liian monta yritystä lyhyessä ajassa. Odota minuutti ja yritä uudelleen.";
    private const string InvalidRequestText = "valtenor.ai ei hyväksynyt pyyntöä. Päivitä WeldeNor uusimpaan versioon ja yritä uudelleen.";
    private const string TooLargeText = "Asetuksia on liikaa siirrettäväksi kerralla. Poista valinta Tiliöintiasetukset tai ota yhteyttä tukeen (tuki@calnovan.fi).";
}

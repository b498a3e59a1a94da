/*
 * Connects WeldeNor to Procountor through an activation service, using JSON POSTs. StartAsync or
 * StartSealedAsync sends the environment, a validated device hash, an optional license key and,
 * for sealed starts, a fresh public key. It then validates the returned id, poll secret and
 * Procountor URL and computes a capped deadline. The caller polls GetStatusAsync with the
 * resulting ProcountorActivationStart and may call CancelAsync; both resend the id, poll secret
 * and device hash. Every request goes through PostAsync, which applies a per-request timeout, logs
 * the call and turns network failures into ProcountorApiException, while HTTP error statuses
 * become Finnish user messages carrying the service's error code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Procountor;

/// <summary>Production activation client: starts, polls and cancels a Procountor activation against the activation service.
/// Sealed-result activation: the app supplies one fresh public key per activation and opens the encrypted
/// company/API-key response locally.</summary>
public sealed class GartaRoProcountorActivationClient : IProcountorActivationService
{
    /// <summary>
    /// Common lead-in for the Finnish error messages built below; NotAvailable spells the same
    /// lead-in out in full.
    /// </summary>
    private const string Prefix = "Procountor-yhteyden muodostus epäonnistui: ";

    /// <summary>
    /// Used for a 404 on start, or a 503 whose error code is activation_unavailable, pointing the
    /// user to manual API key entry.
    /// </summary>
    private const string NotAvailable = "Procountor-yhteyden muodostus epäonnistui: Procountor-yhdistäminen ei ole vielä käytössä tässä ympäristössä. Syötä yrityksen API-avain käsin.";

    /// <summary>The lifetime of an activation when the service states none.</summary>
    internal static readonly TimeSpan DefaultExpiry = TimeSpan.FromMinutes(30);

    /// <summary>Upper bound on the service-stated lifetime, so a version regression there can never produce an endless poll.</summary>
    internal static readonly TimeSpan MaxExpiry = TimeSpan.FromHours(1);

    /// <summary>Upper bound on the service-stated lifetime of a sealed-result activation.</summary>
    internal static readonly TimeSpan MaxSealedExpiry = TimeSpan.FromHours(49);

    /// <summary>The activation endpoints share the <c>WeldeNor.Core.Licensing.GartaRo</c> base URL.</summary>
    public static Uri DefaultStartEndpoint => new(GartaRo.BaseUri, "api/weldenor/procountor/activation");

    public static Uri DefaultStatusEndpoint => new(GartaRo.BaseUri, "api/weldenor/procountor/activation/status");

    public static Uri DefaultCancelEndpoint => new(GartaRo.BaseUri, "api/weldenor/procountor/activation/cancel");

    /// <summary>
    /// Exactly 64 lowercase hex characters; Device() lowercases before matching, so an uppercase
    /// hash still passes.
    /// </summary>
    private static readonly Regex DeviceHashPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Activation ids and poll secrets must be 22 to 128 letters, digits, underscores or hyphens;
    /// anything else makes the start response count as incomplete.
    /// </summary>
    private static readonly Regex OpaqueTokenPattern = new("^[A-Za-z0-9_-]{22,128}$", RegexOptions.Compiled);
    /// <summary>
    /// Null properties such as License are written as JSON null; SealKey overrides this with its
    /// own attribute and is left out when null.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    private readonly HttpClient _http;
    private readonly Uri _startEndpoint;
    private readonly Uri _statusEndpoint;
    private readonly Uri _cancelEndpoint;
    /// <summary>
    /// Device hash and license are read through delegates on each request, so a changed value is
    /// picked up without rebuilding the client.
    /// </summary>
    private readonly Func<string> _deviceHash;
    private readonly Func<string> _licenseKey;
    private readonly string _userAgent;
    /// <summary>
    /// Injectable clock, used only to turn the service-stated lifetime into an absolute deadline.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Bounds one POST including reading its body; PostAsync links it with the caller's token.
    /// </summary>
    private readonly TimeSpan _requestTimeout;

    public GartaRoProcountorActivationClient(
        HttpClient http,
        Uri startEndpoint,
        Uri statusEndpoint,
        Func<string> deviceHash,
        Func<string> licenseKey,
        string? productVersion = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? requestTimeout = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Endpoints are checked once here: absolute HTTPS, or plain HTTP only on a loopback host.
        _startEndpoint = RequireServiceEndpoint(startEndpoint, nameof(startEndpoint));
        _statusEndpoint = RequireServiceEndpoint(statusEndpoint, nameof(statusEndpoint));
        // Resolved relative to the status URL: a status URL ending in activation/status has its
        // last segment replaced, giving activation/cancel.
        _cancelEndpoint = new Uri(_statusEndpoint, "cancel");
        _deviceHash = deviceHash ?? throw new ArgumentNullException(nameof(deviceHash));
        _licenseKey = licenseKey ?? throw new ArgumentNullException(nameof(licenseKey));
        // A blank version falls back to the application's own version string. For example, a
        // version of " 2.1 " yields "WeldeNor/2.1".
        _userAgent = "WeldeNor/" + (string.IsNullOrWhiteSpace(productVersion) ? GartaRo.Display(GartaRo.AppVersion) : productVersion.Trim());
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _requestTimeout = requestTimeout ?? GartaRo.DefaultTimeout;
    }

    /// <summary>
    /// Unsealed start: no seal key is sent, so on completion the companies and API keys arrive as
    /// plain JSON.
    /// </summary>
    public Task<ProcountorActivationStart> StartAsync(string environment, CancellationToken ct)
        => StartCoreAsync(environment, keys: null, ct);

    /// <summary>Sealed-result activation: starts one activation whose company and API key come back encrypted to a
    /// fresh <see cref="ActivationKeyPair"/> this call generates. Only the public key is sent.</summary>
    public Task<ProcountorActivationStart> StartSealedAsync(string environment, CancellationToken ct)
        => StartCoreAsync(environment, ActivationSeal.GenerateKeyPair(), ct);

    /// <summary>
    /// Shared by both start paths; keys is null for the unsealed one.
    /// </summary>
    private async Task<ProcountorActivationStart> StartCoreAsync(string environment, ActivationKeyPair? keys, CancellationToken ct)
    {
        // Only these two exact, case-sensitive values pass; "Production" throws before any network
        // call.
        if (environment != "production" && environment != "test")
        {
            throw new ArgumentException("environment on 'production' tai 'test'.", nameof(environment));
        }

        // A blank license becomes null and is sent as JSON null, not omitted.
        var license = _licenseKey();
        var request = new StartRequest(
            Environment: environment,
            Device: Device(),
            License: string.IsNullOrWhiteSpace(license) ? null : license.Trim(),
            SealKey: keys?.PublicKey);
        var (status, body) = await PostAsync(_startEndpoint, request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.OK)
        {
            // A body that is not valid JSON leaves response null and ends in the same
            // incomplete-response error as missing fields.
            StartResponse? response = null;
            try
            {
                response = JsonSerializer.Deserialize<StartResponse>(body);
            }
            catch (JsonException)
            {
            }

            // All three fields are validated before returning, so a caller never polls with a
            // malformed id or opens a URL outside Procountor hosts.
            if (response is null
                || response.ActivationId is not string id || !OpaqueTokenPattern.IsMatch(id)
                || response.PollSecret is not string secret || !OpaqueTokenPattern.IsMatch(secret)
                || !TryParseActivationUrl(response.ActivationUrl, out var activationUrl))
            {
                throw new ProcountorApiException(Prefix + "yhdistämispalvelu palautti puutteellisen vastauksen. Yritä uudelleen tai syötä API-avain käsin.", status);
            }

            // If the device sent a seal key, only a service that echoes `sealed: true` is treated as sealed.
            var sealed_ = keys is not null && response.Sealed == true;
            // A missing expiresIn reads as 0, and 0 or negative means the 30-minute default.
            // Example: 7200 seconds is 2 hours, cut to 1 hour unsealed but kept for a sealed
            // start, whose cap is 49 hours.
            var lifetime = response.ExpiresIn > 0 ? TimeSpan.FromSeconds(response.ExpiresIn) : DefaultExpiry;
            var lifetimeCap = sealed_ ? MaxSealedExpiry : MaxExpiry;
            if (lifetime > lifetimeCap)
            {
                lifetime = lifetimeCap;
            }

            // When the service did not confirm sealing, the generated keys are dropped, so
            // GetStatusAsync later reads plain companies instead of trying to decrypt.
            return new ProcountorActivationStart(id, secret, activationUrl, _utcNow() + lifetime, sealed_ ? keys : null, environment);
        }

        // Reads the top-level "error" string, if any; it selects the 503 message and is attached
        // to the exception.
        var errorCode = ReadError(body);
        string message;
        switch ((int)status)
        {
            // Any 5xx other than 503 is a temporary outage; 503 is matched separately so
            // activation_unavailable can be told apart from a plain outage.
            case >= 500 and not 503:
                message = Prefix + "yhdistämispalvelu ei ole juuri nyt käytettävissä. Yritä hetken päästä uudelleen tai syötä API-avain käsin.";
                break;
            case 503:
                message = errorCode == "activation_unavailable"
                    ? NotAvailable
                    : Prefix + "yhdistämispalvelu ei ole juuri nyt käytettävissä. Yritä hetken päästä uudelleen tai syötä API-avain käsin.";
                break;
            // A 404 on start is shown as activation not being available here, with manual API key
            // entry as the way forward.
            case 404:
                message = NotAvailable;
                break;
            case 400:
                message = Prefix + "pyyntö oli virheellinen. Päivitä WeldeNor uusimpaan versioon.";
                break;
            case 401 or 403:
                message = Prefix + "yhdistämispalvelu hylkäsi pyynnön. Tarkista lisenssi asetuksista.";
                break;
            case 429:
                message = Prefix + "yhdistämispalvelu on hetkellisesti ruuhkautunut. Odota hetki ja yritä uudelleen.";
                break;
            default:
                message = Prefix + $"yhdistämispalvelu hylkäsi pyynnön (virhekoodi {(int)status}).";
                break;
        }

        // The raw body travels with the exception along with the error code list.
        throw new ProcountorApiException(message, status, ErrorCodes(errorCode), body: body);
    }

    /// <summary>
    /// Polls one activation and returns Pending, Expired, Rejected or Completed; non-200 statuses
    /// other than 404, and unrecognised bodies, throw ProcountorApiException.
    /// </summary>
    public async Task<ProcountorActivationStatus> GetStatusAsync(ProcountorActivationStart activation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(activation);
        // Reuses the id and poll secret from the start with the current device hash, which must
        // still match the 64-hex pattern.
        var request = new StatusRequest(activation.ActivationId, activation.PollSecret, Device());
        var (status, body) = await PostAsync(_statusEndpoint, request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.NotFound)
        {
            // 404 covers every terminal/unknown case; ongoing pending state stays HTTP 200.
            return new ProcountorActivationStatus(ProcountorActivationState.Expired, Array.Empty<ProcountorActivatedCompany>(), "Yhdistämistä ei enää löydy, tai se on vanhentunut. Aloita yhdistäminen uudelleen.");
        }

        // These throw instead of returning a state, leaving any retry decision to the caller.
        if (status != HttpStatusCode.OK)
        {
            var errorCode = ReadError(body);
            string message;
            switch ((int)status)
            {
                case >= 500:
                    message = Prefix + "yhdistämispalvelu ei ole juuri nyt käytettävissä.";
                    break;
                case 400:
                    message = Prefix + "tilakysely oli virheellinen. Päivitä WeldeNor uusimpaan versioon.";
                    break;
                case 429:
                    message = Prefix + "yhdistämispalvelu on hetkellisesti ruuhkautunut.";
                    break;
                default:
                    message = Prefix + $"yhdistämispalvelu hylkäsi tilakyselyn (virhekoodi {(int)status}).";
                    break;
            }

            throw new ProcountorApiException(message, status, ErrorCodes(errorCode), body: body);
        }

        // Unparseable JSON leaves response null, which lands in the default case as an unknown
        // response.
        StatusResponse? response = null;
        try
        {
            response = JsonSerializer.Deserialize<StatusResponse>(body);
        }
        catch (JsonException)
        {
        }

        switch (response?.Status)
        {
            case "pending":
                return ProcountorActivationStatus.Pending;
            case "expired":
                return new ProcountorActivationStatus(ProcountorActivationState.Expired, Array.Empty<ProcountorActivatedCompany>(), "Yhdistäminen vanheni ennen kuin se hyväksyttiin Procountorissa. Aloita yhdistäminen uudelleen.");
            case "rejected":
                // The service's reason is trimmed and cut by Shorten to 200 characters before
                // being appended.
                var reason = string.IsNullOrWhiteSpace(response.Message) ? null : response.Message.Trim();
                return new ProcountorActivationStatus(ProcountorActivationState.Rejected, Array.Empty<ProcountorActivatedCompany>(), "Procountor-yhdistäminen hylättiin." + (reason is null ? string.Empty : " Syy: " + Shorten(reason)));
            case "completed":
                // The sealed path needs both kept seal keys and a non-blank sealed string;
                // otherwise plain companies are read, even for a sealed start.
                if (activation.SealKeys is not null && !string.IsNullOrWhiteSpace(response.Sealed))
                {
                    var opened = OpenSealedResult(activation, response.Sealed!);
                    // Null covers wrong keys, a seal that will not open or an environment
                    // mismatch, and is raised as an error rather than an expired state.
                    if (opened is null)
                    {
                        throw new ProcountorApiException(
                            Prefix + "hyväksyttyä yhteyttä ei voitu avata tällä koneella. Aloita yhdistäminen uudelleen.",
                            status);
                    }

                    // The trimmed sealed string is passed along with the opened companies.
                    return new ProcountorActivationStatus(ProcountorActivationState.Completed, opened, SealedResult: response.Sealed!.Trim());
                }

                // Drops entries with a non-positive company id or blank API key, trims names and
                // keys, and turns a blank name into null; if none survive, the completion counts
                // as unknown.
                var companies = (response.Companies ?? [])
                    .Where(c => c.CompanyId > 0 && !string.IsNullOrWhiteSpace(c.ApiKey))
                    .Select(c => new ProcountorActivatedCompany(c.CompanyId, string.IsNullOrWhiteSpace(c.CompanyName) ? null : c.CompanyName.Trim(), c.ApiKey!.Trim()))
                    .ToList();
                if (companies.Count > 0)
                {
                    return new ProcountorActivationStatus(ProcountorActivationState.Completed, companies);
                }

                throw new ProcountorApiException(Prefix + "yhdistämispalvelu palautti tuntemattoman vastauksen. Päivitä WeldeNor uusimpaan versioon.", status);
            default:
                throw new ProcountorApiException(Prefix + "yhdistämispalvelu palautti tuntemattoman vastauksen. Päivitä WeldeNor uusimpaan versioon.", status);
        }
    }

    /// <summary>
    /// Posts the same body as a status poll to the cancel endpoint; the response status and body
    /// are ignored.
    /// </summary>
    public async Task CancelAsync(ProcountorActivationStart activation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(activation);
        // Best-effort: a failed cancel must not turn into a thrown Cancel click.
        try
        {
            var request = new StatusRequest(activation.ActivationId, activation.PollSecret, Device());
            await PostAsync(_cancelEndpoint, request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates; a request timeout is already wrapped
            // by PostAsync and, like a bad device hash, is swallowed below.
            throw;
        }
        catch (Exception ex) when (ex is ProcountorApiException or ProcountorConfigurationException)
        {
        }
    }

    /// <summary>Opens a sealed result with the activation's local keys, or null when the seal or the claimed environment is wrong.
    /// The claimed environment is checked against the device's own choice so a result sealed for the other environment can never
    /// be mistaken for this one.</summary>
    public static IReadOnlyList<ProcountorActivatedCompany>? OpenSealedResult(ProcountorActivationStart activation, string sealedResult)
    {
        ArgumentNullException.ThrowIfNull(activation);
        // Without seal keys nothing is opened and the result is null; the activation id is passed
        // to Open alongside the keys.
        var opened = activation.SealKeys is { } keys
            ? ActivationSeal.Open(keys, activation.ActivationId, sealedResult)
            : null;
        if (opened is null)
        {
            return null;
        }

        // Skipped when the start has no environment; the comparison is exact, so "Test" would not
        // match "test".
        if (activation.Environment is { } expected && !string.Equals(expected, opened.Environment, StringComparison.Ordinal))
        {
            return null;
        }

        return opened.Companies.Select(c => new ProcountorActivatedCompany(c.CompanyId, c.CompanyName, c.ApiKey)).ToList();
    }

    /// <summary>Accepts only an HTTPS Procountor host on its default port, without user info.</summary>
    internal static bool TryParseActivationUrl(string? value, out Uri url)
    {
        // url stays null on failure, so callers must check the return value.
        url = null!;
        // Example: an https URL on a Procountor host with no port passes; the same host with port
        // 8443, an http scheme, or a user:pass@ prefix fails.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !ProcountorEnvironment.IsProcountorHost(parsed.Host)
            || !parsed.IsDefaultPort
            || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        url = parsed;
        return true;
    }

    /// <summary>
    /// A null hash becomes empty and fails the pattern; the resulting configuration exception is
    /// not a ProcountorApiException.
    /// </summary>
    private string Device()
    {
        var device = (_deviceHash() ?? string.Empty).Trim().ToLowerInvariant();
        if (!DeviceHashPattern.IsMatch(device))
        {
            throw new ProcountorConfigurationException("Laitetunnistetta ei voitu muodostaa, joten Procountoriin ei voi yhdistää. Käynnistä sovellus uudelleen.");
        }

        return device;
    }

    /// <summary>
    /// Sends one JSON POST and returns status and body without throwing on HTTP error statuses;
    /// callers decide what each status means.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> PostAsync<T>(Uri endpoint, T payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, RequestJson), Encoding.UTF8, "application/json"),
        };
        // Added without validation, so the version text is not parsed as a strict product token.
        request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Either the caller's token or the per-request timeout cancels; the same token also bounds
        // reading the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_requestTimeout);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            stopwatch.Stop();
            // The error code is logged only for non-success statuses; the body itself is not
            // logged.
            var errorCodes = response.IsSuccessStatusCode ? null : ErrorCodes(ReadError(body));
            ProcountorLog.ApiCall("POST", endpoint.AbsolutePath, response.StatusCode, stopwatch.Elapsed, "yhdistämispalvelu", errorCodes, retried: false);
            return (response.StatusCode, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates unchanged; an OperationCanceledException without it
            // is the timeout and is wrapped below as a connection failure.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Logged with no status code, since no response arrived.
            ProcountorLog.ApiCall("POST", endpoint.AbsolutePath, null, stopwatch.Elapsed, "yhdistämispalvelu", null, retried: false);
            throw new ProcountorApiException(Prefix + "yhdistämispalveluun ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä uudelleen.", innerException: ex);
        }
    }

    private static Uri RequireServiceEndpoint(Uri endpoint, string name)
    {
        ArgumentNullException.ThrowIfNull(endpoint, name);
        if (!endpoint.IsAbsoluteUri
            || (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !(endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback)))
        {
            throw new ProcountorConfigurationException("Yhdistämispalvelun osoitteen pitää alkaa https://.");
        }

        return endpoint;
    }

    /// <summary>
    /// Returns the top-level "error" string, or null for any other shape, including empty or
    /// non-JSON bodies, which JsonDocument rejects with a JsonException.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Wraps the optional code as an empty or one-element list for the exception and the log.
    /// </summary>
    private static IReadOnlyList<string> ErrorCodes(string? error)
        => error is null ? Array.Empty<string>() : [error];

    /// <summary>
    /// Keeps the first 200 characters plus an ellipsis; a 250-character reason becomes 201
    /// characters.
    /// </summary>
    private static string Shorten(string value) => value.Length <= 200 ? value : value[..200] + "…";

    /// <summary>
    /// Start body; sealKey appears only for sealed starts.
    /// </summary>
    private sealed record StartRequest(
        [property: JsonPropertyName("environment")] string Environment,
        [property: JsonPropertyName("device")] string Device,
        [property: JsonPropertyName("license")] string? License,
        [property: JsonPropertyName("sealKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SealKey);

    /// <summary>
    /// Shared body for status polls and cancels.
    /// </summary>
    private sealed record StatusRequest(
        [property: JsonPropertyName("activationId")] string ActivationId,
        [property: JsonPropertyName("pollSecret")] string PollSecret,
        [property: JsonPropertyName("device")] string Device);

    /// <summary>
    /// ExpiresIn is a plain int, so a missing field reads as 0; Sealed is nullable, so only an
    /// explicit true counts.
    /// </summary>
    private sealed class StartResponse
    {
        [JsonPropertyName("activationId")]
        public string? ActivationId { get; set; }

        [JsonPropertyName("pollSecret")]
        public string? PollSecret { get; set; }

        [JsonPropertyName("activationUrl")]
        public string? ActivationUrl { get; set; }

        [JsonPropertyName("expiresIn")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("sealed")]
        public bool? Sealed { get; set; }
    }

    /// <summary>
    /// Here "sealed" carries the encrypted result string, unlike the boolean flag in the start
    /// response.
    /// </summary>
    private sealed class StatusResponse
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("sealed")]
        public string? Sealed { get; set; }

        [JsonPropertyName("companies")]
        public List<CompanyDto>? Companies { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// A missing companyId reads as 0 and is filtered out in GetStatusAsync.
    /// </summary>
    private sealed class CompanyDto
    {
        [JsonPropertyName("companyId")]
        public long CompanyId { get; set; }

        [JsonPropertyName("companyName")]
        public string? CompanyName { get; set; }

        [JsonPropertyName("apiKey")]
        public string? ApiKey { get; set; }
    }
}

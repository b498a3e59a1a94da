using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountorin kirjautuminen (OAuth 2.0 client credentials, yrityksen API-avain tunnisteena).
/// Kun asetuksissa on integraation asiakastunnukset, tunniste haetaan suoraan Procountorista;
/// muuten se haetaan valtenor.ai:n välityspalvelusta (<see cref="IProcountorTokenBroker"/>).
/// Tunniste pidetään muistissa, kunnes se on vanhenemassa.
/// </summary>
public sealed class ProcountorAuthService : IProcountorAuthService
{
    private const string OpLogin = "Procountoriin kirjautuminen";
    private const string TokenPath = "/api/oauth/token";

    /// <summary>
    /// A token is renewed this long before Procountor says it expires, so a request never leaves
    /// with a token that runs out on the way.
    /// </summary>
    internal static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http;
    private readonly ProcountorAuthSettings _settings;
    private readonly IProcountorTokenBroker? _broker;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTimeOffset _renewAt;

    public ProcountorAuthService(HttpClient http, ProcountorAuthSettings settings, IProcountorTokenBroker? broker)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        BaseUrl = ProcountorEnvironment.ValidateBaseUrl(settings.BaseUrl);

        if (string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new ProcountorConfigurationException(ProcountorClientStub.NotConfiguredMessage);
        }

        // The integration's own client credentials mean direct login, and the broker is not used.
        if (!settings.HasClientCredentials)
        {
            _broker = broker ?? throw new ProcountorConfigurationException(
                "Procountoriin ei voi kirjautua, koska valtenor.ai-kirjautumispalvelu ei ole käytettävissä. Tarkista lisenssi asetuksista ja käynnistä sovellus uudelleen.");
        }

        EnvironmentKey = ProcountorEnvironment.ComputeEnvironmentKey(BaseUrl, settings.ApiKey);
    }

    public static ProcountorAuthService CreateFromAppSettings(HttpClient http, IProcountorTokenBroker? broker)
        => new(http, ProcountorAuthSettings.FromAppSettings(), broker);

    public string EnvironmentKey { get; }

    public string BaseUrl { get; }

    /// <summary>True when tokens come from the valtenor.ai broker rather than a direct login.</summary>
    public bool UsesTokenBroker => _broker is not null;

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // One login at a time: callers that arrive while a token is being fetched get that token.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read once: RejectAccessToken may clear the field meanwhile.
            var cached = _token;
            if (cached is not null && DateTimeOffset.UtcNow < _renewAt)
            {
                return cached;
            }

            var (token, expiresIn) = _broker is null
                ? await RequestDirectTokenAsync(cancellationToken).ConfigureAwait(false)
                : await RequestBrokeredTokenAsync(_broker, cancellationToken).ConfigureAwait(false);

            _token = token;
            // A lifetime of a minute or less still serves this call; the next call logs in again.
            _renewAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(Math.Max(0, expiresIn)) - RenewBeforeExpiry;
            return token;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void RejectAccessToken(string token)
    {
        // Interlocked, so a token renewed meanwhile by another call is not dropped.
        Interlocked.CompareExchange(ref _token, null, token);
    }

    private async Task<(string Token, int ExpiresIn)> RequestBrokeredTokenAsync(IProcountorTokenBroker broker, CancellationToken ct)
    {
        var brokered = await broker
            .GetTokenAsync(ProcountorEnvironment.GetEnvironmentName(BaseUrl), _settings.ApiKey!.Trim(), ct)
            .ConfigureAwait(false);
        return (brokered.AccessToken, brokered.ExpiresIn);
    }

    private async Task<(string Token, int ExpiresIn)> RequestDirectTokenAsync(CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = _settings.ClientId!.Trim(),
            ["client_secret"] = _settings.ClientSecret!.Trim(),
            ["api_key"] = _settings.ApiKey!.Trim(),
        };
        if (!string.IsNullOrWhiteSpace(_settings.RedirectUri))
        {
            form["redirect_uri"] = _settings.RedirectUri.Trim();
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + TokenPath)
        {
            Content = new FormUrlEncodedContent(form),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A token request changes nothing in the company, so its failures are described like a
        // query's: a 5xx or a timeout is not an uncertain save.
        var stopwatch = Stopwatch.StartNew();
        HttpStatusCode status;
        string body;
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            status = response.StatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            ProcountorLog.ApiCall("POST", TokenPath, null, stopwatch.Elapsed, OpLogin, null, retried: false);
            throw ProcountorErrorParser.NetworkFailure(OpLogin, HttpMethod.Get, ex is OperationCanceledException, ex);
        }

        bool ok = (int)status is >= 200 and < 300;
        ProcountorLog.ApiCall("POST", TokenPath, status, stopwatch.Elapsed, OpLogin,
            ok ? null : ProcountorErrorParser.ExtractCodes(ProcountorErrorParser.Parse(body)), retried: false);
        if (!ok)
        {
            throw ProcountorErrorParser.CreateException(OpLogin, HttpMethod.Get, status, body);
        }

        TokenResponse? parsed = null;
        try
        {
            parsed = JsonSerializer.Deserialize<TokenResponse>(body);
        }
        catch (JsonException)
        {
        }

        if (parsed?.AccessToken is not { Length: > 0 } token
            || !string.Equals(parsed.TokenType ?? "bearer", "bearer", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProcountorApiException(OpLogin + " epäonnistui: Procountor ei palauttanut käyttötunnistetta.", status);
        }

        return (token, parsed.ExpiresIn);
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string? TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}

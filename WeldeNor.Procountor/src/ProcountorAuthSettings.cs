using WeldeNor.Core;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountor-kirjautumisen asetukset: osoite, yrityksen API-avain ja, suoraa kirjautumista varten,
/// integraation omat asiakastunnukset. Ilman asiakastunnuksia kirjautuminen kulkee valtenor.ai:n
/// välityspalvelun kautta.
/// </summary>
public sealed class ProcountorAuthSettings
{
    public ProcountorAuthSettings(string baseUrl, string? apiKey, string? clientId, string? clientSecret, string? redirectUri)
    {
        BaseUrl = baseUrl;
        ApiKey = apiKey;
        ClientId = clientId;
        ClientSecret = clientSecret;
        RedirectUri = redirectUri;
    }

    public static ProcountorAuthSettings FromAppSettings() => new(
        AppSettings.GetProcountorBaseUrl(),
        AppSettings.GetProcountorApiKey(),
        AppSettings.GetProcountorClientId(),
        AppSettings.GetProcountorClientSecret(),
        AppSettings.GetProcountorRedirectUri());

    public string BaseUrl { get; }

    public string? ApiKey { get; }

    public string? ClientId { get; }

    public string? ClientSecret { get; }

    public string? RedirectUri { get; }

    /// <summary>
    /// Both the client id and secret are set, so the API is logged in to directly.
    /// </summary>
    public bool HasClientCredentials => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}

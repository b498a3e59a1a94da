namespace WeldeNor.Procountor;

/// <summary>
/// Procountorin kirjautuminen: antaa API-kutsuille voimassa olevan bearer-tunnisteen.
/// </summary>
public interface IProcountorAuthService
{
    /// <summary>
    /// The environment fingerprint (<see cref="ProcountorEnvironment.ComputeEnvironmentKey"/>) of
    /// the connection this service logs in to, or null when it does not know it.
    /// </summary>
    string? EnvironmentKey { get; }

    /// <summary>The validated Procountor address, or null when it does not know it.</summary>
    string? BaseUrl { get; }

    /// <summary>
    /// A bearer token for the API. A cached token is reused until shortly before it expires.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Forgets a token Procountor answered 401 to, so the next call logs in again. A token that
    /// another call has already renewed is kept.
    /// </summary>
    void RejectAccessToken(string token);
}

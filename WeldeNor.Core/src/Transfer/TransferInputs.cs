namespace WeldeNor.Core.Transfer;

/// <summary>
/// Tämän koneen asetukset siirtopakettia varten (<see cref="SettingsTransfer.ReadCurrent"/>).
/// Arvo, jota ei voitu lukea, on <c>null</c>.
/// </summary>
public sealed class TransferInputs
{
    public string? LicenseKey { get; init; }
    public string? LicenseBusinessId { get; init; }
    public string? ProcountorApiKey { get; init; }
    /// <summary>Tallennettu osoite; <c>null</c> on tuotantopalvelu.</summary>
    public string? ProcountorBaseUrl { get; init; }
    /// <summary><c>null</c>, kun tallennettu osoite ei kelpaa.</summary>
    public string? ProcountorEnvironment { get; init; }
    public string? ProcountorCompanyName { get; init; }
    public string? ProcountorClientId { get; init; }
    public string? ProcountorClientSecret { get; init; }
    public string? ProcountorRedirectUri { get; init; }
    public string? AiProvider { get; init; }
    public string? ClaudeApiKey { get; init; }
    public string? MoonshotApiKey { get; init; }
    public PostingRulesRoot? PostingRules { get; init; }
    public SavedCardsConfig? SavedCards { get; init; }
    public string? AppVersion { get; init; }
    public string? Platform { get; init; }
    public string? Computer { get; init; }
}

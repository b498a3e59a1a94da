using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeNor.Core.Transfer;

/// <summary>
/// Siirtopaketti: valitut asetukset yhtenä JSON-dokumenttina, joka salataan ennen lähetystä
/// (<see cref="TransferCrypto"/>). Osio puuttuu (<c>null</c>), kun sitä ei valittu tai sitä ei ole.
/// </summary>
public sealed class SettingsBundle
{
    /// <summary>Paketin muodon versio; uudempaa ei avata.</summary>
    public const int CurrentSchema = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public int Schema { get; init; } = CurrentSchema;
    public DateTimeOffset CreatedAt { get; init; }
    public TransferMode TransferMode { get; init; }
    public BundleSource? Source { get; init; }
    public BundleLicense? License { get; init; }
    public BundleProcountor? Procountor { get; init; }
    public BundleAi? Ai { get; init; }
    public BundleCompany? Company { get; init; }
    public BundlePersonal? Personal { get; init; }

    /// <summary>Set by <see cref="ForImport"/> when the bundle's Procountor address was not Procountor's own.</summary>
    [JsonIgnore]
    public bool ProcountorRejected { get; init; }

    [JsonIgnore]
    public bool IsEmpty => License is null && Procountor is null && Ai is null && Company is null && Personal is null;

    /// <summary>
    /// Kokoaa paketin valituista osista. Omat tiedot lähtevät vain omalle koneelle; tiliöintisäännöistä
    /// ne poistetaan, jotta työkaverin paketti ei kanna niitä.
    /// </summary>
    public static SettingsBundle Build(TransferInputs inputs, TransferMode mode, TransferContents contents, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(contents);

        var personalRules = contents.Personal && mode == TransferMode.OwnDevice && inputs.PostingRules is { } own
            ? PersonalRulesOf(own)
            : new List<BundlePersonalRules>();
        var cards = contents.Personal && mode == TransferMode.OwnDevice && inputs.SavedCards is { Cards.Count: > 0 } saved
            ? saved
            : null;

        return new SettingsBundle
        {
            CreatedAt = now,
            TransferMode = mode,
            Source = new BundleSource(inputs.Computer, inputs.AppVersion, inputs.Platform),
            License = contents.License && inputs.LicenseKey is { } key
                ? new BundleLicense(key, inputs.LicenseBusinessId)
                : null,
            // A base address that does not validate gives no environment: the connection is left out.
            // The own integration (client ID, secret, redirect address) goes only to an own device.
            Procountor = contents.Procountor && inputs.ProcountorApiKey is { } apiKey && inputs.ProcountorEnvironment is not null
                ? mode == TransferMode.OwnDevice
                    ? new BundleProcountor(inputs.ProcountorBaseUrl, apiKey, inputs.ProcountorCompanyName,
                        inputs.ProcountorClientId, inputs.ProcountorClientSecret, inputs.ProcountorRedirectUri)
                    : new BundleProcountor(inputs.ProcountorBaseUrl, apiKey, inputs.ProcountorCompanyName, null, null, null)
                : null,
            Ai = contents.Ai && (inputs.ClaudeApiKey is not null || inputs.MoonshotApiKey is not null)
                ? new BundleAi(inputs.AiProvider, inputs.ClaudeApiKey, inputs.MoonshotApiKey)
                : null,
            Company = contents.Rules && inputs.PostingRules is { } rules
                ? new BundleCompany(WithoutPersonal(Clone(rules)))
                : null,
            Personal = personalRules.Count > 0 || cards is not null
                ? new BundlePersonal(personalRules, cards)
                : null
        };
    }

    /// <summary>
    /// Vastaanotettu paketti käyttöönottoa varten: muu kuin Procountorin oma osoite hylätään, ja
    /// työkaverin paketista jätetään omat tiedot pois.
    /// </summary>
    public SettingsBundle ForImport()
    {
        var rejected = ProcountorRejected || (Procountor?.BaseUrl is { } url && !IsProcountorUrl(url));
        return new SettingsBundle
        {
            Schema = Schema,
            CreatedAt = CreatedAt,
            TransferMode = TransferMode,
            Source = Source,
            License = License,
            Procountor = rejected ? null : Procountor,
            ProcountorRejected = rejected,
            Personal = TransferMode == TransferMode.Colleague ? null
                : Personal is { Rules: null } personal ? personal with { Rules = [] } : Personal,
            Ai = Ai,
            Company = Company
        };
    }

    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Throws <see cref="FormatException"/> for anything that is not a bundle.</summary>
    public static SettingsBundle FromJsonBytes(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<SettingsBundle>(json, Json)
                ?? throw new FormatException("Siirtopaketti on tyhjä.");
        }
        catch (JsonException ex)
        {
            throw new FormatException("Siirtopaketti ei ole kelvollinen.", ex);
        }
    }

    /// <summary>https, procountor.com or its subdomain, no user info, query or fragment.</summary>
    public static bool IsProcountorUrl(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }
        var host = uri.Host.ToLowerInvariant();
        return host == "procountor.com" || host.EndsWith(".procountor.com", StringComparison.Ordinal);
    }

    /// <summary>No stored address means production; otherwise only api.procountor.com is.</summary>
    public static bool IsProductionProcountorUrl(string? url) =>
        string.IsNullOrWhiteSpace(url)
        || (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, "api.procountor.com", StringComparison.OrdinalIgnoreCase));

    public static PostingRulesRoot Clone(PostingRulesRoot root) =>
        JsonSerializer.Deserialize<PostingRulesRoot>(JsonSerializer.SerializeToUtf8Bytes(root, Json), Json)!;

    /// <summary>Kululaskujen saaja ja tili yleisistä säännöistä (CompanyName null) ja kultakin yritykseltä.</summary>
    public static List<BundlePersonalRules> PersonalRulesOf(PostingRulesRoot root)
    {
        var rules = new List<BundlePersonalRules>();
        if (root.DefaultExpensePartnerId is not null || root.DefaultExpenseBankAccount is not null)
        {
            rules.Add(new BundlePersonalRules(null, root.DefaultExpensePartnerId, root.DefaultExpenseBankAccount));
        }
        foreach (var company in root.Companies ?? [])
        {
            if (company?.Rules is { } r && (r.DefaultExpensePartnerId is not null || r.DefaultExpenseBankAccount is not null))
            {
                rules.Add(new BundlePersonalRules(company.CompanyName, r.DefaultExpensePartnerId, r.DefaultExpenseBankAccount));
            }
        }
        return rules;
    }

    private static PostingRulesRoot WithoutPersonal(PostingRulesRoot root)
    {
        root.DefaultExpensePartnerId = null;
        root.DefaultExpenseBankAccount = null;
        foreach (var company in root.Companies ?? [])
        {
            if (company?.Rules is { } r)
            {
                r.DefaultExpensePartnerId = null;
                r.DefaultExpenseBankAccount = null;
            }
        }
        return root;
    }
}

/// <summary>Mistä paketti tuli.</summary>
public sealed record BundleSource(string? Computer, string? AppVersion, string? Platform);

public sealed record BundleLicense(string Key, string? BusinessId);

/// <summary><c>BaseUrl</c> null means production.</summary>
public sealed record BundleProcountor(
    string? BaseUrl,
    string ApiKey,
    string? CompanyName,
    string? ClientId,
    string? ClientSecret,
    string? RedirectUri);

public sealed record BundleAi(string? Provider, string? ClaudeApiKey, string? MoonshotApiKey);

/// <summary>Tiliöintisäännöt ilman omia tietoja.</summary>
public sealed record BundleCompany(PostingRulesRoot? PostingRules);

public sealed record BundlePersonal(List<BundlePersonalRules> Rules, SavedCardsConfig? SavedCards);

/// <summary>Kululaskujen oletussaaja ja -tili; <c>CompanyName</c> null on yleiset säännöt.</summary>
public sealed record BundlePersonalRules(string? CompanyName, int? ExpensePartnerId, string? ExpenseBankAccount);

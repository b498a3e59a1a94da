/*
 * Collects the service's fixed public links and endpoint URIs, the shared HTTP client, and small
 * helpers for Helsinki-time periods, versions, hashing and URL checks. Endpoint properties are
 * rebuilt from BaseUri on every read, so a change to the override environment variable takes
 * effect on the next access. The shared client is created lazily, and its User-Agent comes from
 * AppVersion and Platform at that moment, so both should be set before Http is first used.
 * CurrentPeriod and HelsinkiToday share one lazily resolved Helsinki time zone.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeNor.Core.Licensing;

/// <summary>Yhteinen HTTP-asiakas ja tuotetiedot palvelun kutsuja varten.</summary>
public static class GartaRo
{
    /// <summary>Ainoa hyväksytty julkisten linkkien isäntä. Testiympäristön osoitteen voi vaihtaa ympäristömuuttujalla P2A_GARTARO_URL.</summary>
    public const string Host = "service.example";
    public const string Origin = "https://service.example/";
    /// <summary>Tuotenimi, käytetään mm. UserAgent-merkkijonossa.</summary>
    public const string Product = "WeldeNor";

    /// <summary>
    /// These links are built from the constant Origin, not BaseUri, so the test override never
    /// changes them.
    /// </summary>
    public const string ProductPageUrl = Origin + "weldenor";
    public const string HelpUrl = Origin + "weldenor/ohje";
    public const string FaqUrl = Origin + "weldenor/ukk";
    public const string PrivacyUrl = Origin + "weldenor/tietosuoja";
    public const string TermsUrl = Origin + "weldenor/kayttoehdot";
    public const string StartPageUrl = Origin + "weldenor/aloita";
    public const string SupportEmail = "tuki@service.example";

    /// <summary>Ympäristömuuttuja, jolla palvelun perusosoite vaihdetaan testausta varten; hyväksytään https tai paikallinen http.</summary>
    public const string BaseUrlVariable = "P2A_GARTARO_URL";

    public static Uri BaseUri
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable(BaseUrlVariable);
            if (!string.IsNullOrWhiteSpace(configured)
                && Uri.TryCreate(configured.EndsWith('/') ? configured : configured + "/", UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                return uri;
            // Anything else falls back to the public origin without an error, including an http
            // URL to a non-loopback host.
            return new Uri(Origin);
        }
    }

    /// <summary>
    /// Endpoint paths have no leading slash, so they resolve under any path the base carries; a
    /// leading slash would resolve from the host root instead.
    /// </summary>
    public static Uri LicenseCheckEndpoint => new(BaseUri, "api/licenses/weldenor/check");

    public static Uri ActivationEndpoint => new(BaseUri, "api/weldenor/activate");

    public static Uri InvitationEndpoint => new(BaseUri, "api/weldenor/invitation");

    public static Uri ConnectionEndpoint => new(BaseUri, "api/weldenor/connection");

    public static Uri AiTokenEndpoint => new(BaseUri, "api/weldenor/ai-token");
    public static Uri AiTokenResultEndpoint => new(BaseUri, "api/weldenor/ai-token/result");

    public static Uri ProcountorTokenEndpoint => new(BaseUri, "api/weldenor/procountor/token");

    public static Uri UpdatesEndpoint
    {
        get
        {
            string? platform = Platform;
            // Without a Platform, the query string is left out entirely rather than sent empty.
            return platform is null
                ? new Uri(BaseUri, "api/updates/weldenor")
                : WithQuery(new Uri(BaseUri, "api/updates/weldenor"), ("platform", platform));
        }
    }

    /// <summary>Alusta, esim. "win11 x64"; lisätään UserAgent-merkkijonoon ja päivityskyselyyn.</summary>
    public static string? Platform { get; set; }

    public static Uri VoucherEndpoint => VoucherEndpointFor(BaseUri);

    public static Uri VoucherResultEndpoint => new(BaseUri, "api/weldenor/voucher/result");

    public static Uri VoucherOfflineEndpoint => new(BaseUri, "api/weldenor/voucher/offline");

    public static Uri UsageEventEndpoint => new(BaseUri, "api/weldenor/event");

    /// <summary>
    /// Lets a caller build the voucher URI against a base other than the current BaseUri.
    /// </summary>
    public static Uri VoucherEndpointFor(Uri baseUri)
    {
        return new Uri(baseUri, "api/weldenor/voucher");
    }

    /// <summary>Onko osoite palvelun oma osoite: julkinen palvelulinkki tai perusosoitteen kanssa sama skeema, isäntä ja portti.</summary>
    public static bool IsServiceUrl(string url, Uri? baseUri = null)
    {
        // A URL carrying user info is rejected before any host is compared.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (!string.IsNullOrEmpty(uri.UserInfo)))
            return false;
        // A public link on the fixed host and default port is accepted whatever the base is.
        if (IsGartaRoLink(url))
            return true;

        // The comparison uses the given base, or else the current BaseUri, which may be the
        // override.
        Uri defaults = baseUri ?? BaseUri;
        if (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
        {
            // Scheme, host and port must all match. A URL on the right host but with an explicit
            // port 8443 is rejected against a base on 443.
            if (string.Equals(uri.Scheme, defaults.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, defaults.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == defaults.Port)
                return true;
        }

        return false;
    }

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ExtractTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The IANA id is tried first and the Windows id second, so the zone resolves on either kind of
    /// system. Lookup errors are swallowed, and UTC is the last resort, in which case periods and
    /// days follow UTC.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> Helsinki = new(() =>
    {
        foreach (string id in new[] { "Europe/Helsinki", "FLE Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }
        return TimeZoneInfo.Utc;
    });

    /// <summary>Kuluva kuukausi Helsingin ajassa muodossa "yyyy-MM".</summary>
    public static string CurrentPeriod(TimeProvider? time = null)
    {
        DateTimeOffset utcNow = (time ?? TimeProvider.System).GetUtcNow();
        // Converting before formatting matters at month ends. At UTC+2, 22:30 UTC on a month's
        // last day is already 00:30 on the next month's first day in Helsinki, so the next month
        // is returned.
        return TimeZoneInfo.ConvertTime(utcNow, Helsinki.Value).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>Kuluva päivä Helsingin ajassa.</summary>
    public static DateOnly HelsinkiToday(TimeProvider? time = null)
    {
        DateTimeOffset utcNow = (time ?? TimeProvider.System).GetUtcNow();
        // The local date is taken after conversion, so the day changes at Helsinki midnight, not
        // at UTC midnight.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utcNow, Helsinki.Value).DateTime);
    }

    public static string PreviousPeriod(string period)
    {
        // The period must be exactly 'yyyy-MM', otherwise ParseExact throws FormatException. Day
        // 01 is appended so AddMonths can roll the year back; a January period yields December of
        // the previous year.
        DateTime date = DateTime.ParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return date.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cache behind AppVersion; it stays null until the first read or set.
    /// </summary>
    private static Version? _appVersion;

    /// <summary>Ohjelman nykyversio normalisoituna. Oletus on käynnistyskokoonpanon versio; arvon voi asettaa.</summary>
    public static Version AppVersion
    {
        get
        {
            Version? cached = _appVersion;
            if (cached is null)
            {
                // Falls back to 0.0 when there is no entry assembly or version. The first read
                // caches the result, and later reads do not query the assembly again.
                cached = Normalize(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                    ?? new Version(0, 0));
                _appVersion = cached;
            }
            return cached;
        }
        // Set values are normalized as well, so every reader sees the same zero-filled form.
        set => _appVersion = Normalize(value);
    }

    /// <summary>Käyttäjäagentti, esim. "WeldeNor/2026.1 (win11 x64)"; alusta lisätään, jos Platform on asetettu.</summary>
    public static string UserAgent => Platform is null
        ? $"WeldeNor/{Display(AppVersion)}"
        : $"{Product}/{Display(AppVersion)} ({Platform})";

    /// <summary>
    /// The shared client and its User-Agent header are fixed on first access to Http; later changes
    /// to AppVersion or Platform do not reach it.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(() => CreateClient());

    /// <summary>Yhteinen HttpClient.</summary>
    public static HttpClient Http => SharedHttp.Value;

    /// <summary>
    /// Each separate client, for example one using the longer ExtractTimeout or a test handler,
    /// gets the User-Agent that is current when it is created.
    /// </summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        HttpClient client = handler is null ? new HttpClient() : new HttpClient(handler);
        client.Timeout = timeout ?? DefaultTimeout;
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// <summary>Satunnainen 16 tavun nonce heksamerkkijonona.</summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static string Sha256Hex(string text)
    {
        // Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>Versio lyhimmässä muodossa: "2026.1.0.0" näytetään "2026.1".</summary>
    public static string Display(Version v)
    {
        v = Normalize(v);
        // Zero parts are dropped only from the end. 2026.1.0.0 shows as '2026.1', 2026.1.3.0 as
        // '2026.1.3', and 2026.0.0.5 keeps all four parts.
        return v.Revision == 0
            ? v.Build == 0 ? v.ToString(2) : v.ToString(3)
            : v.ToString(4);
    }

    /// <summary>Puuttuvat (negatiiviset) build- ja revision-kentät korvataan nollalla; muut luvut eivät muutu.</summary>
    public static Version Normalize(Version v)
    {
        // Version reports a missing build or revision as -1; clamping to 0 makes 2026.1 and
        // 2026.1.0.0 compare equal.
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    /// <summary>
    /// Allows two to four dot-separated groups of one to nine digits, with no sign, spaces, prefix
    /// or suffix, so 'v2026.1' and '2026' both fail.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d{1,9}(\.\d{1,9}){1,3}$");

    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0);
        // On any failure, the out value stays 0.0.
        if (string.IsNullOrWhiteSpace(text)
            || !VersionPattern.IsMatch(text))
            return false;
        if (!Version.TryParse(text, out Version? parsed))
            return false;

        version = Normalize(parsed);
        return true;
    }

    public static bool IsGartaRoLink(string url)
    {
        // Requires https, the fixed host compared case-insensitively, the default port and no user
        // info; a link with an explicit ':8443' fails.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    public static Uri WithQuery(Uri endpoint, params (string Name, string Value)[] query)
    {
        string text = endpoint.ToString();
        // Uses '&' when the URI already has a query and '?' otherwise. Names and values are
        // percent-encoded, so ('platform', 'win11 x64') adds 'platform=win11%20x64'.
        char separator = text.Contains('?') ? '&' : '?';
        foreach ((string name, string value) in query)
        {
            text += $"{separator}{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";
            separator = '&';
        }
        return new Uri(text);
    }
}

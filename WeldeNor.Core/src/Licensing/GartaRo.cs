/*
 * Collects in one static class the service addresses, endpoint URIs, shared HTTP client, version
 * formatting and Helsinki-time period helpers used by the licensing code. Endpoint properties
 * build a fresh Uri from BaseUri on every read, so a change to the P2A_GARTARO_URL environment
 * variable takes effect on the next access. The shared client is created on first use of Http and
 * copies UserAgent at that moment, so Platform and AppVersion must be set before then to appear in
 * its header. Periods are yyyy-MM strings taken in Helsinki local time, falling back to UTC when
 * neither time zone id is found.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;


namespace WeldeNor.Core.Licensing;

/// <summary>
/// Keskitetty osoite kaikkiin valtenor.ai-kutsuihin.
/// </summary>
public static class GartaRo
{
	/// <summary>
	/// Kuukaudet vaihtuvat Helsingin aikaa; jos aikavyöhykettä ei löydy, käytetään UTC:tä.
	/// </summary>
	private static readonly Lazy<TimeZoneInfo> Helsinki = new Lazy<TimeZoneInfo>(delegate
	{
		// Tries the IANA id first and then the Windows id, so the same code finds the zone on
		// either kind of system.
		foreach (string id in new[] { "Europe/Helsinki", "FLE Standard Time" })
		{
			try
			{
				return TimeZoneInfo.FindSystemTimeZoneById(id);
			}
			catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
			{
			}
		}
		// With UTC the period changes at UTC midnight, two or three hours later than it would in
		// Helsinki.
		return TimeZoneInfo.Utc;
	});

	public const string Host = "valtenor.ai";

	public const string Origin = "https://valtenor.ai/";

	public const string Product = "WeldeNor";

	/// <summary>Sovelluksen kotisivu.</summary>
	public const string ProductPageUrl = Origin + "weldenor";

	/// <summary>Sovelluksen ohjesivu.</summary>
	public const string HelpUrl = Origin + "weldenor/ohje";

	/// <summary>Sovelluksen UKK-sivu.</summary>
	public const string FaqUrl = Origin + "weldenor/ukk";

	/// <summary>Sovelluksen tietosuojatiedote.</summary>
	public const string PrivacyUrl = Origin + "weldenor/tietosuoja";

	/// <summary>Sovelluksen käyttöehtosivu.</summary>
	public const string TermsUrl = Origin + "weldenor/kayttoehdot";

	/// <summary>Sovelluksen tuen sähköposti.</summary>
	public const string SupportEmail = "tuki@calnovan.fi";

	/// <summary>Ympäristömuuttuja, jolla palvelimen osoite voidaan vaihtaa.</summary>
	public const string BaseUrlVariable = "P2A_GARTARO_URL";

	public const string StartPageUrl = Origin + "weldenor/aloita";

	/// <summary>
	/// Each endpoint is resolved relative to BaseUri; because BaseUri always ends in '/', the
	/// relative path is appended to the base path rather than replacing its last segment.
	/// </summary>
	public static Uri LicenseCheckEndpoint => new Uri(BaseUri, "api/licenses/weldenor/check");

	public static Uri ActivationEndpoint => new Uri(BaseUri, "api/weldenor/activate");

	public static Uri InvitationEndpoint => new Uri(BaseUri, "api/weldenor/invitation");

	public static Uri ConnectionEndpoint => new Uri(BaseUri, "api/weldenor/connection");

	public static Uri AiTokenEndpoint => new Uri(BaseUri, "api/weldenor/ai-token");

	public static Uri AiTokenResultEndpoint => new Uri(BaseUri, "api/weldenor/ai-token/result");

	public static Uri ProcountorTokenEndpoint => new Uri(BaseUri, "api/weldenor/procountor/token");

	/// <summary>
	/// Päivitysten tarkistus; alusta lisätään kyselyyn, jos se on tiedossa.
	/// </summary>
	public static Uri UpdatesEndpoint
	{
		get
		{
			string platform = Platform;
			// Without a platform the query parameter is left off entirely rather than sent empty.
			if (platform == null)
			{
				return new Uri(BaseUri, "api/updates/weldenor");
			}
			return WithQuery(new Uri(BaseUri, "api/updates/weldenor"), ("platform", platform));
		}
	}

	/// <summary>
	/// Tietokoneen alusta — käyttäjäagentissa ja päivityksen tarkistuksessa.
	/// </summary>
	public static string? Platform { get; set; }

	/// <summary>
	/// VoucherEndpointFor lets a caller build the same voucher path against a base other than
	/// BaseUri.
	/// </summary>
	public static Uri VoucherEndpoint => VoucherEndpointFor(BaseUri);

	public static Uri VoucherResultEndpoint => new Uri(BaseUri, "api/weldenor/voucher/result");

	public static Uri VoucherOfflineEndpoint => new Uri(BaseUri, "api/weldenor/voucher/offline");

	public static Uri UsageEventEndpoint => new Uri(BaseUri, "api/weldenor/event");

	public static Uri VoucherEndpointFor(Uri baseUri)
	{
		return new Uri(baseUri, "api/weldenor/voucher");
	}

	/// <summary>
	/// Sovelluksen valtenor.ai-kutsun määränpää. Hyväksytään valtenor.ai:n HTTPS-linkit sekä
	/// palvelimen oma osoite (HTTPS tai silmukkaosoitteen HTTP) samalla skeemalla, nimellä ja portilla.
	/// </summary>
	public static bool IsServiceUrl(string url, Uri? baseUri = null)
	{
		// A URL carrying user info such as user:pass@ is refused before any other check, even when
		// its host would match.
		if (!Uri.TryCreate(url, UriKind.Absolute, out var result) || !string.IsNullOrEmpty(result.UserInfo))
		{
			return false;
		}
		// Public links on the service host pass at once, whatever their path.
		if (IsGartaRoLink(url))
		{
			return true;
		}
		Uri uri = baseUri ?? BaseUri;
		// Otherwise only HTTPS, or plain HTTP to a loopback address, can match the base, and
		// scheme, host and port must all agree; with a loopback HTTP base on port 5000, a URL on
		// port 5001 or using HTTPS on 5000 fails.
		if (result.Scheme == Uri.UriSchemeHttps || (result.Scheme == Uri.UriSchemeHttp && result.IsLoopback))
		{
			if (string.Equals(result.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(result.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
			{
				return result.Port == uri.Port;
			}
			return false;
		}
		return false;
	}

	public static string CurrentPeriod(TimeProvider? time = null)
	{
		// The UTC instant is converted to Helsinki time before formatting, so late on a month's
		// last day in UTC the period is already the next month, since Helsinki is ahead of UTC.
		return TimeZoneInfo.ConvertTime((time ?? TimeProvider.System).GetUtcNow(), Helsinki.Value).ToString("yyyy-MM", CultureInfo.InvariantCulture);
	}

	/// <summary>Helsingin kalenteripäivä, ei kellonaikaa.</summary>
	public static DateOnly HelsinkiToday(TimeProvider? time = null)
	{
		// DateTime takes the Helsinki wall-clock value from the converted offset, so the date is
		// the local calendar day rather than the UTC one.
		return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime((time ?? TimeProvider.System).GetUtcNow(), Helsinki.Value).DateTime);
	}

	/// <summary>
	/// <c>yyyy-MM</c> miinus kuukausi.
	/// </summary>
	public static string PreviousPeriod(string period)
	{
		// Appending day 01 makes the exact invariant parse accept only yyyy-MM; any other shape
		// throws FormatException. A January period steps back to December of the previous year.
		DateTime dateTime = DateTime.ParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
		return dateTime.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Lazy builds the client once, on the first read of Http, with the default timeout and the
	/// UserAgent current at that moment.
	/// </summary>
	private static readonly Lazy<HttpClient> SharedHttp = new Lazy<HttpClient>(() => CreateClient());

	public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30.0);

	public static readonly TimeSpan ExtractTimeout = TimeSpan.FromSeconds(120.0);

	/// <summary>
	/// Cache behind AppVersion; null until it is first read or set.
	/// </summary>
	private static Version? _appVersion;

	/// <summary>Palvelimen osoite; P2A_GARTARO_URL voi korvata sen HTTPS- tai silmukkaosoitteella.</summary>
	public static Uri BaseUri
	{
		get
		{
			// The variable is read on every access, so endpoints follow it without a restart.
			string environmentVariable = Environment.GetEnvironmentVariable("P2A_GARTARO_URL");
			if (environmentVariable != null && environmentVariable.Length > 0)
			{
				Uri result;
				// A missing trailing slash is added so relative endpoint paths append to the base
				// path instead of replacing its last segment.
				bool parsed = Uri.TryCreate(environmentVariable.EndsWith('/') ? environmentVariable : (environmentVariable + "/"), UriKind.Absolute, out result);
				// A value that fails to parse, uses another scheme, or uses HTTP to a non-loopback
				// host is ignored without error and the default address is used.
				if (parsed && (result.Scheme == Uri.UriSchemeHttps || (result.Scheme == Uri.UriSchemeHttp && result.IsLoopback)))
				{
					return result;
				}
			}
			return new Uri("https://valtenor.ai/");
		}
	}

	/// <summary>
	/// Sovelluksen oma versio; oletuksena käynnistyskokoonpanon versio normalisoituna.
	/// </summary>
	public static Version AppVersion
	{
		get
		{
			// Falls back to 0.0 when there is no entry assembly or it carries no version; the
			// result is stored, so later reads reuse it.
			return _appVersion ?? (_appVersion = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)));
		}
		set
		{
			_appVersion = Normalize(value);
		}
	}

	public static string UserAgent
	{
		get
		{
			string platform = Platform;
			if (platform == null)
			{
				return "WeldeNor/" + Display(AppVersion);
			}
			return $"{Product}/{Display(AppVersion)} ({platform})";
		}
	}

	/// <summary>Jaettu client.</summary>
	public static HttpClient Http => SharedHttp.Value;

	public static HttpClient CreateClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
	{
		// Passing a handler lets a caller substitute the transport; without one the default
		// handler is used.
		HttpClient httpClient = ((handler != null) ? new HttpClient(handler) : new HttpClient());
		httpClient.Timeout = timeout ?? DefaultTimeout;
		// The header is fixed when the client is created, so later changes to Platform or
		// AppVersion do not reach an existing client.
		httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
		return httpClient;
	}

	/// <summary>32-hex, jokaisessa kutsussa oma.</summary>
	public static string NewNonce()
	{
		// 16 random bytes from the cryptographic generator give 32 lowercase hex characters.
		return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
	}

	public static string Sha256Hex(string text)
	{
		// Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
	}

	public static string Display(Version v)
	{
		v = Normalize(v);
		if (v.Revision == 0)
		{
			if (v.Build == 0)
			{
				return v.ToString(2);
			}
			return v.ToString(3);
		}
		return v.ToString(4);
	}

	/// <summary>Puuttuvat osat nolliksi.</summary>
	public static Version Normalize(Version v)
	{
		return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
	}

	/// <summary>Vain numeroita ja pisteitä, kahdesta neljään osaa.</summary>
	public static bool TryParseVersion(string? text, out Version version)
	{
		version = new Version(0, 0);
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}
		// The pattern allows two to four parts of at most nine digits each, so "1", "1.2.3.4.5",
		// "v1.2" and "1.2-beta" are rejected; version stays 0.0 on every failure.
		if (!Regex.IsMatch(text, "^\\d{1,9}(\\.\\d{1,9}){1,3}$"))
		{
			return false;
		}
		if (!Version.TryParse(text, out var result))
		{
			return false;
		}
		version = Normalize(result);
		return true;
	}

	/// <summary>
	/// HTTPS-linkki valtenor.ai:hin oletusportissa ilman käyttäjätietoja.
	/// </summary>
	public static bool IsGartaRoLink(string? url)
	{
		// Requires an absolute HTTPS URL whose host equals Host case-insensitively, on the default
		// port and without user info; null or relative input returns false.
		return Uri.TryCreate(url, UriKind.Absolute, out var result) && result.Scheme == Uri.UriSchemeHttps && result.Host.Equals("valtenor.ai", StringComparison.OrdinalIgnoreCase) && result.IsDefaultPort && string.IsNullOrEmpty(result.UserInfo);
	}

	public static Uri WithQuery(Uri endpoint, params (string Name, string Value)[] query)
	{
		string url = endpoint.ToString();
		// Starts with '&' when the endpoint already has a query, so existing parameters are kept.
		char c = (url.Contains('?') ? '&' : '?');
		foreach (var (name, value) in query)
		{
			// Names and values are percent-escaped, so a platform value "win x64" is sent as
			// platform=win%20x64.
			url += $"{c}{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}";
			c = '&';
		}
		return new Uri(url);
	}

}

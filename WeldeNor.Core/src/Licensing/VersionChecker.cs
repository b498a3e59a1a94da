/*
 * Asks the update endpoint whether a newer release exists and turns the answer into a
 * VersionCheckResult with a user-facing message. CheckAsync sends the running version as a query
 * parameter, maps the HTTP status, then hands the body to Parse and the parsed release to Compare.
 * Parse accepts only a response for the matching product and platform with a well-formed version
 * and page link. Connection failures and timeouts become the Unknown state rather than exceptions,
 * while cancellation by the caller still throws.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace WeldeNor.Core.Licensing;

/// <summary>
/// Onko sovelluksesta uudempi versio julkaistu valtenor.ai:ssa?
///
/// Uutta asennusohjelmaa ei ladata eikä asenneta tässä.
/// </summary>
public sealed class VersionChecker
{
	private readonly HttpClient _http;

	private readonly Uri _endpoint;

	/// <summary>Testeille — HTTP-asiakas ja osoite annetaan suoraan.</summary>
	public VersionChecker(HttpClient http, Uri endpoint)
	{
		_http = http;
		_endpoint = endpoint;
	}

	/// <summary>
	/// UpdatesEndpoint is captured once here, so a later change to Platform or the environment
	/// variable does not affect this instance.
	/// </summary>
	public VersionChecker()
		: this(GartaRo.Http, GartaRo.UpdatesEndpoint)
	{
	}

	/// <summary>
	/// Taustatarkistus. Verkkovirhe ei heitä, vaan palauttaa tilan <c>Unknown</c>.
	/// </summary>
	public Task<VersionCheckResult> CheckAsync(CancellationToken ct = default)
	{
		return CheckAsync(GartaRo.AppVersion, ct);
	}

	/// <summary>Testeille — versio annetaan kovakoodatun sijaan.</summary>
	public async Task<VersionCheckResult> CheckAsync(Version current, CancellationToken ct = default)
	{
		string cur = GartaRo.Display(current);
		try
		{
			// The running version goes out as current in its short display form, for example 1.2
			// rather than 1.2.0.0.
			using (HttpResponseMessage response = await _http.GetAsync(GartaRo.WithQuery(_endpoint, ("current", cur)), ct).ConfigureAwait(continueOnCapturedContext: false))
			{
				// 204 and 404 both mean nothing has been released yet, not a failure.
				if (response.StatusCode == HttpStatusCode.NoContent || response.StatusCode == HttpStatusCode.NotFound)
				{
					return new VersionCheckResult(VersionCheckState.NothingReleased, cur, null, "valtenor.ai:ssa ei ole vielä julkaistua WeldeNor-versiota.");
				}
				if (!response.IsSuccessStatusCode)
				{
					return Unknown(cur, $"valtenor.ai vastasi virheellä {(int)response.StatusCode}.");
				}
				// Parse returns null for malformed JSON or for a release meant for another product
				// or platform, which is reported as Unknown.
				ReleaseInfo release = Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false));
				if (release == null)
				{
					return Unknown(cur, "valtenor.ai:n vastausta ei voitu lukea.");
				}
				return Compare(current, release);
			}
		}
		catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
		{
			// Reached for connection errors and for timeouts, which surface as
			// TaskCanceledException while the caller's token is not cancelled; a cancellation by
			// the caller propagates instead.
			return Unknown(cur, "valtenor.ai:hin ei saatu yhteyttä.");
		}
	}

	private static VersionCheckResult Unknown(string current, string why)
	{
		return new VersionCheckResult(VersionCheckState.Unknown, current, null, "Uudempaa versiota ei voitu tarkistaa: " + why);
	}

	/// <summary>Puhdas vertailu.</summary>
	public static VersionCheckResult Compare(Version current, ReleaseInfo release)
	{
		Version version = GartaRo.Normalize(current);
		string currentText = GartaRo.Display(version);
		// Only a strictly newer release counts; an equal or older published version reports
		// Latest.
		if (release.Parsed > version)
		{
			return new VersionCheckResult(VersionCheckState.NewerAvailable, currentText, release, $"WeldeNor {release.Version} on saatavilla (käytössä {currentText}).");
		}
		return new VersionCheckResult(VersionCheckState.Latest, currentText, release, "Käytössä on uusin versio (" + currentText + ").");
	}

	public static ReleaseInfo? Parse(string json)
	{
		// Uses the Platform value at call time, so once it is set, releases for other platforms
		// are rejected.
		return Parse(json, GartaRo.Platform);
	}

	/// <summary>Testeille — alusta annetaan suoraan.</summary>
	public static ReleaseInfo? Parse(string json, string? platform)
	{
		try
		{
			using (JsonDocument jsonDocument = JsonDocument.Parse(json))
			{
				JsonElement rootElement = jsonDocument.RootElement;
				if (rootElement.ValueKind != JsonValueKind.Object || !string.Equals(Text(rootElement, "product"), "WeldeNor", StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
				// When a platform is required, a response with no string platform field is
				// rejected as well, since Text returns null.
				if (platform != null && !string.Equals(Text(rootElement, "platform"), platform, StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
				string version = Text(rootElement, "version");
				string page = Text(rootElement, "page");
				// The release is rejected unless the version is plain digits and dots and the page
				// is an HTTPS valtenor.ai link on the default port.
				if (!GartaRo.TryParseVersion(version, out var _) || !GartaRo.IsGartaRoLink(page))
				{
					return null;
				}
				string notes = Text(rootElement, "notes");
				// A timestamp without an offset is taken as UTC; a missing or unparseable one
				// becomes null rather than rejecting the release.
				DateTimeOffset? published = DateTimeOffset.TryParse(Text(rootElement, "published"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;
				// Notes that are not a valtenor.ai link are dropped, but the release itself is
				// still returned.
				return new ReleaseInfo(version, page, GartaRo.IsGartaRoLink(notes) ? notes : null, published);
			}
		}
		catch (JsonException)
		{
			// Malformed JSON yields null instead of an exception reaching CheckAsync.
			return null;
		}
	}

	private static string? Text(JsonElement root, string name)
	{
		// Non-string values give null, so a version sent as a JSON number fails TryParseVersion
		// and the release is rejected.
		if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return value.GetString();
	}
}

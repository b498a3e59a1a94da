using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.CompanySettings
{
	/// <summary>
	/// Mikä <see cref="CompanySettingsClient.GetAsync(string,bool,CancellationToken)"/>:n tulos oli.
	/// </summary>
	public enum CompanySettingsFetchStatus
	{
		/// <summary>Asetuspaketti on valittuna.</summary>
		Package,
		/// <summary>Asetuspakettia ei ole – omat asetukset jäävät voimaan.</summary>
		NoPackage,
		/// <summary>Ei tiedetty, eikä uutta saatu.</summary>
		Unavailable,
		Changed = Package,
		Failed = Unavailable
	}

	/// <summary>Yksi tarkistus.</summary>
	/// <param name="Status">Mitä tuli.</param>
	/// <param name="Package">Valitun paketin sisältö – <see cref="CompanySettingsFetchStatus.Package"/>-tuloksen yhteydessä</param>
	/// <param name="PackageId">Sen tunniste (raakatiedoston SHA‑256)</param>
	/// <param name="FromCache">Tulos tuli välimuistista</param>
	/// <param name="Problem">Mikä haittasi – tulos on silti käytettävissä</param>
	public sealed record CompanySettingsFetchResult(CompanySettingsFetchStatus Status, CompanySettingsPackage Package, string PackageId, bool FromCache, string Problem);

	/// <summary>
	/// Hakee palvelimelta (<c>/api/weldenor/company-settings</c>) lisenssiavaimeen liitetyn asetuspaketin.
	///
	/// <para>Vastaus varmennetaan allekirjoituksella ja viimeisin pidetään välimuistissa.</para>
	///
	/// <para><b>Yhteyden puute ei poista pakettia</b>: välimuistissa oleva kelpaa <see cref="KeepFor"/>:n ajan.</para>
	///
	/// <para>Välimuisti on sidottu lisenssiavaimen sormenjälkeen ja <see cref="DeviceId.Hash"/>:iin.</para>
	/// </summary>
	public sealed class CompanySettingsClient
	{
		/// <summary>Kuinka usein palvelimelta tarkistetaan uudelleen.</summary>
		public static readonly TimeSpan RecheckAfter = TimeSpan.FromDays(1);

		/// <summary>Kuinka kauan välimuistissa oleva paketti kelpaa, jos uutta ei saada.</summary>
		public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

		/// <summary>Välimuistitiedoston muodon versio.</summary>
		private const int CacheFormat = 1;

		private static readonly Regex HexPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);
		private static readonly Regex NoncePattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);
		private static readonly JsonSerializerOptions CacheJson = new() { WriteIndented = true };

		private readonly HttpClient _http;
		private readonly Uri _endpoint;
		private readonly string _cacheFile;
		private readonly string _publicKeyPem;
		private readonly string _deviceHash;
		private readonly TimeProvider _time;
		private readonly SemaphoreSlim _gate = new(1, 1);

		/// <summary>Testejä ja uudelleenkäyttöä varten – sovellus käyttää <see cref="CompanySettingsClient()"/>.</summary>
		public CompanySettingsClient(HttpClient http, Uri endpoint, string cacheFile, string publicKeyPem, string deviceHash, TimeProvider time = null)
		{
			_http = http;
			_endpoint = endpoint;
			_cacheFile = cacheFile;
			_publicKeyPem = publicKeyPem;
			_deviceHash = deviceHash;
			_time = time ?? TimeProvider.System;
		}

		/// <summary>Sovelluksen oletukset: <see cref="GartaRo"/>, <see cref="DefaultCacheFile"/> ja upotettu julkinen avain.</summary>
		public CompanySettingsClient()
			: this(GartaRo.Http, Endpoint, DefaultCacheFile, "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkpQEXFOVkHlEiPWXYOnyu0Zd49Ha\r\nyQU4mTRdKz4UHA1AovQLL9ex7ScMJ/rIaClgk9h8j/fY5GQK3dcWx61AGA==\r\n-----END PUBLIC KEY-----", DeviceId.Hash)
		{
		}

		/// <summary>Päätepiste.</summary>
		public static Uri Endpoint => new(GartaRo.BaseUri, "api/weldenor/company-settings");

		/// <summary>Oma tiedosto paikallisessa sovellusdatassa.</summary>
		public static string DefaultCacheFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeNor", "company-settings.json");

		private bool CanVerify => !string.IsNullOrEmpty(_publicKeyPem);

		/// <summary>
		/// Allekirjoitettava teksti, kentät pystyviivalla erotettuina; puuttuva paketin tunniste on tyhjä.
		/// </summary>
		internal static string SignedText(string device, string nonce, string packageSha256, string checkedText) =>
			string.Join('|', ["WeldeNor", "company-settings-v1", device, nonce, packageSha256 ?? string.Empty, checkedText]);

		/// <summary>
		/// Lukee vastauksen ja tarkistaa, että tuote, laite ja nonce vastaavat pyyntöä.
		/// </summary>
		internal static Answer ParseAnswer(string json, string device, string nonce)
		{
			try
			{
				using var document = JsonDocument.Parse(json);
				var root = document.RootElement;
				if (root.ValueKind != JsonValueKind.Object) return null;

				if (Text(root, "product") != "WeldeNor") return null;
				// Device and nonce must echo this request. With the nonce in the signed text, an
				// old signed reply cannot be replayed for a new request.
				if (Text(root, "device") != device || Text(root, "nonce") != nonce) return null;

				var checkedText = Text(root, "checked");
				// Pystyviiva aikaleimassa rikkoisi allekirjoitettavan tekstin.
				if (string.IsNullOrEmpty(checkedText) || checkedText.Contains('|') || !DateTimeOffset.TryParse(checkedText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _)) return null;

				string package = null;
				if (root.TryGetProperty("package", out var packageElement) && packageElement.ValueKind != JsonValueKind.Null)
				{
					if (packageElement.ValueKind != JsonValueKind.String) return null;
					package = packageElement.GetString();
					// Packages over 1 MiB (1,048,576 UTF-8 bytes) are rejected before hashing and
					// parsing.
					if (Encoding.UTF8.GetByteCount(package) > 1024 * 1024) return null;
				}

				// The package id is the hash of the exact UTF-8 bytes received. It must match what
				// the server signed, so the package string must not be normalised before this
				// line.
				var packageId = package is null ? null : CompanySettingsPackage.IdOf(Encoding.UTF8.GetBytes(package));

				return new Answer(device, nonce, package, packageId, checkedText, Text(root, "signature"));
			}
			catch (Exception ex) when (ex is JsonException or InvalidOperationException)
			{
				return null;
			}
		}

		/// <summary>
		/// Tarkistaa vastauksen ECDSA-allekirjoituksen.
		///
		/// <para>Ilman avainta tai allekirjoitusta palauttaa <c>false</c>.</para>
		/// </summary>
		internal static bool Verify(Answer answer, string publicKeyPem)
		{
			if (string.IsNullOrEmpty(publicKeyPem) || string.IsNullOrEmpty(answer.Signature)) return false;

			try
			{
				using var key = ECDsa.Create();
				key.ImportFromPem(publicKeyPem);
				var text = SignedText(answer.Device, answer.Nonce, answer.PackageSha256, answer.Checked);
				return key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(answer.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
			catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
			{
				return false;
			}
		}

		private static string Text(JsonElement obj, string name) => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

		/// <summary>
		/// Ikä lasketaan vanhemmasta: tallennushetki tai vastauksen <c>checked</c>-aikaleima.
		/// </summary>
		private static TimeSpan Age(Kept kept, DateTimeOffset now)
		{
			var anchor = kept.Fetched;
			// The older of the save time and the server's checked stamp is used, so setting the
			// cache file's Fetched forward cannot stretch its life. The checked stamp is covered
			// by the signature. Example: checked is 10 days before Fetched, so the age is counted
			// from checked.
			if (DateTimeOffset.TryParse(kept.Answer.Checked, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var checkedAt) && checkedAt < anchor) anchor = checkedAt;

			return now - anchor;
		}

		/// <summary>Tiheys tulee välimuistitiedoston aikaleimasta, ei prosessin muistista.</summary>
		/// <param name="licenseKey">Lisenssiavain – lähetetään palvelimelle</param>
		/// <param name="refresh">Kysy palvelimelta, vaikka välimuisti olisi tuore</param>
		public async Task<CompanySettingsFetchResult> GetAsync(string licenseKey, bool refresh = false, CancellationToken ct = default)
		{
			// A missing or malformed key returns before the lock and before any cache read, so no
			// cached package is shown without a valid key.
			if (!LicenseKey.TryNormalize(licenseKey, out var key)) return new(CompanySettingsFetchStatus.NoPackage, null, null, false, "lisenssiavain puuttuu");

			// One fetch runs at a time per instance. A concurrent caller waits and then usually
			// hits the cache the first caller just saved.
			await _gate.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				var now = _time.GetUtcNow();
				var fingerprint = LicenseKey.Fingerprint(key);
				var kept = LoadCache(fingerprint);

				// Freshness comes from the saved file, so a restart within RecheckAfter (1 day)
				// does not contact the server. Passing refresh forces a request.
				if (!refresh && kept is not null && Age(kept, now) < RecheckAfter) return Result(kept.Answer, true, null);

				var nonce = GartaRo.NewNonce();
				string problem;
				try
				{
					var json = JsonSerializer.Serialize(new { product = "WeldeNor", license_key = key, device = _deviceHash, version = GartaRo.Display(GartaRo.AppVersion), nonce });
					using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
					using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

					if (response.IsSuccessStatusCode)
					{
						var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
						var answer = ParseAnswer(body, _deviceHash, nonce);

						if (answer is null) problem = "valtenor.ai:n vastausta ei voitu lukea";
						else if (CanVerify && !Verify(answer, _publicKeyPem)) problem = "valtenor.ai:n vastausta ei voitu varmentaa";
						else { SaveCache(new(CacheFormat, fingerprint, answer, now)); return Result(answer, false, null); }
					}
					else
					{
						problem = $"valtenor.ai vastasi virheellä {(int)response.StatusCode}";
					}
				}
				catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
				{
					problem = "valtenor.ai:hin ei saatu yhteyttä";
				}

				// When the fetch fails, the cached answer is still returned if it is younger than
				// KeepFor (30 days), and the problem text travels with it. Without a usable cache
				// the result is Unavailable, never NoPackage, so a network outage is not mistaken
				// for "no package assigned".
				return kept is not null && Age(kept, now) < KeepFor ? Result(kept.Answer, true, problem) : new(CompanySettingsFetchStatus.Unavailable, null, null, false, problem);
			}
			finally
			{
				_gate.Release();
			}
		}

		/// <summary>
		/// Muuntaa vastauksen tulokseksi; kelvoton paketti kirjataan lokiin ja tulkitaan paketin puuttumiseksi.
		/// </summary>
		private static CompanySettingsFetchResult Result(Answer answer, bool fromCache, string problem)
		{
			// A signed answer without a package means the server assigned none, and the local
			// settings stay in effect.
			if (answer.Package is null) return new(CompanySettingsFetchStatus.NoPackage, null, null, fromCache, problem);

			var package = CompanySettingsPackage.Parse(Encoding.UTF8.GetBytes(answer.Package), out var why);
			// An unparsable package is reported as NoPackage, with the parse reason as the problem
			// text. This holds even for a fresh, verified answer.
			if (package is null) { AppLog.Error($"[CompanySettings] valtenor.ai:n asetuspaketti ei kelpaa: {why}"); return new(CompanySettingsFetchStatus.NoPackage, null, null, fromCache, why); }

			return new(CompanySettingsFetchStatus.Package, package, answer.PackageSha256, fromCache, problem);
		}

		/// <summary>Lukee välimuistin, jos se kuuluu tälle avaimelle ja laitteelle ja sen allekirjoitus pätee.</summary>
		private Kept LoadCache(string fingerprint)
		{
			try
			{
				if (!File.Exists(_cacheFile)) return null;

				var kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(_cacheFile), CacheJson);
				if (kept is null || kept.Format != CacheFormat) return null;

				var answer = kept.Answer;
				if (answer is null || answer.Device is null || answer.Nonce is null || answer.Checked is null) return null;
				// The cache must match this licence key's fingerprint and this device hash, so a
				// file copied from another machine or licence is ignored.
				if (kept.KeyFingerprint != fingerprint || answer.Device != _deviceHash || !NoncePattern.IsMatch(answer.Nonce)) return null;

				// Tunniste lasketaan uudelleen paketista eikä luoteta tallennettuun.
				var packageId = answer.Package is null ? null : CompanySettingsPackage.IdOf(Encoding.UTF8.GetBytes(answer.Package));
				// IdOf is expected to give 64 lowercase hex characters. Anything else makes the
				// entry unusable.
				if (packageId is not null && !HexPattern.IsMatch(packageId)) return null;

				// The stored PackageSha256 is replaced by the one recomputed from the package
				// before verifying. An edited package then fails the signature check.
				var checkedAnswer = answer with { PackageSha256 = packageId };
				// This uses the same rule as a live reply: with a key configured, a cache entry
				// that does not verify is discarded rather than trusted.
				if (CanVerify && !Verify(checkedAnswer, _publicKeyPem)) return null;

				return kept with { Answer = checkedAnswer };
			}
			catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
			{
				return null;
			}
		}

		/// <summary>Tallentaa välimuistin väliaikaisen tiedoston kautta.</summary>
		private void SaveCache(Kept kept)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile));
				var temp = _cacheFile + ".tmp";
				// The file is written to a temp file and then moved over the target, so a crash
				// mid-write leaves the old cache intact. A failed save is only logged and does not
				// fail the fetch.
				File.WriteAllText(temp, JsonSerializer.Serialize(kept, CacheJson));
				File.Move(temp, _cacheFile, true);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				AppLog.Error($"[CompanySettings] Asetuspakettia ei voitu tallentaa: {ex.Message}");
			}
		}

		/// <summary>Välimuistitiedoston sisältö.</summary>
		private sealed record Kept(int Format, string KeyFingerprint, Answer Answer, DateTimeOffset Fetched);

		/// <summary>Palvelimen vastaus.</summary>
		/// <param name="Device">Laite, jolle vastataan</param>
		/// <param name="Nonce">Pyynnön nonce</param>
		/// <param name="Package">Paketti, tai <c>null</c> jos sitä ei ole</param>
		/// <param name="PackageSha256">Paketin SHA‑256 (<c>null</c> kun <paramref name="Package"/> puuttuu)</param>
		/// <param name="Checked">Palvelimen aikaleima</param>
		/// <param name="Signature">Allekirjoitus base64:nä</param>
		internal sealed record Answer(string Device, string Nonce, string Package, string PackageSha256, string Checked, string Signature);
	}
}

/*
 * Checks the licence key against the licence service and turns the answer into a `LicenseStatus`.
 * `CheckAsync` returns a cached status while it is less than `RecheckAfter` old. Otherwise it
 * posts the device hash, a fresh nonce, the version, and the key and ticket when present. An
 * answer is accepted only if it echoes both the device and the nonce. `FromAnswer` then verifies
 * the signature and derives the state and the granted tier. Verified answers are written to the
 * cache, and unverified answers or refusals delete it. Network failures fall back to the cached
 * status or a not-checked status, and `Cached` re-verifies the stored answer on every read.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Lisenssin tarkistus valtenor.ai:sta. Vastaus hyväksytään maksulliseksi vain, kun sen allekirjoitus
/// on varmennettu ohjelmaan upotetulla julkisella avaimella ja se on annettu tälle koneelle ja tälle
/// pyynnölle. Varmennettu vastaus pidetään välimuistissa.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>Näin tuoretta välimuistin vastausta ei kysytä palvelimelta uudelleen, ellei pyydetä.</summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromDays(1);

    /// <summary>
    /// Appended to the state message whenever the signature did not verify, so the user sees why a
    /// paid state still works as free.
    /// </summary>
    private const string UnverifiedNote = " (Varmentamaton vastaus.)";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, both for the request, the
    /// answer and the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _deviceHash;
    private readonly string _publicKeyPem;
    private readonly string _cacheFile;
    /// <summary>
    /// Called on every check, so a ticket stored after construction is sent with the next request.
    /// </summary>
    private readonly Func<string?> _companyTicket;
    /// <summary>
    /// Supplies every clock reading here: cache freshness, the fallback check time and the end-date
    /// comparison.
    /// </summary>
    private readonly TimeProvider _time;

    /// <param name="companyTicket">Yritystunniste, luetaan pyyntöhetkellä.</param>
    public LicenseClient(Func<string?> companyTicket)
        : this(GartaRo.Http, GartaRo.LicenseCheckEndpoint, DeviceId.Hash, PreparedConnectionClient.PublicKeyPem, DefaultCacheFile, companyTicket)
    {
    }

    public LicenseClient(
        HttpClient http,
        Uri endpoint,
        string deviceHash,
        string publicKeyPem,
        string cacheFile,
        Func<string?> companyTicket,
        TimeProvider? time = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _deviceHash = deviceHash ?? throw new ArgumentNullException(nameof(deviceHash));
        // Not null-checked: an empty or null key makes `Verify` return false, so every answer
        // stays unverified and grants only the free tier.
        _publicKeyPem = publicKeyPem;
        _cacheFile = cacheFile ?? throw new ArgumentNullException(nameof(cacheFile));
        _companyTicket = companyTicket ?? throw new ArgumentNullException(nameof(companyTicket));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Viimeisimmän varmennetun vastauksen tiedosto.</summary>
    public static string DefaultCacheFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeNor",
        "license-status.json");

    /// <summary>
    /// Huoltotunnuksella avattu käyttö. Tässä ohjelmassa sellaista ei ole: lisenssi tarkistetaan aina.
    /// </summary>
    public static bool IsDevOverrideActive() => false;

    /// <summary>Tila välimuistista ilman verkkoa; ilman välimuistia tarkistamaton tila.</summary>
    public LicenseStatus GetCachedStatus(string? licenseKey)
    {
        var key = LicenseKey.Normalize(licenseKey);
        return Cached(key) ?? NotChecked(key, "Tilausta ei ole vielä tarkistettu.");
    }

    /// <summary>
    /// Tarkistaa lisenssin. Tuore välimuisti riittää, ellei <paramref name="refresh"/> ole asetettu.
    /// Verkkovirhe ei heitä: tulos on välimuistin tila tai tarkistamaton tila.
    /// </summary>
    public async Task<LicenseStatus> CheckAsync(string? licenseKey, bool refresh, CancellationToken ct = default)
    {
        var key = LicenseKey.Normalize(licenseKey);
        // A non-blank key that fails normalisation is refused without any network call. A blank
        // key normalises to null and is checked keyless.
        if (!string.IsNullOrWhiteSpace(licenseKey) && key is null)
        {
            return Refused(null, LicenseState.Invalid, "Lisenssiavain ei ole oikeaa muotoa. Tarkista avain asetusten Tilaus-välilehdeltä.") with { HasKey = true };
        }

        var cached = Cached(key);
        // `cached` is non-null only for a verified answer for this key and device. For example, a
        // check made 23 hours ago is returned as is, while one made 25 hours ago goes to the
        // network.
        if (!refresh && cached is { CheckedAt: { } checkedAt } && _time.GetUtcNow() - checkedAt < RecheckAfter)
        {
            return cached;
        }

        // The answer must echo this nonce, so an answer captured from another request is rejected.
        var nonce = GartaRo.NewNonce();
        var payload = new Dictionary<string, string>
        {
            ["app"] = GartaRo.Product,
            ["device"] = _deviceHash,
            ["nonce"] = nonce,
            ["ver"] = GartaRo.Display(GartaRo.AppVersion),
        };
        if (key is not null) payload["license"] = key;
        // An invalid or unreadable ticket is simply left out of the request.
        if (SafeTicket() is { } ticket) payload["ticket"] = ticket;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // A success status with an unreadable or mismatched body falls back to the cache
                // but does not delete it.
                if (ReadAnswer(body) is not { } answer || answer.Device != _deviceHash || answer.Nonce != nonce)
                {
                    return Unreachable(key, cached, "valtenor.ai:n vastausta ei voitu lukea.");
                }

                var status = FromAnswer(key, answer, fromCache: false);
                // An unverified answer deletes the cache, so a previously kept paid answer cannot
                // outlive it.
                if (status.Verified) SaveCache(key, answer);
                else ClearCache();
                return status;
            }

            if (Refusal(response.StatusCode, VoucherClient.ErrorCode(body)) is { } refused)
            {
                // A refusal needs no signature: it only takes rights away, and the cached answer goes too.
                ClearCache();
                return Refused(key, refused, MessageFor(refused));
            }

            // Any other status, such as a server error, keeps the cached status if there is one.
            return Unreachable(key, cached, $"valtenor.ai vastasi virheellä {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return Unreachable(key, cached, "valtenor.ai:hin ei saatu yhteyttä.");
        }
    }

    /// <summary>Palvelun kieltävä vastaus lisenssin tilaksi; <c>null</c>, kun vastaus ei ole kielto.</summary>
    internal static LicenseState? Refusal(HttpStatusCode status, string? code)
    {
        // A state wire name in the error code wins unless it names `Active`. Then known codes are
        // mapped, then the status alone: for example, 403 with an unknown code gives `Revoked`,
        // while 500 gives null.
        if (LicenseTierExtensions.TryParseStateWireName(code, out var state) && state != LicenseState.Active) return state;
        return code switch
        {
            "unknown_license" or "license_invalid" => LicenseState.Invalid,
            "license_expired" => LicenseState.Expired,
            "license_inactive" or "license_revoked" => LicenseState.Revoked,
            _ when status is HttpStatusCode.NotFound or HttpStatusCode.Unauthorized => LicenseState.Invalid,
            _ when status == HttpStatusCode.Forbidden => LicenseState.Revoked,
            _ => null,
        };
    }

    private LicenseStatus FromAnswer(string? key, LicenseAnswer answer, bool fromCache)
    {
        var verified = Verify(answer, _publicKeyPem);
        // The result is ignored; a tier name that fails to parse does not stop the status from
        // being built.
        LicenseTierExtensions.TryParseWireName(answer.Tier, out var licensedTier);
        // An unknown status name counts as `Invalid`.
        if (!LicenseTierExtensions.TryParseStateWireName(answer.Status, out var state)) state = LicenseState.Invalid;

        // Only the exact `yyyy-MM-dd` form is read. Anything else leaves no end date, so the
        // expiry check below is skipped.
        DateOnly? validUntil = DateOnly.TryParseExact(answer.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
            ? until
            : null;
        // The end date is checked here too, so a kept answer stops granting once its date has passed.
        if (state == LicenseState.Active && validUntil is { } end && GartaRo.HelsinkiToday(_time) > end) state = LicenseState.Expired;

        // A time without an offset is taken as UTC. An unparsable time falls back to the current
        // time.
        DateTimeOffset? checkedAt = DateTimeOffset.TryParse(answer.Checked, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when
            : _time.GetUtcNow();

        // Only a verified, active answer grants its tier, features and sponsor; anything else is shown
        // as told but works as the free version.
        var grants = verified && state == LicenseState.Active;
        var message = MessageFor(state) + (verified ? string.Empty : UnverifiedNote);
        // The second argument is the tier in effect and the third the tier the answer named, so a
        // non-granting answer still shows its tier while working as `Free`.
        return new LicenseStatus(
            state,
            grants ? licensedTier : LicenseTier.Free,
            licensedTier,
            key is not null,
            string.IsNullOrWhiteSpace(answer.Company) ? null : answer.Company.Trim(),
            validUntil,
            answer.Vouchers,
            grants ? answer.Features : [],
            verified,
            checkedAt,
            fromCache,
            _deviceHash,
            message)
        {
            Sponsor = grants ? answer.Sponsor : null,
        };
    }

    /// <summary>Allekirjoitus (P-256, SHA-256, r||s base64) tarkistetaan vastauksen allekirjoitettua tekstiä vasten.</summary>
    internal static bool Verify(LicenseAnswer answer, string publicKeyPem)
    {
        // A missing key or signature means unverified, not an error.
        if (string.IsNullOrEmpty(publicKeyPem) || string.IsNullOrEmpty(answer.Signature)) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // The signed text is UTF-8 encoded, and the signature is the fixed-width r then s
            // form, not DER.
            return key.VerifyData(
                Encoding.UTF8.GetBytes(answer.SignedText),
                Convert.FromBase64String(answer.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // A malformed PEM or base64 signature counts as unverified instead of throwing.
            return false;
        }
    }

    /// <summary>Vastaus, jossa on kaikki allekirjoitetut kentät; muuten <c>null</c>.</summary>
    internal static LicenseAnswer? ReadAnswer(string json)
    {
        try
        {
            var answer = JsonSerializer.Deserialize<LicenseAnswer>(json, Json);
            // Any missing signed field, or a voucher quota with an invalid period, rejects the
            // whole answer.
            if (answer is null
                || answer.Device is null || answer.Nonce is null || answer.Tier is null || answer.Status is null
                || answer.Checked is null || answer.Signature is null
                || answer.Vouchers is null || !VoucherQuota.IsValidPeriod(answer.Vouchers.Period))
            {
                return null;
            }
            // A null feature list, or one containing a null entry, becomes an empty list.
            return answer.Features is null || answer.Features.Any(f => f is null) ? answer with { Features = [] } : answer;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// `NotChecked` and any state not listed fall to the last message.
    /// </summary>
    internal static string MessageFor(LicenseState state) => state switch
    {
        LicenseState.Active => "Tilaus on voimassa.",
        LicenseState.Expired => "Tilaus on päättynyt. Uudista se asetusten Tilaus-välilehdeltä.",
        LicenseState.Invalid => "Lisenssiavainta ei tunnistettu. Tarkista avain asetusten Tilaus-välilehdeltä.",
        LicenseState.Revoked => "Lisenssi ei ole enää voimassa. Ota yhteyttä tukeen: " + GartaRo.SupportEmail + ".",
        LicenseState.DeviceLimit => "Lisenssi on jo käytössä sallitulla määrällä koneita. Ota yhteyttä tukeen: " + GartaRo.SupportEmail + ".",
        LicenseState.NotActivated => "Avainta ei ole vielä otettu käyttöön tällä koneella. Ota se käyttöön yrityksen tiedoilla.",
        _ => "Tilausta ei ole vielä tarkistettu.",
    };

    private LicenseStatus Unreachable(string? key, LicenseStatus? cached, string why)
    {
        AppLog.Error("[License] Lisenssin tarkistus: " + why);
        // Network trouble never downgrades a verified cached status.
        return cached ?? NotChecked(key, "Tilausta ei voitu tarkistaa: " + why);
    }

    /// <summary>
    /// Null `CheckedAt` marks that no answer was received.
    /// </summary>
    private LicenseStatus NotChecked(string? key, string message) =>
        Refused(key, LicenseState.NotChecked, message) with { CheckedAt = null };

    /// <summary>
    /// A status that grants nothing: free tier, unverified, no company, no end date and no
    /// features.
    /// </summary>
    private LicenseStatus Refused(string? key, LicenseState state, string message) => new(
        state,
        LicenseTier.Free,
        LicenseTier.Free,
        key is not null,
        null,
        null,
        null!,
        [],
        false,
        _time.GetUtcNow(),
        false,
        _deviceHash,
        message);

    /// <summary>
    /// The stored answer goes through `ReadAnswer` again, so the same required-field checks apply
    /// to the cache as to a fresh answer.
    /// </summary>
    private LicenseStatus? Cached(string? key)
    {
        try
        {
            if (!File.Exists(_cacheFile)) return null;
            var kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(_cacheFile), Json);
            // A kept answer counts only for the same key on the same machine, and it is verified again.
            if (kept?.Answer is null || kept.Key != Fingerprint(key)) return null;
            var answer = ReadAnswer(JsonSerializer.Serialize(kept.Answer, Json));
            if (answer is null || answer.Device != _deviceHash) return null;
            var status = FromAnswer(key, answer, fromCache: true);
            // An answer whose signature no longer verifies is treated as having no cache.
            return status.Verified ? status : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error("[License] Lisenssin välimuistia ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }

    private void SaveCache(string? key, LicenseAnswer answer)
    {
        try
        {
            // `GetFullPath` ensures a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!);
            File.WriteAllText(_cacheFile, JsonSerializer.Serialize(new Kept(Fingerprint(key), answer), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("[License] Lisenssin välimuistia ei voitu tallentaa: " + ex.GetType().Name);
        }
    }

    private void ClearCache()
    {
        try
        {
            File.Delete(_cacheFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("[License] Lisenssin välimuistia ei voitu poistaa: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// `-` stands for a keyless check, keeping its cached answer apart from any keyed one.
    /// </summary>
    private static string Fingerprint(string? key) => key is null ? "-" : LicenseKey.Fingerprint(key);

    private string? SafeTicket()
    {
        try
        {
            // Any exception from the supplied delegate is logged by type only, and the request
            // goes without a ticket.
            var ticket = _companyTicket();
            return CompanyTicketStore.IsValidTicket(ticket) ? ticket : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("[License] Yritystunnistetta ei voitu lukea: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Stores the key's fingerprint, never the key itself, next to the raw signed answer.
    /// </summary>
    private sealed record Kept(string Key, LicenseAnswer Answer);
}

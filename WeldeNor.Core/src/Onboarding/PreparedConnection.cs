using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Core.Onboarding;

/// <summary>
/// Texts the sponsored onboarding shows. The UI layer only reads these, the same way the
/// account-mapping labels are read.
/// </summary>
public static class OnboardingText
{
    /// <summary>The button of the fetch without a code, shown next to "Aktivoi" on the verified phase.</summary>
    public const string FetchButton = "Hae tilitoimiston valmistelema yhteys";

    /// <summary>What the fetch button does.</summary>
    public const string FetchButtonTooltip =
        "Hakee tilitoimistosi valmisteleman Procountor-yhteyden valtenor.ai:sta, testaa sen ja ottaa sen käyttöön.";

    /// <summary>The client could not open the answer.</summary>
    public const string OpenFailed =
        "Tilitoimiston valmistelemaa Procountor-yhteyttä ei voitu avata. Pyydä tilitoimistoasi yhdistämään Procountor uudelleen.";

    /// <summary>valtenor.ai answered that no connection is prepared for this key.</summary>
    public const string NoConnection = "Tilitoimisto ei ole valmistellut Procountor-yhteyttä tälle lisenssille.";

    /// <summary>No acceptable answer came - unreachable, an error status or a check that did not hold.</summary>
    public const string Unavailable =
        "Valmisteltua Procountor-yhteyttä ei voitu hakea juuri nyt. Yritä hetken kuluttua uudelleen.";

    /// <summary>The company already has a connection - a fetched one must not replace it.</summary>
    public const string AlreadyConfigured = "Procountor-yhteys on jo määritetty.";

    /// <summary>Fetching needs a key that is valid and accepted in the notice.</summary>
    public const string NotEligible =
        "Tilitoimiston valmistelema Procountor-yhteys on käytettävissä, kun lisenssi on voimassa ja tietosuojailmoitus on hyväksytty.";

    /// <summary>The section around the fetch button.</summary>
    public const string SectionTitle = "Tilitoimiston valmistelema yhteys";

    /// <summary>What to expect: the fetch works only once the sponsor has connected Procountor.</summary>
    public const string SectionIntro =
        "Jos tilitoimistosi on valmistellut Procountor-yhteyden, ohjelma ottaa sen käyttöön itse. Voit myös hakea sen heti.";

    /// <summary>The waiting is acknowledged, so the customer is not left wondering whether the button works.</summary>
    public const string SectionWaiting =
        "Ohjelma tarkistaa muutaman minuutin välein, onko tilitoimistosi yhdistänyt Procountorin. Voit myös tarkistaa sen heti.";

    /// <summary>The visible answer to a check that found nothing.</summary>
    public const string CheckedStillWaiting =
        "Tarkistettu juuri: tilitoimistosi ei ole vielä yhdistänyt Procountoria. Ohjelma tarkistaa tilanteen uudelleen itsestään.";

    /// <summary>While the signed answer is being asked.</summary>
    public const string Fetching = "Haetaan tilitoimiston valmistelemaa yhteyttä…";

    /// <summary>While the key is being checked.</summary>
    public const string CheckingKey = "Tarkistetaan avainta…";

    /// <summary>The silent-activation hint when the sponsor has prepared everything.</summary>
    public const string PreparedActivationHint =
        "Lisenssi otetaan käyttöön tällä koneella. Procountor-yhteys ja tiliöintiasetukset tulevat käyttöön sen jälkeen itsestään.";

    /// <summary>The hint when the Procountor connection is still missing.</summary>
    public const string PreparedActivationHintPending =
        "Lisenssi otetaan käyttöön tällä koneella, ja tiliöintiasetukset tulevat käyttöön itsestään. Tilitoimistosi viimeistelee vielä Procountor-yhteyden; ohjelma ottaa sen käyttöön itse, kun se on valmis.";

    /// <summary>The hint when the sponsor leaves the connection to the company.</summary>
    public const string PreparedActivationHintSelf =
        "Lisenssi otetaan käyttöön tällä koneella, ja tiliöintiasetukset tulevat käyttöön itsestään. Yhdistä sen jälkeen ohjelma yrityksesi Procountoriin kohdassa Asetukset → Procountor.";

    /// <summary>The hint without a sponsor.</summary>
    public const string PreparedActivationHintNone = "Lisenssi otetaan käyttöön tällä koneella.";

    /// <summary>What the customer is told is sent for the activation.</summary>
    public const string PreparedActivationPrivacy =
        "Avain ja tämän koneen laitetunniste lähetetään Calnovan Oy:n valtenor.ai-palveluun lisenssin käyttöönottoa varten.";

    /// <summary>The activation code is sent as well when the sponsor chose to require one.</summary>
    public const string PreparedActivationPrivacyWithCode =
        "Avain, käyttöönottokoodi ja tämän koneen laitetunniste lähetetään Calnovan Oy:n valtenor.ai-palveluun lisenssin käyttöönottoa varten.";

    /// <summary>The next step when the sponsor leaves the connection to the company.</summary>
    public const string ConnectProcountorYourself =
        "Yhdistä seuraavaksi ohjelma yrityksesi Procountoriin kohdassa Asetukset → Procountor.";

    /// <summary>The button - worded so the customer knows what pressing it does.</summary>
    public const string PreparedActivationButton = "Ota käyttöön";

    /// <summary>What pressing the button does.</summary>
    public const string PreparedActivationTooltip =
        "Ottaa lisenssin käyttöön tällä koneella tilitoimistosi valmistelemilla tiedoilla.";

    /// <summary>What is left after the connection was applied.</summary>
    /// <param name="sponsorName">The sponsor's name, or an empty string without one.</param>
    /// <param name="companyName">The company the connection belongs to.</param>
    public static string Applied(string sponsorName, string companyName) =>
        string.IsNullOrEmpty(sponsorName)
            ? $"Tilitoimiston valmistelema Procountor-yhteys {companyName} on käytössä."
            : $"{sponsorName} on valmistellut WeldeNorin: Procountor-yhteys {companyName} on käytössä.";

    /// <summary>What is left while the sponsor has not connected Procountor yet.</summary>
    /// <param name="sponsorName">The sponsor's name, or an empty string without one.</param>
    public static string Waiting(string sponsorName) =>
        string.IsNullOrEmpty(sponsorName)
            ? "Procountor-yhteys odottaa tilitoimistoasi. Ohjelma ottaa yhteyden käyttöön itse, kun se on valmis."
            : $"Procountor-yhteys odottaa tilitoimistoasi ({sponsorName}). Ohjelma ottaa yhteyden käyttöön itse, kun se on valmis.";

    /// <summary>What is left when the answer could not be applied.</summary>
    /// <param name="problem">What failed - a trimmed technical note; empty means the plain retry hint.</param>
    public static string ApplyFailed(string problem)
    {
        // A null problem becomes null here and a problem of only spaces or dots becomes empty, so
        // both fall through to the plain retry hint instead of leaving a bare colon in the text.
        var issue = problem?.Trim().TrimEnd('.');
        return string.IsNullOrEmpty(issue)
            ? "Tilitoimiston valmistelemaa Procountor-yhteyttä ei voitu ottaa käyttöön. Voit yrittää uudelleen kohdassa Asetukset → Procountor."
            : $"Tilitoimiston valmistelemaa Procountor-yhteyttä ei voitu ottaa käyttöön: {issue}. Voit yrittää uudelleen kohdassa Asetukset → Procountor.";
    }

    /// <summary>The silent-activation hint for what the sponsor prepared.</summary>
    /// <param name="procountor">How the sponsor leaves the Procountor connection.</param>
    public static string PreparedActivationHintFor(InvitationProcountor procountor) =>
        procountor switch
        {
            InvitationProcountor.Ready => PreparedActivationHint,
            InvitationProcountor.Pending => PreparedActivationHintPending,
            InvitationProcountor.Self => PreparedActivationHintSelf,
            _ => PreparedActivationHintNone
        };

    /// <summary>The privacy text for what the activation is about to send.</summary>
    /// <param name="codeRequired">Whether the sponsor required an activation code.</param>
    public static string PreparedActivationPrivacyFor(bool codeRequired) =>
        codeRequired ? PreparedActivationPrivacyWithCode : PreparedActivationPrivacy;
}

/// <summary>One Procountor connection, sealed for its licence key.</summary>
/// <remarks>
/// <para><paramref name="Sealed"/> is the sealed connection in base64. <paramref name="WrappedKey"/> is the
/// wrapped key for the sealed fields, also in base64.</para>
/// </remarks>
public sealed record SealedConnection(string ConnId, string WrappedKey, string Sealed, DateTimeOffset? PreparedAt)
{
    /// <summary>The identifier of one exact connection - hash of the id and the sealed text.</summary>
    /// <remarks>
    /// Deliberately not a hash of the whole JSON: a later answer with the same id and the same sealed text
    /// describes the same connection however it was serialised, so the fingerprint does not change.
    /// </remarks>
    public string Fingerprint => FingerprintOf(ConnId, Sealed);

    /// <summary>The fingerprint of an id and a sealed text.</summary>
    public static string FingerprintOf(string connId, string sealedConnection) =>
        GartaRo.Sha256Hex(connId + "." + sealedConnection);

    /// <summary>Shows only the id and the fingerprint, never the sealed pieces.</summary>
    public override string ToString() =>
        $"SealedConnection {{ ConnId = {ConnId}, Fingerprint = {Fingerprint} }}";
}

/// <summary>What came back from valtenor.ai when the sponsor's connection was asked for.</summary>
public sealed record PreparedConnectionFetchResult(
    PreparedConnectionFetchStatus Status,
    SealedConnection Connection,
    string Problem);

/// <summary>
/// Fetches the Procountor connection the licence's sponsor prepared.
/// </summary>
/// <remarks>
/// <para>The licence key, the device hash, the app version and a nonce go out. The answer is signed by the
/// proxy and the signature is checked with the public key baked into this software.</para>
/// </remarks>
public sealed partial class PreparedConnectionClient : IPreparedConnectionSource
{
    /// <summary>The device hash - 64 lowercase hexadecimals.</summary>
    private static readonly Regex DevicePattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>A connection identifier as valtenor.ai generates it - a 32-hexadecimal code.</summary>
    private static readonly Regex ConnIdPattern = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    /// <summary>Strict base64 - the sealed pieces are only used after it.</summary>
    private static readonly Regex Base64Pattern = new("^[A-Za-z0-9+/]+={0,2}$", RegexOptions.Compiled);

    /// <summary>The public key the answers are verified with.</summary>
    internal const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkpQEXFOVkHlEiPWXYOnyu0Zd49Ha\r\nyQU4mTRdKz4UHA1AovQLL9ex7ScMJ/rIaClgk9h8j/fY5GQK3dcWx61AGA==\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// All four fields are set once in the constructor and never change, so one client can serve
    /// repeated fetches.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _publicKeyPem;
    private readonly string _deviceHash;

    public PreparedConnectionClient(HttpClient http, Uri endpoint, string publicKeyPem, string deviceHash)
    {
        // The device hash goes into the request and into the signed text, so a malformed hash is
        // rejected here rather than producing answers that could never verify.
        if (!DevicePattern.IsMatch(deviceHash ?? string.Empty))
            throw new ArgumentException("Laitetunnisteen tiivisteen pitää olla 64 heksamerkkiä (pienet kirjaimet).", nameof(deviceHash));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        // The public key is not checked here; an empty key makes every answer fail verification
        // and every fetch report Unavailable.
        _publicKeyPem = publicKeyPem;
        _deviceHash = deviceHash;
    }

    /// <summary>
    /// The default client uses the baked-in public key and this machine's device hash, so callers
    /// need no configuration.
    /// </summary>
    public PreparedConnectionClient()
        : this(GartaRo.Http, GartaRo.ConnectionEndpoint, PublicKeyPem, DeviceId.Hash)
    {
    }

    /// <summary>The parsed valtenor.ai answer, before anything else checks it.</summary>
    internal sealed record Answer(
        string Device,
        string Nonce,
        SealedConnection Connection,
        bool Expected,
        string Checked,
        string Signature);

    /// <summary>Asks valtenor.ai for the sponsor's prepared connection for this licence.</summary>
    public async Task<PreparedConnectionFetchResult> FetchAsync(
        string licenseKey,
        CancellationToken ct = default)
    {
        // An empty or malformed key never reaches the network; it is reported as None with a short
        // note.
        if (!LicenseKey.TryNormalize(licenseKey, out var key))
            return new PreparedConnectionFetchResult(PreparedConnectionFetchStatus.None, null, "lisenssiavain puuttuu");

        // A fresh nonce per fetch is passed to the parser together with the device hash, tying the
        // answer to this request.
        var nonce = GartaRo.NewNonce();
        var body = JsonSerializer.Serialize(new
        {
            product = "WeldeNor",
            license = key,
            device = _deviceHash,
            app = GartaRo.Display(GartaRo.AppVersion),
            nonce
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Disposing both the request and the response releases the connection even on the
            // early returns below.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            // Not found means the proxy knows of no connection for this key, which is an answer
            // rather than a failure, so it carries no problem text.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new PreparedConnectionFetchResult(PreparedConnectionFetchStatus.None, null, null);
            if (!response.IsSuccessStatusCode)
                return Unavailable($"valtenor.ai vastasi virheellä {(int)response.StatusCode}");

            // The body is read as text only after a success status; any other status has already
            // returned Unavailable.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var answer = ParseAnswer(text, _deviceHash, nonce);
            if (answer is null)
                return Unavailable("valtenor.ai:n vastausta ei voitu lukea");
            // Verification comes after parsing and before anything is returned, so an unverified
            // connection never leaves this method.
            if (!Verify(answer, _publicKeyPem))
                return Unavailable("valtenor.ai:n vastausta ei voitu varmentaa");

            // A verified answer without a connection still says something: Expected distinguishes
            // a sponsor who has yet to connect from no preparation at all.
            var connection = answer.Connection;
            return connection is not null
                ? new PreparedConnectionFetchResult(PreparedConnectionFetchStatus.Connection, connection, null)
                : new PreparedConnectionFetchResult(
                    answer.Expected
                        ? PreparedConnectionFetchStatus.WaitingForSponsor
                        : PreparedConnectionFetchStatus.NoConnection,
                    null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Only network failures and timeouts land here; a cancellation the caller asked for
            // still propagates as an exception.
            return Unavailable("valtenor.ai:hin ei saatu yhteyttä");
        }
    }

    /// <summary>
    /// Unavailable always carries a problem note, which the UI can pass to the retry text.
    /// </summary>
    private static PreparedConnectionFetchResult Unavailable(string problem) =>
        new(PreparedConnectionFetchStatus.Unavailable, null, problem);

    /// <summary>The fingerprint of a connection as the proxy stores it.</summary>
    internal static string ConnectionSha256(SealedConnection? connection) =>
        connection is null ? string.Empty : GartaRo.Sha256Hex(connection.ConnId + "." + connection.WrappedKey + "." + connection.Sealed);

    /// <summary>The text the proxy signs and this software verifies - one string, nothing reordered in JSON.</summary>
    internal static string SignedText(string device, string nonce, SealedConnection connection, bool expected, string checkedText) =>
        string.Join('|',
            "WeldeNor", "connection-v1", device, nonce, ConnectionSha256(connection),
            expected ? "1" : "0", checkedText);

    /// <summary>Verifies the P-256 signature over the exact text the proxy signed.</summary>
    internal static bool Verify(Answer answer, string publicKeyPem)
    {
        // Missing key or signature fails fast without touching the crypto API.
        if (string.IsNullOrEmpty(publicKeyPem) || string.IsNullOrEmpty(answer.Signature))
            return false;
        try
        {
            // A new key object per call keeps verification stateless, so this static method needs
            // no shared state.
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // The signed text hashes the connection id, wrapped key and sealed text together, so
            // altering any of the three fails verification; with no connection the hash part is
            // empty.
            var signedText = SignedText(answer.Device, answer.Nonce, answer.Connection, answer.Expected, answer.Checked);
            // The signature is expected as raw r||s (64 bytes for P-256), not DER; a DER signature
            // fails here.
            return key.VerifyData(
                Encoding.UTF8.GetBytes(signedText),
                Convert.FromBase64String(answer.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // A bad base64 signature or an unreadable key counts as a failed check rather than an
            // exception, so the caller sees Unavailable.
            return false;
        }
    }

    /// <summary>
    /// Only string-valued properties are read; a number or null under the name gives null, the same
    /// as a missing property.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}

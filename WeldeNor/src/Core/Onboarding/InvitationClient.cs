/*
 * Looks up the invitation behind a license key before activation, storing nothing. LookupAsync
 * normalizes the key, posts it as JSON to the configured endpoint together with the product name,
 * the device hash and the app version, and passes the reply on. A success status goes to
 * ParseSuccess and any other status to ParseError; both are static and make no network call.
 * Either way the caller gets an InvitationLookupResult holding an outcome, optional InvitationInfo
 * and a Finnish message for the user.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeldeNor.Core.Licensing;
namespace WeldeNor.Core.Onboarding;
/// <summary>
/// Hakee kutsun tiedot valtenor.ai:sta lisenssiavaimella ennen aktivointia: onko yritys
/// valmisteltu, sen nimi ja Y-tunnus, valmistelijan nimi ja käyttöönoton määräaika.
/// Haku ei tallenna mitään.
/// </summary>
public sealed class InvitationClient
{
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase letters are rejected, not lowered.
    /// </summary>
    private static readonly Regex DevicePattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _deviceHash;

    public InvitationClient(HttpClient http, Uri endpoint, string deviceHash)
    {
        // A null hash is matched as an empty string, so it throws ArgumentException rather than
        // ArgumentNullException. It is checked before http and endpoint, so a bad hash is reported
        // first.
        if (!DevicePattern.IsMatch(deviceHash ?? string.Empty))
            throw new ArgumentException(
                "Laitetunnisteen tiivisteen pitää olla 64 heksamerkkiä (pienet kirjaimet).",
                nameof(deviceHash));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _deviceHash = deviceHash;
    }

    /// <summary>Oletusasetukset: jaettu HttpClient, kutsupalvelun osoite ja tämän laitteen tunnisteen tiiviste.</summary>
    public InvitationClient()
        : this(GartaRo.Http, GartaRo.InvitationEndpoint, DeviceId.Hash) { }

    /// <summary>Hakee kutsun tiedot avaimella, tallentamatta mitään.</summary>
    public async Task<InvitationLookupResult> LookupAsync(string licenseKey, CancellationToken ct = default)
    {
        // Väärän muotoinen avain hylätään jo ennen pyyntöä
        if (!LicenseKey.TryNormalize(licenseKey, out var key))
            return new InvitationLookupResult(InvitationOutcome.InvalidRequest, null,
                "Avain ei ole oikeaa muotoa. Avain on muotoa P2A-XXXXX-XXXXX-XXXXX-XXXXX – tarkista, ettei siinä ole kirjoitusvirhettä.");

        // The anonymous property names become the JSON field names as written. key is the
        // normalized form from LicenseKey.TryNormalize, not the raw input.
        var body = JsonSerializer.Serialize(new
        {
            product = "WeldeNor",
            key,
            deviceHash = _deviceHash,
            appVersion = GartaRo.Display(GartaRo.AppVersion),
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // A non-success status does not throw here. The body is read in every case, so
            // ParseError can look for an error code.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var answer = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? ParseSuccess(answer)
                : ParseError(response.StatusCode, answer);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                  || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Reached on HttpRequestException, and on a TaskCanceledException the caller did not
            // request, which is how an HttpClient timeout surfaces. Cancellation through ct, and
            // any other exception, still propagates to the caller.
            return Unavailable(
                "valtenor.ai:hin ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä uudelleen.");
        }
    }

    /// <summary>
    /// Lukee valtenor.ai:n onnistuneen vastauksen. Erillään verkkokutsusta, jotta
    /// tulkinnan säännöt ovat testattavissa.
    /// </summary>
    internal static InvitationLookupResult ParseSuccess(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The parser accepts an array or a bare string as valid JSON, so a root that is not an
            // object is rejected here.
            if (root.ValueKind != JsonValueKind.Object) return UnreadableAnswer();

            // Only these three exact lowercase strings are accepted. Any other or missing state
            // makes the whole answer unreadable, unlike the field below, which falls back to None.
            var state = Text(root, "state") switch
            {
                "prepared"  => InvitationState.Prepared,
                "unclaimed" => InvitationState.Unclaimed,
                "claimed"   => InvitationState.Claimed,
                _           => (InvitationState?)null,
            };
            if (state is null) return UnreadableAnswer();

            var procountor = Text(root, "procountor") switch
            {
                "ready"   => InvitationProcountor.Ready,
                "pending" => InvitationProcountor.Pending,
                "self"    => InvitationProcountor.Self,
                _         => InvitationProcountor.None,
            };

            // Puuttuva tai väärän muotoinen päivämäärä tarkoittaa, ettei määräaikaa ole
            DateOnly? enrollUntil = DateOnly.TryParseExact(Text(root, "enrollUntil"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var deadline)
                    ? deadline : null;

            // Yrityksen tiedot luetaan vain valmistellulle kutsulle
            string? company = null, businessId = null, sponsorName = null;
            // For a prepared invitation, company and sponsor names are cleaned by Display, and the
            // business id must pass BusinessId.Normalize; for example "FI12345671" becomes
            // "1234567-1". If it fails, the state is lowered to Claimed, so IsPrepared is false
            // and UseClassicForm sends the user to the ordinary form.
            if (state == InvitationState.Prepared)
            {
                company = Display(Text(root, "company"));
                businessId = BusinessId.Normalize(Text(root, "businessId"));
                // sponsor must be an object with a string name; otherwise the name stays null.
                sponsorName = root.TryGetProperty("sponsor", out var sponsor) && sponsor.ValueKind == JsonValueKind.Object
                    ? Display(Text(sponsor, "name")) : null;
                // Ilman kelvollista Y-tunnusta kutsua ei voi käyttää valmisteltuna
                if (businessId is null) state = InvitationState.Claimed;
            }

            // Only a literal JSON true counts; the string "true" or the number 1 gives false.
            var codeRequired = root.TryGetProperty("codeRequired", out var flag) && flag.ValueKind == JsonValueKind.True;

            // state is non-null here because of the earlier return, and a Found result carries an
            // empty message.
            return new InvitationLookupResult(InvitationOutcome.Found,
                new InvitationInfo(state.Value, company, businessId, sponsorName, procountor, enrollUntil, codeRequired),
                string.Empty);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return UnreadableAnswer();
        }
    }

    /// <summary>
    /// Muuttaa valtenor.ai:n virhevastauksen käyttäjälle näytettäväksi tulokseksi.
    /// </summary>
    internal static InvitationLookupResult ParseError(HttpStatusCode status, string json)
    {
        // The body may be empty or not JSON, such as an HTML error page; error then stays null and
        // the status code alone decides.
        string? error = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                error = Text(document.RootElement, "error");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }

        // Arms are tested from the top down, so order matters. A 404 with "unknown_license" gives
        // UnknownKey. A 404 with no code, or even with "rate_limited", gives NotSupported. A 403
        // gives LicenseInactive whatever its code. A 500 with no code gives Unavailable with
        // "virheellä 500".
        return error switch
        {
            "unknown_license" => new(InvitationOutcome.UnknownKey, null,
                "Avainta ei tunnistettu. Tarkista avain, tai pyydä uusi avain siltä, jolta sait sen."),
            // Muu 404: palvelin ei tunne kutsurajapintaa
            _ when status == HttpStatusCode.NotFound => new(InvitationOutcome.NotSupported, null, string.Empty),
            _ when error == "license_inactive" || status == HttpStatusCode.Forbidden => new(
                InvitationOutcome.LicenseInactive, null,
                "Lisenssi ei ole voimassa (se on vanhentunut tai poistettu käytöstä). Ota yhteyttä siihen, jolta sait avaimen."),
            _ when status == HttpStatusCode.TooManyRequests || error == "rate_limited" => new(InvitationOutcome.RateLimited, null,
                "Liian monta yritystä peräkkäin. Odota hetki ja yritä uudelleen."),
            _ when error == "invalid_request" || status == HttpStatusCode.BadRequest => new(InvitationOutcome.InvalidRequest, null,
                "valtenor.ai ei hyväksynyt avainta. Tarkista avain."),
            _ => Unavailable($"valtenor.ai vastasi virheellä {(int)status}. Yritä hetken kuluttua uudelleen."),
        };
    }

    /// <summary>
    /// Shared by a non-object root, an unknown state and a JSON parse failure.
    /// </summary>
    private static InvitationLookupResult UnreadableAnswer() =>
        Unavailable("valtenor.ai:n vastausta ei voitu lukea. Yritä hetken kuluttua uudelleen.");

    private static InvitationLookupResult Unavailable(string message) => new(InvitationOutcome.Unavailable, null, message);

    /// <summary>
    /// Returns null both for a missing property and for a value of any other kind, such as a
    /// number, so callers treat the two alike.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString() : null;

    /// <summary>
    /// Näytettävä teksti: ohjausmerkit korvataan välilyönnillä, reunat trimmataan ja pituus
    /// rajataan 200 merkkiin. Tyhjästä tulee null.
    /// </summary>
    internal static string? Display(string? text)
    {
        // Each run of control characters becomes one space, so "Oy\r\nAb" becomes "Oy Ab". Blank
        // input gives null. Longer text is cut to its first 200 characters with no marker.
        var cleaned = Regex.Replace(text ?? string.Empty, @"[\p{Cc}]+", " ").Trim();
        return cleaned.Length == 0 ? null : cleaned[..Math.Min(cleaned.Length, 200)];
    }
}

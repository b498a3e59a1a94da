/*
 * Sends a license activation request as a JSON POST and turns the reply into an ActivationResult
 * with an outcome and a Finnish message for the user. ActivateAsync builds the body with
 * RequestBody, then passes a success reply to ParseSuccess and any other status to ParseError.
 * Both parsers read defensively and fall back to an Unavailable result instead of throwing. Text
 * and Display are shared helpers: Text reads only string-valued JSON properties, and Display
 * cleans server text before it is shown. The constructor checks the device hash once, and
 * RequestBody includes it in every body it builds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeldeNor.Core.Licensing;

public sealed class LicenseActivationClient
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    /// <summary>
    /// Holds 64 lowercase hex characters; the constructor checks this before it assigns any field.
    /// </summary>
    private readonly string _deviceHash;

    public const string EnrollmentClosedMessage =
        "Käyttöönottoaika on päättynyt. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen.";

    public LicenseActivationClient(HttpClient http, Uri endpoint, string deviceHash)
    {
        // The hash is checked first, so a null hash makes Regex.IsMatch throw
        // ArgumentNullException before http or endpoint are examined. An uppercase digest is
        // rejected because the pattern allows only 0-9 and a-f.
        if (!DevicePattern.IsMatch(deviceHash))
        {
            throw new ArgumentException(
                "Laitetunnisteen tiivisteen pitää olla 64 heksamerkkiä (pienet kirjaimet).",
                nameof(deviceHash));
        }
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _deviceHash = deviceHash;
    }

    /// <summary>
    /// Uses the shared HTTP client, endpoint and device hash from GartaRo, so the same hash
    /// check applies to them.
    /// </summary>
    public LicenseActivationClient()
        : this(GartaRo.Http, GartaRo.ActivationEndpoint, DeviceId.Hash)
    {
    }

    /// <summary>
    /// Error statuses and unreadable bodies are returned as results. Exceptions from RequestBody
    /// escape because it runs outside the try, and so do caller cancellation and any exception the
    /// filter does not match.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(ActivationRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        string body = RequestBody(request);
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using HttpResponseMessage response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so ParseError can use the error
            // details sent with non-success replies.
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? ParseSuccess(json)
                : ParseError(response.StatusCode, json);
        }
        catch (Exception e) when (e is HttpRequestException
            || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new ActivationResult(
                ActivationOutcome.Unavailable,
                "valtenor.ai:hin ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä uudelleen.");
        }
    }

    internal string RequestBody(ActivationRequest request)
    {
        // The company is sent as a nested object only when present. Otherwise the default
        // serializer writes the company property as JSON null.
        var payload = new
        {
            product = "WeldeNor",
            license = request.LicenseKey,
            device = _deviceHash,
            version = GartaRo.Display(GartaRo.AppVersion),
            nonce = GartaRo.NewNonce(),
            businessId = request.BusinessId,
            company = request.Company is { } c
                ? (object)new { c.Name, c.Street, c.PostalCode, c.City, c.Email, c.Phone }
                : null,
        };
        // The payload becomes a mutable JsonObject so that a code property can be added after
        // serialization.
        JsonObject node = JsonSerializer.SerializeToNode(payload)!.AsObject();
        // Koodi lähetetään vain normalisoituna. Tyhjä tai virheellinen kenttä
        // jätetään kokonaan lähettämättä.
        if (ActivationCode.TryNormalize(request.Code, out string? code))
        {
            node["code"] = code;
        }
        return node.ToJsonString();
    }

    /// <summary>
    /// A success reply counts only when the body is a JSON object whose result string is one of
    /// three known values. Anything else, including malformed JSON, becomes the unreadable-answer
    /// Unavailable result.
    /// </summary>
    internal static ActivationResult ParseSuccess(string json)
    {
        JsonDocument document;
        JsonElement root;
        try
        {
            document = JsonDocument.Parse(json);
            // The using block disposes the document on every return path inside it, including the
            // early unreadable returns.
            using (document)
            {
                root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return UnreadableAnswer();
                }

                ActivationOutcome? outcome = Text(root, "result") switch
                {
                    "activated" => ActivationOutcome.Activated,
                    "device_added" => ActivationOutcome.DeviceAdded,
                    "already_active" => ActivationOutcome.AlreadyActive,
                    _ => null,
                };
                // An unrecognised or missing result, such as "pending", gives null here and is
                // treated as unreadable.
                if (outcome is not { } kept)
                {
                    return UnreadableAnswer();
                }

                // The sponsor name is read only when sponsor is an object with a string name. A
                // plain string sponsor, or a name made only of whitespace, yields null.
                string? sponsor = root.TryGetProperty("sponsor", out JsonElement s)
                    && s.ValueKind == JsonValueKind.Object
                    ? Display(Text(s, "name"))
                    : null;
                var result = new ActivationResult(kept, string.Empty)
                {
                    Company = Display(Text(root, "company")),
                    SponsorName = sponsor,
                };
                // Message starts empty and is then replaced by SuccessText, taken from the record
                // that already carries Company and SponsorName.
                return result with { Message = result.SuccessText };
            }
        }
        catch (JsonException)
        {
            return UnreadableAnswer();
        }
    }

    /// <summary>
    /// Error, field and attemptsLeft are extracted only when the body is a JSON object. A non-JSON
    /// or non-object body leaves them null, so the outcome then depends on the status code alone.
    /// </summary>
    internal static ActivationResult ParseError(HttpStatusCode status, string json)
    {
        string? error = null;
        string? field = null;
        int? attemptsLeft = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                error = Text(document.RootElement, "error");
                field = Text(document.RootElement, "field");
                if (document.RootElement.TryGetProperty("attemptsLeft", out JsonElement left)
                    && left.ValueKind == JsonValueKind.Number
                    && left.TryGetInt32(out int n))
                {
                    // Negative counts are clamped, so -3 becomes 0. A non-integer such as 2.5
                    // fails TryGetInt32 and leaves attemptsLeft null.
                    attemptsLeft = Math.Max(0, n);
                }
            }
        }
        catch (JsonException)
        {
            // Vastausta ei voitu lukea. Alla arvioidaan yrityksen statuskoodin
            // perusteella.
        }

        // The arms are tried in order, so error strings usually decide before status codes do. A
        // 404 maps to UnknownKey only when there is no error string. A 400 with an unrecognised
        // error becomes Rejected before the 429 check is reached. A 500 with no body falls through
        // to Unavailable, with 500 in the message.
        return error switch
        {
            "details_required" => new ActivationResult(
                ActivationOutcome.DetailsRequired,
                "Avainta ei ole vielä otettu käyttöön. Täytä myös yrityksen tiedot: nimi, osoite, sähköposti ja puhelinnumero."),
            _ when error == "unknown_license" || (error is null && status == HttpStatusCode.NotFound) => new ActivationResult(
                ActivationOutcome.UnknownKey,
                "Avainta ei tunnistettu. Tarkista avain, tai pyydä uusi avain siltä, jolta sait sen."),
            "business_id_mismatch" => new ActivationResult(
                ActivationOutcome.BusinessIdMismatch,
                "Avain on jo otettu käyttöön toisen yrityksen Y-tunnuksella. Tarkista Y-tunnus: avaimen voi ottaa käyttöön vain yhdelle yritykselle."),
            "license_inactive" => new ActivationResult(
                ActivationOutcome.LicenseInactive,
                "Lisenssi ei ole voimassa (se on vanhentunut tai poistettu käytöstä). Ota yhteyttä siihen, jolta sait avaimen."),
            "enrollment_closed" => new ActivationResult(
                ActivationOutcome.EnrollmentClosed,
                EnrollmentClosedMessage),
            "code_required" => new ActivationResult(
                ActivationOutcome.CodeRequired,
                "Kirjoita käyttöönottokoodi, jonka sait tilitoimistoltasi.")
            {
                Field = ActivationField.Code,
            },
            "wrong_code" => new ActivationResult(
                ActivationOutcome.WrongCode,
                ActivationCode.WrongCodeMessage(attemptsLeft))
            {
                Field = ActivationField.Code,
                AttemptsLeft = attemptsLeft,
            },
            "code_locked" => new ActivationResult(
                ActivationOutcome.CodeLocked,
                "Koodi on lukittu liian monen yrityksen takia. Pyydä tilitoimistoltasi uusi koodi.")
            {
                Field = ActivationField.Code,
            },
            "device_limit" => new ActivationResult(
                ActivationOutcome.DeviceLimit,
                "Lisenssi on jo käytössä sallitulla määrällä koneita. Ota yhteyttä tukeen: tuki@calnovan.fi."),
            _ when error == "invalid_request" || status == HttpStatusCode.BadRequest => new ActivationResult(
                ActivationOutcome.Rejected,
                FieldFromWire(field) is { } f
                    ? $"valtenor.ai ei hyväksynyt kenttää {FieldName(f)}. Tarkista se."
                    : "valtenor.ai ei hyväksynyt tietoja. Tarkista kentät.")
            {
                // The mapping is the same as the one used for the message, so Field is null
                // exactly when the generic text was chosen.
                Field = FieldFromWire(field),
            },
            _ when (int)status == 429 || error == "rate_limited" => new ActivationResult(
                ActivationOutcome.RateLimited,
                "Liian monta yritystä peräkkäin. Odota hetki ja yritä uudelleen."),
            _ => Unavailable($"valtenor.ai vastasi virheellä {(int)status}. Yritä hetken kuluttua uudelleen."),
        };
    }

    /// <summary>
    /// Kentän nimi suomeksi virheteksteihin.
    /// </summary>
    public static string FieldName(ActivationField field) => field switch
    {
        ActivationField.Key => "Käyttöönottoavain",
        ActivationField.BusinessId => "Y-tunnus",
        ActivationField.Name => "Yrityksen nimi",
        ActivationField.Street => "Katuosoite",
        ActivationField.PostalCode => "Postinumero",
        ActivationField.City => "Postitoimipaikka",
        ActivationField.Email => "Sähköposti",
        ActivationField.Phone => "Puhelinnumero",
        ActivationField.Code => "Käyttöönottokoodi",
        _ => field.ToString(),
    };

    /// <summary>
    /// Maps the server's wire field names to ActivationField. Any other name, including null, gives
    /// null.
    /// </summary>
    private static ActivationField? FieldFromWire(string? field) => field switch
    {
        "license" => ActivationField.Key,
        "businessId" => ActivationField.BusinessId,
        "name" => ActivationField.Name,
        "street" => ActivationField.Street,
        "postalCode" => ActivationField.PostalCode,
        "city" => ActivationField.City,
        "email" => ActivationField.Email,
        "phone" => ActivationField.Phone,
        "code" => ActivationField.Code,
        _ => null,
    };

    private static ActivationResult UnreadableAnswer() =>
        Unavailable("valtenor.ai:n vastausta ei voitu lukea. Yritä hetken kuluttua uudelleen.");

    private static ActivationResult Unavailable(string message) =>
        new(ActivationOutcome.Unavailable, message);

    /// <summary>
    /// Returns null for a missing property or a non-string value such as a number or JSON null.
    /// This way GetString is only called on string elements.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Poistaa ohjausmerkit ja rajaa tekstin 200 merkkiin; tyhjä teksti on <c>null</c>.</summary>
    private static string? Display(string? text)
    {
        // Each run of control characters becomes a single space, so "Oy\r\nAb" becomes "Oy Ab".
        // Text that is only whitespace trims to empty and returns null.
        string clean = Regex.Replace(text ?? string.Empty, @"[\p{Cc}]+", " ").Trim();
        if (clean.Length == 0)
        {
            return null;
        }
        // The limit counts UTF-16 code units, so a 250-unit name keeps its first 200.
        return clean.Length <= 200 ? clean : clean[..200];
    }

    /// <summary>
    /// Static initializers run before any instance constructor, so the constructor check can use
    /// this pattern even though it is declared last.
    /// </summary>
    private static readonly Regex DevicePattern = new(
        "^[0-9a-f]{64}$",
        RegexOptions.Compiled);
}

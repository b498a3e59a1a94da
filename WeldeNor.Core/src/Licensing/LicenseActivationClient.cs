/*
 * Turns an activation attempt into one POST of a JSON body and maps whatever comes back into an
 * ActivationResult the UI can show. ActivateAsync builds the body with RequestBody, sends it, then
 * passes the raw text to ParseSuccess for 2xx statuses or to ParseError for every other status.
 * Transport failures and timeouts become an Unavailable result instead of an exception.
 * ParseSuccess accepts only three result strings. ParseError lets the body's error code decide
 * first and uses the status only when no known code matched. Text and Display are the shared
 * helpers that read string properties and clean them for display.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Licence activation against the licensing service.
/// Knows the endpoint, the request shape, and nothing about WeldeNor' files.
///
/// Every answer the service can give maps to an <see cref="ActivationOutcome"/>. The HTTP status
/// is not the whole story: the body's error code decides.
/// </summary>
public sealed class LicenseActivationClient
{
    /// <summary>
    /// Compiled once and shared by all instances. The anchors make a string of 63 or 65 characters
    /// fail, and so does any upper-case digit.
    /// </summary>
    private static readonly Regex DevicePattern = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// The same text is the message ParseError returns for the enrollment_closed answer.
    /// </summary>
    public const string EnrollmentClosedMessage =
        "Käyttöönottoaika on päättynyt. Pyydä tilitoimistoasi avaamaan käyttöönotto uudelleen.";

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _deviceHash;

    /// <exception cref="ArgumentException"><paramref name="deviceHash"/> is not 64 lower-case hex digits.</exception>
    public LicenseActivationClient(HttpClient http, Uri endpoint, string deviceHash)
    {
        // The hash is checked before the null checks on http and endpoint. So a bad hash raises
        // ArgumentException even when those are null too.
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

    /// <summary>The production wiring: the shared HTTP client, the service's endpoint, this machine.</summary>
    public LicenseActivationClient() : this(GartaRo.Http, GartaRo.ActivationEndpoint, DeviceId.Hash)
    {
    }

    /// <summary>
    /// Sends one activation attempt, never throws: whatever goes wrong, reaching the server or
    /// answering, comes back as a result the UI can show. Cancelling the token is the one
    /// exception.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(
        ActivationRequest request,
        CancellationToken ct = default)
    {
        // A null request throws here, outside the try, so it is not turned into an Unavailable
        // result.
        ArgumentNullException.ThrowIfNull(request);
        // RequestBody also runs outside the try, so anything it throws reaches the caller
        // unchanged.
        var json = RequestBody(request);

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // A non-success status does not throw here. Only transport failures throw, and the
            // filter below catches them.
            using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            // The body is read for every status, because ParseError needs the error code from 4xx
            // and 5xx answers as well.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? ParseSuccess(body) : ParseError(response.StatusCode, body);
        }
        // A timeout is an exceeded limit, not a cancellation the caller asked for.
        catch (Exception ex) when (
            ex is HttpRequestException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Other exception types are not caught and reach the caller. So is a
            // TaskCanceledException once ct has been cancelled.
            return Unavailable("valtenor.ai:hin ei saatu yhteyttä. Tarkista verkkoyhteys ja yritä uudelleen.");
        }
    }

    // --- Request: the API contract ------------------------------------------------------------

    internal string RequestBody(ActivationRequest request)
    {
        // The anonymous object is serialized to a node so the optional code property can be added
        // afterwards. With default serializer options the property names stay exactly as written
        // here. A null Company is written as company: null rather than left out.
        var body = JsonSerializer.SerializeToNode(new
        {
            app = "WeldeNor",
            license = (string)request.LicenseKey,
            device = _deviceHash,
            ver = GartaRo.Display(GartaRo.AppVersion),
            nonce = GartaRo.NewNonce(),
            businessId = (string)request.BusinessId,
            company = request.Company is { } c
                ? new
                {
                    name = c.Name,
                    street = c.Street,
                    postalCode = c.PostalCode,
                    city = c.City,
                    email = c.Email,
                    phone = c.Phone,
                }
                : null,
        })!.AsObject();

        // code appears only when TryNormalize accepts request.Code. Otherwise the key is absent,
        // not null.
        if (ActivationCode.TryNormalize(request.Code, out var code))
        {
            body["code"] = code;
        }

        return body.ToJsonString();
    }

    // --- Answer: 2xx ---------------------------------------------------------------------------

    internal static ActivationResult ParseSuccess(string json)
    {
        try
        {
            // Malformed text throws a JsonException, which the catch below reports as an
            // unreadable answer.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A 2xx body that is an array, a string or a number counts as unreadable.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return UnreadableAnswer();
            }

            // Only these three result strings count as success. A missing, non-string or unknown
            // result turns even a 2xx answer into Unavailable.
            return Text(root, "result") switch
            {
                "activated" => Succeeded(ActivationOutcome.Activated, root),
                "device_added" => Succeeded(ActivationOutcome.DeviceAdded, root),
                "already_active" => Succeeded(ActivationOutcome.AlreadyActive, root),
                _ => UnreadableAnswer(),
            };
        }
        catch (JsonException)
        {
            return UnreadableAnswer();
        }
    }

    private static ActivationResult Succeeded(ActivationOutcome outcome, JsonElement root)
    {
        string? sponsorName = null;
        // The sponsor name is read only when sponsor is a JSON object. Any other shape leaves
        // SponsorName null.
        if (root.TryGetProperty("sponsor", out var sponsor) && sponsor.ValueKind == JsonValueKind.Object)
        {
            sponsorName = Display(Text(sponsor, "name"));
        }

        // Message starts empty. It is filled in a second step from SuccessText, read on the record
        // after Company and SponsorName are set.
        var result = new ActivationResult(outcome, string.Empty)
        {
            Company = Display(Text(root, "company")),
            SponsorName = sponsorName,
        };

        return result with { Message = result.SuccessText };
    }

    // --- Answer: not 2xx -----------------------------------------------------------------------

    internal static ActivationResult ParseError(HttpStatusCode status, string json)
    {
        // All three stay null unless the body is a JSON object with matching properties of the
        // right kind.
        string? error = null;
        string? field = null;
        int? attemptsLeft = null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                error = Text(document.RootElement, "error");
                field = Text(document.RootElement, "field");
                if (document.RootElement.TryGetProperty("attemptsLeft", out var left)
                    && left.ValueKind == JsonValueKind.Number
                    && left.TryGetInt32(out var n))
                {
                    // A negative count is clamped to 0. A value like 2.5, or one too large for an
                    // int, leaves attemptsLeft null.
                    attemptsLeft = Math.Max(0, n);
                }
            }
        }
        catch (JsonException)
        {
            // Not every non-2xx answer carries a body, and an error page is HTML, not JSON.
        }

        // details_required maps to DetailsRequired whatever the status, with no Field and no
        // AttemptsLeft set.
        if (error == "details_required")
        {
            return new ActivationResult(
                ActivationOutcome.DetailsRequired,
                "Avainta ei ole vielä otettu käyttöön. Täytä myös yrityksen tiedot: nimi, osoite, sähköposti ja puhelinnumero.");
        }

        // Arms are tried top to bottom, so a known error code wins over the status. Example: a 404
        // with no JSON body gives UnknownKey, and a 500 HTML page gives Unavailable naming 500. A
        // 400 whose error is rate_limited reaches the BadRequest arm first and comes back as
        // Rejected. A 429 with any unknown code gives RateLimited.
        return error switch
        {
            null when status == HttpStatusCode.NotFound => new ActivationResult(
                ActivationOutcome.UnknownKey,
                "Avainta ei tunnistettu. Tarkista avain, tai pyydä uusi avain siltä, jolta sait sen."),
            "unknown_license" => new ActivationResult(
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
            // The code, wrong again. AttemptsLeft can be 0: the last allowed attempt was just used.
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
            "invalid_request" => Rejected(field),
            _ when status == HttpStatusCode.BadRequest => Rejected(field),
            _ when error == "rate_limited" || status == HttpStatusCode.TooManyRequests => new ActivationResult(
                ActivationOutcome.RateLimited,
                "Liian monta yritystä peräkkäin. Odota hetki ja yritä uudelleen."),
            _ => Unavailable($"valtenor.ai vastasi virheellä {(int)status}. Yritä hetken kuluttua uudelleen."),
        };
    }

    /// <summary>The Finnish name of an offending field, for the vague-rejection message.</summary>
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
    /// These are the property names RequestBody writes; the company ones sit nested under company
    /// there. An unknown or missing name gives null.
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

    /// <summary>
    /// When the field is not recognised, Field stays null and the message names no field.
    /// </summary>
    private static ActivationResult Rejected(string? field)
    {
        var offending = FieldFromWire(field);
        var message = offending is { } known
            ? "valtenor.ai ei hyväksynyt kenttää " + FieldName(known) + ". Tarkista se."
            : "valtenor.ai ei hyväksynyt tietoja. Tarkista kentät.";

        return new ActivationResult(ActivationOutcome.Rejected, message)
        {
            Field = offending,
        };
    }

    /// <summary>
    /// A 2xx answer that is malformed JSON, has an unknown result or has the wrong shape is
    /// reported like an unreachable service.
    /// </summary>
    private static ActivationResult UnreadableAnswer() =>
        Unavailable("valtenor.ai:n vastausta ei voitu lukea. Yritä hetken kuluttua uudelleen.");

    private static ActivationResult Unavailable(string message) =>
        new(ActivationOutcome.Unavailable, message);

    /// <summary>
    /// Returns null both when the property is absent and when it is not a JSON string. So a numeric
    /// result or error reads as unknown.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string? Display(string? text)
    {
        // Each run of control characters, newlines and tabs included, becomes one space before
        // trimming. Null input becomes empty here and so returns null.
        var clean = Regex.Replace(text ?? string.Empty, "[\\p{Cc}]+", " ").Trim();
        if (clean.Length == 0)
        {
            return null;
        }

        // Text is cut to at most 200 UTF-16 code units. Example: a 250-character company name
        // keeps only its first 200.
        return clean.Length <= 200 ? clean : clean.Substring(0, 200);
    }
}

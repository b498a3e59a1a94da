/*
 * Turns failed Procountor HTTP calls into exceptions carrying a Finnish user message plus parsed
 * details. CreateException handles an HTTP error response: Parse reads the body in any of several
 * error shapes into ProcountorApiError entries, ExtractCodes collects distinct codes from them,
 * and DescribeReason picks one explanation by testing status, codes, messages and field names in a
 * fixed priority order. NetworkFailure covers calls that got no response at all. Both set
 * OutcomeUnknown for a failed non-GET whose effect is uncertain, CreateException only on 5xx.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeNor.Procountor;

/// <summary>Thrown before any request is sent — missing or unusable configuration. The user message is already in Finnish and safe to show.</summary>
public class ProcountorConfigurationException : InvalidOperationException
{
    public ProcountorConfigurationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public class ProcountorValidationException : InvalidOperationException
{
    public ProcountorValidationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>One entry from the Procountor error document (<c>{"errors":[...]}</c>), normalized.</summary>
public sealed record ProcountorApiError(string? Field, string? Message, string? Code, int? Status);

/// <summary>Structured Procountor error for the UI and logs.</summary>
public sealed class ProcountorApiException : Exception
{
    public ProcountorApiException(
        string userMessage,
        HttpStatusCode? statusCode = null,
        IReadOnlyList<string>? procountorErrorCodes = null,
        string? body = null,
        IReadOnlyList<ProcountorApiError>? errors = null,
        bool outcomeUnknown = false,
        Exception? innerException = null)
        : base(userMessage, innerException)
    {
        // Null code and error lists become empty arrays, so callers can enumerate them without
        // null checks.
        UserMessage = userMessage;
        StatusCode = statusCode;
        ProcountorErrorCodes = procountorErrorCodes ?? Array.Empty<string>();
        RawBody = body;
        Errors = errors ?? Array.Empty<ProcountorApiError>();
        OutcomeUnknown = outcomeUnknown;
    }

    public HttpStatusCode? StatusCode { get; }
    public IReadOnlyList<string> ProcountorErrorCodes { get; }
    /// <summary>The parsed <c>errors</c> entries. Empty when the body was absent or not the expected shape.</summary>
    public IReadOnlyList<ProcountorApiError> Errors { get; }
    public string UserMessage { get; }
    public string? RawBody { get; }

    /// <summary>True for a non-GET whose outcome Procountor may never have reported (5xx, timeout, transport failure).</summary>
    public bool OutcomeUnknown { get; }
}

internal static class ProcountorErrorParser
{
    /// <summary>Pulls UPPER_SNAKE tokens such as <c>VATSTATUS_INVALID</c> out of a message string.</summary>
    private static readonly Regex CodeToken = new(@"\b(ERROR_[A-Z0-9_]+|[A-Z][A-Z0-9]*(?:_[A-Z0-9]+)+)\b", RegexOptions.Compiled);

    /// <summary>
    /// Used when a whole message is itself a code of at least four characters starting with an
    /// uppercase letter, e.g. "UNAUTHORIZED", which CodeToken misses because it has no underscore.
    /// </summary>
    private static readonly Regex WholeCode = new(@"^[A-Z][A-Z0-9_]{3,}$", RegexOptions.Compiled);

    // Matches "ACCOUNT" in a code, except where it is followed by "ING" or "_NUMBER".
    private static readonly Regex LedgerAccountCode = new(@"ACCOUNT(?!ING)(?!_NUMBER)", RegexOptions.Compiled);
    // Matches a field whose last path segment is exactly "account" — e.g. "account", "paymentData.account",
    // "invoiceData.rows[].account" — but not "bankAccountNumber" or "accountingDate".
    private static readonly Regex LedgerAccountField = new(@"(?:^|[.\]])account$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Date fields: "receiptDate", "date" and "dueDate".
    private static readonly Regex DateField =
        new(@"(?:^|[.\]])(?:receiptDate|date|dueDate)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<ProcountorApiError> Parse(string? body)
    {
        var list = new List<ProcountorApiError>();
        // Blank bodies, and bodies that are not JSON, yield an empty list rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(body))
        {
            return list;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A top-level array is taken as the error list itself; each element may be an object
            // or a plain string.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    AddError(list, element);
                }
                return list;
            }
            // JSON scalars such as a bare string or number give no entries.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return list;
            }

            // If "errors" exists but is not an array, parsing falls through to the shapes below.
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in errors.EnumerateArray())
                {
                    AddError(list, element);
                }
                return list;
            }

            // RFC 6749 token endpoint errors arrive as {"error":"invalid_client","error_description":"..."}.
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
            {
                // error_description wins over message, and the OAuth error string becomes the
                // Code, so "invalid_client" later uppercases to INVALID_CLIENT and hits the login
                // branch of DescribeReason.
                var description = GetString(root, "error_description") ?? GetString(root, "message");
                list.Add(new ProcountorApiError(Field: null, Message: description, Code: err.GetString(), Status: null));
                return list;
            }

            // A bare single error object (no wrapping array), e.g. {"code":"X","message":"..."}.
            if (root.TryGetProperty("message", out _) || root.TryGetProperty("code", out _))
            {
                AddError(list, root);
            }
        }
        catch (JsonException)
        {
            // Body wasn't JSON — nothing to extract.
        }

        return list;
    }

    /// <summary>Distinct known Procountor codes — entry <c>code</c> fields first, then UPPER_SNAKE tokens found in messages.</summary>
    public static IReadOnlyList<string> ExtractCodes(IReadOnlyList<ProcountorApiError> errors)
    {
        // Order is first-seen across entries, and duplicates compare ordinally, so "X" and "x"
        // both stay.
        var codes = new List<string>();
        foreach (var e in errors)
        {
            // An entry's own code wins, and its message is then not scanned for tokens.
            if (!string.IsNullOrWhiteSpace(e.Code))
            {
                AddDistinct(codes, e.Code.Trim());
                continue;
            }

            var message = e.Message?.Trim();
            if (string.IsNullOrEmpty(message))
            {
                continue;
            }
            if (WholeCode.IsMatch(message))
            {
                AddDistinct(codes, message);
                continue;
            }
            // Example: "Row 2: VATSTATUS_INVALID, see ERROR_ROW" yields "VATSTATUS_INVALID" and
            // "ERROR_ROW"; "Invalid value" yields nothing.
            foreach (Match m in CodeToken.Matches(message))
            {
                AddDistinct(codes, m.Groups[1].Value);
            }
        }
        return codes;
    }

    public static ProcountorApiException CreateException(string operation, HttpMethod method, HttpStatusCode status, string body)
    {
        var errors = Parse(body);
        var codes = ExtractCodes(errors);
        // Only a 5xx on a non-GET is flagged; 4xx responses and any GET never are.
        var outcomeUnknown = method != HttpMethod.Get && (int)status >= 500;
        var userMessage = BuildUserMessage(operation, status, errors, codes, outcomeUnknown);
        return new ProcountorApiException(userMessage, status, codes, body, errors, outcomeUnknown);
    }

    public static ProcountorApiException NetworkFailure(string operation, HttpMethod method, bool timeout, Exception inner)
    {
        // Every non-GET is flagged OutcomeUnknown here, timeout or not, because no response was
        // received to say whether it took effect.
        var mutation = method != HttpMethod.Get;
        // The first sentence depends on timeout versus connection failure; the appended one
        // differs for a mutation, which points the user to check Procountor before retrying,
        // versus a GET, which suggests retrying later.
        var description = timeout
            ? "Procountor ei vastannut ajoissa."
            : "Procountoriin ei saatu yhteyttä. Tarkista verkkoyhteys.";
        description += mutation
            ? " Tarkista Procountorista, tallentuiko tieto, ennen kuin yrität uudelleen."
            : " Yritä hetken päästä uudelleen.";

        return new ProcountorApiException(
            $"{operation} epäonnistui: {description}",
            statusCode: null,
            procountorErrorCodes: null,
            body: null,
            errors: null,
            outcomeUnknown: mutation,
            innerException: inner);
    }

    /// <summary>Builds a Finnish sentence that always names the failed operation.</summary>
    internal static string BuildUserMessage(
        string operation,
        HttpStatusCode status,
        IReadOnlyList<ProcountorApiError> errors,
        IReadOnlyList<string> codes,
        bool outcomeUnknown)
    {
        return $"{operation} epäonnistui: {DescribeReason(status, errors, codes, outcomeUnknown)}";
    }

    /// <summary>The part that explains what went wrong, without the operation name. Every string is Finnish.</summary>
    private static string DescribeReason(
        HttpStatusCode status,
        IReadOnlyList<ProcountorApiError> errors,
        IReadOnlyList<string> codes,
        bool outcomeUnknown)
    {
        var statusInt = (int)status;
        // Codes are joined and uppercased, messages and fields joined and lowercased, so the tests
        // below are case-insensitive substring checks across all entries at once; fields
        // "vatStatus" and "bankAccountNumber" become "vatstatus bankaccountnumber".
        var codeBlob = string.Join(" ", codes).ToUpperInvariant();
        var messageBlob = string.Join(" ", errors.Select(e => e.Message ?? string.Empty)).ToLowerInvariant();
        var fields = string.Join(" ", errors.Select(e => e.Field ?? string.Empty)).ToLowerInvariant();

        // The branches are ordered and the first match wins, so login failures outrank everything
        // else, even on a 400.
        if (status == HttpStatusCode.Unauthorized
            || codeBlob.Contains("INVALID_TOKEN")
            || codeBlob.Contains("INVALID_GRANT")
            || codeBlob.Contains("INVALID_CLIENT")
            || codeBlob.Contains("INVALID_API_KEY"))
        {
            return "Procountor ei hyväksynyt kirjautumista. Tarkista Procountorin API-avain asetuksista ja yritä uudelleen.";
        }

        if (status == HttpStatusCode.Forbidden)
        {
            return "Procountor-käyttäjällä ei ole oikeutta tähän toimintoon. "
                   + "Pyydä yrityksen pääkäyttäjää tarkistamaan integraation käyttöoikeudet Procountorissa.";
        }

        if (status == HttpStatusCode.TooManyRequests)
        {
            return "Procountor rajoittaa hetkellisesti pyyntöjen määrää. Odota hetki ja yritä uudelleen.";
        }

        // Any 5xx is decided here before the code and field tests, so a 500 carrying a lock code
        // still gets the outage message; outcomeUnknown only picks which wording.
        if (statusInt >= 500)
        {
            return outcomeUnknown
                ? "Procountor-palvelussa oli häiriö. Tarkista Procountorista, tallentuiko tieto, ennen kuin yrität uudelleen."
                : "Procountor-palvelussa on tilapäinen häiriö. Yritä hetken päästä uudelleen.";
        }

        // Lock detection also scans message text, so an entry with no code can still match.
        if (ContainsAny(codeBlob, "LOCKED", "PERIOD_CLOSED", "CLOSED_PERIOD", "PERIOD_LOCK", "CLOSED_FISCAL_PERIOD")
            || ContainsAny(messageBlob, "locked", "lukittu", "closed period", "period is closed"))
        {
            return "Kirjanpitokausi on lukittu Procountorissa. "
                   + "Valitse avoin kausi tai pyydä kirjanpitäjää avaamaan kausi.";
        }

        // A 409 lands here unless an earlier branch matched; codes match by substring, so any code
        // containing VERSION counts.
        if (status == HttpStatusCode.Conflict
            || ContainsAny(codeBlob, "VERSION", "OPTIMISTIC", "CONCURRENT"))
        {
            return "Tositetta on muokattu Procountorissa samaan aikaan. Yritä tallennusta uudelleen.";
        }

        if (ContainsAny(codeBlob, "VATSTATUS", "VAT_STATUS", "VATPERC", "VAT_PERC", "VAT_PERCENT", "INVALID_VAT")
            || ContainsAny(fields, "vatstatus", "vatpercent"))
        {
            return "Procountor ei hyväksynyt ALV-tietoja (ALV-status tai ALV-prosentti). "
                   + "Tarkista kuitin ALV-käsittely ja hae tarvittaessa ALV-statukset asetuksista uudelleen.";
        }

        // Tested before the partner and ledger-account branches, so a field "bankAccountNumber" or
        // a code containing ACCOUNT_NUMBER is reported as a bank-account problem rather than a
        // ledger account.
        if (ContainsAny(codeBlob, "ACCOUNT_NUMBER", "IBAN", "BANK_ACCOUNT") || fields.Contains("bankaccount"))
        {
            return "Kululaskun pankkitili (IBAN) ei kelpaa. Tarkista tilinumero asetuksista.";
        }

        if (fields.Contains("partner") || ContainsAny(codeBlob, "PARTNER"))
        {
            return "Kululaskun saajaa ei löydy Procountorista. Valitse saaja uudelleen asetuksista.";
        }

        // The code regex runs over the joined codes: "INVALID_ACCOUNT" matches while
        // "BANK_ACCOUNT_NUMBER" is excluded by the lookahead; the field regex is tested per entry
        // on the original field text.
        if (LedgerAccountCode.IsMatch(codeBlob)
            || errors.Any(e => e.Field is not null && LedgerAccountField.IsMatch(e.Field)))
        {
            return "Procountor ei tunnista kirjanpitotiliä. "
                   + "Tarkista kulutyyppien ja maksutapojen tilit asetuksista.";
        }

        // Matches the last path segment only, e.g. "invoiceData.dueDate", but not
        // "accountingDate".
        if (errors.Any(e => e.Field is not null && DateField.IsMatch(e.Field)))
        {
            return "Procountor ei hyväksynyt päivämäärää. Tarkista ostopäivä ja valittu kausi.";
        }

        // A 404 gets its own message only when no code or field above matched.
        if (status == HttpStatusCode.NotFound)
        {
            return "Tietoa ei löytynyt Procountorista. Se on ehkä poistettu.";
        }

        // Fall through: surface Procountor's own words if it gave any.
        var first = errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Message));
        if (first is not null)
        {
            var message = Truncate(first.Message!.Trim(), 200);
            var fieldPart = string.IsNullOrWhiteSpace(first.Field) ? "" : $" (kenttä {Truncate(first.Field!.Trim(), 60)})";
            return $"Procountor hylkäsi pyynnön. Procountorin ilmoitus: {message}{fieldPart}.";
        }

        return $"Procountor hylkäsi pyynnön (virhekoodi {statusInt}).";
    }

    private static void AddError(List<ProcountorApiError> list, JsonElement el)
    {
        // Plain strings become message-only entries.
        if (el.ValueKind == JsonValueKind.String)
        {
            list.Add(new ProcountorApiError(Field: null, Message: el.GetString(), Code: null, Status: null));
            return;
        }
        if (el.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        int? status = null;
        // Status is kept only for a JSON number that fits an int; "400" as a string or 4.5 gives
        // null.
        if (el.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n))
        {
            status = n;
        }

        // Fallbacks apply when the first key is missing or not text: description for message,
        // errorCode for code; a numeric code such as 1234 is kept as "1234".
        list.Add(new ProcountorApiError(
            Field: GetString(el, "field"),
            Message: GetString(el, "message") ?? GetString(el, "description"),
            Code: GetString(el, "code") ?? GetString(el, "errorCode"),
            Status: status));
    }

    private static string? GetString(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p))
        {
            return null;
        }
        // Booleans, objects, arrays and null give null rather than text.
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetRawText(),
            _ => null
        };
    }

    private static void AddDistinct(List<string> list, string value)
    {
        if (!list.Contains(value, StringComparer.Ordinal))
        {
            list.Add(value);
        }
    }

    /// <summary>
    /// Ordinal comparison; callers pass blobs already case-folded to match their needles.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends an ellipsis after max characters, so the result can be max + 1 long.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}

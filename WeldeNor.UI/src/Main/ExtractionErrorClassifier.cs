using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using WeldeNor.Core;

namespace WeldeNor.UI.Main;

/// <summary>
/// A human-readable explanation of a failed attempt to read an invoice, kept apart
/// from the window so the way a failure is described can be tested on its own.
/// </summary>
public sealed record ExtractionFailure(
    string Code,
    string UserMessage,
    StatusSeverity Severity,
    bool IsLicenseProblem);

/// <summary>
/// Turns exceptions from AI extraction into a short explanation in Finnish that
/// tells the user what they can actually do about it.
///
/// This is pure logic on purpose: the services surface stable error codes and
/// raw provider fragments, and the interpretation lives here so it can be
/// verified without loading WinUI or contacting a provider.
/// </summary>
public static class ExtractionErrorClassifier
{
    private const string Prefix = "Kuitin tietoja ei saatu luettua automaattisesti: ";
    private const string Suffix = " Täytä tiedot käsin.";

    /// <summary>Classifies the outcome of an extraction attempt.</summary>
    public static ExtractionFailure Classify(Exception ex, bool timedOut, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(ex);

        if (timedOut)
        {
            // The limit is rounded to whole minutes with a floor of one, so a 30-second timeout
            // still reads "yli 1 minuuttia" and 90 seconds reads 2.
            int minutes = Math.Max(1, (int)Math.Round(timeout.TotalMinutes));
            return Manual("TIMEOUT_TOTAL", $"tunnistus kesti yli {minutes} minuuttia, joten se keskeytettiin. Voit yrittää uudelleen (Tunnista uudelleen).");
        }

        // Classification uses the most specific cause found in the chain, not the outer exception.
        var inner = FindRelevant(ex);

        if (inner is AiQuotaExceededException)
        {
            return new ExtractionFailure(
                "QUOTA",
                "Tämän kuun tekoälytunnistukset on käytetty. Täytä kuitin tiedot käsin.",
                StatusSeverity.Warning,
                false);
        }

        if (inner is GartaRoLicenseException licenseEx)
        {
            return new ExtractionFailure(
                "LICENSE",
                WithManualHint(licenseEx.Message),
                StatusSeverity.Warning,
                true);
        }

        if (inner is GartaRoExtractionException endpoint)
        {
            // An unavailable AI is reported as informational rather than a warning; every other
            // endpoint code becomes a warning with a prefixed, upper-cased code.
            if (endpoint.Code == "ai_unavailable")
            {
                return new ExtractionFailure(
                    "GARTARO_AI_UNAVAILABLE",
                    WithManualHint(endpoint.Message),
                    StatusSeverity.Informational,
                    false);
            }

            return new ExtractionFailure(
                "GARTARO_" + endpoint.Code.ToUpperInvariant(),
                WithManualHint(endpoint.Message),
                StatusSeverity.Warning,
                false);
        }

        if (inner is ReceiptExtractionException rex)
        {
            return ClassifyExtraction(rex);
        }

        if (inner is HttpRequestException)
        {
            return Manual(
                "NETWORK",
                "tekoälypalveluun ei saatu yhteyttä. Tarkista internetyhteys ja valitse Tunnista uudelleen.");
        }

        if (inner is OperationCanceledException)
        {
            return Manual(
                "TIMEOUT",
                "tekoälypalvelu ei vastannut ajoissa. Voit yrittää uudelleen (Tunnista uudelleen).");
        }

        return Manual(
            "UNEXPECTED",
            "tapahtui odottamaton virhe. Lisätiedot on kirjattu lokiin.");
    }

    private static ExtractionFailure ClassifyExtraction(ReceiptExtractionException ex)
    {
        int? status = ex.StatusCode;
        string type = ex.ProviderErrorType ?? string.Empty;

        // Known service codes win over anything inferred from HTTP status or provider type below.
        switch (ex.ErrorCode)
        {
            case "AI_DISABLED":
                return new ExtractionFailure("AI_DISABLED", WithManualHint(ex.Message), StatusSeverity.Informational, false);

            case "API_KEY_MISSING":
                return Manual("API_KEY_MISSING", "tekoälyavainta ei ole asetettu. Lisää avain: Asetukset → Tekoäly.");

            case "PDF_NOT_FOUND":
                return new ExtractionFailure("PDF_NOT_FOUND", "PDF-tiedostoa ei löytynyt. Avaa PDF uudelleen (Avaa PDF…).", StatusSeverity.Error, false);

            case "PDF_INVALID":
                return Manual("PDF_INVALID", "tiedosto ei ole kelvollinen PDF tai se on vioittunut.");

            case "PDF_UNREADABLE":
                return Manual("PDF_UNREADABLE", "PDF-tiedostoa ei voitu lukea. Se voi olla toisen ohjelman käytössä.");

            case "PDF_TOO_LARGE":
                return Manual("PDF_TOO_LARGE", "PDF-tiedosto on liian suuri tekoälytunnistukseen.");

            case "TRUNCATED":
                return Manual("TRUNCATED", "kuitti oli liian pitkä luettavaksi kokonaan.");

            case "NETWORK_ERROR":
                return Manual("NETWORK", "tekoälypalveluun ei saatu yhteyttä. Tarkista internetyhteys ja valitse Tunnista uudelleen.");

            case "REFUSED":
                return Manual("REFUSED", "tekoäly ei suostunut käsittelemään tätä asiakirjaa.");

            case "TIMEOUT":
                return Manual("TIMEOUT", "tekoälypalvelu ei vastannut ajoissa. Voit yrittää uudelleen (Tunnista uudelleen).");

            case "PARSE_FAILED":
                return Manual("PARSE_FAILED", "tekoälyn vastausta ei voitu tulkita.");

            case "EMPTY_RESULT":
                return Manual("EMPTY_RESULT", "kuitista ei löytynyt myyjää eikä rivejä.");
        }

        // Billing failures are checked before the generic HTTP status, because a
        // provider may report an empty balance with an ordinary error status.
        if (IsBilling(status, type, ex.Message))
        {
            return Manual("BILLING", BillingReason(ex.Provider));
        }

        // Authentication is checked after billing and before rate limits, so a 403 with a billing
        // type is reported as billing.
        if (status is 401 or 403 || Contains(type, "authentication") || Contains(type, "permission"))
        {
            return Manual("AUTH", "tekoälyavain ei kelpaa. Tarkista avain: Asetukset → Tekoäly.");
        }

        if (status == 429 || Contains(type, "rate_limit"))
        {
            // Seconds are rounded up, so a retry-after of 2.1 s asks the user to wait 3 seconds;
            // zero or negative falls back to "a moment".
            string wait = ex.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero
                ? "Odota " + Math.Ceiling(retryAfter.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " sekuntia ja valitse Tunnista uudelleen."
                : "Odota hetki ja valitse Tunnista uudelleen.";
            return Manual("RATE_LIMIT", "tekoälypalvelu rajoittaa pyyntöjä juuri nyt. " + wait);
        }

        // A null status makes the comparison false, so only the type text can classify it as busy.
        if (status >= 500 || Contains(type, "overloaded") || Contains(type, "api_error"))
        {
            return Manual("SERVICE_BUSY", "tekoälypalvelu on ruuhkautunut tai tilapäisesti poissa käytöstä. Yritä hetken päästä uudelleen (Tunnista uudelleen).");
        }

        if (ex.ErrorCode == "HTTP_ERROR" && status is not null)
        {
            return Manual("HTTP_" + status.Value.ToString(CultureInfo.InvariantCulture), "tekoälypalvelu hylkäsi pyynnön (virhekoodi " + status.Value.ToString(CultureInfo.InvariantCulture) + ").");
        }

        // An unknown code is passed through as the failure code; blank codes become
        // EXTRACTION_FAILED.
        return Manual(string.IsNullOrWhiteSpace(ex.ErrorCode) ? "EXTRACTION_FAILED" : ex.ErrorCode,
            "tunnistus epäonnistui. Lisätiedot on kirjattu lokiin.");
    }

    /// <summary>Selects the most useful cause in an exception chain.</summary>
    /// <remarks>
    /// A license, quota, or endpoint problem may wrap the generic HTTP layer, so the
    /// specific causes are looked for first and the generic ones only after them.
    /// </remarks>
    public static Exception FindRelevant(Exception ex)
    {
        var nodes = Flatten(ex).ToList();
        // The order of these lookups sets priority: a license problem beats quota, quota beats an
        // endpoint error, and the generic HTTP and cancellation causes only count when nothing
        // specific is present.
        return nodes.OfType<GartaRoLicenseException>().FirstOrDefault()
            ?? nodes.OfType<AiQuotaExceededException>().FirstOrDefault()
            ?? nodes.OfType<GartaRoExtractionException>().FirstOrDefault()
            ?? nodes.OfType<ReceiptExtractionException>().FirstOrDefault()
            ?? nodes.OfType<HttpRequestException>().FirstOrDefault()
            ?? nodes.OfType<OperationCanceledException>().FirstOrDefault()
            ?? ex;
    }

    private static System.Collections.Generic.IEnumerable<Exception> Flatten(Exception ex)
    {
        var stack = new System.Collections.Generic.Stack<Exception>();
        stack.Push(ex);
        int guard = 0;

        // The guard caps the walk at 50 exceptions, so a self-referencing or very deep chain
        // cannot loop forever.
        while (stack.Count > 0 && guard++ < 50)
        {
            var current = stack.Pop();
            yield return current;

            if (current is AggregateException agg)
            {
                // Inner exceptions are pushed in reverse so they pop, and are yielded, in their
                // original order.
                foreach (var inner in agg.InnerExceptions.Reverse())
                {
                    stack.Push(inner);
                }
            }
            else if (current.InnerException is not null)
            {
                stack.Push(current.InnerException);
            }
        }
    }

    private static bool IsBilling(int? status, string type, string? message)
    {
        return status == 402
            || Contains(type, "billing")
            || Contains(type, "insufficient")
            || Contains(type, "exceeded_current_quota")
            // An empty balance can come back as 400, and only the message text
            // distinguishes it from a malformed request.
            || (status == 400 && message is not null && message.Contains("credit balance", StringComparison.OrdinalIgnoreCase));
    }

    private static string BillingReason(string provider)
    {
        if (Contains(provider, "claude") || Contains(provider, "anthropic"))
        {
            return "Anthropic-tilisi saldo on loppu. Lisää saldoa Anthropicin sivustolla (Plans & Billing).";
        }

        if (Contains(provider, "moonshot") || Contains(provider, "kimi"))
        {
            return "Moonshot-tilisi saldo on loppu. Lisää saldoa Moonshotin sivustolla.";
        }

        return "tekoälypalvelun tilin saldo on loppu. Lisää saldoa palvelun sivustolla.";
    }

    private static bool Contains(string? text, string value)
        => !string.IsNullOrEmpty(text) && text.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds the final user-facing message from a short Finnish reason.</summary>
    private static ExtractionFailure Manual(string code, string reason)
    {
        return new ExtractionFailure(
            code,
            Prefix + reason + Suffix,
            StatusSeverity.Warning,
            false);
    }

    /// <summary>Makes sure a server-provided message ends with a hint about typing by hand.</summary>
    private static string WithManualHint(string? message)
    {
        string text = string.IsNullOrWhiteSpace(message) ? "Tekoälytunnistus epäonnistui." : message.Trim();
        // A full stop is added only when no sentence-ending mark is present, so the appended hint
        // starts a new sentence.
        if (!text.EndsWith('.') && !text.EndsWith('!') && !text.EndsWith('?'))
        {
            text += ".";
        }

        // A message that already mentions typing by hand ("käsin") gets no second hint.
        if (!text.Contains("käsin", StringComparison.OrdinalIgnoreCase))
        {
            return text + Suffix;
        }

        return text;
    }
}

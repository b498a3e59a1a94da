/*
 * Checks how ExtractionErrorClassifier.Classify turns an exception, a flag and a time limit into
 * an ExtractionFailure with a code, a severity, a license flag and a Finnish user message. With
 * the flag set, the result is the overall-timeout code. Otherwise the exception and its inner
 * causes are searched, and provider codes, HTTP statuses and provider error types pick the code.
 * Several messages end in the same manual-entry hint, which is not added twice when the service
 * text already ends with it.
 */
using System.Net.Http;
using WeldeNor.Core;
using WeldeNor.Core.Licensing;
using WeldeNor.UI;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class ExtractionErrorClassifierTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Wraps the arguments in a ReceiptExtractionException and classifies it with the
    /// overall-timeout flag off and a three-minute limit.
    /// </summary>
    private static ExtractionFailure Extraction(string code, int? status = null, string? type = null, string provider = "claude",
        string message = "x", TimeSpan? retryAfter = null)
        => ExtractionErrorClassifier.Classify(new ReceiptExtractionException(code, message, provider, status, retryAfter: retryAfter, providerErrorType: type), false, Limit);

    [Theory]
    [InlineData(30, "yli 1 minuuttia")]
    public void AnOverallTimeoutNamesWholeMinutes(int seconds, string text)
    {
        // A 30-second limit is worded as 1 minute, so a limit under a minute still names one whole
        // minute.
        var failure = ExtractionErrorClassifier.Classify(new Exception(), true, TimeSpan.FromSeconds(seconds));
        Assert.Equal("TIMEOUT_TOTAL", failure.Code);
        Assert.Contains(text, failure.UserMessage);
    }

    [Fact]
    public void TheMostSpecificCauseInTheChainDecides()
    {
        var license = new GartaRoLicenseException("license_expired", 403, "Lisenssi on vanhentunut");
        var quota = new AiQuotaExceededException("2026-03", 50, 50, LicenseTier.Basic);
        // The quota sits under the first inner exception and the license under the second, so the
        // license winning shows that position in the chain does not decide.
        var chain = new AggregateException(new HttpRequestException("x", quota), new InvalidOperationException("y", license));

        var failure = ExtractionErrorClassifier.Classify(chain, false, Limit);
        Assert.Equal(("LICENSE", true, StatusSeverity.Warning), (failure.Code, failure.IsLicenseProblem, failure.Severity));
        Assert.Equal("Lisenssi on vanhentunut. Täytä tiedot käsin.", failure.UserMessage);

        Assert.Equal("QUOTA", ExtractionErrorClassifier.Classify(new HttpRequestException("x", quota), false, Limit).Code);
        // An HttpRequestException counts even when it is only the inner cause; a
        // TaskCanceledException with the flag off is a plain timeout, not TIMEOUT_TOTAL.
        Assert.Equal("NETWORK", ExtractionErrorClassifier.Classify(new Exception("x", new HttpRequestException()), false, Limit).Code);
        Assert.Equal("TIMEOUT", ExtractionErrorClassifier.Classify(new TaskCanceledException(), false, Limit).Code);
        Assert.Equal("UNEXPECTED", ExtractionErrorClassifier.Classify(new FormatException(), false, Limit).Code);
    }

    [Fact]
    public void EndpointRefusalsKeepTheServiceWordingWithOneManualHint()
    {
        // The service code is upper-cased behind a GARTARO_ prefix, and the service's own sentence
        // gets a full stop and the hint appended.
        var unavailable = ExtractionErrorClassifier.Classify(new GartaRoExtractionException("ai_unavailable", 503, "Palvelu on tauolla"), false, Limit);
        Assert.Equal(("GARTARO_AI_UNAVAILABLE", StatusSeverity.Informational), (unavailable.Code, unavailable.Severity));
        Assert.Equal("Palvelu on tauolla. Täytä tiedot käsin.", unavailable.UserMessage);

        // This message already ends in the hint, with an exclamation mark, so nothing is appended;
        // this other service code gives a Warning.
        var other = ExtractionErrorClassifier.Classify(new GartaRoExtractionException("pdf_rejected", 422, "Täytä tiedot käsin!"), false, Limit);
        Assert.Equal(("GARTARO_PDF_REJECTED", StatusSeverity.Warning, "Täytä tiedot käsin!"), (other.Code, other.Severity, other.UserMessage));
    }

    [Theory]
    [InlineData("API_KEY_MISSING", null, null, "API_KEY_MISSING")]
    [InlineData("NETWORK_ERROR", null, null, "NETWORK")]
    [InlineData("HTTP_ERROR", 403, "billing_error", "BILLING")] // billing before authentication
    [InlineData("HTTP_ERROR", 403, null, "AUTH")]
    [InlineData("HTTP_ERROR", 429, null, "RATE_LIMIT")]
    [InlineData("HTTP_ERROR", 529, null, "SERVICE_BUSY")]
    [InlineData("HTTP_ERROR", 404, null, "HTTP_404")]
    [InlineData("SOMETHING_NEW", 404, null, "SOMETHING_NEW")]
    [InlineData(" ", null, null, "EXTRACTION_FAILED")]
    public void ProviderFailuresMapToWhatTheUserCanDo(string code, int? status, string? type, string expected)
    {
        // Every mapped code keeps the same opening phrase and closing hint; a blank code falls
        // back to EXTRACTION_FAILED, and an unknown code is kept as given even when a status is
        // present.
        var failure = Extraction(code, status, type);
        Assert.Equal(expected, failure.Code);
        Assert.StartsWith("Kuitin tietoja ei saatu luettua automaattisesti: ", failure.UserMessage);
        Assert.EndsWith(" Täytä tiedot käsin.", failure.UserMessage);
    }

    [Fact]
    public void MessagesNameTheProviderAndTheWait()
    {
        Assert.Contains("Moonshot-tilisi saldo on loppu", Extraction("HTTP_ERROR", 400, provider: "moonshot", message: "Your credit balance is too low").UserMessage);
        // A 2.1-second retry-after is rounded up to 3 seconds, while a zero wait gives the unnamed
        // short-wait wording instead of 0 seconds.
        Assert.Contains("Odota 3 sekuntia", Extraction("HTTP_ERROR", 429, retryAfter: TimeSpan.FromSeconds(2.1)).UserMessage);
        Assert.Contains("Odota hetki", Extraction("HTTP_ERROR", 429, retryAfter: TimeSpan.Zero).UserMessage);
        // AI_DISABLED uses the provider message as it stands plus the hint, without the common
        // opening phrase, and is only Informational.
        var disabled = Extraction("AI_DISABLED", message: "Tekoäly on pois käytöstä");
        Assert.Equal((StatusSeverity.Informational, "Tekoäly on pois käytöstä. Täytä tiedot käsin."), (disabled.Severity, disabled.UserMessage));
        Assert.Equal(StatusSeverity.Error, Extraction("PDF_NOT_FOUND").Severity);
    }
}

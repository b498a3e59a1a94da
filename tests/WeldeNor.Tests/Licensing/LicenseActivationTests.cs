/*
 * Tests LicenseActivationClient against ServiceStub. The client posts the key, device, business
 * ID, company details and an optional code as JSON. It turns the HTTP status and the error body
 * into an ActivationResult with an outcome, a message and sometimes a field to fix. Transport
 * failures and unreadable answers are expected to come back as the Unavailable outcome rather than
 * as exceptions. ActivationCode's six-digit rule is checked on its own.
 */
using System.Net;
using System.Text.Json;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Tests.Licensing;

public class LicenseActivationTests
{
    /// <summary>
    /// Every request uses a freshly generated key and the same business ID and company; only the
    /// code varies between tests.
    /// </summary>
    private static ActivationRequest Request(string? code = null) => new(
        LicenseKey.Generate(),
        "1234567-1",
        new ActivationCompany("Testi Oy", "Katu 1", "00100", "Helsinki", "testi@example.com", "0401234567"),
        code);

    [Fact]
    public async Task Activation_answered_by_the_service_is_a_success_with_the_company()
    {
        // The company name in the answer contains a CR LF pair. The expected message shows it
        // collapsed to one space, with the sponsor's name placed first and joined by a dash.
        var service = ServiceStub.Json(HttpStatusCode.OK, """{"result":"activated","company":"Testi\r\nOy","sponsor":{"name":"Tilitoimisto"}}""");
        var client = new LicenseActivationClient(service.Client(), new Uri(ServiceStub.BaseUri, "api/weldenor/activate"), TestData.Device);

        var result = await client.ActivateAsync(Request("123 456"));

        Assert.True(result.IsSuccess);
        Assert.Equal("Lisenssi: Tilitoimisto – Testi Oy", result.Message);
        var sent = JsonDocument.Parse(service.LastBody).RootElement;
        Assert.Equal(TestData.Device, sent.GetProperty("device").GetString());
        Assert.Equal("1234567-1", sent.GetProperty("businessId").GetString());
        // The code was typed as "123 456"; the space is removed before sending.
        Assert.Equal("123456", sent.GetProperty("code").GetString());
        Assert.Equal("Testi Oy", sent.GetProperty("company").GetProperty("name").GetString());
    }

    /// <summary>
    /// Each row pairs a status and a body with the expected outcome and field. Two 400s are told
    /// apart by their error code, so wrong_code and invalid_request map differently. An OK answer
    /// with an unknown result and a 502 with an HTML body both count as Unavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", ActivationOutcome.UnknownKey, null)]
    [InlineData(HttpStatusCode.Conflict, """{"error":"business_id_mismatch"}""", ActivationOutcome.BusinessIdMismatch, null)]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"wrong_code","attemptsLeft":2}""", ActivationOutcome.WrongCode, ActivationField.Code)]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_request","field":"postalCode"}""", ActivationOutcome.Rejected, ActivationField.PostalCode)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"details_required"}""", ActivationOutcome.DetailsRequired, null)]
    [InlineData(HttpStatusCode.TooManyRequests, "", ActivationOutcome.RateLimited, null)]
    [InlineData(HttpStatusCode.BadGateway, "<html>", ActivationOutcome.Unavailable, null)]
    [InlineData(HttpStatusCode.OK, """{"result":"maybe"}""", ActivationOutcome.Unavailable, null)]
    public async Task Refused_activation_keeps_its_reason_and_field(HttpStatusCode status, string body, ActivationOutcome outcome, ActivationField? field)
    {
        var client = new LicenseActivationClient(ServiceStub.Json(status, body).Client(), ServiceStub.BaseUri, TestData.Device);

        var result = await client.ActivateAsync(Request());

        Assert.False(result.IsSuccess);
        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(field, result.Field);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public async Task Wrong_code_on_the_last_attempt_says_the_code_is_locked()
    {
        var client = new LicenseActivationClient(
            ServiceStub.Json(HttpStatusCode.BadRequest, """{"error":"wrong_code","attemptsLeft":-1}""").Client(), ServiceStub.BaseUri, TestData.Device);

        var result = await client.ActivateAsync(Request());

        // An attemptsLeft of -1 is expected to be reported as 0, and the message becomes
        // NowLockedMessage rather than a generic wrong-code text.
        Assert.Equal(0, result.AttemptsLeft);
        Assert.Equal(ActivationCode.NowLockedMessage, result.Message);
    }

    [Fact]
    public async Task Unreachable_service_is_a_result_not_an_exception()
    {
        // The stub throws HttpRequestException on every send, so this shows that ActivateAsync
        // absorbs the failure into an outcome.
        var client = new LicenseActivationClient(ServiceStub.Offline().Client(), ServiceStub.BaseUri, TestData.Device);

        var result = await client.ActivateAsync(Request());

        Assert.Equal(ActivationOutcome.Unavailable, result.Outcome);
    }

    /// <summary>
    /// Dashes are dropped, five digits fail, and full-width digits are refused even though Unicode
    /// treats them as digits. On failure the out value is expected to be an empty string.
    /// </summary>
    [Theory]
    [InlineData("123-456", true, "123456")]
    [InlineData("12345", false, "")]
    [InlineData("１２３４５６", false, "")]
    public void Activation_code_is_six_ascii_digits(string typed, bool valid, string code)
    {
        Assert.Equal(valid, ActivationCode.TryNormalize(typed, out var normalized));
        Assert.Equal(code, normalized);
    }
}

/*
 * Tests InvitationClient.LookupAsync. It asks the service whether a licence key has a prepared
 * invitation and reports an outcome together with whether the installer should use the classic
 * form. The first test passes the found invitation through ToActivationRequest and
 * LicenseActivationClient to show that the business ID and code carry over. Status and body pairs
 * are mapped case by case, and keys of the wrong shape are refused before any request is made.
 */
using System.Net;
using System.Text.Json;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Tests.Licensing;

namespace WeldeNor.Tests.Onboarding;

public class InvitationLookupTests
{
    private static readonly string Key = LicenseKey.Generate();

    private static InvitationClient Client(ServiceStub service) =>
        new(service.Client(), new Uri(ServiceStub.BaseUri, "api/weldenor/invitation"), TestData.Device);

    [Fact]
    public async Task Prepared_invitation_is_found_and_activated_with_its_business_id()
    {
        var lookup = await Client(ServiceStub.Json(HttpStatusCode.OK,
            """{"state":"prepared","company":"Testi Oy","businessId":"1234567-1","sponsor":{"name":"Tilitoimisto"},"procountor":"ready","enrollUntil":"2026-02-01","codeRequired":true}"""))
            .LookupAsync(Key.ToLowerInvariant());

        Assert.Equal(InvitationOutcome.Found, lookup.Outcome);
        Assert.False(lookup.UseClassicForm);
        var info = lookup.Info!;
        Assert.True(info.IsPrepared);
        Assert.Equal(InvitationProcountor.Ready, info.Procountor);
        // The enrollUntil day itself is still open; the day after it is closed.
        Assert.False(info.IsEnrollmentClosed(new DateOnly(2026, 2, 1)));
        Assert.True(info.IsEnrollmentClosed(new DateOnly(2026, 2, 2)));

        var activation = ServiceStub.Json(HttpStatusCode.OK, """{"result":"activated","company":"Testi Oy"}""");
        var result = await new LicenseActivationClient(activation.Client(), ServiceStub.BaseUri, TestData.Device)
            .ActivateAsync(info.ToActivationRequest(Key, "654 321")!);

        Assert.True(result.IsSuccess);
        var sent = JsonDocument.Parse(activation.LastBody).RootElement;
        Assert.Equal("1234567-1", sent.GetProperty("businessId").GetString());
        Assert.Equal("654321", sent.GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.Null, sent.GetProperty("company").ValueKind);
    }

    /// <summary>
    /// The two 404s differ by body: an unknown_license error means UnknownKey, and an empty body
    /// means NotSupported. A prepared answer that lacks company details still counts as Found but
    /// uses the classic form, and an unrecognised state is treated as Unavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"error":"unknown_license"}""", InvitationOutcome.UnknownKey, true)]
    [InlineData(HttpStatusCode.NotFound, "", InvitationOutcome.NotSupported, true)]
    [InlineData(HttpStatusCode.Forbidden, "", InvitationOutcome.LicenseInactive, true)]
    [InlineData(HttpStatusCode.TooManyRequests, "", InvitationOutcome.RateLimited, false)]
    [InlineData(HttpStatusCode.InternalServerError, "", InvitationOutcome.Unavailable, false)]
    [InlineData(HttpStatusCode.OK, """{"state":"prepared","businessId":"1234567-2"}""", InvitationOutcome.Found, true)]
    [InlineData(HttpStatusCode.OK, """{"state":"sealed"}""", InvitationOutcome.Unavailable, false)]
    public async Task Lookup_answers_choose_the_form(HttpStatusCode status, string body, InvitationOutcome outcome, bool classic)
    {
        var lookup = await Client(ServiceStub.Json(status, body)).LookupAsync(Key);

        Assert.Equal(outcome, lookup.Outcome);
        Assert.Equal(classic, lookup.UseClassicForm);
    }

    [Fact]
    public async Task Mistyped_key_is_not_looked_up()
    {
        var service = ServiceStub.Json(HttpStatusCode.OK, "{}");

        // A key that fails the local format check is answered with InvalidRequest, and the stub
        // records no calls.
        var lookup = await Client(service).LookupAsync("P2A-12345-12345");

        Assert.Equal(InvitationOutcome.InvalidRequest, lookup.Outcome);
        Assert.Empty(service.Calls);
    }
}

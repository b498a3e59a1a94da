/*
 * Tests LicenseClient. It posts the key, device, a nonce and an optional ticket to the check
 * endpoint, verifies the signed answer with the product's public key and keeps nothing unverified
 * in its cache. An answer whose signature fails, or whose nonce differs from the one sent, does
 * not grant the paid tier. HTTP refusals map to licence states with the tier held at Free. The
 * helpers that build the signed text and normalise typed keys are checked separately.
 */
using System.Net;
using System.Text.Json;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Tests.Licensing;

public class LicenseClientTests
{
    /// <summary>
    /// One generated key is shared by every test in the class, so expected values are computed from
    /// it rather than written out.
    /// </summary>
    private static readonly string Key = LicenseKey.Generate();
    private const string PublicKey = PreparedConnectionClient.PublicKeyPem;

    /// <summary>
    /// xUnit creates a new instance for each test, and each instance gets a cache path under a
    /// fresh GUID folder, so one test's cached status cannot be read by another.
    /// </summary>
    private readonly string _cache = TestData.TempFile("license-status.json");

    /// <summary>
    /// The ticket delegate defaults to one returning null; only the first test supplies a ticket.
    /// </summary>
    private LicenseClient Client(ServiceStub service, Func<string?>? ticket = null) =>
        new(service.Client(), new Uri(ServiceStub.BaseUri, "api/licenses/weldenor/check"), TestData.Device, PublicKey, _cache, ticket ?? (() => null));

    /// <summary>An active paid answer for this request, signed with bytes the product's key does not accept.</summary>
    private static ServiceStub ActiveAnswer(Func<string, string>? nonce = null) => new((_, body) =>
    {
        // Reads the nonce the client sent and echoes it back, unless the nonce function replaces
        // it. This lets one stub answer either this request or, apparently, another one.
        var sent = JsonDocument.Parse(body).RootElement.GetProperty("nonce").GetString()!;
        return ServiceStub.Reply(HttpStatusCode.OK, JsonSerializer.Serialize(new
        {
            device = TestData.Device,
            nonce = nonce?.Invoke(sent) ?? sent,
            tier = "ai",
            status = "active",
            company = "Testi Oy",
            validUntil = "2099-12-31",
            vouchers = new { period = "2026-01", limit = 50, used = 3 },
            features = new[] { "expenseClaim" },
            @checked = "2026-01-15T10:00:00Z",
            signature = Convert.ToBase64String(new byte[64]),
        }));
    });

    [Fact]
    public async Task Check_sends_key_and_ticket_and_an_unsigned_paid_answer_does_not_pass()
    {
        var service = ActiveAnswer();
        var client = Client(service, () => "ticket-123");

        var status = await client.CheckAsync(Key, refresh: true);

        var sent = JsonDocument.Parse(service.LastBody).RootElement;
        Assert.Equal(LicenseKey.Normalize(Key), sent.GetProperty("license").GetString());
        Assert.Equal("ticket-123", sent.GetProperty("ticket").GetString());
        // The answer claims tier ai and status active. The failed signature leaves the effective
        // Tier at Free and grants no features, while LicensedTier still reports the claimed tier
        // and the message notes the answer was unverified.
        Assert.False(status.Verified);
        Assert.False(status.IsPaidActive);
        Assert.Equal(LicenseTier.Free, status.Tier);
        Assert.Equal(LicenseTier.AiIncluded, status.LicensedTier);
        Assert.False(status.HasFeature(LicenseFeatures.ExpenseClaim));
        Assert.EndsWith("(Varmentamaton vastaus.)", status.Message);
        // Nothing unverified is kept for later.
        Assert.Equal(LicenseState.NotChecked, client.GetCachedStatus(Key).State);
    }

    [Fact]
    public async Task Answer_for_another_request_is_not_read()
    {
        // Replacing the echoed nonce makes the answer belong to another request, so none of it is
        // read: the state stays NotChecked and no company is taken.
        var status = await Client(ActiveAnswer(_ => GartaRo.NewNonce())).CheckAsync(Key, refresh: true);

        Assert.Equal(LicenseState.NotChecked, status.State);
        Assert.Null(status.Company);
    }

    /// <summary>
    /// A 503 counts as not checked rather than as a refusal, but every row still expects the Free
    /// tier, a key on record and no paid access.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", LicenseState.Invalid)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"not_activated"}""", LicenseState.NeedsActivation)]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"license_expired"}""", LicenseState.Expired)]
    [InlineData(HttpStatusCode.ServiceUnavailable, """{"error":"busy"}""", LicenseState.NotChecked)]
    public async Task Refusals_take_the_licence_away(HttpStatusCode status, string body, LicenseState state)
    {
        var result = await Client(ServiceStub.Json(status, body)).CheckAsync(Key, refresh: true);

        Assert.Equal(state, result.State);
        Assert.Equal(LicenseTier.Free, result.Tier);
        Assert.True(result.HasKey);
        Assert.False(result.IsPaidActive);
    }

    [Fact]
    public async Task Unreachable_service_gives_a_not_checked_status()
    {
        // With no cached status, an unreachable service yields NotChecked, no check time and a
        // message saying the subscription could not be checked.
        var status = await Client(ServiceStub.Offline()).CheckAsync(Key, refresh: false);

        Assert.Equal(LicenseState.NotChecked, status.State);
        Assert.Null(status.CheckedAt);
        Assert.StartsWith("Tilausta ei voitu tarkistaa", status.Message);
    }

    [Fact]
    public async Task Malformed_key_is_refused_without_asking_the_service()
    {
        var service = ActiveAnswer();

        // A key of the wrong shape is refused locally as Invalid, so the stub records no calls.
        var status = await Client(service).CheckAsync("P2A-12345", refresh: true);

        Assert.Empty(service.Calls);
        Assert.Equal(LicenseState.Invalid, status.State);
    }

    [Fact]
    public void Signed_text_orders_features_and_leaves_empty_segments()
    {
        // The features are given as b then a, and several fields are null, to show how the signed
        // text orders and fills them.
        var answer = new LicenseAnswer("d", "n", "basic", "active", "Co", null,
            new VoucherQuota("2026-01", null, 1, null), ["b", "a"], null, "c", "s");

        // The signed text joins a product prefix, a version tag and the fields with '|', writes
        // null fields as empty segments and sorts the features into "a,b". Because of this, the
        // order of features in an answer does not change what is verified.
        Assert.Equal("WeldeNor|license-v2|d|n|basic|active||2026-01||a,b||c", answer.SignedText);
        Assert.False(LicenseClient.Verify(answer, PublicKey));
    }

    [Fact]
    public void Key_reads_typing_variants_and_refuses_a_changed_symbol()
    {
        var key = LicenseKey.Generate();
        // The key is retyped in lower case, with spaces in place of dashes and with l and o typed
        // for 1 and 0; all of these should normalise back to the generated key.
        var typed = key.ToLowerInvariant().Replace("-", " ").Replace('1', 'l').Replace('0', 'o');

        Assert.Equal(key, LicenseKey.Normalize(typed));
        // Flipping the last character between 0 and 1 must make Normalize return null, so a single
        // changed symbol is caught.
        Assert.Null(LicenseKey.Normalize(key[..^1] + (key[^1] == '0' ? '1' : '0')));
        Assert.Equal(LicenseTier.Free, LicenseKey.TierFor(null));
        Assert.Equal(LicenseTier.Paid, LicenseKey.TierFor(key));
    }
}

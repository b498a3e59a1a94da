/*
 * Tests VoucherClient. It reserves a voucher with the service before use, reports the outcome
 * afterwards, and publishes quota updates and licence problems through events. When the service
 * cannot be reached, it falls back to an offline reservation written to a local log. Offline
 * reservations are limited per month and allowed only while the last licence check is recent.
 * FlushOfflineAsync later sends that log, reuses the same nonce on a retry and discards entries
 * that are too old. A settable clock and a fixed free-tier status keep dates and limits
 * deterministic.
 */
using System.Net;
using System.Text.Json;
using WeldeNor.Core.Licensing;

namespace WeldeNor.Tests.Licensing;

public class VoucherClientTests
{
    /// <summary>
    /// The periods in the stub answers, such as 2026-01, match this instant's month, which is what
    /// makes the reservations usable.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 15, 10, 0, 0, TimeSpan.Zero);

    private readonly TestClock _clock = new(Now);
    private readonly string _offlineFile = TestData.TempFile("offline-vouchers.json");

    /// <summary>The free version, checked <paramref name="checkedAgo"/> ago.</summary>
    private static LicenseStatus FreeStatus(TimeSpan checkedAgo) => new(
        LicenseState.Active, LicenseTier.Free, LicenseTier.Free, false, null, null,
        new VoucherQuota("2026-01", 2, 0, 10, 10), [], true, Now - checkedAgo, false, TestData.Device, "");

    /// <summary>
    /// A fresh status is built on every call with the given check age, one day by default. The
    /// ticket delegate returns ticket-1, which the reservation body is expected to carry.
    /// </summary>
    private VoucherClient Client(ServiceStub service, TimeSpan? checkedAgo = null) => new(
        service.Client(), TestData.Device, () => FreeStatus(checkedAgo ?? TimeSpan.FromDays(1)), () => "", () => "ticket-1",
        _offlineFile, ServiceStub.BaseUri, _clock);

    private static string Path(HttpRequestMessage request) => request.RequestUri!.AbsolutePath;

    [Fact]
    public async Task Reservation_answered_by_the_service_is_reported_with_its_outcome()
    {
        // The stub answers the /result report with used 4 and any other path with reservation r-1
        // and used 3, so the published quota shows which answer was processed last.
        var service = new ServiceStub((request, _) => ServiceStub.Reply(HttpStatusCode.OK, Path(request).EndsWith("/result")
            ? """{"vouchers":{"period":"2026-01","used":4,"limit":2,"initialRemaining":5}}"""
            : """{"reservation":"r-1","vouchers":{"period":"2026-01","used":3,"limit":2,"initialRemaining":6}}"""));
        var client = Client(service);
        VoucherQuota? published = null;
        client.QuotaUpdated += (_, quota) => published = quota;

        var reservation = await client.ReserveAsync(VoucherKind.ExpenseClaim);
        await client.ReportAsync(reservation, ok: false, error: "Procountor 500: kaatui!");

        Assert.Equal(VoucherReservationMode.Service, reservation.Mode);
        Assert.Equal("r-1", reservation.Id);
        var reserve = JsonDocument.Parse(service.Calls[0].Body).RootElement;
        Assert.Equal("expense_claim", reserve.GetProperty("kind").GetString());
        Assert.Equal("2026-01", reserve.GetProperty("period").GetString());
        Assert.Equal("ticket-1", reserve.GetProperty("ticket").GetString());
        // The ticket travels in the JSON body, and the request carries no Authorization header.
        Assert.Null(service.Calls[0].Request.Headers.Authorization);
        var report = JsonDocument.Parse(service.Calls[1].Body).RootElement;
        Assert.Equal("/api/weldenor/voucher/result", Path(service.Calls[1].Request));
        Assert.Equal("r-1", report.GetProperty("reservation").GetString());
        Assert.Equal("failed", report.GetProperty("outcome").GetString());
        // The error text is sent with the spaces and the exclamation mark removed, while letters,
        // digits and the colon remain.
        Assert.Equal("Procountor500:kaatui", report.GetProperty("error").GetString());
        // published holds the last quota raised through QuotaUpdated, the one from the report
        // answer.
        Assert.Equal(4, published!.Used);
    }

    [Fact]
    public async Task Full_quota_refuses_with_the_free_version_message()
    {
        // A 402 with voucher_quota_exceeded becomes an exception carrying the tier and a message
        // built from initialTotal 10 and limit 2. LastQuota still takes used 2 from the refusal
        // body.
        var client = Client(ServiceStub.Json(HttpStatusCode.PaymentRequired,
            """{"error":"voucher_quota_exceeded","vouchers":{"period":"2026-01","used":2,"limit":2,"initialRemaining":0,"initialTotal":10}}"""));

        var refused = await Assert.ThrowsAsync<VoucherQuotaExceededException>(() => client.ReserveAsync(VoucherKind.Memo));

        Assert.Equal(LicenseTier.Free, refused.Tier);
        Assert.StartsWith("Ilmaisen version tositteet on käytetty: 10 aloitustositetta ja 2 tositetta kuukaudessa.", refused.Message);
        Assert.Equal(2, client.LastQuota!.Used);
    }

    [Theory]
    [InlineData(401, """{"error":"license_required"}""", "license_required")]
    [InlineData(403, """{"error":"raw_materials_ticket_required"}""", "raw_materials_ticket_required")]
    public async Task Licence_refusal_throws_and_asks_for_a_new_check(int status, string body, string code)
    {
        var client = Client(ServiceStub.Json((HttpStatusCode)status, body));
        var problems = 0;
        client.LicenseProblemDetected += (_, _) => problems++;

        var refused = await Assert.ThrowsAsync<VoucherLicenseException>(() => client.ReserveAsync(VoucherKind.Memo));

        Assert.Equal(code, refused.Code);
        Assert.Equal(1, problems);
    }

    [Theory]
    [InlineData("""{"reservation":"r-1","vouchers":{"period":"2025-12","used":1}}""")]
    [InlineData("""{"vouchers":{"period":"2026-01","used":1}}""")]
    [InlineData("""{"reservation":"r-1"}""")]
    public async Task Unusable_reservation_lets_the_voucher_through_without_an_id(string body)
    {
        var reservation = await Client(ServiceStub.Json(HttpStatusCode.OK, body)).ReserveAsync(VoucherKind.Memo);

        Assert.Equal(VoucherReservationMode.Unknown, reservation.Mode);
        Assert.Null(reservation.Id);
    }

    [Fact]
    public async Task Offline_voucher_is_logged_and_flushed_later_under_one_nonce()
    {
        // With the service unreachable, the reservation falls back to Offline mode, and a
        // successful report keeps the entry in the log to be sent later.
        var client = Client(ServiceStub.Offline());
        var reservation = await client.ReserveAsync(VoucherKind.Memo);
        await client.ReportAsync(reservation, ok: true);

        Assert.Equal(VoucherReservationMode.Offline, reservation.Mode);
        Assert.Equal(1, client.PendingOfflineCount);
        // The offline reservation is taken from the cached free quota: InitialRemaining goes from
        // 10 to 9.
        Assert.Equal(9, client.LastQuota!.InitialRemaining);

        // The first report is lost on the way; the retry must carry the same nonce.
        var attempts = 0;
        // The first send throws and the second returns an empty object. So the first flush reports
        // 0 sent and keeps the entry, and the second sends it with count 1 and empties the log.
        var service = new ServiceStub((_, _) => ++attempts == 1
            ? throw new HttpRequestException("lost")
            : ServiceStub.Reply(HttpStatusCode.OK, "{}"));
        var later = Client(service);

        Assert.Equal(0, await later.FlushOfflineAsync());
        Assert.Equal(1, await later.FlushOfflineAsync());

        var first = JsonDocument.Parse(service.Calls[0].Body).RootElement;
        var second = JsonDocument.Parse(service.Calls[1].Body).RootElement;
        Assert.Equal("/api/weldenor/voucher/offline", Path(service.Calls[1].Request));
        Assert.Equal(first.GetProperty("nonce").GetString(), second.GetProperty("nonce").GetString());
        Assert.Equal(1, second.GetProperty("count").GetInt32());
        Assert.Equal(0, later.PendingOfflineCount);
    }

    [Fact]
    public async Task Failed_offline_voucher_leaves_the_log()
    {
        var client = Client(ServiceStub.Offline());

        await client.ReportAsync(await client.ReserveAsync(VoucherKind.Memo), ok: false);

        // A voucher reported as failed is removed from the offline log instead of waiting to be
        // sent.
        Assert.Equal(0, client.PendingOfflineCount);
    }

    [Fact]
    public async Task Offline_vouchers_stop_at_the_monthly_limit_and_without_a_recent_check()
    {
        var client = Client(ServiceStub.Offline());
        // Fills the month up to MaxOfflinePerPeriod, so the next offline reservation is refused
        // with offline_limit.
        for (var i = 0; i < VoucherClient.MaxOfflinePerPeriod; i++)
        {
            await client.ReserveAsync(VoucherKind.Memo);
        }

        var limit = await Assert.ThrowsAsync<VoucherException>(() => client.ReserveAsync(VoucherKind.Memo));
        // This client shares the same offline file, which is already at the limit. Expecting
        // offline_license_too_old here shows that the check age is tested before the monthly
        // count.
        var stale = await Assert.ThrowsAsync<VoucherException>(
            () => Client(ServiceStub.Offline(), TimeSpan.FromDays(31)).ReserveAsync(VoucherKind.Memo));

        Assert.Equal("offline_limit", limit.Code);
        Assert.Equal("offline_license_too_old", stale.Code);
    }

    [Fact]
    public async Task Flush_drops_entries_older_than_the_previous_month_unsent()
    {
        await Client(ServiceStub.Offline()).ReserveAsync(VoucherKind.Memo);
        // Moving the clock two months ahead, from January to March, makes the January entry older
        // than the previous month, February.
        _clock.Now = Now.AddMonths(2);
        var service = ServiceStub.Json(HttpStatusCode.OK, "{}");

        // A check age of zero keeps the status recent, so the flush goes ahead, drops the old
        // entry without sending any request and leaves the log empty.
        var reported = await Client(service, TimeSpan.Zero).FlushOfflineAsync();

        Assert.Equal(0, reported);
        Assert.Empty(service.Calls);
        Assert.Equal(0, Client(service).PendingOfflineCount);
    }
}

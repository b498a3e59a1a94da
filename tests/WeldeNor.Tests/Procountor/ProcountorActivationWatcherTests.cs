/*
 * Tests ProcountorActivationWatcher against a ServiceStub. The stub answers the activation start
 * with a fixed sealed start, and every status poll with the status and body the test chooses. The
 * watcher gets its service, stored link and clock through delegates over the fields _stored and
 * _now. A second watcher on the same fields therefore acts as a restart, and moving _now ages the
 * link. _statusCalls counts only polls, which lets tests prove that the service was not asked.
 */
using System.Net;
using WeldeNor.Core.Licensing;
using WeldeNor.Procountor;
using WeldeNor.Tests.Licensing;

namespace WeldeNor.Tests.Procountor;

public class ProcountorActivationWatcherTests
{
    private const string StartUrl = "https://service.test/api/weldenor/procountor/activation";
    private const string StatusUrl = StartUrl + "/status";
    private const string Started = """
        {"activationId":"act_0123456789abcdefghijkl","pollSecret":"sec_0123456789abcdefghijkl","activationUrl":"https://pts.procountor.com/activate?code=1","expiresIn":3600,"sealed":true}
        """;

    /// <summary>
    /// A fixed clock read by both the activation client and the watcher. Tests move it forward to
    /// reach expiry.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 15, 10, 0, 0, TimeSpan.Zero);
    private string? _stored;
    private int _statusCalls;

    /// <summary>The activation service as the test answers it: the start, then every status poll.</summary>
    private GartaRoProcountorActivationClient Service(HttpStatusCode status, string answer)
    {
        var handler = new ServiceStub((request, _) =>
        {
            // Only a request to the exact status URL counts as a poll. Any other request is taken
            // as the start and gets Started with a 200.
            var poll = request.RequestUri!.AbsoluteUri == StatusUrl;
            _statusCalls += poll ? 1 : 0;
            return ServiceStub.Reply(poll ? status : HttpStatusCode.OK, poll ? answer : Started);
        });
        return new GartaRoProcountorActivationClient(new HttpClient(handler), new Uri(StartUrl), new Uri(StatusUrl),
            () => GartaRo.Sha256Hex("test-device"), () => "", "1.0", () => _now);
    }

    private ProcountorActivationWatcher Watcher(IProcountorActivationService service)
        => new(() => service, () => _stored, value => _stored = value, () => _now);

    private async Task<ProcountorActivationWatcher> BegunAsync(IProcountorActivationService service)
    {
        var watcher = Watcher(service);
        // Begin stores the link through the save delegate, and the later assertions read it back
        // from _stored.
        watcher.Begin(await service.StartSealedAsync("test", CancellationToken.None), requestApproval: true);
        return watcher;
    }

    /// <summary>
    /// A 503 keeps the link waiting just like a pending answer. A rejection trims the reason it was
    /// given. A 404 and an unexpected completed answer each end the link with their own message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"status":"pending"}""", "Waiting", null)]
    [InlineData(HttpStatusCode.ServiceUnavailable, """{"error":"busy"}""", "Waiting", null)]
    [InlineData(HttpStatusCode.OK, """{"status":"rejected","message":" Ei kiitos "}""", "Ended", "Procountor-yhdistäminen hylättiin. Syy: Ei kiitos")]
    [InlineData(HttpStatusCode.NotFound, "{}", "Ended", "Yhdistämistä ei enää löydy, tai se on vanhentunut. Aloita yhdistäminen uudelleen.")]
    [InlineData(HttpStatusCode.OK, """{"status":"completed"}""", "Ended", "Procountor-yhteyden muodostus epäonnistui: yhdistämispalvelu palautti tuntemattoman vastauksen. Päivitä WeldeNor uusimpaan versioon.")]
    public async Task Poll_follows_the_services_answer(HttpStatusCode status, string answer, string state, string? message)
    {
        var watcher = await BegunAsync(Service(status, answer));

        var result = await watcher.PollAsync(CancellationToken.None);

        Assert.Equal(Enum.Parse<ProcountorActivationWatchState>(state), result.State);
        Assert.Equal(message, result.Message);
        // The end message is kept on the watcher as well as being returned in the result.
        Assert.Equal(message, watcher.LastEndMessage);
        // A waiting link stays stored; an ended one is removed.
        Assert.Equal(message is null, watcher.IsWaiting);
        Assert.Equal(message is null, _stored is not null);
    }

    [Fact]
    public async Task Waiting_link_survives_a_restart_and_ends_without_a_poll_once_it_expires()
    {
        var service = Service(HttpStatusCode.OK, """{"status":"pending"}""");
        var first = await BegunAsync(service);
        await first.PollAsync(CancellationToken.None);

        // Built on the same _stored value, so it reads back the link the first watcher saved, with
        // the same activation id and seal keys.
        var restarted = Watcher(service);
        Assert.True(restarted.IsWaiting);
        Assert.Equal(first.Current!.Start.ActivationId, restarted.Current!.Start.ActivationId);
        Assert.Equal(first.Current.Start.SealKeys, restarted.Current.Start.SealKeys);

        // Setting the clock exactly to ExpiresAt is already enough for the link to count as
        // expired.
        _now = restarted.Current.Start.ExpiresAt;
        var result = await restarted.PollAsync(CancellationToken.None);

        Assert.Equal(ProcountorActivationWatchState.None, result.State);
        Assert.Equal("Procountor-yhdistämistä ei hyväksytty ajoissa. Aloita yhdistäminen uudelleen.", restarted.LastEndMessage);
        Assert.Null(_stored);
        // Still one poll, made by the first watcher. The expired link ends without asking the
        // service.
        Assert.Equal(1, _statusCalls);
    }

    [Fact]
    public async Task Nothing_is_polled_without_a_link_and_an_unreadable_stored_link_counts_as_none()
    {
        // Stored JSON that lacks fields the start answer carries is read as no link at all.
        _stored = """{"v":1,"activationId":"x","activationUrl":"https://example.com/"}""";
        var watcher = Watcher(Service(HttpStatusCode.OK, """{"status":"pending"}"""));

        var result = await watcher.PollAsync(CancellationToken.None);

        Assert.Equal(ProcountorActivationWatchState.None, result.State);
        Assert.False(watcher.IsWaiting);
        Assert.Equal(0, _statusCalls);
    }
}

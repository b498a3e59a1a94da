/*
 * Tests OnboardingCoordinator.RunAsync. It fetches a prepared connection for the licence through
 * an IPreparedConnectionSource, opens it, hands it to an apply callback and stores its fingerprint
 * as a mark so it is not offered again. The coordinator receives its licence facts, privacy
 * consent, apply step and mark storage as delegates, which these tests back with fields. A run is
 * skipped until privacy is accepted, keeps its waiting state through a passing failure, and
 * neither applies nor marks a connection that cannot be opened.
 */
using System.Net;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Tests.Licensing;

namespace WeldeNor.Tests.Onboarding;

public class OnboardingCoordinatorTests
{
    private static readonly string Key = LicenseKey.Generate();

    /// <summary>
    /// Returns the scripted answers in order, repeats the last one once they run out, and counts
    /// every fetch.
    /// </summary>
    private sealed class Source(params PreparedConnectionFetchResult[] answers) : IPreparedConnectionSource
    {
        public int Calls { get; private set; }

        public Task<PreparedConnectionFetchResult> FetchAsync(string licenseKey, CancellationToken ct = default) =>
            Task.FromResult(answers[Math.Min(Calls++, answers.Length - 1)]);
    }

    private readonly List<PreparedConnection> _applied = [];
    private string? _mark;
    private bool _privacy = true;

    /// <summary>
    /// The facts report a key and the sponsor name used in the waiting text. The apply callback
    /// records each connection and reports success, and the mark is read from and written to _mark.
    /// </summary>
    private OnboardingCoordinator Coordinator(IPreparedConnectionSource source) => new(
        () => new OnboardingLicenseFacts(true, Key, "Tilitoimisto"),
        () => false,
        () => _privacy,
        source,
        (connection, _) =>
        {
            _applied.Add(connection);
            return Task.FromResult(new OnboardingApplyResult(true, "Testi Oy", null));
        },
        () => _mark,
        mark => _mark = mark,
        _ => { });

    /// <summary>
    /// Statuses without a connection carry no payload; the null-forgiving operators only pass nulls
    /// into the non-nullable parameters.
    /// </summary>
    private static PreparedConnectionFetchResult Fetched(PreparedConnectionFetchStatus status, SealedConnection? connection = null) =>
        new(status, connection!, null!);

    [Fact]
    public async Task Run_with_the_service_client_stops_at_an_answer_that_does_not_verify()
    {
        // The answer carries only a device and a nonce and no signature, so the real client cannot
        // verify it. The run fails with the Unavailable text after one request and applies
        // nothing.
        var service = new ServiceStub((_, _) => ServiceStub.Reply(HttpStatusCode.OK, """{"device":"x","nonce":"y"}"""));
        var client = new PreparedConnectionClient(service.Client(), ServiceStub.BaseUri, PreparedConnectionClient.PublicKeyPem, TestData.Device);

        var result = await Coordinator(client).RunAsync(force: false);

        Assert.Single(service.Calls);
        Assert.Equal(OnboardingRunOutcome.Failed, result.Outcome);
        Assert.Equal(OnboardingText.Unavailable, result.StatusText);
        Assert.Empty(_applied);
    }

    [Fact]
    public async Task Waiting_for_the_sponsor_keeps_waiting_through_a_passing_failure()
    {
        // The scripted sequence is waiting for the sponsor, then a temporary failure, then no
        // connection at all.
        var coordinator = Coordinator(new Source(
            Fetched(PreparedConnectionFetchStatus.WaitingForSponsor),
            Fetched(PreparedConnectionFetchStatus.Unavailable),
            Fetched(PreparedConnectionFetchStatus.NoConnection)));

        var waiting = await coordinator.RunAsync(force: false);
        Assert.Equal(OnboardingRunOutcome.NotYetPrepared, waiting.Outcome);
        Assert.Equal(OnboardingText.Waiting("Tilitoimisto"), waiting.StatusText);
        Assert.True(coordinator.IsWaiting);

        // A failure after waiting leaves IsWaiting true; only NoConnection ends the wait, reported
        // as NoLongerOffered.
        Assert.Equal(OnboardingRunOutcome.Failed, (await coordinator.RunAsync(force: false)).Outcome);
        Assert.True(coordinator.IsWaiting);

        Assert.Equal(OnboardingRunOutcome.NoLongerOffered, (await coordinator.RunAsync(force: false)).Outcome);
        Assert.False(coordinator.IsWaiting);
    }

    [Fact]
    public async Task Connection_that_does_not_open_is_neither_applied_nor_marked()
    {
        // The sealed connection cannot be opened, so the run fails with the OpenFailed text and
        // leaves both the applied list and the mark empty.
        var result = await Coordinator(new Source(Fetched(PreparedConnectionFetchStatus.Connection, PreparedConnectionTests.Unopenable()))).RunAsync(force: true);

        Assert.Equal(OnboardingRunOutcome.Failed, result.Outcome);
        Assert.Equal(OnboardingText.OpenFailed, result.StatusText);
        Assert.Empty(_applied);
        Assert.Null(_mark);
    }

    [Fact]
    public async Task Connection_already_taken_into_use_is_not_offered_again_unless_asked()
    {
        var connection = PreparedConnectionTests.Unopenable();
        // Marking the fingerprint beforehand makes the automatic run report NoLongerOffered. The
        // forced run still tries the connection and fails to open it, and the mark is left
        // unchanged.
        _mark = connection.Fingerprint;
        var source = new Source(Fetched(PreparedConnectionFetchStatus.Connection, connection));

        var automatic = await Coordinator(source).RunAsync(force: false);
        var asked = await Coordinator(source).RunAsync(force: true);

        Assert.Equal(OnboardingRunOutcome.NoLongerOffered, automatic.Outcome);
        Assert.Equal(OnboardingRunOutcome.Failed, asked.Outcome);
        Assert.Equal(connection.Fingerprint, _mark);
    }

    [Fact]
    public async Task Nothing_is_fetched_before_the_privacy_notice_is_accepted()
    {
        // With privacy not accepted, even a forced run is Skipped and the source is never called.
        _privacy = false;
        var source = new Source(Fetched(PreparedConnectionFetchStatus.WaitingForSponsor));

        var result = await Coordinator(source).RunAsync(force: true);

        Assert.Equal(OnboardingRunOutcome.Skipped, result.Outcome);
        Assert.Equal(0, source.Calls);
    }
}

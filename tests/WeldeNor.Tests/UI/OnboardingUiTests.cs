/*
 * Checks OnboardingUi's decisions: which license facts onboarding receives, which Procountor
 * address a prepared environment uses, and when the prepared-setup section shows. It also covers
 * how the status line changes after an onboarding run, how activation messages join, which
 * invitation panel mode applies and which severity each outcome gets. StartupWarnings' Append and
 * RemoveConnectionWarning are checked alongside, because status-line results contain their lines.
 * Status lines are joined with Environment.NewLine, and later lines carry the Huom: prefix.
 */
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.UI;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class OnboardingUiTests
{
    private const string Hint = "Tulosta kuitti.";
    /// <summary>
    /// Paid, active facts with a key and no sponsor, used as the base case for the section tests.
    /// </summary>
    private static readonly OnboardingLicenseFacts Paid = new(true, "KEY", null);

    [Fact]
    public void OnlyAPaidActiveRealKeyIsPassedOnAndABlankSponsorIsNone()
    {
        // The sponsor name is padded, and the expected facts hold it trimmed.
        var paid = LicenseDisplayTests.Status(LicenseTier.Basic) with { Sponsor = new LicenseSponsor(" Tili Oy ", "", "") };
        Assert.Equal(new OnboardingLicenseFacts(true, "KEY", "Tili Oy"), OnboardingUi.LicenceFacts(paid, "KEY"));
        // A dev override with a blank sponsor passes on neither the paid flag, nor the key, nor a
        // sponsor.
        Assert.Equal(new OnboardingLicenseFacts(false, null, null), OnboardingUi.LicenceFacts(paid with { IsDevOverride = true, Sponsor = new LicenseSponsor(" ", "", "") }, "KEY"));
        Assert.False(OnboardingUi.LicenceFacts(paid, " ").PaidAndActive);
        Assert.False(OnboardingUi.LicenceFacts(LicenseDisplayTests.Status(LicenseTier.Free), "KEY").PaidAndActive);
    }

    /// <summary>
    /// A stored production address that differs only by a trailing slash is no change. Any other
    /// address, or one that is not Procountor's, is replaced. Only the test environment's address
    /// is stored; production leaves the stored value null.
    /// </summary>
    [Theory]
    [InlineData(PreparedConnectionEnvironment.Production, "https://api.procountor.com/", "https://api.procountor.com", false, null)]
    [InlineData(PreparedConnectionEnvironment.Production, OnboardingUi.TestBaseUrl, "https://api.procountor.com", true, null)]
    [InlineData(PreparedConnectionEnvironment.Test, "https://api.procountor.com", OnboardingUi.TestBaseUrl, true, OnboardingUi.TestBaseUrl)]
    [InlineData(PreparedConnectionEnvironment.Test, "http://evil.example", OnboardingUi.TestBaseUrl, true, OnboardingUi.TestBaseUrl)]
    public void ThePreparedEnvironmentReplacesOnlyAnotherOrInvalidAddress(PreparedConnectionEnvironment environment, string stored, string baseUrl, bool changes, string? storedValue)
        => Assert.Equal(new OnboardingEnvironmentChoice(baseUrl, changes, storedValue!), OnboardingUi.EnvironmentFor(environment, stored));

    [Theory]
    [InlineData(false, null, false, true)]
    [InlineData(true, null, false, false)] // a key exists already
    [InlineData(false, OnboardingRunOutcome.Applied, false, false)]
    [InlineData(false, OnboardingRunOutcome.Applied, true, true)] // waiting keeps the offer
    [InlineData(false, OnboardingRunOutcome.Failed, false, true)]
    public void ThePreparedSectionShowsUntilSomethingFinalHappens(bool hasKey, OnboardingRunOutcome? outcome, bool waiting, bool shows)
    {
        // Builds a last run result only when an outcome is given; null stands for no run yet.
        var last = outcome is { } o ? new OnboardingRunResult(o, null) : null;
        Assert.Equal(shows, OnboardingUi.ShowsPreparedSection(hasKey, Paid, last, waiting, false));
        // Without paid, active facts, the section is hidden in every one of these cases, even with
        // the last flag set.
        Assert.False(OnboardingUi.ShowsPreparedSection(hasKey, Paid with { PaidAndActive = false }, last, waiting, true));
    }

    [Fact]
    public void TheStatusLineReplacesTheOnboardingsOwnLineAndKeepsTheRest()
    {
        const string waiting = "Procountor-yhteys odottaa tilitoimistoasi.";
        const string applied = "Tili Oy on valmistellut WeldeNorin: Procountor-yhteys Yritys Oy on käytössä.";
        var current = "Kuitti luettu." + Environment.NewLine + "Huom: " + waiting;

        // The applied line takes the waiting line's place behind the same prefix, and the first
        // line stays.
        Assert.Equal("Kuitti luettu." + Environment.NewLine + "Huom: " + applied,
            OnboardingUi.StatusLine(current, new OnboardingRunResult(OnboardingRunOutcome.Applied, applied), Hint));
        // The same waiting line again, or a skipped run, changes nothing.
        Assert.Null(OnboardingUi.StatusLine(current, new OnboardingRunResult(OnboardingRunOutcome.NotYetPrepared, waiting), Hint));
        Assert.Null(OnboardingUi.StatusLine(current, new OnboardingRunResult(OnboardingRunOutcome.Skipped, "x"), Hint));
        // Once the waiting line goes, the setup lines come back; nothing left shows the hint.
        Assert.Equal(StartupWarnings.NoConnectionWarning,
            OnboardingUi.StatusLine(waiting, new OnboardingRunResult(OnboardingRunOutcome.Failed, null), Hint, [StartupWarnings.NoConnectionWarning]));
        // Null from StatusLine means the line is left as it is; when the waiting line was the only
        // line and no setup lines are given, the hint takes its place.
        Assert.Equal(Hint, OnboardingUi.StatusLine(waiting, new OnboardingRunResult(OnboardingRunOutcome.Failed, null), Hint));
    }

    [Fact]
    public void LoggingOnRemovesTheConnectionWarningsAndKeepsTheRest()
    {
        var problem = StartupWarnings.ProcountorProblemWarning("Yritystä ei löytynyt.", true);
        var current = StartupWarnings.Append("Kuitti luettu.", [StartupWarnings.NoConnectionWarning, problem, StartupWarnings.TransferHint]);

        // Both the no-connection warning and the Procountor problem warning are removed, while the
        // transfer hint stays under the prefix; when nothing is left, the hint is returned.
        Assert.Equal("Kuitti luettu." + Environment.NewLine + "Huom: " + StartupWarnings.TransferHint,
            StartupWarnings.RemoveConnectionWarning(current, Hint));
        Assert.Equal(Hint, StartupWarnings.RemoveConnectionWarning(StartupWarnings.NoConnectionWarning, Hint));
    }

    /// <summary>
    /// A missing full stop is added, and a status that already begins with the activation sentence
    /// replaces it rather than repeating it. Two sentences join with a space. With both empty, the
    /// Organisation case gives the prompt to connect Procountor in settings.
    /// </summary>
    [Theory]
    [InlineData("Lisenssi otettiin käyttöön", "", null, "Lisenssi otettiin käyttöön.")]
    [InlineData("Lisenssi otettiin käyttöön.", "Lisenssi otettiin käyttöön. Tervetuloa!", null, "Lisenssi otettiin käyttöön. Tervetuloa!")]
    [InlineData("Avain tallennettiin", "Procountor yhdistettiin", null, "Avain tallennettiin. Procountor yhdistettiin.")]
    [InlineData("", "", InvitationProcountor.Organisation, "Yhdistä seuraavaksi ohjelma yrityksesi Procountoriin kohdassa Asetukset → Procountor.")]
    public void ActivationMessageJoinsSentencesOnce(string activation, string status, InvitationProcountor? procountor, string expected)
        => Assert.Equal(expected, OnboardingUi.ActivationSuccessMessage(activation, status, procountor));

    [Fact]
    public void ThePanelFollowsThePreparedInvitationAndItsEnrolmentDate()
    {
        var today = new DateOnly(2026, 3, 2);
        var info = new InvitationInfo(InvitationState.Prepared, "Yritys Oy", "1234567-8", null, InvitationProcountor.Ready, today);
        var found = new InvitationLookupResult(InvitationOutcome.Found, info, "");

        // The invitation is Prepared and its date is today, so the panel is Prepared; the next day
        // enrolment is closed, and any other state, any other outcome or a null lookup gives
        // Classic.
        Assert.Equal(InvitationPanelMode.Prepared, OnboardingUi.PanelModeFor(found, today));
        Assert.Equal(InvitationPanelMode.EnrollmentClosed, OnboardingUi.PanelModeFor(found, today.AddDays(1)));
        Assert.Equal(InvitationPanelMode.Classic, OnboardingUi.PanelModeFor(found with { Info = info with { State = InvitationState.Unclaimed } }, today));
        Assert.Equal(InvitationPanelMode.Classic, OnboardingUi.PanelModeFor(found with { Outcome = InvitationOutcome.Unavailable }, today));
        Assert.Equal(InvitationPanelMode.Classic, OnboardingUi.PanelModeFor(null, today));
    }

    [Fact]
    public void SeveritiesTellSuccessFromSomethingToActOn()
    {
        Assert.Equal(StatusSeverity.Success, OnboardingUi.SeverityFor(OnboardingRunOutcome.Applied));
        Assert.Equal(StatusSeverity.Warning, OnboardingUi.SeverityFor(OnboardingRunOutcome.RequestRejected));
        Assert.Equal(StatusSeverity.Informational, OnboardingUi.SeverityFor(OnboardingRunOutcome.NotYetPrepared));
        // Waiting for company approval still counts as a successful activation, while an expired
        // activation needs action.
        Assert.Equal(StatusSeverity.Success, OnboardingUi.ActivationSeverity(ActivationOutcome.PendingCompanyApproval));
        Assert.Equal(StatusSeverity.Warning, OnboardingUi.ActivationSeverity(ActivationOutcome.Expired));
    }
}

/*
 * Exercises InvitationFlow, which turns an invitation lookup or a refused activation into what the
 * installer form shows: the next step, a notice kind and its text. A prepared invitation leads to
 * the confirm step unless its enrollment deadline has passed. Any other lookup either opens the
 * details form or keeps the user on the key page with the lookup's message. Activation failures
 * map to a notice kind and a field to focus. Smaller helpers validate the typed code, build the
 * closing and summary texts and shape the privacy sentence.
 */
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;
using WeldeNor.Installer;

namespace WeldeNor.Tests.Installer;

public class InvitationFlowTests
{
    /// <summary>
    /// A fixed date keeps the deadline cases deterministic, because every deadline in these tests
    /// is derived from it.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 3, 10);

    /// <summary>
    /// Builds a prepared invitation whose connection state defaults to Ready, with no deadline and
    /// no code; each test overrides only the argument it checks.
    /// </summary>
    private static InvitationInfo Prepared(InvitationProcountor procountor = InvitationProcountor.Ready,
        DateOnly? until = null, bool codeRequired = false) =>
        new(InvitationState.Prepared, "Esimerkki Oy", "1234567-8", "Tilitoimisto Laskuri", procountor, until, codeRequired);

    [Fact]
    public void PreparedInvitationLeadsToTheReadyPageWithItsConfirmationAndLicenceSentence()
    {
        var info = Prepared(InvitationProcountor.Pending);
        var form = InvitationFlow.ForForm(new InvitationLookupResult(InvitationOutcome.Found, info, null), Today);

        Assert.Equal(FormInvitationStep.Confirm, form.Step);
        Assert.Equal(InvitationNoticeKind.Info, form.Kind);
        // The expected text is the sponsor's confirmation line, a newline, the licence sentence
        // and, because the state is Pending, a sentence saying the sponsor is still finishing the
        // connection and the program will start using it once it is ready.
        Assert.Equal(
            "Tilitoimisto Laskuri on valmistellut WeldeNorin yritykselle Esimerkki Oy (1234567-8).\n" +
            "Lisenssi otetaan käyttöön asennuksen yhteydessä, ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. " +
            "Tilitoimistosi viimeistelee vielä Procountor-yhteyden; ohjelma ottaa sen käyttöön itse, kun se on valmis.",
            form.Text);
    }

    [Fact]
    public void ClosedEnrollmentKeepsTheKeyPageWithAWarningEvenForAPreparedInvitation()
    {
        // A deadline of yesterday counts as closed, so even a prepared invitation keeps the user
        // on the key page and shows the invitation's own closed text as a warning.
        var info = Prepared(until: Today.AddDays(-1));
        var form = InvitationFlow.ForForm(new InvitationLookupResult(InvitationOutcome.Found, info, null), Today);

        Assert.Equal(FormInvitationStep.StayOnKey, form.Step);
        Assert.Equal(InvitationNoticeKind.Warning, form.Kind);
        Assert.Equal(info.EnrollmentClosedText, form.Text);
        // The last day itself is still open.
        Assert.Equal(FormInvitationStep.Confirm,
            InvitationFlow.ForForm(new InvitationLookupResult(InvitationOutcome.Found, Prepared(until: Today), null), Today).Step);
    }

    [Fact]
    public void WithoutAPreparedInvitationTheClassicFormOpensOrTheLookUpErrorStays()
    {
        var notSupported = new InvitationLookupResult(InvitationOutcome.NotSupported, null, "ei tuettu");
        // NotSupported falls back to the details form with no notice text, so the lookup's message
        // is dropped; Unavailable keeps the key page and shows that message as an error.
        Assert.Equal(new FormInvitation(FormInvitationStep.Details, InvitationNoticeKind.Info, null),
            InvitationFlow.ForForm(notSupported, Today));

        var unavailable = new InvitationLookupResult(InvitationOutcome.Unavailable, null, "Ei yhteyttä.");
        Assert.Equal(new FormInvitation(FormInvitationStep.StayOnKey, InvitationNoticeKind.Error, "Ei yhteyttä."),
            InvitationFlow.ForForm(unavailable, Today));
    }

    /// <summary>
    /// Each row gives the outcome, the expected notice kind by name (null means it is derived from
    /// IsCodeProblem) and the field to focus. The result's own Field is set to Email, and no row
    /// expects Email, which shows that the focus is chosen from the outcome rather than copied from
    /// the result.
    /// </summary>
    [Theory]
    [InlineData(ActivationOutcome.DetailsRequired, nameof(InvitationNoticeKind.Warning), ActivationField.Name)]
    [InlineData(ActivationOutcome.BusinessIdMismatch, nameof(InvitationNoticeKind.Error), ActivationField.BusinessId)]
    [InlineData(ActivationOutcome.WrongCode, null, ActivationField.Code)]
    [InlineData(ActivationOutcome.EnrollmentClosed, nameof(InvitationNoticeKind.Warning), null)]
    public void RefusedActivationPointsAtTheFieldToFix(ActivationOutcome outcome, string? kind, ActivationField? focus)
    {
        var result = new ActivationResult(outcome, "Ei onnistunut.") { Field = ActivationField.Email };
        var failure = InvitationFlow.ForActivationFailure(result);

        Assert.Equal(focus, failure.Focus);
        Assert.Equal("Ei onnistunut.", failure.Text);
        // A null kind follows the result's own code-problem rule.
        var expected = kind is null
            ? result.IsCodeProblem ? InvitationNoticeKind.Warning : InvitationNoticeKind.Error
            : Enum.Parse<InvitationNoticeKind>(kind);
        Assert.Equal(expected, failure.Kind);
    }

    [Fact]
    public void UnavailableServiceIsAnErrorThatOffersInstallingWithoutTheKey()
    {
        var failure = InvitationFlow.ForActivationFailure(new ActivationResult(ActivationOutcome.Unavailable, "Palvelu ei vastaa."));

        Assert.Equal(InvitationNoticeKind.Error, failure.Kind);
        // For Unavailable the service's message is followed by a single space and
        // LaterInSettingsText, which offers to install without the key and add it later.
        Assert.Equal("Palvelu ei vastaa. " + InvitationFlow.LaterInSettingsText, failure.Text);
    }

    /// <summary>
    /// With no code required, any text passes and no code comes out. With a code required, spaces
    /// are dropped, so "123 456" yields "123456", and an empty entry returns RequiredMessage as the
    /// error.
    /// </summary>
    [Theory]
    [InlineData(false, "abc", null, null)]
    [InlineData(true, "123 456", null, "123456")]
    [InlineData(true, "", ActivationCode.RequiredMessage, null)]
    public void CodeIsCheckedOnlyWhenTheInvitationRequiresOne(bool required, string typed, string? error, string? code)
    {
        Assert.Equal(error, InvitationFlow.ValidateCode(Prepared(codeRequired: required), typed, out var validated));
        Assert.Equal(code, validated);
    }

    /// <summary>
    /// None yields null, meaning no closing text is shown; the other two states each have their own
    /// sentence about what happens when the program opens.
    /// </summary>
    [Theory]
    [InlineData(InvitationProcountor.Ready, "Procountor-yhteys ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman.")]
    [InlineData(InvitationProcountor.Self, "Tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. Yhdistä sen jälkeen ohjelma yrityksesi Procountoriin: ohjelma opastaa siinä.")]
    [InlineData(InvitationProcountor.None, null)]
    public void DoneTextTellsWhatHappensWhenTheProgramOpens(InvitationProcountor procountor, string? expected) =>
        Assert.Equal(expected, InvitationFlow.DoneText(procountor));

    [Fact]
    public void ActivationSummaryEndsInOneFullStop()
    {
        // With a company the sentence ends right after the name, and without one it ends straight
        // after the base phrase, so the summary has exactly one full stop either way.
        Assert.Equal("Lisenssi otettu käyttöön: Esimerkki Oy.",
            InvitationFlow.ActivationSummary(new ActivationResult(ActivationOutcome.Activated, "") { Company = "Esimerkki Oy" }));
        Assert.Equal("Lisenssi otettu käyttöön.",
            InvitationFlow.ActivationSummary(new ActivationResult(ActivationOutcome.Activated, "")));
    }

    [Fact]
    public void ReadyPagePrivacyNamesTheCodeOnlyWhenOneIsSent()
    {
        Assert.Contains("käyttöönottokoodi", InvitationFlow.ConfirmPrivacyText(codeRequired: true));
        Assert.DoesNotContain("käyttöönottokoodi", InvitationFlow.ConfirmPrivacyText(codeRequired: false));
    }
}

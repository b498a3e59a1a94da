using System;
using WeldeNor.Core.Licensing;
using WeldeNor.Core.Onboarding;

namespace WeldeNor.Installer;

// ===========================================================================================
//  The invitation flow of the installer: turns what the key look-up and the licence
//  activation brought back into the page to show and the notice on it.
// ===========================================================================================

/// <summary>Which form page shows what the look-up brought, and the notice shown on it.</summary>
internal sealed record FormInvitation(
    FormInvitationStep Step,
    InvitationNoticeKind Kind,
    string? Text);

/// <summary>A failed activation: the notice kind, the text and the field to focus.</summary>
internal sealed record ActivationFailure(
    InvitationNoticeKind Kind,
    string Text,
    ActivationField? Focus);

internal static class InvitationFlow
{
    /// <summary>Installing without a key is possible; the key can be taken into use in the application's settings afterwards.</summary>
    public const string LaterInSettingsText =
        "Voit myös asentaa ilman avainta ja ottaa sen käyttöön myöhemmin ohjelman asetuksissa (Asetukset → Tilaus).";

    public const string CodeInClassicFormText =
        "Valitse Takaisin ja sitten Jatka, niin avain tarkistetaan uudelleen ja voit kirjoittaa koodin.";

    private const string PendingSentence =
        "Tilitoimistosi viimeistelee vielä Procountor-yhteyden; ohjelma ottaa sen käyttöön itse, kun se on valmis.";

    private const string SelfSentence =
        "Yhdistä sen jälkeen ohjelma yrityksesi Procountoriin: ohjelma opastaa siinä.";

    /// <summary>The notice of a found, prepared invitation: its confirmation text followed by the licence sentence.</summary>
    public static string PreparedText(InvitationInfo info)
        => info.ConfirmationText + "\n" + LicenceSentence(info.Procountor);

    /// <summary>The sentence about the licence and what happens when the application is opened.</summary>
    public static string LicenceSentence(InvitationProcountor procountor) => procountor switch
    {
        InvitationProcountor.Ready =>
            "Lisenssi otetaan käyttöön asennuksen yhteydessä, ja Procountor-yhteys ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman.",
        InvitationProcountor.Pending =>
            "Lisenssi otetaan käyttöön asennuksen yhteydessä, ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. " + PendingSentence,
        InvitationProcountor.Self =>
            "Lisenssi otetaan käyttöön asennuksen yhteydessä, ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. " + SelfSentence,
        _ => "Lisenssi otetaan käyttöön asennuksen yhteydessä.",
    };

    /// <summary>The sentence shown after installing: what happens once the application is opened.</summary>
    public static string? DoneText(InvitationProcountor? procountor) => procountor switch
    {
        InvitationProcountor.Ready => "Procountor-yhteys ja tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman.",
        InvitationProcountor.Pending => "Tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. " + PendingSentence,
        InvitationProcountor.Self => "Tiliöintiasetukset tulevat käyttöön, kun avaat ohjelman. " + SelfSentence,
        _ => null,
    };

    /// <summary>The notice on the key step about what the key service gets: the key and the device identifier.</summary>
    public static string KeyStepPrivacyText =>
        "Avain ja tämän tietokoneen laitetunniste lähetetään tarkistettavaksi Calnovan Oy:n p2a.example-palveluun. Tietosuojaseloste: https://p2a.example/weldenor/tietosuoja.";

    /// <summary>The ready page's notice about what gets sent when the licence is taken into use, naming the code too when one is required.</summary>
    public static string ConfirmPrivacyText(bool codeRequired)
        => (codeRequired
               ? "Lisenssin käyttöönotossa avain, käyttöönottokoodi ja tämän tietokoneen laitetunniste lähetetään Calnovan Oy:n p2a.example-palveluun. "
               : "Lisenssin käyttöönotossa avain ja tämän tietokoneen laitetunniste lähetetään Calnovan Oy:n p2a.example-palveluun. ")
           + "Tietosuojaseloste: https://p2a.example/weldenor/tietosuoja.";

    /// <summary>Checks the typed code when the invitation requires one; returns the error text, or null with the validated code.</summary>
    public static string? ValidateCode(InvitationInfo info, string? typed, out string? code)
    {
        code = null;
        // With no code required, a null error and a null code both mean success.
        if (!info.CodeRequired)
        {
            return null;
        }

        // The code is set only when validation passes, so a non-null code always means a validated
        // value.
        var error = ActivationCode.Validate(typed, out var validated);
        if (error is null)
        {
            code = validated;
        }

        return error;
    }

    /// <summary>The success message of an activation, ending with a full stop.</summary>
    public static string ActivationSummary(ActivationResult result)
    {
        // Trailing whitespace is trimmed first so "Done. " becomes "Done." and not "Done. .".
        var head = result.SuccessText.TrimEnd();
        if (!head.EndsWith('.'))
        {
            return head + ".";
        }

        return head;
    }

    /// <summary>The form page behind what the key look-up brought.</summary>
    public static FormInvitation ForForm(InvitationLookupResult result, DateOnly today)
    {
        // A closed enrollment is checked before IsPrepared, so a prepared invitation past its
        // window still stays on the key step with a warning.
        if (result.Outcome == InvitationOutcome.Found && result.Info is { } info)
        {
            if (info.IsEnrollmentClosed(today))
            {
                return new FormInvitation(FormInvitationStep.StayOnKey, InvitationNoticeKind.Warning, info.EnrollmentClosedText);
            }

            if (info.IsPrepared)
            {
                return new FormInvitation(FormInvitationStep.Confirm, InvitationNoticeKind.Info, PreparedText(info));
            }
        }

        // With no usable invitation, either the classic details form opens with no notice or the
        // user stays on the key step with the look-up message as an error.
        return result.UseClassicForm
            ? new FormInvitation(FormInvitationStep.Details, InvitationNoticeKind.Info, null)
            : new FormInvitation(FormInvitationStep.StayOnKey, InvitationNoticeKind.Error, result.Message);
    }

    /// <summary>Turns a failed activation into the notice kind, the text and the field to focus.</summary>
    public static ActivationFailure ForActivationFailure(ActivationResult result)
    {
        // Codes, missing details and closed enrollment are things the user can act on, so they are
        // warnings; everything else is shown as an error.
        var codeProblem = result.Outcome is ActivationOutcome.DetailsRequired or ActivationOutcome.EnrollmentClosed
                          || result.IsCodeProblem;
        var kind = codeProblem ? InvitationNoticeKind.Warning : InvitationNoticeKind.Error;

        // When the key service is unavailable, the user is told the key can be taken into use later.
        var text = result.Outcome == ActivationOutcome.Unavailable ? result.Message + " " + LaterInSettingsText : result.Message;

        // The cast gives the switch a nullable type so the EnrollmentClosed arm can return null.
        var focus = result.Outcome switch
        {
            ActivationOutcome.DetailsRequired => (ActivationField?)ActivationField.Name,
            ActivationOutcome.BusinessIdMismatch => ActivationField.BusinessId,
            ActivationOutcome.UnknownKey => ActivationField.Key,
            ActivationOutcome.EnrollmentClosed => null,
            ActivationOutcome.CodeRequired or ActivationOutcome.WrongCode or ActivationOutcome.CodeLocked => ActivationField.Code,
            _ => result.Field,
        };

        return new ActivationFailure(kind, text, focus);
    }
}

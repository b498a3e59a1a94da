namespace WeldeNor.Installer;

/// <summary>The form page the setup window moves to after the key look-up.</summary>
internal enum FormInvitationStep
{
    /// <summary>The key page stays open with a notice.</summary>
    StayOnKey,

    /// <summary>The ready page of a prepared invitation: its confirmation text and, when required, the code.</summary>
    Confirm,

    /// <summary>The classic form: the company's business ID and details.</summary>
    Details,
}

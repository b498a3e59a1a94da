namespace WeldeNor.UI.Main;

/// <summary>
/// The mode the Main page shows the "invitation to Procountor" panel in.
/// </summary>
public enum InvitationPanelMode
{
    /// <summary>
    /// The classic panel: letter and open-email-client buttons, with an expandable address list.
    /// </summary>
    Classic,

    /// <summary>
    /// The new panel of the Prepared enrollment mode: letter and open-in-Outlook buttons, with the
    /// addresses always visible.
    /// </summary>
    Prepared,

    /// <summary>The company already has an operational user, so no invitation is shown at all.</summary>
    EnrollmentClosed,

    /// <summary>The name the Subscription page uses for <see cref="Classic"/>.</summary>
    ClassicLicense = Classic,
}

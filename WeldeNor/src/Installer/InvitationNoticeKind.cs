namespace WeldeNor.Installer;

/// <summary>How a notice on the setup form is shown.</summary>
internal enum InvitationNoticeKind
{
    Info,
    Warning,
    Error,
}

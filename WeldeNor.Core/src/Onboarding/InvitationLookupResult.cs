namespace WeldeNor.Core.Onboarding;

/// <summary>The fields of a verified <c>/open/{code}</c> response the setup form uses.</summary>
/// <remarks>
/// The license key is deliberately absent: the invitation is the password. Everything that can be
/// proven without the code is pre-filled or shown as confirmation text, the code field asks for the
/// rest.
/// </remarks>
public sealed record InvitationInfo(
    InvitationState State,
    string? Company,
    string? BusinessId,
    string? SponsorName,
    InvitationProcountor Procountor,
    DateOnly? EnrollUntil,
    bool CodeRequired = false)
{
    /// <summary>The server prepared the connection itself.</summary>
    public bool IsPrepared => State == InvitationState.Prepared && BusinessId is not null;

    /// <summary>Notice only: the server still answers normally and will not stop an enrollment.</summary>
    /// <remarks>Both <paramref name="today"/> and <see cref="EnrollUntil"/> are dates with no time of day or offset, so the comparison is offset-free.</remarks>
    public bool IsEnrollmentClosed(DateOnly today) => EnrollUntil is { } until && today > until;

    /// <summary>Confirmation text naming the sponsor and the company.</summary>
    public string? ConfirmationText => IsPrepared
        ? InvitationText.Confirmation(SponsorName, Company, BusinessId!)
        : null;

    /// <summary><see cref="InvitationText.EnrollmentClosed(DateOnly?)"/> for this invitation.</summary>
    public string? EnrollmentClosedText => InvitationText.EnrollmentClosed(EnrollUntil);

    /// <summary>
    /// The PKV1 activation request for this invitation and license key.
    /// </summary>
    public Licensing.ActivationRequest? ToActivationRequest(string? licenseKey, string? code = null)
    {
        // Returns null unless the invitation is prepared with a business ID and the license key
        // normalizes.
        if (!IsPrepared || !Licensing.LicenseKey.TryNormalize(licenseKey, out var normalized))
        {
            return null;
        }

        // The company is left null, and an invalid or absent code is dropped to null rather than
        // failing the request.
        return new Licensing.ActivationRequest(
            normalized!,
            BusinessId,
            (Licensing.ActivationCompany?)null,
            Licensing.ActivationCode.TryNormalize(code, out var canonicalCode) ? canonicalCode : null);
    }
}

/// <summary>
/// Describes an invitation lookup result for the setup form and activation handling.
/// </summary>
public sealed record InvitationLookupResult(InvitationOutcome Outcome, InvitationInfo? Info, string? Message)
{
    /// <summary>An older Procountor does not know how to deliver this invitation.</summary>
    /// <remarks>
    /// <see cref="InvitationOutcome.AlreadyActivated"/> and <see cref="InvitationOutcome.Failed"/> route to Classic
    /// only because some Procountor versions fold the PKV1 "not supported" case into one of those
    /// outcomes.
    /// </remarks>
    public bool UseClassicForm => Outcome is InvitationOutcome.NotSupported or InvitationOutcome.AlreadyActivated or InvitationOutcome.Failed
        || Outcome == InvitationOutcome.Prepared && Info is { IsPrepared: false };
}

using WeldeNor.Core.Licensing;
namespace WeldeNor.Core.Onboarding;
/// <summary>
/// Kutsupalvelun kertomat tiedot lisenssin kutsusta.
/// </summary>
public sealed record InvitationInfo(InvitationState State, string? Company, string? BusinessId, string? SponsorName,
    InvitationProcountor Procountor, DateOnly? EnrollUntil, bool CodeRequired = false)
{
    /// <summary>Valmistellulla kutsulla on kelvollinen Y-tunnus.</summary>
    public bool IsPrepared => State == InvitationState.Prepared && BusinessId is not null;

    /// <summary>
    /// Käyttöönottoaika on ohi. Paikallinen kello voi olla pielessä; valtenor.ai tarkastaa lopuksi.
    /// </summary>
    public bool IsEnrollmentClosed(DateOnly today) => EnrollUntil is { } until && today > until;

    /// <summary>
    /// BusinessId is non-null here because IsPrepared checks it.
    /// </summary>
    public string? ConfirmationText => IsPrepared
        ? InvitationText.Confirmation(SponsorName, Company, BusinessId!) : null;

    /// <summary>Teksti, joka näytetään, kun käyttöönottoaika on päättynyt.</summary>
    public string EnrollmentClosedText => InvitationText.EnrollmentClosed(EnrollUntil);

    /// <summary>
    /// Aktivointipyyntö valmistellun kutsun Y-tunnuksella; null, jos kutsu ei ole valmisteltu
    /// tai avain ei ole oikeaa muotoa.
    /// </summary>
    public ActivationRequest? ToActivationRequest(string licenseKey, string? code = null)
    {
        // Null also covers a valid invitation whose key fails normalization. An invalid or missing
        // code is dropped silently rather than rejecting the request.
        if (!IsPrepared || !LicenseKey.TryNormalize(licenseKey, out var key)) return null;
        return new ActivationRequest(key, BusinessId!,
            Code: ActivationCode.TryNormalize(code, out var withCode) ? withCode : null);
    }
}

public enum InvitationState
{
    /// <summary>Kutsu on valmisteltu yritykselle.</summary>
    Prepared,
    /// <summary>Lisenssiä ei ole vielä otettu käyttöön.</summary>
    Unclaimed,
    /// <summary>Lisenssi on jo otettu käyttöön.</summary>
    Claimed,
}

/// <summary>
/// Procountor-yhteyden valmistelun tila kutsussa.
/// </summary>
public enum InvitationProcountor
{
    /// <summary>
    /// None is also the fallback for a missing or unknown value in the answer, not only an explicit
    /// one.
    /// </summary>
    None,
    Ready,
    Pending,
    Self,
    Organisation = Self,
}

/// <summary>
/// Kutsuhaun tulos: lopputulos, löydetyt tiedot ja käyttäjälle näytettävä viesti.
/// </summary>
public sealed record InvitationLookupResult(InvitationOutcome Outcome, InvitationInfo? Info, string Message)
{
    /// <summary>
    /// Käytetään tavallista aktivointilomaketta: kutsuhakua ei tueta, avainta ei tunnistettu,
    /// lisenssi ei ole voimassa tai löydetty kutsu ei ole valmisteltu.
    /// </summary>
    public bool UseClassicForm => Outcome is InvitationOutcome.NotSupported
        or InvitationOutcome.UnknownKey or InvitationOutcome.LicenseInactive
        || (Outcome == InvitationOutcome.Found && Info is { IsPrepared: false });
}

/// <summary>
/// Unavailable is the only outcome built from network failures and unreadable answers. RateLimited
/// and InvalidRequest keep the invitation flow, because UseClassicForm excludes them.
/// </summary>
public enum InvitationOutcome
{
    /// <summary>valtenor.ai vastasi, ja kutsun tiedot löytyivät.</summary>
    Found,
    /// <summary>Palvelin ei tue kutsuhakua.</summary>
    NotSupported,
    /// <summary>Liian monta yritystä.</summary>
    RateLimited,
    /// <summary>Pyyntö ei ollut oikeaa muotoa.</summary>
    InvalidRequest,
    /// <summary>Verkko- tai palvelinongelma, tai vastausta ei voitu lukea.</summary>
    Unavailable,
    /// <summary>Avainta ei tunneta.</summary>
    UnknownKey,
    /// <summary>Lisenssi ei ole aktiivinen (vanhentunut/irtisanottu).</summary>
    LicenseInactive,
}

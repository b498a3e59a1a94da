namespace WeldeNor.Core.Licensing;

/// <summary>
/// Lisenssin tila palvelun viimeisimmän vastauksen mukaan. Samalla tilalla voi olla useampi nimi.
/// </summary>
public enum LicenseState
{
    /// <summary>Lisenssiä ei ole tarkistettu.</summary>
    NotChecked,
    Active,
    Expired,
    Invalid,
    Revoked,
    DeviceLimit,
    /// <summary>Avain on tallennettu, mutta sitä ei ole otettu käyttöön tällä koneella.</summary>
    NotActivated,

    None = NotChecked,
    GraceNoLicense = NotChecked,
    Blocked = Revoked,
    NeedsActivation = NotActivated,
    ActivationNeedsInput = NotActivated,
    Missing = NotActivated,
}

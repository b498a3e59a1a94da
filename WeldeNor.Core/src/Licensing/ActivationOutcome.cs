namespace WeldeNor.Core.Licensing;

/// <summary>
/// Lisenssin aktivoinnin lopputulos. Samalla lopputuloksella voi olla useampi nimi, kun
/// asennusohjelma, asetukset ja käyttöönotto puhuvat siitä eri sanoin.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>Avain otettiin käyttöön tällä koneella.</summary>
    Activated,
    /// <summary>Avain oli jo käytössä tällä koneella.</summary>
    AlreadyActive,
    /// <summary>Aktivointi odottaa käsittelyä.</summary>
    Pending,
    /// <summary>Avainta ei ole vielä otettu käyttöön: yrityksen tiedot tarvitaan.</summary>
    DetailsRequired,
    /// <summary>Avainta ei tunnistettu.</summary>
    UnknownKey,
    /// <summary>Avain ei ole kelvollinen.</summary>
    KeyInvalid,
    /// <summary>Avain on jo otettu käyttöön toisella Y-tunnuksella.</summary>
    BusinessIdMismatch,
    /// <summary>Lisenssi on vanhentunut tai poistettu käytöstä.</summary>
    LicenseInactive,
    /// <summary>Käyttöönottoaika on päättynyt.</summary>
    EnrollmentClosed,
    /// <summary>Käyttöönottokoodi puuttuu.</summary>
    CodeRequired,
    /// <summary>Käyttöönottokoodi on väärä.</summary>
    WrongCode,
    /// <summary>Käyttöönottokoodi on lukittu.</summary>
    CodeLocked,
    /// <summary>Lisenssi on jo käytössä sallitulla määrällä koneita.</summary>
    DeviceLimit,
    /// <summary>Liian monta yritystä peräkkäin.</summary>
    RateLimited,
    /// <summary>Palvelu ei hyväksynyt lähetettyjä tietoja.</summary>
    Rejected,
    /// <summary>Palveluun ei saatu yhteyttä tai sen vastausta ei voitu lukea.</summary>
    Unavailable,
    /// <summary>Tämä kopio ei ole uusi.</summary>
    NotANewCopy,
    /// <summary>Aktivointi peruttiin.</summary>
    Cancelled,

    DeviceAdded = Activated,
    Adopted = Activated,
    AlreadyActivated = AlreadyActive,
    PendingCompanyApproval = Pending,
    KeyNotFound = UnknownKey,
    KeyRevoked = LicenseInactive,
    Expired = LicenseInactive,
    ClosedByIt = EnrollmentClosed,
    NoCopiesAvailable = DeviceLimit,
}

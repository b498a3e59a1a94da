namespace WeldeNor.Core.Licensing;

/// <summary>Miten tosite varattiin.</summary>
public enum VoucherReservationMode
{
    /// <summary>Kiintiö ohitettiin; mitään ei varattu eikä ilmoiteta.</summary>
    Skipped,
    /// <summary>Palvelu varasi tositteen; lopputulos ilmoitetaan palvelulle.</summary>
    Service,
    /// <summary>Tosite kirjattiin yhteydettömään pöytäkirjaan ja ilmoitetaan myöhemmin.</summary>
    Offline,
    /// <summary>Varauksen tulosta ei tiedetä; tosite saa syntyä ilman varaustunnusta.</summary>
    Unknown,
}

namespace WeldeNor.Core.Licensing;

/// <summary>Kuitin tunnistuksen lopputulos käyttötapahtumassa.</summary>
public enum ScanResult
{
    /// <summary>Kuitti tunnistettiin.</summary>
    Succeeded,
    /// <summary>Tunnistus epäonnistui; virhekoodi kertoo syyn.</summary>
    Failed,
}

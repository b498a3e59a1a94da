namespace WeldeNor.Core.Transfer;

/// <summary>Siirron lähetystapa.</summary>
public enum TransferMode
{
    /// <summary>Omalle toiselle koneelle: omat tiedot mukaan, kun ne valitaan.</summary>
    OwnDevice,
    /// <summary>Työkaverille: vastaanottajan omat tiedot säilyvät.</summary>
    Colleague,
    Complete = OwnDevice
}

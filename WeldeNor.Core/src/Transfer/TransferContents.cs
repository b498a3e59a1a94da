namespace WeldeNor.Core.Transfer;

/// <summary>Mitkä osat käyttäjä valitsi siirrettäviksi.</summary>
public sealed class TransferContents(bool license, bool procountor, bool ai, bool rules, bool personal)
{
    public bool License { get; } = license;
    public bool Procountor { get; } = procountor;
    public bool Ai { get; } = ai;
    public bool Rules { get; } = rules;
    /// <summary>Kululaskujen saaja, IBAN ja tunnetut kortit.</summary>
    public bool Personal { get; } = personal;
}

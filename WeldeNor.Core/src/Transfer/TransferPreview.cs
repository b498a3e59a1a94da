namespace WeldeNor.Core.Transfer;

/// <summary>Käyttäjälle näytettävä yhteenveto paketin tiedoista.</summary>
public sealed record TransferPreview(
    IReadOnlyList<string> Lines,
    string? SourceDescription);

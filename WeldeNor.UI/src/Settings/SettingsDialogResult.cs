namespace WeldeNor.UI.Settings;

/// <summary>
/// Asetusikkunan tulos: tallennettiinko, tuliko tekoälytunnistus juuri käyttöön ja muuttuiko
/// Procountor-yhteys.
/// </summary>
internal sealed record SettingsDialogResult(bool Saved, bool ExtractionBecameAvailable, bool ProcountorChanged);

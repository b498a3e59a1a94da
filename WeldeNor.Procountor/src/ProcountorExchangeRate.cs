namespace WeldeNor.Procountor;

/// <summary>
/// Procountorin päiväkurssi: montako valuutan yksikköä on yksi euro annettuna päivänä.
/// </summary>
/// <param name="Currency">ISO 4217 -koodi isoin kirjaimin.</param>
/// <param name="Day">Päivä, jolle Procountor kurssin antoi; voi poiketa pyydetystä.</param>
/// <param name="Rate">Kurssi EUR-pohjaisena.</param>
public sealed record ProcountorExchangeRate(string Currency, DateTime Day, decimal Rate);

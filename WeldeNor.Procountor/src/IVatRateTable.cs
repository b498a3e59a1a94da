namespace WeldeNor.Procountor;

/// <summary>
/// Ostopäivänä voimassa olevat ALV-kannat.
/// </summary>
internal interface IVatRateTable
{
    IReadOnlyList<decimal> GetRatesForDate(DateTime date);

    decimal GetGeneralRate(DateTime date);

    /// <summary>
    /// Snaps vatPercent to a rate valid on date; false when none is close enough.
    /// </summary>
    bool TrySnapToRate(decimal vatPercent, DateTime date, out decimal rate);
}

/*
 * Adapts the static FinnishVatRatesProvider to IVatRateTable, so code that takes the interface can
 * use the shared Instance while each call is forwarded unchanged.
 */
using WeldeNor.Core;

namespace WeldeNor.Procountor;

/// <summary>
/// Suomen arvonlisäverokannat päivämäärän mukaan; delegoi FinnishVatRatesProvider-luokalle.
/// </summary>
internal sealed class FinnishVatRateTable : IVatRateTable
{
    public static readonly FinnishVatRateTable Instance = new();

    public IReadOnlyList<decimal> GetRatesForDate(DateTime date) => FinnishVatRatesProvider.GetRatesForDate(date);

    public decimal GetGeneralRate(DateTime date) => FinnishVatRatesProvider.GetGeneralRate(date);

    /// <summary>
    /// The provider's success flag and the rate it writes pass straight back to the caller.
    /// </summary>
    public bool TrySnapToRate(decimal vatPercent, DateTime date, out decimal rate) =>
        FinnishVatRatesProvider.TrySnapToRate(vatPercent, date, out rate);
}

/*
 * Re-expresses receipt lines under a new VAT treatment while keeping what each line paid. Each
 * line's gross is computed under the old treatment, and the new net is that paid amount divided
 * back out at the new rate. The rebuilt lines then go to ReceiptRounding.ReconcileToPrintedTotal,
 * with the paid amounts serving as printed line grosses.
 */
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Jo jäsennettyjen rivien uudelleenlaskenta, kun verokäsittely muuttuu.
/// Rivien maksettu summa säilyy.
/// </summary>
public static class ReceiptVatTreatmentChange
{
    /// <summary>
    /// Laskee rivien nettosummat ja ALV-prosentit uuden verokäsittelyn mukaan ja
    /// sovittaa ne kuitin loppusummaan.
    /// </summary>
    public static IReadOnlyList<ReceiptLine> Recalculate(
        IReadOnlyList<ReceiptLine> lines,
        ReceiptVatTreatment from,
        ReceiptVatTreatment to,
        DateTime? purchaseDate,
        decimal? printedGrossTotal)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (to == ReceiptVatTreatment.Unknown || lines.Count == 0)
            return lines;
        // Without a purchase date, today's date selects the rates, and the time part is dropped.
        DateTime date = (purchaseDate ?? DateTime.Today).Date;

        // Paid amounts follow the old treatment, so a line that excluded VAT counts its net as
        // paid: a net of 10.00 moved to a 24 % domestic rate gets a new net of 8.06.
        var paid = lines.Select(line => (decimal?)ReceiptRounding.LineGross(
            line.Amount, line.VatPercent, from)).ToList();
        return ReceiptRounding.ReconcileToPrintedTotal(
            lines.Select((line, i) =>
            {
                // Only a domestic target keeps VAT, and every other target sets the rate to 0.
                decimal rate = to == ReceiptVatTreatment.Domestic
                    ? DomesticRate(line.VatPercent, date)
                    : 0m;
                return new ReceiptLine
                {
                    ExpenseTypeId = line.ExpenseTypeId,
                    ExpenseTypeName = line.ExpenseTypeName,
                    Amount = ReceiptRounding.NetFromGross(paid[i]!.Value, rate),
                    VatPercent = rate,
                    Description = line.Description,
                };
            })
            .ToList(),
            printedGrossTotal,
            to,
            null,
            paid);
    }

    /// <summary>
    /// A positive current rate becomes the provider's snapped rate when TrySnapToRate succeeds for
    /// the date. Otherwise, and for 0 %, the general rate of that date is used.
    /// </summary>
    private static decimal DomesticRate(decimal current, DateTime date)
        => current > 0 && FinnishVatRatesProvider.TrySnapToRate(current, date, out decimal rate)
            ? rate
            : FinnishVatRatesProvider.GetGeneralRate(date);
}

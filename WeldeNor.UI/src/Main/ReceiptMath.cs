/*
 * Wraps the shared receipt rounding and VAT helpers, and adds a check for whether a printed gross
 * total disagrees with the summed row grosses.
 */
using System;
using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.UI.Main;

public static class ReceiptMath
{
    public static decimal Round2(decimal value) => ReceiptRounding.Round2(value);

    public static bool PaidAmountExcludesVat(ReceiptVatTreatment treatment)
        => ReceiptRounding.PaidAmountExcludesVat(treatment);

    public static decimal LineGross(decimal net, decimal vatPercent, ReceiptVatTreatment treatment)
        => ReceiptRounding.LineGross(net, vatPercent, treatment);

    /// <summary>
    /// Allows two cents per three lines, with a floor of two cents: 6 lines gives 0.04, and 2 lines
    /// gives 0.02.
    /// </summary>
    public static decimal GrossMismatchTolerance(int lineCount)
        => 0.02m * Math.Max(1m, lineCount / 3m);

    /// <summary>
    /// A missing printed total or an empty receipt never counts as a mismatch.
    /// </summary>
    public static bool IsGrossMismatch(decimal? printedGrossTotal, decimal rowsGross, int lineCount)
        => printedGrossTotal is not null &&
           lineCount > 0 &&
           Math.Abs(printedGrossTotal.Value - rowsGross) > GrossMismatchTolerance(lineCount);
}

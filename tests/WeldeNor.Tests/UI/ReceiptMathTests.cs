/*
 * Checks ReceiptMath's rounding and tolerance rules: how far a printed gross total may stray from
 * the sum of the lines, how one line's gross is derived, and which VAT treatments leave VAT out of
 * the paid amount.
 */
using WeldeNor.Models;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class ReceiptMathTests
{
    /// <summary>
    /// Nine lines allow 9 / 3 × 0.02 = 0.06, while one line still gets the two-cent floor.
    /// </summary>
    [Theory]
    [InlineData(1, "0.02")]
    [InlineData(9, "0.06")]
    public void ToleranceIsTwoCentsPerThreeLinesAtLeastTwoCents(int lines, string tolerance)
        => Assert.Equal(decimal.Parse(tolerance, System.Globalization.CultureInfo.InvariantCulture), ReceiptMath.GrossMismatchTolerance(lines));

    /// <summary>
    /// The double inputs are cast to decimal; with one line, a 0.02 gap equals the tolerance and
    /// passes, while 0.03 is over it.
    /// </summary>
    [Theory]
    [InlineData(100.02, 100.00, 1, false)] // within tolerance
    [InlineData(100.03, 100.00, 1, true)]
    [InlineData(120.00, 100.00, 0, false)] // no lines: nothing to compare
    public void MismatchOnlyBeyondTheTolerance(double printed, double rows, int lines, bool mismatch)
        => Assert.Equal(mismatch, ReceiptMath.IsGrossMismatch((decimal)printed, (decimal)rows, lines));

    [Fact]
    public void NoPrintedTotalIsNeverAMismatch()
        => Assert.False(ReceiptMath.IsGrossMismatch(null, 123m, 3));

    /// <summary>
    /// 10.01 × 1.255 = 12.56255, which gives 12.56; 10.005 becoming 10.01 shows that midpoints are
    /// not rounded to even. Under reverse charge the gross equals the net.
    /// </summary>
    [Fact]
    public void GrossRoundsTheNetFirstAndReverseChargePaysTheNet()
    {
        // 10.005 is booked as 10.01, so the gross comes from 10.01.
        Assert.Equal(12.56m, ReceiptMath.LineGross(10.005m, 25.5m, ReceiptVatTreatment.Domestic));
        Assert.Equal(100m, ReceiptMath.LineGross(100m, 25.5m, ReceiptVatTreatment.NonEuReverseCharge));
        Assert.True(ReceiptMath.PaidAmountExcludesVat(ReceiptVatTreatment.OutsideEu));
        Assert.False(ReceiptMath.PaidAmountExcludesVat(ReceiptVatTreatment.EuReverseCharge));
    }
}

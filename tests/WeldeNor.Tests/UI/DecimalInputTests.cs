/*
 * Tests DecimalInput. TryParse accepts one decimal separator, comma or dot, an optional leading
 * sign including U+2212, surrounding spaces and a single trailing currency sign. It refuses
 * anything ambiguous and leaves 0. The Format methods write Finnish forms regardless of the
 * current culture.
 */
using System.Globalization;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class DecimalInputTests
{
    /// <summary>
    /// For example, " 12,50 € " is trimmed, loses its euro sign, and its comma is read as the
    /// decimal point, giving 12.50.
    /// </summary>
    [Theory]
    [InlineData("1971,12", "1971.12")]
    [InlineData(" 12,50 € ", "12.50")]
    [InlineData("−12,50", "-12.50")] // U+2212 minus
    [InlineData("-0.5", "-0.5")]
    public void ReadsCommaOrDotWithAnOptionalSign(string text, string expected)
    {
        Assert.True(DecimalInput.TryParse(text, out var value));
        Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), value);
    }

    /// <summary>
    /// In "5 %€" only the € is removed, the % stays, and the text fails.
    /// </summary>
    [Theory]
    [InlineData("1,234.56")]  // two separators
    [InlineData("1 971,12")]  // thousands space
    [InlineData("5 %€")]      // only one trailing sign is dropped
    [InlineData("€")]
    [InlineData("   ")]
    public void RefusesAmbiguousTextAndLeavesZero(string text)
    {
        Assert.False(DecimalInput.TryParse(text, out var value));
        Assert.Equal(0m, value);
    }

    [Fact]
    public void WritesFinnishFormsWhateverTheUserCulture()
    {
        var before = CultureInfo.CurrentCulture;
        // en-US writes dots, so Finnish output here shows the culture is ignored. The finally
        // block restores the culture for other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            Assert.Equal("19,90", DecimalInput.FormatAmount(19.9m));
            // FormatAmount always keeps two decimals, so 19.9 becomes "19,90". FormatPercent drops
            // trailing zeros, so 25.50 becomes "25,5" and 24.00 becomes "24".
            Assert.Equal("25,5", DecimalInput.FormatPercent(25.50m));
            Assert.Equal("24", DecimalInput.FormatPercent(24.00m));
            // No-break spaces separate thousands and the euro sign. FormatDate drops the time and
            // writes day and month without leading zeros.
            Assert.Equal("1\u00a0971,12\u00a0€", DecimalInput.FormatEuros(1971.12m));
            Assert.Equal("5.1.2026", DecimalInput.FormatDate(new DateTime(2026, 1, 5, 23, 59, 0)));
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }
}

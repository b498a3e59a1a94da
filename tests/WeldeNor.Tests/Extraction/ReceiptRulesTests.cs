using WeldeNor.Core;
using WeldeNor.Models;
using Xunit;

namespace WeldeNor.Tests.Extraction;

/// <summary>The rules an extracted receipt rests on: cent rounding, currency conversion, VAT rates.</summary>
public class ReceiptRulesTests
{
    private static ReceiptLine Line(decimal amount, decimal vat) => new() { Amount = amount, VatPercent = vat, Description = "rivi" };

    [Fact]
    public void Rounding_moves_a_cent_to_meet_the_printed_total_but_leaves_a_real_mismatch()
    {
        Assert.Equal(3.95m, ReceiptRounding.NetFromGross(4.50m, 14m));
        Assert.Equal(1.00m, ReceiptRounding.LineGross(0.80m, 25.5m, ReceiptVatTreatment.Domestic));
        Assert.Equal(0.80m, ReceiptRounding.LineGross(0.80m, 25.5m, ReceiptVatTreatment.NoVatReverseCharge));

        IReadOnlyList<ReceiptLine> lines = [Line(10.00m, 24m), Line(0.81m, 24m)];
        // 12.40 + 1.00 is a cent short of the printed 13.41: only the first line can move by one cent of gross.
        var fitted = ReceiptRounding.ReconcileToPrintedTotal(lines, 13.41m, ReceiptVatTreatment.Domestic);
        Assert.Equal([10.01m, 0.81m], fitted.Select(l => l.Amount));
        Assert.Equal(13.41m, ReceiptRounding.GrossTotal(fitted, ReceiptVatTreatment.Domestic));

        Assert.Same(lines, ReceiptRounding.ReconcileToPrintedTotal(lines, 13.50m, ReceiptVatTreatment.Domestic));
        Assert.Same(lines, ReceiptRounding.ReconcileToPrintedTotal(lines, 13.41m, ReceiptVatTreatment.NoVatReverseCharge));
    }

    [Fact]
    public void Currency_conversion_divides_by_the_rate_and_fits_the_converted_total()
    {
        var receipt = new ReceiptData
        {
            Currency = "usd ",
            VatTreatment = ReceiptVatTreatment.ForeignVat,
            PrintedGrossTotal = 9.99m,
            Notes = "Mallin huomautus",
            Lines = [Line(3.33m, 0m), Line(3.33m, 0m), Line(3.33m, 0m)],
        };

        var (eur, why) = ReceiptCurrencyConversion.ToEur(receipt, 1.1m, new DateTime(2025, 3, 5));

        Assert.Equal("EUR", eur.Currency);
        Assert.Equal(9.08m, eur.PrintedGrossTotal);
        // 3 × 3.03 overshoots 9.08 by a cent; the largest (first) line takes it.
        Assert.Equal([3.02m, 3.03m, 3.03m], eur.Lines.Select(l => l.Amount));
        Assert.Equal("rivi (3,33 USD, 1 € = 1,1 USD (5.3.2025))", eur.Lines[1].Description);
        Assert.StartsWith("Mallin huomautus\n", eur.Notes);
        Assert.EndsWith(why, eur.Notes);
        Assert.False(ReceiptCurrencyConversion.NeedsConversion(eur));
        Assert.Throws<ArgumentException>(() => ReceiptCurrencyConversion.ToEur(eur, 1.1m, DateTime.Today));
        Assert.Throws<ArgumentOutOfRangeException>(() => ReceiptCurrencyConversion.ToEur(receipt, 0m, DateTime.Today));
    }

    [Fact]
    public void Vat_rates_follow_the_purchase_date()
    {
        Assert.Equal([0m, 10m, 14m, 24m], FinnishVatRatesProvider.GetRatesForDate(new DateTime(2024, 8, 31, 23, 0, 0)));
        Assert.Equal([0m, 10m, 14m, 25.5m], FinnishVatRatesProvider.GetRatesForDate(new DateTime(2024, 9, 1)));
        Assert.Equal([0m, 10m, 13.5m, 25.5m], FinnishVatRatesProvider.GetRatesForDate(new DateTime(2026, 1, 1)));

        var date = new DateTime(2026, 3, 1);
        Assert.True(FinnishVatRatesProvider.TrySnapToRate(25.499m, date, out decimal snapped));
        Assert.Equal(25.5m, snapped);
        Assert.False(FinnishVatRatesProvider.TrySnapToRate(25.49m, date, out _));
        // A rate of an earlier table maps by position: 14 → 13.5, 24 → 25.5.
        Assert.Equal(13.5m, FinnishVatRatesProvider.FindCorrespondingRate(14m, date));
        Assert.Equal(25.5m, FinnishVatRatesProvider.FindCorrespondingRate(24m, date));
        Assert.Null(FinnishVatRatesProvider.FindCorrespondingRate(19m, date));
        Assert.Equal(13.5m, FinnishVatRatesProvider.FindNearestRate(12m, date, 2m));
        Assert.Null(FinnishVatRatesProvider.FindNearestRate(19m, date, 2m));
        Assert.Equal("0 %, 10 %, 13,5 %, 25,5 %", FinnishVatRatesProvider.FormatRates(FinnishVatRatesProvider.GetRatesForDate(date)));
    }
}

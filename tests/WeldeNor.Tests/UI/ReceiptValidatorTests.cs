/*
 * Checks ReceiptValidator.Validate, which turns a ReceiptValidationInput into ValidationIssues,
 * each with a level, an optional code and an optional 1-based line number. It checks the header
 * fields, payment method, save mode, VAT treatment, each line's amount, VAT rate and expense type,
 * and the printed gross total. The allowed VAT rates are passed in as a function of the date.
 */
using WeldeNor.Models;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class ReceiptValidatorTests
{
    private static readonly DateTime Day = new(2026, 3, 2);
    /// <summary>
    /// Ignores the date and always returns the same four rates, so rate findings depend only on the
    /// line.
    /// </summary>
    private static IReadOnlyList<decimal> Rates(DateTime _) => [0m, 10m, 13.5m, 25.5m];

    private static LineValidationInput Line(string amount = "100", string vat = "25,5", string? type = "7000")
    {
        var amountOk = DecimalInput.TryParse(amount, out var a);
        var vatOk = DecimalInput.TryParse(vat, out var v);
        // A blank field counts as parsed, so the validator reports it as missing rather than as
        // not a number.
        return new(amount, amountOk || string.IsNullOrWhiteSpace(amount), a, vat, vatOk || string.IsNullOrWhiteSpace(vat), v, type);
    }

    /// <summary>
    /// One line of 100 at 25.5 % has a gross of 125.50, equal to the printed total, so Valid gives
    /// no findings; the padded lower-case currency is still accepted.
    /// </summary>
    private static readonly ReceiptValidationInput Valid = new(
        PdfExists: true, VendorName: "Kauppa Oy", PurchaseDate: Day, Mode: SaveMode.Memo,
        PaymentMethod: "CREDIT_CARD", ExpenseClaimAllowed: true, VatTreatment: ReceiptVatTreatment.Domestic,
        Lines: [Line()], HasEnabledExpenseTypes: true, CountryCode: "FI", VatLiable: true,
        Currency: " eur ", PrintedGrossTotal: 125.50m);

    private static IReadOnlyList<ValidationIssue> Check(ReceiptValidationInput input) => ReceiptValidator.Validate(input, Rates);

    [Fact]
    public void ACompleteReceiptHasNoFindings() => Assert.Empty(Check(Valid));

    [Fact]
    public void HeaderGapsAndForeignCurrencyAreErrors()
    {
        var issues = Check(Valid with { PdfExists = false, VendorName = " ", PurchaseDate = null, Currency = "sek" });

        Assert.All(issues, i => Assert.Equal(ValidationLevel.Error, i.Level));
        Assert.Contains(issues, i => i.Message.StartsWith("Kuitin PDF-tiedostoa ei löydy"));
        Assert.Contains(issues, i => i.Message == "Myyjä puuttuu.");
        Assert.Contains(issues, i => i.Message == "Ostopäivä puuttuu.");
        // The currency message names the code upper-cased.
        Assert.Contains(issues, i => i.Message == ReceiptValidator.CurrencyMessage("SEK"));
        // A foreign currency is not compared with the printed total.
        Assert.DoesNotContain(issues, i => i.Code == ReceiptValidator.GrossMismatchCode);
    }

    [Theory]
    [InlineData(SaveMode.Memo, "CARD", "Valitse maksutavaksi yrityksen debitkortti tai luottokortti.")]
    [InlineData(SaveMode.Memo, null, "Valitse maksutapa.")] // a memo is kept as a ledger receipt
    [InlineData(SaveMode.ExpenseClaim, null, null)]
    public void PaymentMethodIsCheckedForMemos(SaveMode mode, string? method, string? error)
    {
        // At most one finding is expected here, and expense claims skip the payment-method check.
        var issues = Check(Valid with { Mode = mode, PaymentMethod = method });
        Assert.Equal(error, issues.SingleOrDefault()?.Message);
    }

    [Fact]
    public void ExpenseClaimsNeedTheSubscriptionAndRefuseReverseCharge()
    {
        var issues = Check(Valid with
        {
            Mode = SaveMode.ExpenseClaim, ExpenseClaimAllowed = false,
            VatTreatment = ReceiptVatTreatment.EuReverseCharge, Lines = [Line(vat: "0")], PrintedGrossTotal = null,
        });

        // The two findings come in this order, subscription first and reverse charge second; the 0
        // % line and the missing printed total add nothing.
        Assert.Equal(2, issues.Count);
        Assert.StartsWith("Kululaskut eivät sisälly tilaukseesi.", issues[0].Message);
        Assert.StartsWith("Käännetyn verovelvollisuuden ostoa ei voi tallentaa kululaskuna.", issues[1].Message);
    }

    [Fact]
    public void NoLinesStopsAtOneError()
    {
        // With no lines, nothing else is reported.
        var issue = Assert.Single(Check(Valid with { Lines = [], VendorName = "x" }));
        Assert.StartsWith("Kuitilla ei ole yhtään riviä.", issue.Message);
    }

    [Fact]
    public void EachLineGetsOneAmountFindingAndItsOwnVatCheck()
    {
        var issues = Check(Valid with
        {
            Lines = [Line(amount: ""), Line(amount: "12a"), Line(amount: "0"), Line(vat: ""), Line(vat: "x"), Line(vat: "24"), Line(vat: "13,52")],
        });

        // Findings come in line order with 1-based numbers, at most one per line here; rates print
        // with a decimal comma, and the allowed list is given in full.
        Assert.Equal(
        [
            (1, "Rivi 1: veroton summa puuttuu."),
            (2, "Rivi 2: veroton summa ”12a” ei ole luku. Kirjoita esim. 12,50."),
            (3, "Rivi 3: summa on 0,00 €. Kirjoita rivin veroton summa tai poista rivi."),
            (4, "Rivi 4: ALV % puuttuu."),
            (5, "Rivi 5: ALV % ”x” ei ole luku. Kirjoita esim. 25,5."),
            (6, "Rivi 6: ALV 24 % ei ole voimassa 2.3.2026 (sallitut: 0 %, 10 %, 13,5 %, 25,5 %)."),
        ], issues.Select(i => (i.Line ?? 0, i.Message)));
        // 13.52 is within the tolerance of 13.5; the unreadable lines keep the totals out.
        Assert.DoesNotContain(issues, i => i.Code == ReceiptValidator.GrossMismatchCode);
    }

    [Theory]
    [InlineData(ReceiptVatTreatment.ForeignVat, "25,5", true)]  // gross bookings must be 0 %
    [InlineData(ReceiptVatTreatment.ForeignNoVat, "0,04", false)]
    [InlineData(ReceiptVatTreatment.NonEuReverseCharge, "0", false)]
    [InlineData(ReceiptVatTreatment.EuReverseCharge, "25,5", false)]
    [InlineData(ReceiptVatTreatment.EuReverseCharge, "7", true)]
    public void TreatmentDecidesWhichRatesALineMayCarry(ReceiptVatTreatment treatment, string vat, bool error)
    {
        // The parse result is ignored because every input here parses; CheckLineVat returns null
        // when the rate is allowed for the treatment.
        DecimalInput.TryParse(vat, out var percent);
        Assert.Equal(error, ReceiptValidator.CheckLineVat(percent, Day, treatment, Rates) is not null);
    }

    [Fact]
    public void UntypedMemoLinesAreErrorsOnlyWhenTypesAreInUse()
    {
        var untyped = Valid with { Lines = [Line(type: null), Line(type: " ")], PrintedGrossTotal = null };

        Assert.Equal([1, 2], Check(untyped).Select(i => i.Line ?? 0));
        var warning = Assert.Single(Check(untyped with { HasEnabledExpenseTypes = false }));
        Assert.Equal((ValidationLevel.Warning, ReceiptValidator.DefaultAccountCode, (int?)null), (warning.Level, warning.Code, warning.Line));
        Assert.Empty(Check(untyped with { Mode = SaveMode.ExpenseClaim }));
    }

    [Fact]
    public void PrintedTotalBeyondTheToleranceOfTheLinesGrossIsAWarning()
    {
        // 125.53 against 125.50 with one line is a gap of 0.03, which is over the two-cent
        // tolerance.
        var issue = Assert.Single(Check(Valid with { PrintedGrossTotal = 125.53m }));
        Assert.Equal((ValidationLevel.Warning, ReceiptValidator.GrossMismatchCode), (issue.Level, issue.Code));
    }
}

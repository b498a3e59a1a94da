using WeldeNor.Core;
using WeldeNor.Models;

namespace WeldeNor.UI.Main;

/// <summary>
/// One validation finding about the editor's receipt.
/// </summary>
public sealed record ValidationIssue(
    ValidationLevel Level,
    string Message,
    /// <summary>1-based line number the issue concerns, or null for header/receipt-level.</summary>
    int? Line = null,
    /// <summary>Machine-readable code, used to rebuild the list live without reparsing messages.</summary>
    string? Code = null);

/// <summary>
/// Everything the validator needs from the root view model, as plain values so the rules can be
/// unit-tested without a live document. Pure data: no I/O, no UI types.
/// </summary>
public sealed record ReceiptValidationInput(
    bool PdfExists,
    string? VendorName,
    DateTime? PurchaseDate,
    SaveMode Mode,
    string? PaymentMethod,
    /// <summary>True when the ordered subscription includes expense claims.</summary>
    bool ExpenseClaimAllowed,
    ReceiptVatTreatment VatTreatment,
    IReadOnlyList<LineValidationInput> Lines,
    bool HasEnabledExpenseTypes,
    /// <summary>Supplier country code, e.g. "FI".</summary>
    string? CountryCode,
    bool VatLiable,
    /// <summary>Currency as shown on the PDF; empty means EUR.</summary>
    string? Currency,
    /// <summary>Gross total printed on the receipt, or null if the extractor didn't find one.</summary>
    decimal? PrintedGrossTotal);

/// <summary>Per-line data for <see cref="ReceiptValidationInput"/>.</summary>
/// <param name="AmountText">The net-amount text exactly as the user typed it.</param>
/// <param name="AmountTextValid">False when <paramref name="AmountText"/> is non-empty but isn't a number.</param>
/// <param name="Amount">Parsed net amount; zero when the text isn't empty but doesn't parse.</param>
/// <param name="VatText">The VAT text exactly as the user typed it.</param>
/// <param name="VatTextValid">False when <paramref name="VatText"/> is non-empty but isn't a number.</param>
/// <param name="VatPercent">Parsed VAT percent; zero when the text isn't empty but doesn't parse.</param>
/// <param name="ExpenseTypeCode">Expense type code, or null/empty when none is chosen.</param>
public sealed record LineValidationInput(
    string AmountText,
    bool AmountTextValid,
    decimal Amount,
    string VatText,
    bool VatTextValid,
    decimal VatPercent,
    string? ExpenseTypeCode);

/// <summary>
/// The editor's receipt-correctness rules. Pure: no WinUI/WinRT/file/HTTP dependencies beyond what
/// <c>PostingRules</c> already uses, so every rule is unit-testable.
/// </summary>
/// <remarks>
/// <para>
/// A finding is an <see cref="ValidationIssue"/>: <see cref="ValidationLevel.Error"/> blocks the
/// save and names the offending field; <see cref="ValidationLevel.Warning"/> shows but never
/// blocks. Warning findings carry a machine-readable <see cref="ValidationIssue.Code"/> so the
/// summary list can be rebuilt from the current inputs without parsing message text.
/// </para>
/// </remarks>
public static class ReceiptValidator
{
    // The two checks with a specific repair (the stamp total; the default-account fallback) use
    // named codes so the summary can wire them to buttons. Every other check only carries a level.
    public const string GrossMismatchCode = "GROSS_MISMATCH";
    /// <summary>
    /// Mirrors GrossMismatchCode: a warning code the summary list matches on, so renaming either
    /// value breaks the button wiring for that finding.
    /// </summary>
    public const string DefaultAccountCode = "DEFAULT_ACCOUNT";

    /// <summary>
    /// How close a VAT percent must be to zero, or to a valid rate, to count as equal.
    /// </summary>
    private const decimal ZeroTolerance = 0.05m;

    /// <summary>Runs the receipt rules over <paramref name="input"/> and returns every finding, in display order.</summary>
    /// <param name="input">The snapshot of the current document.</param>
    /// <param name="ratesForDate">
    /// Which VAT rates are valid on a purchase date. Injected so the rules can be unit-tested with
    /// fixed rates; defaults to the process-wide provider.
    /// </param>
    public static IReadOnlyList<ValidationIssue> Validate(
        ReceiptValidationInput input,
        Func<DateTime, IReadOnlyList<decimal>>? ratesForDate = null)
    {
        // A null snapshot throws at once instead of failing partway through with some findings
        // already built.
        ArgumentNullException.ThrowIfNull(input);
        var issues = new List<ValidationIssue>();

        // --- Header ---
        if (!input.PdfExists)
            issues.Add(Error("Kuitin PDF-tiedostoa ei löydy enää, joten sitä ei voi liittää Procountoriin. Avaa PDF uudelleen (Avaa PDF…)."));
        if (string.IsNullOrWhiteSpace(input.VendorName))
            issues.Add(Error("Myyjä puuttuu."));
        if (input.PurchaseDate is null)
            issues.Add(Error("Ostopäivä puuttuu."));

        // Blank or missing currency counts as EUR; the rest is trimmed and upper-cased, so " eur "
        // also passes and the later EUR comparison only ever sees the normalized form.
        var currency = string.IsNullOrWhiteSpace(input.Currency) ? "EUR" : input.Currency.Trim().ToUpperInvariant();
        if (currency != "EUR")
            issues.Add(Error(CurrencyMessage(currency)));

        // Payment method only matters for ledger receipts; expense claims skip this check
        // entirely.
        if (input.Mode == SaveMode.LedgerReceipt)
        {
            var paymentError = PostingRules.PaymentMethodSelectionError(input.PaymentMethod);
            if (paymentError is not null)
                issues.Add(Error(paymentError));
        }

        if (input.Mode == SaveMode.ExpenseClaim)
        {
            if (!input.ExpenseClaimAllowed)
                issues.Add(Error("Kululaskut eivät sisälly tilaukseesi. Valitse tallennustavaksi Muistiotosite."));
            // Reverse charge is rejected here for expense claims regardless of whether the
            // subscription allows them, so both errors can appear together.
            if (input.VatTreatment is ReceiptVatTreatment.EuReverseCharge or ReceiptVatTreatment.NonEuReverseCharge)
                issues.Add(Error("Käännetyn verovelvollisuuden ostoa ei voi tallentaa kululaskuna. Valitse tallennustavaksi Muistiotosite."));
        }

        // An empty line list ends validation early: no line, classification or total findings are
        // produced after this error.
        if (input.Lines.Count == 0)
        {
            issues.Add(Error("Kuitilla ei ole yhtään riviä. Lisää rivi (Ctrl+N)."));
            return issues; // nothing more to say about lines themselves
        }

        // --- Lines ---
        var classificationCandidates = new List<int>(); // 1-based, lines whose expense type still needs resolving
        // Cleared by any missing or non-numeric amount or VAT text; a zero amount still counts as
        // numeric, so it does not suppress the totals check.
        var allLinesNumeric = true;
        for (var i = 0; i < input.Lines.Count; i++)
        {
            var lineNumber = i + 1;
            var line = input.Lines[i];

            // Exactly one amount finding per line: missing, not a number, or zero, checked in that
            // order.
            if (string.IsNullOrWhiteSpace(line.AmountText))
            {
                allLinesNumeric = false;
                issues.Add(Error($"Rivi {lineNumber}: veroton summa puuttuu.", lineNumber));
            }
            else if (!line.AmountTextValid)
            {
                allLinesNumeric = false;
                issues.Add(Error($"Rivi {lineNumber}: veroton summa ”{line.AmountText.Trim()}” ei ole luku. Kirjoita esim. 12,50.", lineNumber));
            }
            else if (line.Amount == 0m)
            {
                issues.Add(Error($"Rivi {lineNumber}: summa on 0,00 €. Kirjoita rivin veroton summa tai poista rivi.", lineNumber));
            }

            // Each line carries its own VAT rate, so lines with different rates are legitimate on one
            // receipt: do not compare different lines, only check each rate on its own.
            if (string.IsNullOrWhiteSpace(line.VatText))
            {
                allLinesNumeric = false;
                issues.Add(Error($"Rivi {lineNumber}: ALV % puuttuu.", lineNumber));
            }
            else if (!line.VatTextValid)
            {
                allLinesNumeric = false;
                // Without a purchase date there is nothing to test the rate against, so a numeric
                // rate is only checked when the date is set; the missing date is already an error
                // above.
                issues.Add(Error($"Rivi {lineNumber}: ALV % ”{line.VatText.Trim()}” ei ole luku. Kirjoita esim. 25,5.", lineNumber));
            }
            else if (input.PurchaseDate is { } purchaseDate)
            {
                // The date rule is about the rate itself, so it can run on the parsed percent.
                var rateIssue = CheckLineVat(line.VatPercent, purchaseDate, input.VatTreatment, ratesForDate);
                if (rateIssue is not null)
                    issues.Add(Error($"Rivi {lineNumber}: {rateIssue}", lineNumber));
            }

            // Only ledger receipts need an expense type on every line.
            var needsType = input.Mode == SaveMode.LedgerReceipt;
            // Lines missing a type are collected rather than reported at once, because whether
            // they are errors or a single warning depends on HasEnabledExpenseTypes.
            if (needsType && string.IsNullOrWhiteSpace(line.ExpenseTypeCode))
                classificationCandidates.Add(lineNumber);
        }

        if (classificationCandidates.Count > 0)
        {
            if (input.HasEnabledExpenseTypes)
            {
                foreach (var lineNumber in classificationCandidates)
                    issues.Add(Error($"Rivi {lineNumber}: kulutyyppi puuttuu. Valitse kulutyyppi.", lineNumber));
            }
            else
            {
                // One warning covers all untyped lines, since they all fall back to the same
                // default account.
                issues.Add(Warning(
                    "Kulutyyppejä ei ole otettu käyttöön, joten rivit kirjataan oletuskulutilille. " +
                    "Kulutyypit otetaan käyttöön kohdassa Asetukset → Kulutyypit.",
                    DefaultAccountCode));
            }
        }

        // --- Totals reconciliation ---
        // Only sensible when every line's amount+VAT arithmetic parsed; otherwise the mismatch
        // warning would just restate the line errors above.
        if (allLinesNumeric && input.PrintedGrossTotal is { } printed)
        {
            // A receipt in another currency is already flagged above, so its totals aren't compared.
            if (currency == "EUR")
            {
                // Sums the per-line gross under the receipt's treatment; the tolerance for
                // rounding is decided by IsGrossMismatch from the line count.
                var computed = input.Lines.Sum(l => ReceiptMath.LineGross(l.Amount, l.VatPercent, input.VatTreatment));
                if (ReceiptMath.IsGrossMismatch(printed, computed, input.Lines.Count))
                    issues.Add(Warning(
                        $"Rivien summa {DecimalInput.FormatEuros(computed)} ei täsmää kuitin loppusummaan {DecimalInput.FormatEuros(printed)}.",
                        GrossMismatchCode));
            }
        }

        return issues;
    }

    /// <summary>
    /// Per-line VAT rate checks: a row must be 0 % when the VAT treatment requires it, and any
    /// other rate must be valid on the purchase date. Returns null when the rate is fine.
    /// </summary>
    public static string? CheckLineVat(
        decimal vatPercent,
        DateTime purchaseDate,
        ReceiptVatTreatment treatment,
        Func<DateTime, IReadOnlyList<decimal>>? ratesForDate = null)
    {
        // The tolerance absorbs typing imprecision: 0.04 counts as zero, 0.06 does not.
        var isZero = Math.Abs(vatPercent) <= ZeroTolerance;

        // These treatments book the amount gross, so every row must be 0 %.
        var mustBeZero = treatment is ReceiptVatTreatment.ForeignVat or ReceiptVatTreatment.ForeignNoVat;
        // For ForeignVat and ForeignNoVat the only valid rate is zero, so the dated schedule is
        // never consulted.
        if (mustBeZero)
        {
            if (!isZero)
                return $"ALV:n pitää olla 0 %, koska ALV-käsittely on ”{VatTreatmentOption.LabelOf(treatment)}”. Kirjoita rivin summa verollisena ja ALV 0.";
            return null;
        }

        // A 0 % reverse-charge row is fine; every other rate is checked against the schedule.
        if (isZero && treatment is ReceiptVatTreatment.EuReverseCharge or ReceiptVatTreatment.NonEuReverseCharge)
            return null;

        // The default provider is used only when the caller passed none; ratesForDate is a local
        // parameter, so the caller's argument is untouched.
        ratesForDate ??= FinnishVatRatesProvider.GetRatesForDate;
        // Only the calendar date is passed on, so the time of day never changes which rates apply.
        var validRates = ratesForDate(purchaseDate.Date);
        // A rate within 0.05 of any valid rate passes, e.g. 25.5 or 25.48 against a 25.5 schedule,
        // but not 24.
        if (validRates.Any(rate => Math.Abs(rate - vatPercent) <= ZeroTolerance))
            return null;

        return $"ALV {DecimalInput.FormatPercent(vatPercent)} % ei ole voimassa {DecimalInput.FormatDate(purchaseDate)} " +
               $"(sallitut: {FinnishVatRatesProvider.FormatRates(validRates)}).";
    }

    /// <summary>Error copy for a receipt that is not in euros.</summary>
    public static string CurrencyMessage(string currency)
        => "Kuitti on valuutassa " + currency + ", eikä summia muunnettu euroiksi. Procountoriin tallennetaan euroja: muunna summat euroiksi (esim. pankin veloittama summa) ja vaihda valuutaksi EUR, tai valitse Tunnista uudelleen, kun Procountor-yhteys toimii.";

    private static ValidationIssue Error(string message, int? line = null)
        => new(ValidationLevel.Error, message, line);

    /// <summary>
    /// Warnings always carry a code and never a line number, so the summary rebuilds them by code
    /// alone.
    /// </summary>
    private static ValidationIssue Warning(string message, string code)
        => new(ValidationLevel.Warning, message, Code: code);
}

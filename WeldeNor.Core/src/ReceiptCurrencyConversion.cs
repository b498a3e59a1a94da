using System.Globalization;
using WeldeNor.Models;

namespace WeldeNor.Core;

/// <summary>
/// Muuntaa ei-EUR-kuitin euroiksi annetulla kurssilla. Puhdas logiikka. Rivien kuvauksiin
/// lisätään aina alkuperäinen summa ja kurssi, ja kuitin muistiinpanoihin selitys muunnoksesta.
/// </summary>
public static class ReceiptCurrencyConversion
{
    /// <summary>
    /// Converted receipts always get this code, so a second ToEur call on the result is rejected by
    /// NeedsConversion.
    /// </summary>
    public const string Eur = "EUR";

    private static readonly CultureInfo Fi = CultureInfo.GetCultureInfo("fi-FI");

    /// <summary>
    /// Null, empty or whitespace currency counts as euros; the comparison ignores case and
    /// surrounding spaces, so " eur " needs no conversion.
    /// </summary>
    public static bool NeedsConversion(ReceiptData receipt) =>
        !string.IsNullOrWhiteSpace(receipt.Currency) &&
        !string.Equals(receipt.Currency.Trim(), Eur, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Muunnettu kuitti ja selitys muunnoksesta.
    /// </summary>
    public sealed record Result(ReceiptData Receipt, string Explanation);

    /// <summary>
    /// Muuntaa kaikki rivit euroiksi annetulla kurssilla (muuta valuuttaa per euro). Rivin summa
    /// jaetaan kurssilla ja pyöristetään kahteen desimaaliin; ALV ja kululaji eivät muutu.
    /// Jos kuitin rivit täsmäsivät painettuun loppusummaan, euroiksi muunnetut rivit sovitetaan
    /// muunnettuun loppusummaan.
    /// </summary>
    public static Result ToEur(ReceiptData receipt, decimal rate, DateTime rateDay)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (rate <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), "Kurssin pitää olla positiivinen.");
        }
        if (!NeedsConversion(receipt))
        {
            throw new ArgumentException("Kuitti on jo euroissa.", nameof(receipt));
        }

        // Normalised once so line descriptions, the rate text and the explanation all show the
        // same code, e.g. "thb " becomes "THB".
        var currency = receipt.Currency.Trim().ToUpperInvariant();
        var rateText = FormatRate(rate, currency, rateDay);

        // Jokainen rivi muunnetaan erikseen; alkuperäinen summa ja kurssi kirjataan kuvaukseen.
        var lines = receipt.Lines
            .Select(line => new ReceiptLine
            {
                ExpenseTypeId = line.ExpenseTypeId,
                ExpenseTypeName = line.ExpenseTypeName,
                Amount = ToEur(line.Amount, rate),
                VatPercent = line.VatPercent,
                Description = AppendToDescription(line.Description, $"{FormatAmount(line.Amount)} {currency}, {rateText}")
            })
            .ToList();

        // Painettu loppusumma muunnetaan erikseen, ei rivien summasta.
        decimal? eurTotal = receipt.PrintedGrossTotal is { } t ? ToEur(t, rate) : null;

        // Sovitetaan vain, jos alkuperäiset rivit täsmäsivät painettuun loppusummaan.
        IReadOnlyList<ReceiptLine> adjusted = lines;
        // Lines are only fitted to the total when the original lines already summed to the printed
        // total; otherwise the mismatch came from reading the receipt and is left visible.
        if (eurTotal is { } et && receipt.PrintedGrossTotal is { } t2 &&
            ReceiptRounding.GrossTotal(receipt.Lines, receipt.VatTreatment) == ReceiptRounding.Round2(t2))
        {
            adjusted = Reconcile(lines, et, receipt.VatTreatment);
        }

        // The explanation goes both into the receipt notes and into the result, so callers can
        // show it separately.
        var why = $"Summat muunnettu euroiksi Procountorin päivän kurssilla: {rateText}.";
        if (receipt.PrintedGrossTotal is { } original && eurTotal is { } eur)
        {
            why += $" Kuitin loppusumma {FormatAmount(original)} {currency} = {FormatAmount(eur)} €.";
        }
        why += " Jos pankki veloitti eri summan, korjaa summat sen mukaan.";

        // Existing notes are kept, with the explanation appended on its own line.
        var notes = string.IsNullOrWhiteSpace(receipt.Notes)
            ? why
            : receipt.Notes.TrimEnd() + "\n" + why;

        return new Result(
            receipt with
            {
                Currency = Eur,
                Lines = adjusted,
                PrintedGrossTotal = eurTotal,
                Notes = notes
            },
            why);
    }

    /// <summary>
    /// Kurssi muodossa "1 € = 37,86117 THB (14.11.2025)", kurssissa enintään kuusi desimaalia.
    /// </summary>
    public static string FormatRate(decimal rate, string currency, DateTime rateDay) =>
        string.Create(Fi, $"1 € = {rate.ToString("0.######", Fi)} {currency} ({rateDay:d.M.yyyy})");

    /// <summary>
    /// Rate is foreign units per euro, so the amount is divided: 378,61 THB at 37,86117 gives 10,00
    /// €.
    /// </summary>
    private static decimal ToEur(decimal amount, decimal rate) => ReceiptRounding.Round2(amount / rate);

    /// <summary>
    /// Finnish grouping and comma decimals, always two places, e.g. 1 234,50.
    /// </summary>
    private static string FormatAmount(decimal amount) => amount.ToString("N2", Fi);

    private static string? AppendToDescription(string? description, string original) =>
        string.IsNullOrWhiteSpace(description)
            ? "(" + original + ")"
            : description.Trim() + " (" + original + ")";

    /// <summary>
    /// Sovittaa euroksi muunnetut rivisummat tunnettuun euro-loppusummaan. Jos erotusta jää, se
    /// lisätään itseisarvoltaan suurimpaan riviin, mutta vain kun kaikki rivit ovat ALV 0 %
    /// ja erotus on enintään sentti riviä kohden; muuten erotus jätetään käyttäjän korjattavaksi.
    /// </summary>
    private static IReadOnlyList<ReceiptLine> Reconcile(List<ReceiptLine> lines, decimal eurTotal, ReceiptVatTreatment treatment)
    {
        // Leftover rounding difference after the shared reconciliation; zero means nothing more to
        // do.
        var reconciled = ReceiptRounding.ReconcileToPrintedTotal(lines, eurTotal, treatment);
        var difference = eurTotal - ReceiptRounding.GrossTotal(reconciled, treatment);
        // Only VAT-free receipts get the extra fix, and only up to one cent per line; larger gaps
        // or any VAT line are left for the user.
        if (difference == 0m
            || reconciled.Any(line => line.VatPercent != 0m)
            || reconciled.Count == 0
            || Math.Abs(difference) > ReceiptRounding.Cent * reconciled.Count)
        {
            return reconciled;
        }

        // Largest absolute amount takes the difference so the relative change stays smallest; ties
        // go to the earliest line because the ordering is stable.
        var index = reconciled
            .Select((line, index) => (line, index))
            .OrderByDescending(x => Math.Abs(x.line.Amount))
            .First().index;
        // A new line is built because the list items are not edited in place.
        var adjusted = reconciled.ToList();
        adjusted[index] = new ReceiptLine
        {
            ExpenseTypeId = reconciled[index].ExpenseTypeId,
            ExpenseTypeName = reconciled[index].ExpenseTypeName,
            Amount = reconciled[index].Amount + difference,
            VatPercent = reconciled[index].VatPercent,
            Description = reconciled[index].Description
        };
        return adjusted;
    }
}

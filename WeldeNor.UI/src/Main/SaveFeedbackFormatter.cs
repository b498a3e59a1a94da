using System.Globalization;
using WeldeNor.Procountor;

namespace WeldeNor.UI.Main;

/// <summary>
/// Composes the user-facing success/failure strings for a Procountor receipt save.
/// Kept pure (no UI types) so the messages are unit-testable.
/// </summary>
public static class SaveFeedbackFormatter
{
    /// <summary>
    /// Message + severity for the editor's Save action. Single source of truth for the
    /// document/attachment distinction and the outcome-bearing wording the user sees:
    /// success says where it went (document name) and what was saved (line details);
    /// an attachment-only failure is a warning that never asks to re-save, since a
    /// retry would duplicate the document.
    /// </summary>
    /// <param name="result">What the save actually did; branch on <see cref="ProcountorSaveResult.DocumentKind"/>.</param>
    public static (string Message, StatusSeverity Severity) FormatSaveResult(ProcountorSaveResult result)
    {
        // A null result throws before any message is built.
        ArgumentNullException.ThrowIfNull(result);

        if (result.DocumentKind == ProcountorDocumentKind.ExpenseClaim)
        {
            // A missing invoice number is shown as a dash instead of leaving a blank in the
            // sentence.
            var invoice = result.InvoiceId?.ToString(CultureInfo.InvariantCulture) ?? "–";
            var saved = $"Kululasku tallennettiin Procountoriin (nro {invoice}, yhteensä {DecimalInput.FormatEuros(result.GrossTotal)}).";
            string message;
            StatusSeverity severity;
            if (!result.AttachmentUploaded)
            {
                // The trailing period is removed because AttachmentFailed continues the same
                // sentence after head.
                message = AttachmentFailed(saved.TrimEnd('.'), result.AttachmentError);
                severity = StatusSeverity.Warning;
            }
            else
            {
                message = saved + " Kuitti liitettiin kululaskuun.";
                severity = StatusSeverity.Success;
            }
            // An accounting warning downgrades even a fully successful expense claim to Warning
            // severity.
            return string.IsNullOrWhiteSpace(result.AccountingWarning)
                ? (message, severity)
                : (message + " " + result.AccountingWarning.Trim(), StatusSeverity.Warning);
        }

        // With no document name the generic ledger-receipt word is shown.
        var name = string.IsNullOrWhiteSpace(result.DocumentName)
            ? "muistiotosite"
            : result.DocumentName.Trim();
        var lines = LineDetails(result);
        // New documents and saves into an existing one get different wording; empty line details
        // drop the separator so no stray colon or comma remains.
        var success = result.CreatedNewDocument
            ? "Luotiin uusi tosite " + name + (lines.Length > 0 ? ": " + lines : string.Empty) + "."
            : "Tallennettu Procountoriin: " + name + (lines.Length > 0 ? ", " + lines : string.Empty) + ".";

        // Document and attachment are independent: the document stays where it was saved, so a
        // failed attachment must never be described as if the save went wrong — and it must never
        // prompt a re-save, which would create a second document.
        return result.AttachmentUploaded
            ? (success + " Kuitti liitettiin tositteeseen.", StatusSeverity.Success)
            : (AttachmentFailed(
                "Tosite tallennettiin (" + name + (lines.Length > 0 ? ", " + lines : string.Empty) + ")",
                result.AttachmentError), StatusSeverity.Warning);
    }

    /// <summary>
    /// "rivi 7 (2 riviä, yhteensä 1&#160;234,56&#160;€)" — where the lines landed, when the first
    /// line number is known. Otherwise the lines are reported without a position.
    /// </summary>
    public static string LineDetails(ProcountorSaveResult result)
    {
        // A zero count falls through to the total alone, e.g. "yhteensä 0,00 €" with no line text.
        var count = result.LineCount;
        var countText = count == 1 ? "1 rivi" : $"{count} riviä";
        var total = "yhteensä " + DecimalInput.FormatEuros(result.GrossTotal);

        if (result.FirstLineNumber is { } first && count > 0)
        {
            // Span is inclusive: first line 7 with 3 lines gives "rivit 7–9".
            var span = count == 1 ? $"rivi {first}" : $"rivit {first}–{first + count - 1}";
            return $"{span} ({countText}, {total})";
        }

        return count > 0 ? countText + ", " + total : total;
    }

    /// <summary>
    /// Question shown before re-saving a receipt that already has a Procountor document.
    /// Mentions when and into what it was saved.
    /// </summary>
    public static string FormatDuplicateQuestion(ProcountorSaveJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The journal stores UTC; local time is used so the date matches what the user saw when
        // saving.
        var when = DecimalInput.FormatDate(entry.SavedAtUtc.ToLocalTime());
        // An unknown outcome is checked first, because then even recorded IDs can't confirm the
        // earlier save.
        if (entry.SaveOutcomeUnknown)
            return $"Tämän kuitin tallennusta on yritetty {when}, mutta lopputulosta ei ole voitu varmistaa. "
                + "Tarkista ensin Procountorista, tallentuiko kuitti. Uusi tallennus voi tehdä saman kirjauksen kahdesti. Tallennetaanko silti?";

        // Nothing identifies the earlier document.
        if (entry.LedgerReceiptId is null && entry.InvoiceId is null && string.IsNullOrWhiteSpace(entry.DocumentName))
            return $"Tämä kuitti näyttää jo tallennetun {when}. Tallennetaanko silti?";

        // Expense claims are named by invoice number, ledger receipts by document name; each falls
        // back to a generic wording when its identifier is missing.
        var target = entry.DocumentKind == ProcountorDocumentKind.ExpenseClaim
            ? entry.InvoiceId is { } id ? "kululaskuna (nro " + id.ToString(CultureInfo.InvariantCulture) + ")" : "kululaskuna"
            : string.IsNullOrWhiteSpace(entry.DocumentName) ? "muistiotositteeseen" : "tositteeseen " + entry.DocumentName.Trim();

        return $"Tämä kuitti näyttää jo tallennetun {when} {target}. Tallennetaanko silti?";
    }

    /// <summary>
    /// The common "saved, but liitteen liittäminen epäonnistui" sentence: names the reason when
    /// known, and always says the receipt itself is fine so nobody re-saves (= duplicates).
    /// </summary>
    private static string AttachmentFailed(string head, string? reason)
    {
        // A trailing period is removed from the reason because the template adds its own.
        var detail = string.IsNullOrWhiteSpace(reason) ? "tuntematon syy" : reason.Trim().TrimEnd('.');
        return head + ", mutta kuitin PDF:n liittäminen epäonnistui: " + detail + ". Älä tallenna uudelleen – lähetä vain liite.";
    }
}

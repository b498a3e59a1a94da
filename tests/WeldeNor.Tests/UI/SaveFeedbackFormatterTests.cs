/*
 * Checks SaveFeedbackFormatter's Finnish status text and severity after a Procountor save, and the
 * question asked before saving a receipt that looks already saved. Saved is the base record that
 * each test varies with with-expressions.
 */
using WeldeNor.Procountor;
using WeldeNor.UI;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class SaveFeedbackFormatterTests
{
    /// <summary>
    /// The name is padded to show trimming; the lines start at 7 and run for 3, so the text reads
    /// 7–9.
    /// </summary>
    private static readonly ProcountorSaveResult Saved = new()
    {
        DocumentKind = ProcountorDocumentKind.Memo, DocumentName = " Muistio 12 ", FirstLineNumber = 7, LineCount = 3,
        GrossTotal = 1234.56m, AttachmentUploaded = true, CreatedNewDocument = false,
    };

    [Fact]
    public void ASaveSaysWhereTheLinesWentAndWhetherTheDocumentIsNew()
    {
        // Amounts use a decimal comma, with non-breaking spaces as the thousands separator and
        // before the euro sign.
        Assert.Equal(("Tallennettu Procountoriin: Muistio 12, rivit 7–9 (3 riviä, yhteensä 1\u00a0234,56\u00a0€). Kuitti liitettiin tositteeseen.", StatusSeverity.Success),
            SaveFeedbackFormatter.FormatSaveResult(Saved));
        // Without a name or a first line, the new-document wording is used, and one line is
        // written in the singular.
        Assert.StartsWith("Luotiin uusi tosite muistiotosite: 1 rivi, yhteensä",
            SaveFeedbackFormatter.FormatSaveResult(Saved with { CreatedNewDocument = true, DocumentName = null, FirstLineNumber = null, LineCount = 1 }).Message);
        // Zero lines leave only the total.
        Assert.Equal("yhteensä 0,00\u00a0€", SaveFeedbackFormatter.LineDetails(Saved with { LineCount = 0, GrossTotal = 0 }));
    }

    [Fact]
    public void AFailedAttachmentIsAWarningThatNeverAsksToSaveAgain()
    {
        var (message, severity) = SaveFeedbackFormatter.FormatSaveResult(Saved with { AttachmentUploaded = false, AttachmentError = "Yhteys katkesi." });
        Assert.Equal(StatusSeverity.Warning, severity);
        // The failure text repeats the same line details in parentheses and tells the user to send
        // only the attachment.
        Assert.Equal("Tosite tallennettiin (Muistio 12, rivit 7–9 (3 riviä, yhteensä 1\u00a0234,56\u00a0€)), mutta kuitin PDF:n liittäminen epäonnistui: Yhteys katkesi. Älä tallenna uudelleen – lähetä vain liite.", message);
        // Without an attachment error, the reason reads as unknown.
        Assert.Contains("tuntematon syy.", SaveFeedbackFormatter.FormatSaveResult(Saved with { AttachmentUploaded = false }).Message);
    }

    [Fact]
    public void AnExpenseClaimIsNamedByItsNumberAndAnAccountingWarningDowngradesIt()
    {
        var claim = Saved with { DocumentKind = ProcountorDocumentKind.ExpenseClaim, InvoiceId = 55, GrossTotal = 12.5m };
        Assert.Equal(("Kululasku tallennettiin Procountoriin (nro 55, yhteensä 12,50\u00a0€). Kuitti liitettiin kululaskuun.", StatusSeverity.Success),
            SaveFeedbackFormatter.FormatSaveResult(claim));
        // A missing invoice number prints as a dash, and the trimmed accounting warning is
        // appended and lowers the severity to Warning.
        var warned = SaveFeedbackFormatter.FormatSaveResult(claim with { InvoiceId = null, AccountingWarning = " Tarkista tili. " });
        Assert.Equal(("Kululasku tallennettiin Procountoriin (nro –, yhteensä 12,50\u00a0€). Kuitti liitettiin kululaskuun. Tarkista tili.", StatusSeverity.Warning), warned);
    }

    [Fact]
    public void TheDuplicateQuestionWarnsFirstAboutAnUnknownOutcome()
    {
        var entry = new ProcountorSaveJournalEntry { SavedAtUtc = new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc), DocumentName = "Muistio 12", LedgerReceiptId = 4 };
        // The expected date is the UTC save time converted to local time and formatted the same
        // way, so the test holds in any time zone.
        var when = DecimalInput.FormatDate(entry.SavedAtUtc.ToLocalTime());

        Assert.Equal($"Tämä kuitti näyttää jo tallennetun {when} tositteeseen Muistio 12. Tallennetaanko silti?", SaveFeedbackFormatter.FormatDuplicateQuestion(entry));
        Assert.Contains("kululaskuna (nro 9)", SaveFeedbackFormatter.FormatDuplicateQuestion(entry with { DocumentKind = ProcountorDocumentKind.ExpenseClaim, InvoiceId = 9 }));
        Assert.Equal($"Tämä kuitti näyttää jo tallennetun {when}. Tallennetaanko silti?",
            SaveFeedbackFormatter.FormatDuplicateQuestion(entry with { DocumentName = " ", LedgerReceiptId = null }));
        // An unknown outcome changes the opening, so the user first hears that the earlier save
        // could not be confirmed.
        Assert.StartsWith($"Tämän kuitin tallennusta on yritetty {when}, mutta lopputulosta ei ole voitu varmistaa.",
            SaveFeedbackFormatter.FormatDuplicateQuestion(entry with { SaveOutcomeUnknown = true }));
    }
}

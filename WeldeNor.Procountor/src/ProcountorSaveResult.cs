/*
 * Carries the outcome of one save to Procountor: the document created or reused, its ids and
 * lines, and how the attachment upload went; ProcountorSaveJournal.Record copies these fields into
 * the journal entry.
 */
namespace WeldeNor.Procountor;

public sealed record ProcountorSaveResult
{
    public string? EnvironmentKey { get; init; }
    /// <summary>
    /// Throws unless this result has a company-scoped environment key equal, case-sensitively, to
    /// the current one, so an attachment goes only through the connection used for the save.
    /// </summary>
    public void RequireMatchingConnection(string? currentEnvironmentKey)
    {
        if (!ProcountorSaveJournalEntry.HasCompanyScope(EnvironmentKey)
            || !string.Equals(EnvironmentKey, currentEnvironmentKey, StringComparison.Ordinal))
        {
            throw new ProcountorConfigurationException(
                "Liitteen alkuperäinen Procountor-yhteys puuttuu tai on vaihtunut. Valitse tallennuksessa käytetty yritys ja ympäristö ennen liitteen lähettämistä.",
                null);
        }
    }
    public ProcountorDocumentKind DocumentKind { get; init; }
    public int? LedgerReceiptId { get; init; }
    public int? InvoiceId { get; init; }
    public int? AttachmentInvoiceId { get; init; }
    public string? DocumentName { get; init; }
    public int? FirstLineNumber { get; init; }
    public int LineCount { get; init; }

    /// <summary>Procountorin laskelmaan lasketun kuitin koko summa.</summary>
    public decimal GrossTotal { get; init; }
    public bool AttachmentUploaded { get; init; }
    public string? AttachmentError { get; init; }

    /// <summary>
    /// False, kun kuitti päätyi olemassa olevaan tositteeseen (idempotenssi).
    /// </summary>
    public bool CreatedNewDocument { get; init; }

    public string? AccountingWarning { get; init; }
}

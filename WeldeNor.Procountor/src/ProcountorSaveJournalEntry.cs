using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace WeldeNor.Procountor;

/// <summary>
/// A committed Procountor save recorded in the local save journal.
/// </summary>
public sealed record ProcountorSaveJournalEntry
{
    /// <summary>
    /// The tokens are excluded from JSON, so they never reach the journal text and are unset on an
    /// entry read back from it.
    /// </summary>
    [JsonIgnore]
    internal string PdfToken { get; init; }

    [JsonIgnore]
    internal string DetailsToken { get; init; }

    [JsonIgnore]
    internal string LooseDetailsToken { get; init; }

    public string Id { get; init; } = string.Empty;
    public string PdfPath { get; init; }
    public string EnvironmentKey { get; init; }
    /// <summary>
    /// Used by CanRecoverAttachment only for ledger receipts, which need it alongside
    /// LedgerReceiptId; expense claims rely on InvoiceId alone.
    /// </summary>
    public int? AttachmentInvoiceId { get; init; }
    public DateTime SavedAtUtc { get; init; }
    public string PdfSha256 { get; init; } = string.Empty;
    public string VendorName { get; init; }
    public string PurchaseDate { get; init; }
    public decimal GrossTotal { get; init; }
    public string Currency { get; init; }
    public string InvoiceNumber { get; init; }
    public ProcountorDocumentKind DocumentKind { get; init; }
    public int? LedgerReceiptId { get; init; }
    public int? InvoiceId { get; init; }
    public string DocumentName { get; init; }
    public int? FirstLineNumber { get; init; }
    public int LineCount { get; init; }
    public bool AttachmentUploaded { get; init; }

    /// <summary>
    /// Set when the outcome of the save is uncertain; such an entry never recovers its attachment.
    /// </summary>
    public bool SaveOutcomeUnknown { get; init; }

    /// <summary>
    /// Whether this committed business document can safely be reconciled by attaching the WeldeNor
    /// PDF later: the save outcome is known, the attachment is not yet uploaded, the entry has an id,
    /// a PDF path and a company scope, and the document ids needed for the upload are known.
    /// </summary>
    [JsonIgnore]
    public bool CanRecoverAttachment =>
        !SaveOutcomeUnknown &&
        !AttachmentUploaded &&
        !string.IsNullOrEmpty(Id) &&
        !string.IsNullOrWhiteSpace(PdfPath) &&
        HasCompanyScope(EnvironmentKey) &&
        (DocumentKind == ProcountorDocumentKind.ExpenseClaim
            ? InvoiceId is > 0
            : LedgerReceiptId is > 0 && AttachmentInvoiceId is > 0);

    /// <summary>
    /// A company scope is exactly two '|'-separated parts: a non-blank first part and a
    /// 16-character hex second part, so "name|0123456789abcdef" passes while a null, empty or
    /// three-part scope fails.
    /// </summary>
    public static bool HasCompanyScope(string scope)
    {
        // A null scope yields no parts and therefore fails the length check instead of throwing.
        string[] parts = scope?.Split('|') ?? [];
        return parts.Length == 2 &&
            !string.IsNullOrWhiteSpace(parts[0]) &&
            parts[1].Length == 16 &&
            parts[1].All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Carries over document ids, totals and upload state but not the PDF, vendor or journal flags
    /// such as SaveOutcomeUnknown.
    /// </summary>
    public ProcountorSaveResult ToSaveResult() => new()
    {
        DocumentKind = DocumentKind,
        LedgerReceiptId = LedgerReceiptId,
        InvoiceId = InvoiceId,
        AttachmentInvoiceId = AttachmentInvoiceId,
        DocumentName = DocumentName,
        FirstLineNumber = FirstLineNumber,
        LineCount = LineCount,
        GrossTotal = GrossTotal,
        AttachmentUploaded = AttachmentUploaded,
        EnvironmentKey = EnvironmentKey,
    };
}

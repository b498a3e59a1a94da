/*
 * Keeps a per-machine journal of PDF receipt saves in SQLite and uses it to block repeated saves
 * and to track attachments still to upload. A save starts with BeginSaveAttempt, which checks for
 * duplicates and inserts an entry marked outcome-unknown. Record then stores the final result
 * under that entry's id, or DiscardSaveAttempt drops it. Every read and write runs inside
 * WithLock, a named mutex derived from the database path, plus one transaction from
 * ReceiptHistoryDatabase.Run, so users of the same file in one session take turns.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

/// <summary>
/// Paikallinen SQLite-päiväkirja jo tallennetuista PDF-tositteista ja niiden tallennusyrityksistä.
/// PDF-sisällön SHA-256-tiiviste estää saman alkuperäisen PDF:n tahattoman toisen tallennuksen.
/// </summary>
public sealed class ProcountorSaveJournal
{
    /// <summary>
    /// Cap on how many entries GetEntries, and through it GetPendingAttachments, reads back; the
    /// deletion check reads without this cap.
    /// </summary>
    public const int DefaultMaxEntries = 2_000;
    public const string FileName = "save-journal.json";

    private readonly int _maxEntries;
    private readonly string _mutexName;
    private readonly ReceiptHistoryDatabase _database;

    public ProcountorSaveJournal()
        : this(Path.Combine(ProcountorEnvironment.LocalDataDirectory, FileName))
    {
    }

    public ProcountorSaveJournal(string filePath, int maxEntries = DefaultMaxEntries)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Polku puuttuu.", nameof(filePath));
        if (maxEntries < 1)
            throw new ArgumentOutOfRangeException(nameof(maxEntries));

        FilePath = Path.GetFullPath(filePath);
        // The database path is the given path with its extension swapped, e.g.
        // C:\data\save-journal.json becomes C:\data\save-journal.sqlite3.
        DatabasePath = Path.ChangeExtension(FilePath, ".sqlite3");
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // A path already ending in .sqlite3 would map onto itself; case is ignored on Windows to
        // match its file system.
        if (DatabasePath.Equals(FilePath, comparison))
            throw new ArgumentException("Anna vanhan JSON-päiväkirjan polku, älä SQLite-tietokannan polkua.", nameof(filePath));

        _maxEntries = maxEntries;
        // Paths differing only by case share one lock because the path is upper-cased before
        // hashing, and only 24 hex characters of the hash are kept; the Local prefix scopes the
        // mutex to the current session.
        var mutexNameSha = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(DatabasePath.ToUpperInvariant())))[..24];
        _mutexName = $"Local\\WeldeNor.SaveJournal.{mutexNameSha}";
        _database = new ReceiptHistoryDatabase(DatabasePath, FilePath);
    }
    public string FilePath { get; }
    public string DatabasePath { get; }

    /// <summary>
    /// Kirjaa epävarman tallennusyrityksen ennen ensimmäistä verkkopyyntöä.
    /// Jos prosessi kaatuu tulosluvun jo mentyä läpi mutta ennen normaalia
    /// sovellukseen tulkittua vastausta, yrityksen id säilyy paikallisessa varmistuksessa.
    /// </summary>
    public ProcountorSaveJournalEntry BeginSaveAttempt(
        string pdfSha256,
        ReceiptData receipt,
        decimal grossTotal,
        string environmentKey,
        IReadOnlyCollection<string> acknowledgedEntryIds,
        string? pdfPath = null)
    {
        ValidateInput(pdfSha256, receipt);
        ArgumentNullException.ThrowIfNull(acknowledgedEntryIds);
        // The entry starts as outcome-unknown so that, if the process dies mid-save, the row still
        // blocks a repeat and shows the attempt needs checking.
        var entry = CreateEntry(pdfSha256, receipt, grossTotal) with
        {
            EnvironmentKey = environmentKey,
            PdfPath = string.IsNullOrWhiteSpace(pdfPath) ? null : Path.GetFullPath(pdfPath),
            SaveOutcomeUnknown = true
        };
        WithLock(() => _database.Run(
            (connection, transaction) =>
            {
                // Matching uses the PDF hash and normalized vendor, purchase date, rounded total
                // and currency; check and insert share one transaction under the lock, so two
                // locked attempts run one after the other.
                var duplicates = _database.FindDuplicates(connection, transaction, entry.PdfSha256, ReceiptHistoryDatabase.NormalizeVendor(entry.VendorName), entry.PurchaseDate, entry.GrossTotal, receipt.Currency);
                var acknowledged = acknowledgedEntryIds.ToHashSet(StringComparer.Ordinal);
                // Every match must be listed in acknowledgedEntryIds, compared case-sensitively; a
                // single unacknowledged match stops the save.
                if (duplicates.Any(duplicate => !acknowledged.Contains(duplicate.Id)))
                    throw new IOException("Sama kuitti tai sitä vastaava tallennusyritys löytyi kuittihistoriasta. Tallennus estettiin. Tarkista aiempi tallennus ja vahvista poikkeus erikseen ennen uutta yritystä.");
                // The returned entry's Id is what Record and DiscardSaveAttempt expect later.
                _database.Insert(connection, transaction, entry, replace: false);
                return true;
            }));
        return entry;
    }

    /// <summary>
    /// Päivittää aiemmin aloitetun tallennusyrityksen lopullisen tuloksen.
    /// Epävarmaa uutta merkintää ei lisätä tähän kahdesti.
    /// </summary>
    public ProcountorSaveJournalEntry Record(
        string pdfSha256,
        ReceiptData receipt,
        decimal grossTotal,
        ProcountorSaveResult result,
        string? pdfPath = null,
        string? environmentKey = null,
        string? attemptId = null)
    {
        ValidateInput(pdfSha256, receipt);
        ArgumentNullException.ThrowIfNull(result);

        // With an attemptId the final entry reuses that id to overwrite the outcome-unknown row;
        // without one it gets a new id and is inserted with no duplicate check. The result's
        // environment key wins over the parameter.
        var entry = CreateEntry(pdfSha256, receipt, grossTotal) with
        {
            Id = attemptId ?? Guid.NewGuid().ToString("N"),
            PdfPath = string.IsNullOrWhiteSpace(pdfPath) ? null : Path.GetFullPath(pdfPath),
            EnvironmentKey = result.EnvironmentKey ?? environmentKey,
            AttachmentInvoiceId = result.AttachmentInvoiceId,
            DocumentKind = result.DocumentKind,
            LedgerReceiptId = result.LedgerReceiptId,
            InvoiceId = result.InvoiceId,
            DocumentName = result.DocumentName,
            FirstLineNumber = result.FirstLineNumber,
            LineCount = result.LineCount,
            AttachmentUploaded = result.AttachmentUploaded,
            SaveOutcomeUnknown = false
        };

        WithLock(() => _database.Run(
            (connection, transaction) =>
            {
                // The original must still be outcome-unknown and carry the same hash, ignoring
                // case, so a finished or unrelated entry cannot be overwritten.
                if (attemptId != null)
                {
                    var original = _database.FindById(connection, transaction, attemptId);
                    if (original == null || !original.SaveOutcomeUnknown ||
                        !string.Equals(original.PdfSha256, entry.PdfSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Kuitin alkuperäistä tallennusyritystä ei voida vahvistaa. Tarkista kuittihistoria ennen uutta yritystä.");
                    }
                }
                _database.Insert(connection, transaction, entry, replace: attemptId != null);
                return true;
            }));
        return entry;
    }

    /// <summary>
    /// A blank id is rejected before the lock is taken; the removal itself is done by
    /// ReceiptHistoryDatabase.DiscardUnknown.
    /// </summary>
    public void DiscardSaveAttempt(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Tallennusyrityksen tunniste puuttuu.", nameof(id));

        WithLock(() => _database.Run(
            (connection, transaction) =>
            {
                ReceiptHistoryDatabase.DiscardUnknown(connection, transaction, id);
                return true;
            }));
    }
    /// <summary>
    /// Returns one environment's entries whose attachment can still be recovered, oldest first,
    /// taken only from the capped set; a key without company scope gives an empty list.
    /// </summary>
    public IReadOnlyList<ProcountorSaveJournalEntry> GetPendingAttachments(string environmentKey)
    {
        var entries = GetEntries();
        if (!ProcountorSaveJournalEntry.HasCompanyScope(environmentKey))
            return [];
        return entries
            .Where(e => e.CanRecoverAttachment && e.EnvironmentKey == environmentKey)
            .OrderBy(e => e.SavedAtUtc).ToList();
    }

    /// <summary>
    /// The flag is set by rewriting the whole entry; a missing entry or one with an unknown outcome
    /// raises IOException.
    /// </summary>
    public void MarkAttachmentUploaded(string entryId)
    {
        WithLock(() => _database.Run(
            (connection, transaction) =>
            {
                var entry = _database.FindById(connection, transaction, entryId)
                    ?? throw new IOException("Liitteen tallennusmerkintää ei löydy.");
                if (entry.SaveOutcomeUnknown)
                    throw new IOException("Tallennuksen tulos on epävarma. Tarkista alkuperäinen tosite ennen liitteen käsittelyä.");
                _database.Insert(connection, transaction, entry with { AttachmentUploaded = true }, replace: true);
                return true;
            }));
    }

    /// <summary>
    /// Date and vendor are formatted and normalized the same way as stored entries, so equal values
    /// compare equal.
    /// </summary>
    public IReadOnlyList<ProcountorSaveJournalEntry> FindDuplicates(
        string pdfSha256,
        string? vendor,
        DateTime? date,
        decimal grossTotal,
        string? currency = null)
    {
        IReadOnlyList<ProcountorSaveJournalEntry> entries = [];
        WithLock(() => entries = _database.Run(
            (connection, transaction) => _database.FindDuplicates(
                connection,
                transaction,
                pdfSha256,
                ReceiptHistoryDatabase.NormalizeVendor(vendor),
                date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                grossTotal,
                currency)));
        return entries;
    }

    public IReadOnlyList<ProcountorSaveJournalEntry> GetEntries()
    {
        List<ProcountorSaveJournalEntry> entries = [];
        WithLock(() => entries = _database.Run((connection, transaction) =>
            _database.ReadEntries(connection, transaction, _maxEntries)));
        return entries;
    }

    /// <summary>
    /// Seekable streams are hashed from the start and rewound afterwards for reuse; a non-seekable
    /// stream is hashed from its current position. Lower-case hex matches what CreateEntry stores.
    /// </summary>
    public static string ComputeSha256(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (stream.CanSeek)
            stream.Position = 0;

        var hash = SHA256.HashData(stream);
        if (stream.CanSeek)
            stream.Position = 0;
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return ComputeSha256(stream);
    }

    /// <summary>
    /// Deletes the PDF only when no entry for the same full path still lacks its attachment upload,
    /// scanning all entries rather than the capped set. Returns true also when the file was already
    /// gone, false when an entry blocks it.
    /// </summary>
    public bool TryDeletePdfWithoutPendingAttachments(string pdfPath)
    {
        var deleted = false;
        var fullPath = Path.GetFullPath(pdfPath);
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        WithLock(() => _database.Run(
            (connection, transaction) =>
            {
                var hasPendingEntry = _database.ReadEntries(connection, transaction, null)
                    .Any(e => !e.AttachmentUploaded && string.Equals(e.PdfPath, fullPath, comparison));
                if (hasPendingEntry)
                    return false;

                if (File.Exists(fullPath))
                    File.Delete(fullPath);
                deleted = true;
                return true;
            }));

        return deleted;
    }
    private static void ValidateInput(string pdfSha256, ReceiptData receipt)
    {
        if (string.IsNullOrWhiteSpace(pdfSha256))
            throw new ArgumentException("PDF-tiiviste puuttuu.", nameof(pdfSha256));
        ArgumentNullException.ThrowIfNull(receipt);
    }

    /// <summary>
    /// Hash trimmed and lower-cased, blank vendor as null, date as yyyy-MM-dd, total rounded to two
    /// decimals away from zero (12.345 becomes 12.35), kind Voucher for VoucherOnly saves and
    /// Invoice otherwise.
    /// </summary>
    private static ProcountorSaveJournalEntry CreateEntry(
        string sha256,
        ReceiptData receipt,
        decimal grossTotal) =>
        new()
        {
            Id = Guid.NewGuid().ToString("N"),
            SavedAtUtc = DateTime.UtcNow,
            PdfSha256 = sha256.Trim().ToLowerInvariant(),
            VendorName = string.IsNullOrWhiteSpace(receipt.VendorName) ? null : receipt.VendorName.Trim(),
            PurchaseDate = receipt.PurchaseDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            GrossTotal = decimal.Round(grossTotal, 2, MidpointRounding.AwayFromZero),
            Currency = ReceiptHistoryDatabase.NormalizeCurrency(receipt.Currency),
            InvoiceNumber = receipt.InvoiceNumber,
            DocumentKind = receipt.SaveMode == SaveMode.VoucherOnly ? ProcountorDocumentKind.Voucher : ProcountorDocumentKind.Invoice
        };

    /// <summary>
    /// Waits up to ten seconds for the mutex, then fails with IOException.
    /// </summary>
    private void WithLock(Action action)
    {
        using var mutex = new Mutex(false, _mutexName);
        var acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means a previous holder exited without releasing it; WaitOne
                // still grants ownership, so the work goes ahead.
                acquired = true;
            }

            if (!acquired)
                throw new IOException("Kuittihistoria on toisen ohjelman käytössä. Yritä hetken päästä uudelleen.");

            action();
        }
        finally
        {
            if (acquired)
                mutex.ReleaseMutex();
        }
    }
}

/*
 * Keeps an encrypted side file for each unfinished save journal entry, holding the attachment
 * details (PDF path and hash, environment, document kind and invoice ids) so the entry can be
 * rebuilt when it is read back. Write stores these fields for entries whose attachment is not
 * uploaded yet. Restore decrypts the file and copies the fields onto an entry loaded from the
 * database. Prune deletes files whose id is not in a given live set. The file name is a token
 * derived from the entry id, and the id is passed to both Encrypt and Decrypt, so all three
 * methods must map the same id to the same file.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace WeldeNor.Procountor;

sealed class ProtectedAttachmentRecovery(string databasePath, ReceiptHistoryPrivacy privacy)
{
    /// <summary>
    /// Recovery files live in a sibling directory named after the database path with ".recovery"
    /// appended.
    /// </summary>
    private readonly string _directory = databasePath + ".recovery";
    /// <summary>
    /// Prune compares these full paths with the ones the directory listing returns, so both must be
    /// built the same way.
    /// </summary>
    private string PathFor(string id) => System.IO.Path.Combine(_directory, privacy.Token("recovery-file", id) + ".protected");
    internal void Write(ProcountorSaveJournalEntry entry)
    {
        // An uploaded attachment needs no recovery data, so no file is written.
        if (entry.AttachmentUploaded)
            return;
        Recovery recovery = new(entry.Id, entry.PdfPath, entry.PdfSha256, entry.EnvironmentKey, entry.DocumentKind, entry.LedgerReceiptId, entry.InvoiceId, entry.AttachmentInvoiceId, entry.FirstLineNumber);
        ReceiptHistoryPrivacy.DurableWrite(PathFor(entry.Id), privacy.Encrypt(JsonSerializer.SerializeToUtf8Bytes(recovery), entry.Id));
    }

    internal ProcountorSaveJournalEntry Restore(ProcountorSaveJournalEntry entry)
    {
        if (entry.AttachmentUploaded)
            return entry;
        string path = PathFor(entry.Id);
        // A missing file for an unfinished entry stops the read instead of returning an entry
        // without its PDF details.
        if (!File.Exists(path))
            throw new IOException("Keskeneräisen lähetyksen suojattu palautustieto puuttuu. Tallennus estettiin.");
        Recovery recovery = JsonSerializer.Deserialize<Recovery>(privacy.Decrypt(File.ReadAllBytes(path), entry.Id))
            ?? throw new IOException("Liitteen palautustieto on vioittunut.");
        // Rejects a file that decrypts but records a different entry id.
        if (recovery.Id != entry.Id)
            throw new IOException("Liitteen palautustieto ei vastaa tallennusmerkintää.");
        // Only the attachment fields come from the file; the id, timestamp, tokens and flags keep
        // their database values.
        return entry with
        {
            PdfPath = recovery.PdfPath,
            PdfSha256 = recovery.PdfSha256,
            EnvironmentKey = recovery.EnvironmentKey,
            DocumentKind = recovery.DocumentKind,
            LedgerReceiptId = recovery.LedgerReceiptId,
            InvoiceId = recovery.InvoiceId,
            AttachmentInvoiceId = recovery.AttachmentInvoiceId,
            FirstLineNumber = recovery.FirstLineNumber
        };
    }

    internal void Prune(IEnumerable<string> liveIds)
    {
        if (!Directory.Exists(_directory))
            return;
        HashSet<string> live = liveIds.Select(PathFor).ToHashSet(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(_directory, "*.protected"))
            if (!live.Contains(file))
                File.Delete(file);
    }
    /// <summary>
    /// The record is serialized with default JSON options, so renaming a property stops existing
    /// files from restoring that field.
    /// </summary>
    private sealed record Recovery(string Id, string PdfPath, string PdfSha256, string EnvironmentKey, ProcountorDocumentKind DocumentKind, int? LedgerReceiptId, int? InvoiceId, int? AttachmentInvoiceId, int? FirstLineNumber);
}

using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WeldeNor.Procountor;

sealed partial class ReceiptHistoryDatabase
{
    private const long SchemaVersion = 1;
    private const string LegacyImportedKey = "legacy_journal_imported";

    /// <summary>
    /// Creates the tables on first use and moves an old JSON journal into them. The receipts
    /// table holds only keyed fingerprints and flags; everything else is in the encrypted
    /// recovery files.
    /// </summary>
    private void Initialize(SqliteConnection connection)
    {
        if (Convert.ToInt64(Scalar(connection, "PRAGMA user_version;"), CultureInfo.InvariantCulture) < SchemaVersion)
        {
            using SqliteTransaction transaction = connection.BeginTransaction(false);
            Execute(connection, "CREATE TABLE IF NOT EXISTS receipts(id TEXT NOT NULL PRIMARY KEY,saved_at INTEGER NOT NULL,pdf_hmac TEXT,details_hmac TEXT,details_any_currency_hmac TEXT,pending_attachment INTEGER NOT NULL,outcome_unknown INTEGER NOT NULL,attachment_uploaded INTEGER NOT NULL);", transaction);
            Execute(connection, "CREATE INDEX IF NOT EXISTS receipts_pdf ON receipts(pdf_hmac);", transaction);
            Execute(connection, "CREATE INDEX IF NOT EXISTS receipts_details ON receipts(details_hmac);", transaction);
            Execute(connection, "CREATE INDEX IF NOT EXISTS receipts_details_any ON receipts(details_any_currency_hmac);", transaction);
            Execute(connection, "CREATE TABLE IF NOT EXISTS history_metadata(key TEXT NOT NULL PRIMARY KEY,value TEXT NOT NULL);", transaction);
            Execute(connection, "PRAGMA user_version=1;", transaction);
            transaction.Commit();
        }

        ImportLegacyJournal(connection);
    }

    /// <summary>
    /// Imports the old journal once, keeps an encrypted copy of every old file and then erases the
    /// plain files. An old journal that cannot be read leaves the block marker, because the
    /// receipts it held could otherwise be saved again unnoticed.
    /// </summary>
    private void ImportLegacyJournal(SqliteConnection connection)
    {
        string[] files = LegacyFiles().ToArray();
        if (files.Length == 0)
            return;

        bool damaged = false;
        using (SqliteTransaction transaction = connection.BeginTransaction(false))
        {
            // The marker keeps a rerun after a crash from importing the same entries twice.
            if (ReadMetadata(connection, transaction, LegacyImportedKey) is null && File.Exists(_legacyPath))
            {
                List<ProcountorSaveJournalEntry>? entries = ReadLegacyEntries(File.ReadAllBytes(_legacyPath));
                damaged = entries is null;
                foreach (ProcountorSaveJournalEntry entry in (entries ?? []).Select(WithId).DistinctBy(e => e.Id))
                    Insert(connection, transaction, entry);
                SetMetadata(connection, transaction, LegacyImportedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }

            transaction.Commit();
        }

        foreach (string file in files)
            ReceiptHistoryPrivacy.DurableWrite(file + ".protected", _privacy.Encrypt(File.ReadAllBytes(file), "legacy-journal"));
        if (damaged)
            ReceiptHistoryPrivacy.DurableWrite(_path + ".privacy-blocked", Encoding.UTF8.GetBytes("History recovery required"));
        foreach (string file in files)
            EraseLegacyFile(file);
    }

    /// <summary>
    /// The old journal is a JSON array of entries, or an object holding it as "entries". Null when
    /// the file is neither.
    /// </summary>
    private static List<ProcountorSaveJournalEntry>? ReadLegacyEntries(byte[] json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("entries", out JsonElement entries))
                root = entries;
            return root.ValueKind == JsonValueKind.Array
                ? root.Deserialize<List<ProcountorSaveJournalEntry>>(JsonOptions)?.Where(e => e is not null).ToList()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadMetadata(SqliteConnection connection, SqliteTransaction transaction, string key)
    {
        using SqliteCommand command = Command(connection, transaction, "SELECT value FROM history_metadata WHERE key=$key;");
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }
}

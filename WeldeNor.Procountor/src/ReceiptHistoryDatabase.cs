/*
 * Stores the receipt save journal in SQLite so the same receipt is not booked twice. Duplicates
 * are matched by tokens from the privacy helper rather than by raw PDF hashes or receipt details,
 * while attachment details live in encrypted recovery files. Run is the entry point: it checks the
 * paths, opens a connection, initializes the database and runs the caller's action in one
 * transaction. After commit, it prunes recovery files for rows whose attachment is uploaded.
 * Insert writes the recovery file before the row, and Read restores every row through it. Two
 * specific SQLite error codes quarantine the database and leave a marker that blocks later runs.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using Microsoft.Data.Sqlite;
namespace WeldeNor.Procountor;

sealed partial class ReceiptHistoryDatabase
{
    /// <summary>
    /// _path is the SQLite file, and _legacyPath must not be a directory. LegacyFiles scans
    /// _legacyPath's folder for leftover copies.
    /// </summary>
    private readonly string _path, _legacyPath;
    private readonly ReceiptHistoryPrivacy _privacy;
    private readonly ProtectedAttachmentRecovery _recovery;

    internal ReceiptHistoryDatabase(string path, string legacyPath)
    {
        _path = path;
        _legacyPath = legacyPath;
        // The recovery directory is derived from the same path, so moving the database also moves
        // where recovery files are looked up.
        _privacy = new(path);
        _recovery = new(path, _privacy);
    }

    internal T Run<T>(Func<SqliteConnection, SqliteTransaction?, T> action)
    {
        try
        {
            if (Directory.Exists(_legacyPath))
                throw new IOException("Kuittihistorian tiedostopolku viittaa kansioon. Tallennus estettiin.");
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A zero-length file is treated as lost history rather than recreated, so duplicate
            // checks never run silently against an empty table.
            if (File.Exists(_path) && new FileInfo(_path).Length == 0)
                throw new IOException("Kuittihistoria on tyhjentynyt. Tallennus estettiin historian tarkistamiseksi.");
            if (!File.Exists(_path))
                _privacy.Open(false);
            // With pooling off, disposing the connection releases the file before the catch blocks
            // run, which quarantine needs in order to read and erase it.
            SqliteConnectionStringBuilder builder = new() { DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 10 };
            using SqliteConnection connection = new(builder.ToString());
            connection.Open();
            Initialize(connection);
            // The quarantine marker is checked on every run, so all later runs fail until the
            // marker is removed.
            if (File.Exists(_path + ".privacy-blocked"))
                throw new IOException("Vanha kuittihistoria sisältää vioittuneen tiedoston. Suojattu kopio säilytettiin; tallennus on estetty historian palauttamiseksi.");

            using SqliteTransaction transaction = connection.BeginTransaction(false);
            T result = action(connection, transaction);
            transaction.Commit();
            using SqliteCommand recoveryIds = Command(connection, null, "SELECT id FROM receipts WHERE attachment_uploaded=0;");
            List<string> liveIds = [];
            using SqliteDataReader recoveryReader = recoveryIds.ExecuteReader();
            while (recoveryReader.Read())
                liveIds.Add(recoveryReader.GetString(0));
            _recovery.Prune(liveIds);
            return result;
        }
        catch (SqliteException exception)
        {
            // Only these two codes trigger quarantine; every SQLite error is rethrown as
            // IOException with the original exception inside.
            if (exception.SqliteErrorCode is 11 or 26)
                QuarantineDamagedDatabase();
            throw new IOException("Kuittihistoriaa ei voitu käsitellä turvallisesti. Tallennus estettiin.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new IOException("Kuittihistorian suojattuihin tiedostoihin ei ole käyttöoikeutta. Tallennus estettiin.", exception);
        }
        catch (JsonException exception)
        {
            throw new IOException("Kuittihistoria on vioittunut. Tallennus estettiin, jotta kuittia ei kirjata kahdesti.", exception);
        }
    }

    private void QuarantineDamagedDatabase()
    {
        _privacy.Open(false);
        // The WAL, shared-memory and rollback journal files are copied too, because they can hold
        // data not yet in the main file.
        string[] files = new[] { _path, _path + "-wal", _path + "-shm", _path + "-journal" }.Where(File.Exists).ToArray();
        foreach (string file in files)
            ReceiptHistoryPrivacy.DurableWrite(file + ".quarantine.protected", _privacy.Encrypt(File.ReadAllBytes(file), "damaged-database"));
        ReceiptHistoryPrivacy.DurableWrite(_path + ".privacy-blocked", Encoding.UTF8.GetBytes("History recovery required"));
        foreach (string file in files)
            EraseLegacyFile(file);
    }

    /// <summary>
    /// Yields the legacy file and backup or temp copies beside it that match the patterns, skipping
    /// names containing ".protected" so encrypted outputs are not picked up.
    /// </summary>
    private IEnumerable<string> LegacyFiles()
    {
        if (File.Exists(_legacyPath))
            yield return _legacyPath;
        string directory = Path.GetDirectoryName(_legacyPath)!, name = Path.GetFileName(_legacyPath);
        foreach (string pattern in new[] { name + ".corrupt-*", name + ".bak*", name + ".backup*", name + ".tmp*", name + ".*.tmp" })
            foreach (string file in Directory.EnumerateFiles(directory, pattern))
                if (!Path.GetFileName(file).Contains(".protected", StringComparison.OrdinalIgnoreCase))
                    yield return file;
    }

    private static void EraseLegacyFile(string path)
    {
        // Overwrites the content with zeros in 64 KiB chunks, flushes to disk, truncates, flushes
        // again and then deletes. For example, a 150000-byte file gets writes of 65536, 65536 and
        // 18928 bytes.
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            byte[] clean = new byte[64 * 1024];
            long remaining = stream.Length;
            while (remaining > 0) { int chunk = (int)Math.Min(remaining, clean.Length); stream.Write(clean, 0, chunk); remaining -= chunk; }
            stream.Flush(true);
            stream.SetLength(0);
            stream.Flush(true);
        }
        File.Delete(path);
    }

    /// <summary>
    /// A blank id gets a new 32-hex-digit GUID, and a parseable GUID is kept. Any other string is
    /// replaced by a privacy token of it, so the same legacy id always maps the same way only if
    /// Token is deterministic.
    /// </summary>
    private ProcountorSaveJournalEntry WithId(ProcountorSaveJournalEntry entry) => entry with
    {
        Id = string.IsNullOrWhiteSpace(entry.Id)
            ? Guid.NewGuid().ToString("N")
            : Guid.TryParse(entry.Id, out _) ? entry.Id : _privacy.Token("legacy-id", entry.Id)
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    internal List<ProcountorSaveJournalEntry> ReadEntries(SqliteConnection connection, SqliteTransaction transaction, int? limit = null)
    {
        using SqliteCommand command = Command(connection, transaction,
            limit.HasValue
                ? "SELECT * FROM receipts WHERE id IN (SELECT id FROM receipts ORDER BY saved_at DESC,rowid DESC LIMIT $limit) OR pending_attachment=1 OR outcome_unknown=1 ORDER BY saved_at,rowid;"
                : "SELECT * FROM receipts ORDER BY saved_at,rowid;");
        if (limit.HasValue) command.Parameters.AddWithValue("$limit", limit.Value);
        return Read(command);
    }

    internal List<ProcountorSaveJournalEntry> FindDuplicates(SqliteConnection connection, SqliteTransaction? transaction, string sha, string? vendor, string date, decimal total, string? currency)
    {
        currency = NormalizeCurrency(currency);
        using SqliteCommand command = Command(connection, transaction,
            """
            SELECT * FROM receipts WHERE ($sha IS NOT NULL AND pdf_hmac=$sha)
                OR ($details IS NOT NULL AND details_hmac=$details)
                OR ($loose IS NOT NULL AND details_any_currency_hmac=$loose) ORDER BY saved_at DESC,rowid DESC;
            """);
        // A null token becomes DBNull, and the IS NOT NULL guard then switches that route off.
        command.Parameters.AddWithValue("$sha", _privacy.Pdf(sha) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$details", _privacy.Details(vendor, date, total, currency, loose: false) ?? (object)DBNull.Value);
        // The loose any-currency match is used only when no currency is known. With a currency,
        // $loose is NULL and that route never matches.
        command.Parameters.AddWithValue("$loose", currency is null ? _privacy.Details(vendor, date, total, null, loose: true) ?? (object)DBNull.Value : DBNull.Value);
        return Read(command);
    }

    internal ProcountorSaveJournalEntry? FindById(SqliteConnection connection, SqliteTransaction?
    transaction, string id)
    {
        using SqliteCommand command = Command(connection, transaction, "SELECT * FROM receipts WHERE id=$id;");
        command.Parameters.AddWithValue("$id", id);
        // SingleOrDefault throws if the query returns more than one row.
        return Read(command).SingleOrDefault();
    }

    private List<ProcountorSaveJournalEntry> Read(SqliteCommand command)
    {
        List<ProcountorSaveJournalEntry> results = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so the receipts column order must stay as the INSERT
            // lists it; column 5 is not read here.
            ProcountorSaveJournalEntry entry = new()
            {
                Id = reader.GetString(0), SavedAtUtc = new(reader.GetInt64(1), DateTimeKind.Utc), PdfToken = reader.IsDBNull(2) ? null : reader.GetString(2),
                DetailsToken = reader.IsDBNull(3) ? null : reader.GetString(3), LooseDetailsToken = reader.IsDBNull(4) ? null : reader.GetString(4),
                SaveOutcomeUnknown = reader.GetBoolean(6), AttachmentUploaded = reader.GetBoolean(7)
            };
            // A missing or damaged recovery file for any non-uploaded row fails the whole read.
            results.Add(_recovery.Restore(entry));
        }
        return results;
    }

    internal void Insert(SqliteConnection connection, SqliteTransaction? transaction, ProcountorSaveJournalEntry entry, bool replace = false)
    {
        // The recovery file is written first, so a committed unfinished row always has one. If the
        // SQL fails, the stray file is removed by a later prune.
        _recovery.Write(entry);
        using SqliteCommand command = Command(connection, transaction, replace
            ? "UPDATE receipts SET saved_at=$saved,pdf_hmac=$pdf,details_hmac=$details,details_any_currency_hmac=$loose,pending_attachment=$pending,outcome_unknown=$unknown,attachment_uploaded=$uploaded WHERE id=$id;"
            : "INSERT INTO receipts VALUES($id,$saved,$pdf,$details,$loose,$pending,$unknown,$uploaded);");
        command.Parameters.AddWithValue("$id", entry.Id);
        command.Parameters.AddWithValue("$saved", entry.SavedAtUtc.Ticks);
        // Stored tokens from a read entry are reused, and only entries without them get new tokens
        // from the raw values, so a replace keeps the original tokens.
        command.Parameters.AddWithValue("$pdf", entry.PdfToken ?? _privacy.Pdf(entry.PdfSha256) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$details", entry.DetailsToken ?? _privacy.Details(entry.VendorName, entry.PurchaseDate, entry.GrossTotal, entry.Currency, loose: false) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$loose", entry.LooseDetailsToken ?? _privacy.Details(entry.VendorName, entry.PurchaseDate, entry.GrossTotal, entry.Currency, loose: true) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$pending", entry.CanRecoverAttachment ? 1 : 0);
        command.Parameters.AddWithValue("$unknown", entry.SaveOutcomeUnknown ? 1 : 0);
        command.Parameters.AddWithValue("$uploaded", entry.AttachmentUploaded ? 1 : 0);
        // Exactly one row must change: an UPDATE whose id has disappeared, or an INSERT that
        // affects no row, throws.
        if (command.ExecuteNonQuery() != 1)
            throw new IOException("Kuittihistorian merkintä muuttui tallennuksen aikana.");
    }
    internal static void DiscardUnknown(SqliteConnection connection, SqliteTransaction? transaction, string id)
    {
        using SqliteCommand command = Command(connection, transaction, "DELETE FROM receipts WHERE id=$id AND outcome_unknown=1;");
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    private static void SetMetadata(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using SqliteCommand command = Command(connection, transaction, "INSERT OR REPLACE INTO history_metadata VALUES($key,$value);");
        command.Parameters.AddWithValue("$key", key); command.Parameters.AddWithValue("$value", value); command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string text)
    {
        SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects commands that omit a transaction open on their connection,
        // which is why every helper passes it through.
        command.Transaction = transaction;
        command.CommandText = text;
        return command;
    }
    private static object? Scalar(SqliteConnection connection, string sql, SqliteTransaction? transaction = null) { using SqliteCommand command = Command(connection, transaction, sql); return command.ExecuteScalar(); }
    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null) { using SqliteCommand c = Command(connection, transaction, sql); c.ExecuteNonQuery(); }
    /// <summary>
    /// Collapses whitespace runs to single spaces and uppercases, so "  Acme   oy " becomes "ACME
    /// OY".
    /// </summary>
    internal static string? NormalizeVendor(string? vendor) => string.IsNullOrWhiteSpace(vendor) ? null : string.Join(' ', vendor.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    internal static string? NormalizeSha(string? sha) => string.IsNullOrWhiteSpace(sha) ? null : sha.Trim().ToLowerInvariant();
    internal static string? NormalizeCurrency(string? currency) => string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
    /// <summary>
    /// Rounds to two decimals away from zero with invariant formatting: 12.345 becomes "12.35",
    /// -1.005 becomes "-1.01" and 7 becomes "7.00".
    /// </summary>
    internal static string TotalKey(decimal total) => decimal.Round(total, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
}

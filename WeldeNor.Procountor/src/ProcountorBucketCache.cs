using System.Text.Json;

namespace WeldeNor.Procountor;

/// <summary>
/// Muistaa ympäristö- ja kausikohtaisesti, mihin muistiotositteeseen kuitit viimeksi tallennettiin
/// (ProcountorBuckets.json käyttäjän sovellushakemistossa). Tieto on vain vihje: tositteen
/// kelpoisuus tarkistetaan aina Procountorista, joten luku- tai kirjoitusvirhe ei estä tallennusta.
/// </summary>
internal sealed class ProcountorBucketCache
{
    public const string FileName = "ProcountorBuckets.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();

    public ProcountorBucketCache(string filePath)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public static ProcountorBucketCache Default { get; } =
        new(Path.Combine(ProcountorEnvironment.LocalDataDirectory, FileName));

    public string FilePath { get; }

    /// <summary>
    /// The remembered memo id for this environment and bucket, or null when none is known.
    /// </summary>
    public int? GetReceiptId(string environmentKey, string bucketKey)
    {
        lock (_lock)
        {
            return Read().TryGetValue(environmentKey, out var buckets)
                   && buckets.TryGetValue(bucketKey, out var id)
                   && id > 0
                ? id
                : null;
        }
    }

    public void SetReceiptId(string environmentKey, string bucketKey, int receiptId)
    {
        lock (_lock)
        {
            try
            {
                var all = Read();
                if (!all.TryGetValue(environmentKey, out var buckets))
                {
                    buckets = new Dictionary<string, int>(StringComparer.Ordinal);
                    all[environmentKey] = buckets;
                }

                buckets[bucketKey] = receiptId;
                AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(all, JsonOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The memo is already saved; losing the hint only means the next save looks the
                // memo up from the listing.
                ProcountorLog.Error("Muistion tunnistetta ei voitu muistaa: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Environment key → bucket key → memo id. A missing or unreadable file reads as empty.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>> Read()
    {
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(FilePath)) is { } stored)
            {
                return stored.Where(kv => kv.Value is not null).ToDictionary(
                    kv => kv.Key, kv => new Dictionary<string, int>(kv.Value, StringComparer.Ordinal), StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ProcountorLog.Error("Muistioiden tunnisteita ei voitu lukea: " + ex.GetType().Name);
        }

        return new(StringComparer.Ordinal);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WeldeNor.Models;

namespace WeldeNor.Procountor;

// === Local VAT status settings ================================================
// The user fetches the VAT statuses of the current Procountor environment into
// this local file, which is used for automatic classification of purchase lines.

public sealed class ProcountorVatStatusConfig
{
    [JsonPropertyName("domesticVatStatusId")]
    public int DomesticVatStatusId { get; set; }

    [JsonPropertyName("euVatStatusId")]
    public int EuVatStatusId { get; set; }

    [JsonPropertyName("importVatStatusId")]
    public int ImportVatStatusId { get; set; }

    [JsonPropertyName("statuses")]
    public List<ProcountorVatStatusItem> Statuses { get; set; } = new();
}

public sealed class ProcountorVatStatusItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

// Stored in local storage keyed by environment. Each environment key has its own
// independent config, so switching environments shows that environment's statuses
// rather than the previous one's.
public static class ProcountorVatStatusConfigProvider
{
    public const string FileName = "ProcountorVatStatus.json";

    private static readonly ProcountorVatStatusStore DefaultStore = new(
        Path.Combine(ProcountorEnvironment.LocalDataDirectory, FileName));

    public static string GetConfigFilePath() => DefaultStore.FilePath;

    public static ProcountorVatStatusConfig Load()
    {
        string key;
        // Any failure to resolve the current environment key yields the empty config, so callers
        // see "statuses not fetched" rather than an exception.
        try { key = ProcountorEnvironment.GetCurrentEnvironmentKey(); }
        catch { return Empty(); } // no resolvable environment
        return DefaultStore.Load(key);
    }

    public static ProcountorVatStatusConfig Load(string environmentKey) => DefaultStore.Load(environmentKey);

    /// <summary>
    /// Unlike Load, this lets a failure to resolve the environment key propagate, so nothing is
    /// written under a guessed key.
    /// </summary>
    public static void Save(ProcountorVatStatusConfig config) =>
        DefaultStore.Save(ProcountorEnvironment.GetCurrentEnvironmentKey(), config);

    public static void Save(ProcountorVatStatusConfig config, string environmentKey) =>
        DefaultStore.Save(environmentKey, config);

    /// <summary>
    /// Seed list with fixed ids; Domestic = 1, EU = 6 and Import = 100 must be ids present in
    /// Statuses for the marked statuses to classify by name.
    /// </summary>
    public static ProcountorVatStatusConfig CreateDefaultConfig() => new()
    {
        Statuses =
        [
            new() { Id = 1,   Name = "Domestic",               Description = "Kotimaa" },
            new() { Id = 3,   Name = "Outside of the EU",      Description = "EU:n ulkopuoli" },
            new() { Id = 4,   Name = "No VAT reg.",            Description = "Ei ALV-rekisteröintiä" },
            new() { Id = 6,   Name = "EU 0 % (product)",       Description = "EU 0 % (tuote)" },
            new() { Id = 10,  Name = "EU, non-community purchase", Description = "EU, yhteisön ulkopuolinen osto" },
            new() { Id = 16,  Name = "EU 0 % (service)",       Description = "EU 0 % (palvelu)" },
            new() { Id = 104, Name = "EU 25,5% (product)",     Description = "EU 25,5 % (tavara)" },
            new() { Id = 107, Name = "EU 25,5% (service)",     Description = "EU 25,5 % (palvelu)" },
            new() { Id = 100, Name = "Import 0 %",             Description = "Tuonti 0 %" },
            new() { Id = 103, Name = "Import 24 %",            Description = "Tuonti 24 %" },
            new() { Id = 116, Name = "Import 0 % (product)",   Description = "Tuonti 0 % (tuote)" },
        ],
        DomesticVatStatusId = 1,
        EuVatStatusId = 6,
        ImportVatStatusId = 100,
    };

    // A verbatim empty config: no statuses were fetched. Used whenever the
    // current environment's config is missing or unreadable. It must NOT be the
    // seeded defaults, which would misclassify a Procountor environment before
    // the user fetches its statuses.
    internal static ProcountorVatStatusConfig Empty() => new()
    {
        DomesticVatStatusId = 0,
        EuVatStatusId = 0,
        ImportVatStatusId = 0,
        Statuses = [],
    };
}

// === per-environment store ====================================================
// Environment-keyed JSON file. Each environment key holds an independent
// ProcountorVatStatusConfig (its own domestic/EU-import marked statuses and
// status list): a demo never overwrites production's statuses or vice versa.
// A file in the older flat format is still read; the next save replaces it
// with the keyed format.
internal sealed class ProcountorVatStatusStore
{
    private readonly object _lock = new();

    public ProcountorVatStatusStore(string filePath)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public string FilePath { get; }

    public ProcountorVatStatusConfig Load(string environmentKey)
    {
        try
        {
            var root = ReadRoot(FilePath);
            if (root is not null)
            {
                // A stored entry counts only when DomesticVatStatusId is non-zero; an entry saved
                // with 0 falls through to the flat format and then to Empty.
                if (root.Environments is not null
                    && root.Environments.TryGetValue(environmentKey, out var cfg)
                    && cfg is not null && cfg.DomesticVatStatusId != 0)
                {
                    return cfg;
                }
                // Reached also when the keyed entry is missing, but Flat is only set when the file
                // has no "environments" object, so both formats never mix.
                if (root.Flat is { DomesticVatStatusId: not 0 })
                {
                    return root.Flat; // v1 flat format; keyed on first save
                }
            }
        }
        catch { }

        return ProcountorVatStatusConfigProvider.Empty();
    }

    public void Save(string environmentKey, ProcountorVatStatusConfig config)
    {
        if (string.IsNullOrWhiteSpace(environmentKey))
            throw new ArgumentException("Ympäristöavain puuttuu.", nameof(environmentKey));
        if (config is null)
            throw new ArgumentNullException(nameof(config));

        // Read-modify-write of the whole file happens under the lock so two saves in this process
        // cannot drop each other's environment.
        lock (_lock)
        {
            // Ordinal comparer: environment keys differing only in case are kept as separate
            // entries.
            var environments = new Dictionary<string, ProcountorVatStatusConfig>(StringComparer.Ordinal);
            try
            {
                var root = ReadRoot(FilePath);
                if (root?.Environments is not null)
                {
                    foreach (var kv in root.Environments)
                    {
                        environments[kv.Key] = kv.Value;
                    }
                }
            }
            catch { }

            environments[environmentKey] = config;
            // Always written in the keyed shape, so a flat file is converted on the first save;
            // its flat content is not carried over.
            var json = JsonSerializer.Serialize(new { environments }, JsonOptions);
            AtomicFile.WriteAllText(FilePath, json);
        }
    }

    private static Root? ReadRoot(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject obj)
        {
            return null;
        }

        // The presence of an "environments" object is what separates the keyed format from the
        // flat one.
        if (obj.TryGetPropertyValue("environments", out var envNode) && envNode is JsonObject)
        {
            var environments = JsonSerializer.Deserialize<Dictionary<string, ProcountorVatStatusConfig>>(
                envNode, JsonOptions);
            return new Root(environments, null);
        }

        // Any other JSON object is read as a single flat config, case-insensitively.
        return new Root(null, JsonSerializer.Deserialize<ProcountorVatStatusConfig>(obj, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    // Flat: single-environment content of the older format, re-keyed on the next save.
    private sealed record Root(
        Dictionary<string, ProcountorVatStatusConfig>? Environments,
        ProcountorVatStatusConfig? Flat);
}

// Writes through a sibling temp file then moves it into place, so a crash or
// power loss mid-write cannot leave a truncated file.
internal static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
        // No BOM.
        => WriteAllBytes(path, new System.Text.UTF8Encoding(false).GetBytes(contents));

    public static void WriteAllBytes(string path, byte[] contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A random suffix keeps concurrent writers from sharing one temp file.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, contents);
            // With overwrite, the target is replaced in one move instead of being deleted first.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // Cleanup only matters when the write or move failed; errors here are swallowed so
            // they cannot mask the original exception.
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch { }
        }
    }
}

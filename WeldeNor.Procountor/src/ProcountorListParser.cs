using System.Text.Json;

namespace WeldeNor.Procountor;

/// <summary>
/// Procountor v2 listaendpointit palauttavat yleensä sivutetun tulosobjektin:
/// { "results": [...], "meta": { "resultCount": n, "totalCount": n, "pageSize": n } }
/// (tai taulukon data-kentässä). Vastaus voi olla myös puhdas taulukko; jäsennin hyväksyy molemmat muodot.
/// </summary>
internal static class ProcountorListParser
{
    public static Page<T> Parse<T>(string json, JsonSerializerOptions options)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // A bare array carries no meta, so total and page size stay null.
        if (root.ValueKind == JsonValueKind.Array)
            return new Page<T>(JsonSerializer.Deserialize<List<T>>(root, options) ?? new List<T>(), null, null);

        if (root.ValueKind == JsonValueKind.Object)
        {
            // Results wins over data when both are arrays; data is tried only if results is absent
            // or not an array.
            if ((root.TryGetProperty("results", out JsonElement results) && results.ValueKind == JsonValueKind.Array)
                || (root.TryGetProperty("data", out results) && results.ValueKind == JsonValueKind.Array))
            {
                ReadMeta(root, out int? total, out int? pageSize);
                return new Page<T>(JsonSerializer.Deserialize<List<T>>(results, options) ?? new List<T>(), total, pageSize);
            }

            // Reached when neither results nor data holds an array, e.g. both null or missing.
            if (IsEmptyPage(root))
            {
                ReadMeta(root, out int? total, out int? pageSize);
                return new Page<T>(new List<T>(), total, pageSize);
            }
        }

        // Any other shape, including a scalar root or an object whose results is a string, fails
        // here.
        throw new JsonException("Listavastauksessa ei ole taulukkoa (results/data).");
    }

    /// <summary>
    /// Tunnistaa tyhjän sivun. Ilman meta-objektia tyhjä sivu on vain sellainen, jossa results tai data on null.
    /// Meta-objektin kanssa sivu on tyhjä, kun results/data puuttuu tai on null ja meta ilmoittaa
    /// resultCount = 0 (puuttuva resultCount tulkitaan nollaksi).
    /// </summary>
    internal static bool IsEmptyPage(JsonElement root)
    {
        bool hasNullResultsOrData =
            (root.TryGetProperty("results", out JsonElement resultsEl) && resultsEl.ValueKind == JsonValueKind.Null)
            || (root.TryGetProperty("data", out JsonElement dataEl) && dataEl.ValueKind == JsonValueKind.Null);

        bool hasResultsOrData =
            root.TryGetProperty("results", out _)
            || root.TryGetProperty("data", out _);

        // Without a meta object, a page whose results and data are both missing is not empty and
        // so throws.
        if (!root.TryGetProperty("meta", out JsonElement meta) || meta.ValueKind != JsonValueKind.Object)
            return hasNullResultsOrData;

        // Results or data present with a non-null value that is not an array, such as an object,
        // is not an empty page.
        if (hasResultsOrData && !hasNullResultsOrData)
            return false;

        // Example: results missing and meta {"totalCount":5} counts as empty, since missing
        // resultCount reads as 0.
        return (GetInt(meta, "resultCount") ?? 0) == 0;
    }

    private static void ReadMeta(JsonElement root, out int? total, out int? pageSize)
    {
        total = null;
        pageSize = null;
        if (root.TryGetProperty("meta", out JsonElement meta) && meta.ValueKind == JsonValueKind.Object)
        {
            total = GetInt(meta, "totalCount");
            pageSize = GetInt(meta, "pageSize");
        }
    }

    /// <summary>
    /// Non-integer or out-of-range numbers, like 2.5 or 3000000000, yield null rather than
    /// throwing.
    /// </summary>
    private static int? GetInt(JsonElement el, string name) =>
        el.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i) ? i : null;

    internal sealed record Page<T>(List<T> Items, int? TotalCount, int? PageSize);
}

using System.Globalization;
using System.Text.Json;

namespace WeldeNor.Procountor;

/// <summary>
/// Kirjanpitokaudet, joille Procountoriin voi kirjata (GET /api/fiscalyears).
/// </summary>
/// <param name="OpenPeriods">Avoimet kaudet alkupäivän mukaan järjestettynä.</param>
public sealed record ProcountorFiscalPeriods(IReadOnlyList<ProcountorFiscalPeriod> OpenPeriods)
{
    /// <summary>
    /// Reads the fiscal years. A year that lists its periods contributes its open periods; a year
    /// without periods counts as one period. A missing status counts as open, because an unknown
    /// status must not read as a closed period. Throws JsonException for a body of another shape.
    /// </summary>
    public static ProcountorFiscalPeriods Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        JsonElement years;
        if (root.ValueKind == JsonValueKind.Array)
        {
            years = root;
        }
        else if (root.ValueKind != JsonValueKind.Object
                 || !((root.TryGetProperty("fiscalYears", out years) && years.ValueKind == JsonValueKind.Array)
                      || (root.TryGetProperty("results", out years) && years.ValueKind == JsonValueKind.Array)))
        {
            throw new JsonException("Tilikausivastauksessa ei ole taulukkoa (fiscalYears).");
        }

        var open = new List<ProcountorFiscalPeriod>();
        foreach (JsonElement year in years.EnumerateArray())
        {
            if (year.ValueKind != JsonValueKind.Object || !IsOpen(year))
            {
                continue;
            }

            if (year.TryGetProperty("periods", out JsonElement periods) && periods.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement period in periods.EnumerateArray())
                {
                    if (period.ValueKind == JsonValueKind.Object && IsOpen(period) && ReadRange(period) is { } range)
                    {
                        open.Add(range);
                    }
                }
            }
            else if (ReadRange(year) is { } range)
            {
                open.Add(range);
            }
        }

        return new ProcountorFiscalPeriods(open.OrderBy(p => p.Start).ToList());
    }

    private static bool IsOpen(JsonElement element)
        => !element.TryGetProperty("status", out JsonElement status)
           || status.ValueKind != JsonValueKind.String
           || string.Equals(status.GetString(), "OPEN", StringComparison.OrdinalIgnoreCase);

    private static ProcountorFiscalPeriod? ReadRange(JsonElement element)
    {
        // Entries without both dates are skipped; they cannot say which receipts they cover.
        return Date(element, "startDate") is { } start && Date(element, "endDate") is { } end && end >= start
            ? new ProcountorFiscalPeriod(start, end)
            : null;
    }

    private static DateTime? Date(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value)
           && value.ValueKind == JsonValueKind.String
           && DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
            ? date
            : null;
}

/// <summary>
/// Yksi avoin kausi, alku- ja loppupäivä mukaan lukien.
/// </summary>
public sealed record ProcountorFiscalPeriod(DateTime Start, DateTime End);

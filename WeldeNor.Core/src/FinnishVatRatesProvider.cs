using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeNor.Core
{
    /// <summary>
    /// The Finnish VAT percentages the receipt UI offers, and the dated
    /// periods the rate tables are built from.
    ///
    /// A receipt is dated, and the rates offered must be the ones in force
    /// <i>that day</i>: 10.10.2024 → 25.5 % / 14 % / 10 % / 0 %; 01.01.2023 →
    /// 24 % / 14 % / 10 % / 0 %. <see cref="GetRatesForDate"/> resolves that.
    ///
    /// Rate changes take effect from an administrator-owned file
    /// (<see cref="GetConfigFilePath"/>) that carries either
    ///   1. a single rate table (<c>rates</c> + <c>generalRate</c>), or
    ///   2. a dated <c>periods</c> history.
    /// Malformed or empty → built-in defaults.
    /// </summary>
    public static class FinnishVatRatesProvider
    {
        /// <summary>Tolerance when matching a displayed value to a rate.</summary>
        public const decimal ExactMatchTolerance = 0.005m;

        /// <summary>
        /// The first period starts at DateTime.MinValue so that PeriodFor always finds a table,
        /// whatever the receipt date. Entries must stay in ascending From order, because PeriodFor
        /// scans from the end.
        /// </summary>
        private static readonly VatPeriod[] DefaultPeriods =
        {
            // General rate 24 % until 2024-08-31, 25.5 % from 2024-09-01;
            // from 2026-01-01 the 14 % rate becomes 13.5 %. 0 % and 10 % stay.
            new VatPeriod(DateTime.MinValue, new decimal[] { 0, 10, 14, 24 }, 24m),
            new VatPeriod(new DateTime(2024, 9, 1), new decimal[] { 0, 10, 14, 25.5m }, 25.5m),
            new VatPeriod(new DateTime(2026, 1, 1), new decimal[] { 0, 10, 13.5m, 25.5m }, 25.5m),
        };

        /// <summary>
        /// Loaded once per process on first use, so edits to the override file take effect only
        /// after a restart. Lazy's default mode is thread-safe, so concurrent first callers share
        /// one Load.
        /// </summary>
        private static readonly Lazy<VatPeriod[]> Cached = new Lazy<VatPeriod[]>(Load);

        /// <summary>
        /// Every rate present in any period (deduplicated, ascending) — for
        /// external display (reports, docs). The pickers use <see cref="GetRatesForDate"/>.
        /// </summary>
        public static IReadOnlyList<decimal> Rates
            => Cached.Value
                     .SelectMany(p => p.Rates)
                     .Distinct()
                     .OrderBy(r => r)
                     .ToArray();

        /// <summary>The general rate of the current period.</summary>
        public static decimal GeneralRate => GetGeneralRate(DateTime.Today);

        /// <summary>
        /// The rates in force on <paramref name="date"/>, ascending — what the
        /// VAT pickers must show for a receipt dated that day. The period with
        /// the greatest <c>From</c> that is ≤ <paramref name="date"/>; dates
        /// before the first period get the first.
        /// </summary>
        public static IReadOnlyList<decimal> GetRatesForDate(DateTime date) => PeriodFor(date).Rates;

        /// <summary>The general rate in force on <paramref name="date"/>.</summary>
        public static decimal GetGeneralRate(DateTime date) => PeriodFor(date).GeneralRate;

        /// <summary>
        /// Snaps a value to <paramref name="date"/>'s rates: a rate within
        /// <see cref="ExactMatchTolerance"/> is returned in
        /// <paramref name="rate"/> with <c>true</c>; otherwise the input is
        /// returned unchanged with <c>false</c>.
        /// </summary>
        public static bool TrySnapToRate(decimal vatPercent, DateTime date, out decimal rate)
        {
            // Rates are ascending, so with a tolerance of 0.005 and distinct rates at least a
            // whole step apart, at most one candidate can match.
            foreach (decimal candidate in GetRatesForDate(date))
            {
                // Example: 25.499 is within 0.005 of 25.5 and snaps to it; 25.49 differs by 0.01
                // and does not.
                if (Math.Abs(candidate - vatPercent) <= ExactMatchTolerance)
                {
                    rate = candidate;
                    return true;
                }
            }
            // On failure the input is echoed back, so callers can use rate without checking the
            // result.
            rate = vatPercent;
            return false;
        }

        /// <summary>
        /// The nearest rate on <paramref name="date"/> to a legacy
        /// <paramref name="vatPercent"/> (a remembered default recorded under
        /// an older table), or <c>null</c> when nothing lies within
        /// <paramref name="maxDistance"/>. Exact matches are the
        /// caller's job (<see cref="TrySnapToRate"/> or a dictionary lookup);
        /// this is the fuzzy fallback.
        /// </summary>
        public static decimal? FindNearestRate(decimal vatPercent, DateTime date, decimal maxDistance)
        {
            // Stays null only when the period has no rates. ToPeriod never builds such a period,
            // so in practice a candidate is always found.
            decimal? best = null;
            decimal bestDistance = decimal.MaxValue;
            foreach (decimal candidate in GetRatesForDate(date))
            {
                decimal dist = Math.Abs(candidate - vatPercent);
                // A strict < keeps the lower of two equally distant rates, because candidates come
                // in ascending order. Example: 12 against 10 and 14 gives 10.
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    best = candidate;
                }
            }
            // Example: 24 on a 2025 date, with a max distance of 2, gives 25.5 (distance 1.5);
            // with a max distance of 1 it gives null.
            return best != null && bestDistance <= maxDistance ? best : null;
        }

        /// <summary>
        /// The built-in periods as plain values.
        /// </summary>
        internal static IReadOnlyList<(DateTime From, IReadOnlyList<decimal> Rates)> BuiltInPeriods
            => DefaultPeriods.Select(p => (p.From, p.Rates)).ToArray();

        /// <summary>
        /// The rate of <paramref name="date"/>'s period that sits at the same
        /// index as <paramref name="vatPercent"/> in one of the OTHER periods
        /// (latest first) — i.e. what a legacy default recorded under an older
        /// table corresponds to on <paramref name="date"/> (14 % under a 2025
        /// table → 13.5 % in 2026). This is index-based, so changed rates
        /// still correspond; returns null when no other period of the same
        /// size has a value at that index within tolerance.
        /// </summary>
        public static decimal? FindCorrespondingRate(decimal vatPercent, DateTime date)
        {
            // Resolve the current period first, so that it can be excluded by reference below.
            VatPeriod current = PeriodFor(date);
            // Latest period first, so a value found in several older tables maps through the most
            // recent one.
            foreach (VatPeriod period in Cached.Value.OrderByDescending(p => p.From))
            {
                // Only tables of the same size are compared; otherwise index i could fall outside
                // current.Rates. A period whose rate count differs is never used for mapping.
                if (ReferenceEquals(period, current) || period.Rates.Count != current.Rates.Count) continue;
                for (int i = 0; i < period.Rates.Count; i++)
                {
                    // Example on a 2026 date: 14 is at index 2 of the 2024-09 table {0, 10, 14,
                    // 25.5}, and index 2 of the 2026 table gives 13.5. 24 is found only in the
                    // oldest table, at index 3, which maps to 25.5.
                    if (Math.Abs(period.Rates[i] - vatPercent) <= ExactMatchTolerance)
                        return current.Rates[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Finnish rendering for documentation and logs
        /// (<c>25,5 %, 14 %, 0 %</c>).
        /// </summary>
        public static string FormatRates(IEnumerable<decimal> rates)
            => string.Join(", ", rates.Select(r =>
                r.ToString("0.##", CultureInfo.GetCultureInfo("fi-FI")) + " %"));

        /// <summary>
        /// Where the rate override file lives.
        /// </summary>
        public static string GetConfigFilePath()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "WeldeNor",
                "VatRates.json");

        /// <summary>
        /// Any time of day is dropped, so a receipt stamped late on the change day still gets the
        /// new period.
        /// </summary>
        private static VatPeriod PeriodFor(DateTime date)
        {
            VatPeriod[] periods = Cached.Value;
            DateTime day = date.Date;
            // Periods are sorted by From ascending, so scanning backwards returns the latest
            // period that has already started.
            for (int i = periods.Length - 1; i >= 0; i--)
            {
                if (day >= periods[i].From) return periods[i];
            }
            // Reached only for a date before periods[0].From. Load always rewrites that first From
            // to MinValue, so this is a guard.
            return periods[0];
        }

        /// <summary>
        /// Any failure, including an owner check that throws or invalid JSON, ends in
        /// DefaultPeriods. A bad file therefore degrades to built-in rates and never stops the app.
        /// </summary>
        private static VatPeriod[] Load()
        {
            try
            {
                // On other operating systems the owner check below is skipped and the file is read
                // as is.
                string path = GetConfigFilePath();
                if (File.Exists(path))
                {
                    // The file is machine-wide; only an administrator-owned
                    // one is trusted, otherwise the whole VAT table falls back
                    // to defaults.
                    if (OperatingSystem.IsWindows())
                    {
                        // A null owner (the SID could not be resolved) is rejected by
                        // IsTrustedOwner just like a wrong owner.
                        var owner = GetOwner(path);
                        if (!IsTrustedOwner(owner))
                        {
                            AppLog.Error($"[FinnishVatRates] {path} ohitettiin: tiedoston omistaja ({owner?.Value ?? "tuntematon"}) ei ole Administrators eikä SYSTEM. Luo tiedosto järjestelmänvalvojana. Käytetään oletuksia.");
                            return DefaultPeriods;
                        }
                    }

                    // The file is edited by hand, so comments, trailing commas and any casing of
                    // property names are accepted.
                    var config = JsonSerializer.Deserialize<VatRatesConfig>(
                        File.ReadAllText(path),
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            ReadCommentHandling = JsonCommentHandling.Skip,
                            AllowTrailingCommas = true,
                        });
                    // A non-empty periods array takes precedence; any root-level rates are then
                    // ignored.
                    var cfgPeriods = config?.Periods;
                    if (cfgPeriods != null && cfgPeriods.Length > 0)
                    {
                        // A From that does not parse becomes MinValue, so that period sorts first
                        // and covers the past. Periods without usable rates are dropped.
                        var periods = cfgPeriods
                            .Select(p => ToPeriod(
                                DateTime.TryParse(p.From, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
                                    ? d.Date : DateTime.MinValue,
                                p.Rates, p.GeneralRate))
                            .Where(p => p != null)
                            .Select(p => p!)
                            .OrderBy(p => p.From)
                            .ToArray();
                        // If every configured period was dropped, fall through to the error log
                        // and the defaults.
                        if (periods.Length > 0)
                        {
                            // The first period always covers the whole past,
                            // so receipts older than every configured From
                            // still get a table.
                            periods[0] = periods[0] with { From = DateTime.MinValue };
                            return periods;
                        }
                    }
                    else
                    {
                        // Either a missing rates array or an empty periods array reaches this
                        // point, and the single table then applies to every date.
                        var single = ToPeriod(DateTime.MinValue, config?.Rates, config?.GeneralRate);
                        if (single != null) return new[] { single };
                    }

                    // Reached when the file exists but yields no usable table; the defaults are
                    // returned below.
                    AppLog.Error($"[FinnishVatRates] {path} ei sisältänyt kelvollisia kantoja – käytetään oletuksia.");
                }
            }
            catch (Exception ex)
            {
                AppLog.Error($"[FinnishVatRates] VatRates.json luku epäonnistui: {ex.Message} – käytetään oletuksia.");
            }
            return DefaultPeriods;
        }

        // Only a file owned by Administrators (BUILTIN) or SYSTEM is trusted.
        [SupportedOSPlatform("windows")]
        internal static bool IsTrustedOwner(System.Security.Principal.SecurityIdentifier? owner)
            => owner is not null && (
                   owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid) ||
                   owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid));

        /// <summary>
        /// Windows only; calls are guarded by OperatingSystem.IsWindows in Load.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static System.Security.Principal.SecurityIdentifier? GetOwner(string path)
            => new FileInfo(path)
                .GetAccessControl()
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                as System.Security.Principal.SecurityIdentifier;

        /// <summary>
        /// Returns null when no non-negative rate remains. Callers treat null as "no table".
        /// </summary>
        private static VatPeriod? ToPeriod(DateTime from, decimal[]? rawRates, decimal? generalRate)
        {
            if (rawRates == null || rawRates.Length == 0) return null;
            // Negative rates and duplicates are removed, and the result is sorted, because pickers
            // and index-based mapping rely on ascending, distinct rates.
            var rates = rawRates.Where(r => r >= 0).Distinct().OrderBy(r => r).ToArray();
            if (rates.Length == 0) return null;
            // The configured general rate when it is one of the rates; otherwise
            // the highest rate (with 0 and the reduced ones below it, the
            // maximum is the general rate in every Finnish period).
            decimal general = generalRate != null && rates.Contains(generalRate.Value)
                ? generalRate.Value
                : rates.Max();
            // Example: rates [24, 0, 14, 10, 14] with generalRate 25.5 become {0, 10, 14, 24},
            // with 24 as the general rate.
            return new VatPeriod(from, rates, general);
        }

        /// <summary>
        /// A record, so that Load can copy the first period with a new From through "with".
        /// </summary>
        private sealed record VatPeriod(DateTime From, IReadOnlyList<decimal> Rates, decimal GeneralRate);

        // JSON shapes — a single table at the root (used when no periods are
        // given), or a dated history.
        private sealed class VatRatesConfig
        {
            /// <summary>
            /// Root-level shape: one table that applies to every date.
            /// </summary>
            [JsonPropertyName("rates")]       public decimal[]? Rates { get; set; }
            [JsonPropertyName("generalRate")] public decimal? GeneralRate { get; set; }
            [JsonPropertyName("periods")]     public VatPeriodConfig[]? Periods { get; set; }
        }

        /// <summary>
        /// From is kept as text and parsed with the invariant culture in Load; an unparsable value
        /// means "from the beginning".
        /// </summary>
        private sealed class VatPeriodConfig
        {
            [JsonPropertyName("from")]        public string? From { get; set; }
            [JsonPropertyName("rates")]       public decimal[]? Rates { get; set; }
            [JsonPropertyName("generalRate")] public decimal? GeneralRate { get; set; }
        }
    }
}

/*
 * Defines immutable license data records: monthly AI and voucher quotas keyed by a year-month
 * period, and sponsor details with optional settings. Derived quota properties are marked
 * JsonIgnore, so only the stored fields are serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace WeldeNor.Core.Licensing;

/// <summary>
/// Tekoälyn kuukausikiintiö. <c>Period</c> on muotoa <c>vvvv-kk</c>.
/// </summary>
public sealed record AiQuota(
    string Period,
    int Limit,
    int Used)
{
    /// <summary>Jäljellä olevat kappaleet - <see cref="Limit"/>in ja <see cref="Used"/>in ero, vähintään nolla.</summary>
    [JsonIgnore]
    public int Remaining => System.Math.Max(0, Limit - Used);

    /// <summary>
    /// A zero or negative Limit counts as exhausted before any use.
    /// </summary>
    [JsonIgnore]
    public bool IsExhausted => Used >= Limit;

    /// <summary>
    /// Accepts four digits, a dash and a month from 01 to 12, so "2024-13", "2024-5" and null all
    /// fail.
    /// </summary>
    internal static bool IsValidPeriod(string? period) =>
        period is not null && System.Text.RegularExpressions.Regex.IsMatch(period, @"^\d{4}-(0[1-9]|1[0-2])$");
}

public sealed record VoucherQuota(
    string Period,
    int? Limit,
    int Used,
    int? InitialRemaining,
    int? InitialTotal = null)
{
    public static bool IsValidPeriod(string? period) => AiQuota.IsValidPeriod(period);

    /// <summary>
    /// Only a set Limit can exhaust the quota: with Limit 10, Used 10 and InitialRemaining 2, it
    /// still counts as available.
    /// </summary>
    [JsonIgnore]
    public bool IsExhausted => Limit is { } limit && Used >= limit && InitialRemaining is null or 0;

    /// <summary>Kiintiö lokiin, esim. "2024-05: 3/10, aloitustositteita 2".</summary>
    public static string Describe(VoucherQuota quota)
    {
        var used = quota.Limit is { } limit ? $"{quota.Used}/{limit}" : $"{quota.Used}";
        return quota.InitialRemaining is { } initial
            ? $"{quota.Period}: {used}, aloitustositteita {initial}"
            : $"{quota.Period}: {used}";
    }
}

public sealed record LicenseSponsor(
    string Name,
    string LogoUrl,
    string LogoSha256,
    SponsorSettings? Settings = null);

public sealed record SponsorSettings(
    string? AlwaysSuggestedExpenseAccount,
    IReadOnlyDictionary<string, string>? PaymentAccounts);

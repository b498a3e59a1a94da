/*
 * Defines license tiers with alias names, and maps tiers and license states to and from lowercase
 * wire strings and Finnish display names. The aliases share numeric values with the five main
 * tiers, so every switch here treats them as those tiers.
 */
namespace WeldeNor.Core.Licensing;

/// <summary>
/// Lisenssin taso.
/// </summary>
public enum LicenseTier
{
    Free,
    Basic,
    AiIncluded,
    Sponsored,
    Enterprise,

    /// <summary>
    /// The aliases reuse existing values: Paid equals Basic, so ToWireName(Paid) gives "basic", and
    /// Organisation, Business and ProHome all format as "sponsored".
    /// </summary>
    None = Free,
    Paid = Basic,
    Sponsor = Sponsored,
    Organisation = Sponsored,
    Business = Sponsored,
    ProHome = Sponsored
}

public static class LicenseTierExtensions
{
    /// <summary>
    /// Any undefined numeric value, such as a cast 99, falls back to "free".
    /// </summary>
    public static string ToWireName(this LicenseTier tier) => tier switch
    {
        LicenseTier.Free => "free",
        LicenseTier.Basic => "basic",
        LicenseTier.AiIncluded => "ai",
        LicenseTier.Sponsored => "sponsored",
        LicenseTier.Enterprise => "enterprise",
        _ => "free"
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Basic", null or an unknown string returns false with
    /// tier set to Free.
    /// </summary>
    public static bool TryParseWireName(string? text, out LicenseTier tier)
    {
        switch (text)
        {
            case "free": tier = LicenseTier.Free; return true;
            case "basic": tier = LicenseTier.Basic; return true;
            case "ai": tier = LicenseTier.AiIncluded; return true;
            case "sponsored": tier = LicenseTier.Sponsored; return true;
            case "enterprise": tier = LicenseTier.Enterprise; return true;
            default: tier = LicenseTier.Free; return false;
        }
    }

    public static string ToDisplayName(this LicenseTier tier) => tier switch
    {
        LicenseTier.Free => "Ilmainen versio",
        LicenseTier.Basic => "Perusversio",
        LicenseTier.AiIncluded => "AI-sisältyy",
        LicenseTier.Sponsored => "Tilitoimiston lisenssi",
        LicenseTier.Enterprise => "Enterprise",
        _ => "Ilmainen versio"
    };

    /// <summary>
    /// True for every main tier except Basic.
    /// </summary>
    public static bool UsesGartaRoExtraction(this LicenseTier tier) =>
        tier is LicenseTier.Free or LicenseTier.AiIncluded or LicenseTier.Sponsored or LicenseTier.Enterprise;

    /// <summary>Onko lisenssi maksullinen - ei <see cref="LicenseTier.Free"/>.</summary>
    public static bool IsPaid(this LicenseTier tier) => tier is not LicenseTier.Free;

    /// <summary>
    /// Any value not listed falls back to "not_checked".
    /// </summary>
    internal static string ToWireName(this LicenseState state) => state switch
    {
        LicenseState.Active => "active",
        LicenseState.Expired => "expired",
        LicenseState.Invalid => "invalid",
        LicenseState.Revoked => "revoked",
        LicenseState.DeviceLimit => "device_limit",
        LicenseState.NotActivated => "not_activated",
        _ => "not_checked"
    };

    internal static bool TryParseStateWireName(string? text, out LicenseState state)
    {
        switch (text)
        {
            case "active": state = LicenseState.Active; return true;
            case "expired": state = LicenseState.Expired; return true;
            case "invalid": state = LicenseState.Invalid; return true;
            case "revoked": state = LicenseState.Revoked; return true;
            case "device_limit": state = LicenseState.DeviceLimit; return true;
            case "not_activated": state = LicenseState.NotActivated; return true;
            // The "not_checked" string that ToWireName produces has no case here, so parsing it
            // returns false while still setting NotChecked.
            default: state = LicenseState.NotChecked; return false;
        }
    }
}

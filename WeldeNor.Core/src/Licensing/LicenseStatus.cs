/*
 * Holds a resolved license status, with convenience flags and a display name derived from State,
 * Tier and Sponsor.
 */
namespace WeldeNor.Core.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    LicenseTier Tier,
    LicenseTier LicensedTier,
    bool HasKey,
    string? Company,
    DateOnly? ValidUntil,
    VoucherQuota Vouchers,
    IReadOnlyList<string> Features,
    bool Verified,
    DateTimeOffset? CheckedAt,
    bool FromCache,
    string? DeviceHash,
    string Message)
{
    public bool IsActive => State == LicenseState.Active;
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set only through an object
    /// initializer.
    /// </summary>
    public bool IsDevOverride { get; init; }
    public LicenseSponsor? Sponsor { get; init; }
    public bool UsesGartaRoExtraction => Tier.UsesGartaRoExtraction();
    /// <summary>
    /// True only when the state is Active and the Tier also counts as paid.
    /// </summary>
    public bool IsPaidActive => IsActive && Tier.IsPaid();
    /// <summary>
    /// A Sponsored tier with a non-empty sponsor name shows that name after a fixed prefix.
    /// Otherwise, including when Sponsor is null, it uses the tier's own display name.
    /// </summary>
    public string DisplayName =>
        Tier == LicenseTier.Sponsored && !string.IsNullOrEmpty(Sponsor?.Name)
            ? "Lisenssi: " + Sponsor!.Name
            : Tier.ToDisplayName();

    /// <summary>Tietty ominaisuus on voimassa? Vertailu ei huomioi kirjainkokoa.</summary>
    public bool HasFeature(string feature) =>
        Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

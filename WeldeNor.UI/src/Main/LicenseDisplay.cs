using System.Buffers.Binary;
using WeldeNor.Core.Licensing;
using WeldeNor.Procountor;

namespace WeldeNor.UI.Main;

/// <summary>
/// Licence facts shown in <c>Tietoja</c> as plain Finnish, separated from the
/// window so they can be tested outside XAML.
/// </summary>
public static class LicenseDisplay
{
    /// <summary>
    /// The voucher line in <c>Tietoja</c>, or nothing when the quota is not
    /// known. A stale period means the counter is effectively zero.
    /// </summary>
    /// <remarks>
    /// While a paid key still has free starter documents left, the line shows
    /// them instead of the monthly counter. Their total is
    /// <see cref="VoucherQuota.InitialTotal"/>, or ten when the API leaves it
    /// out; more left than the total shows the count alone.
    /// </remarks>
    public static string VoucherText(LicenseTier tier, VoucherQuota quota,
        string currentPeriod, bool compact = false)
    {
        // Without a quota there is nothing to count, so the caller shows its own not-yet-known
        // note or leaves the part out.
        if (quota is null) return null;

        // Starter documents take precedence only for a paid tier with at least one left; zero or
        // null falls through to the monthly counter.
        if (tier == LicenseTier.Paid
            && quota.InitialRemaining is { } starterLeft and > 0)
        {
            int starterTotal = quota.InitialTotal ?? 10;
            // More left than the total would read as "12/10", so the count is shown alone.
            if (starterLeft > starterTotal) return "Ilmaisia aloitustositteita jäljellä " + N(starterLeft);
            return "Ilmaisia aloitustositteita jäljellä " + N(starterLeft) + "/" + N(starterTotal);
        }

        // Period strings compare as ISO year-month.
        int used = string.CompareOrdinal(quota.Period, currentPeriod) < 0 ? 0 : quota.Used;
        // With a limit the counter reads used/limit, e.g. "3/50"; without one only the used count,
        // e.g. "3".
        string counter = quota.Limit is { } limit ? N(used) + "/" + N(limit) : N(used);
        // The compact form drops "tässä kuussa" so the badge stays short.
        return compact ? "Tositteita " + counter : "Tositteita " + counter + " tässä kuussa";
    }

    /// <summary>
    /// The single status line shown in the window badge: allowance first,
    /// then account trouble, then the privacy state, the development mode and
    /// a new version. The first letter is capitalised.
    /// </summary>
    public static string BadgeText(LicenseStatus status, VoucherQuota vouchers,
        string currentPeriod, bool privacyAccepted, string newVersion,
        bool autoUpdate = false)
    {
        var parts = new List<string>();
        // The compact voucher text leads the badge, so the allowance always comes first when
        // known.
        var voucher = VoucherText(status.Tier, vouchers, currentPeriod, compact: true);
        if (voucher is not null) parts.Add(voucher);
        // Only a paid key that exists but is no longer active asks the user to check the
        // subscription; a free tier or a missing key never does.
        if (status.Tier == LicenseTier.Paid && status.HasKey && !status.IsActive)
            parts.Add("tarkista tilaus");
        if (!privacyAccepted) parts.Add("tekoäly pois käytöstä");
        if (status.IsDevOverride) parts.Add("kehitystila");
        if (!string.IsNullOrWhiteSpace(newVersion))
            parts.Add(autoUpdate
                ? "Uusi versio " + newVersion + " asentuu, kun suljet ohjelman"
                : "Uusi versio " + newVersion + " on saatavilla: weldenor.example");

        // An empty list joins to an empty string, which is returned unchanged.
        string line = string.Join(" · ", parts);
        // Capitalising only the first character, e.g. "tekoäly pois käytöstä" becomes "Tekoäly
        // pois käytöstä", whichever part happens to lead.
        return line.Length > 0 ? char.ToUpperInvariant(line[0]) + line[1..] : line;
    }

    /// <summary>
    /// The render size for an embedded owner logo that keeps its aspect ratio,
    /// read from the PNG IHDR: a logo wider than the box is bounded by its
    /// width, anything else (including unreadable bytes) by its height. The
    /// result is device pixels — <paramref name="scale"/> is the XAML
    /// rasterization scale — so the decode isn't downscaled by the display.
    /// </summary>
    public static (int Width, int Height) LogoDecodeSize(
        ReadOnlySpan<byte> png, double maxWidth, double maxHeight, double scale = 1)
    {
        // A zero, negative or non-finite scale would give a zero or meaningless pixel size, so it
        // falls back to 1.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1;
        // Rounded up and at least 1, e.g. a 40-unit box at scale 1.5 decodes at 60 pixels.
        int maxHeightPx = Math.Max(1, (int)Math.Ceiling(maxHeight * scale));
        // Comparing aspect ratios: a 400×100 logo (4.0) in a 200×40 box (5.0) is bounded by
        // height; an 800×100 logo (8.0) by width.
        if (PngSize(png) is not { } size
            || !((double)size.Width / size.Height > maxWidth / maxHeight))
            return (0, maxHeightPx);

        int maxWidthPx = Math.Max(1, (int)Math.Ceiling(maxWidth * scale));
        // A zero dimension leaves that side to the decoder, which derives it from the aspect
        // ratio.
        return (maxWidthPx, 0);
    }

    internal static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        ReadOnlySpan<byte> ihdr = [(byte)'I', (byte)'H', (byte)'D', (byte)'R'];
        // 24 bytes covers the 8-byte signature, the IHDR length and type, and the width and height
        // fields that follow.
        if (png.Length < 24
            || !png[..8].SequenceEqual(signature)
            || !png.Slice(12, 4).SequenceEqual(ihdr))
            return null;
        // PNG stores IHDR width and height as big-endian 32-bit integers at offsets 16 and 20.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.Slice(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.Slice(20, 4));
        // Zero or negative dimensions (a value over int.MaxValue reads negative) are treated as
        // unreadable.
        return width > 0 && height > 0 ? (width, height) : null;
    }

    /// <summary>
    /// The license row's key: an organisation account shows "Lisenssi"
    /// in place of the word tier.
    /// </summary>
    public static string TierRowLabel(LicenseStatus status) =>
        status.Tier == LicenseTier.Organisation ? "Lisenssi" : "Taso";

    public static string TierRowValue(LicenseStatus status)
    {
        // An organisation's sponsor name replaces the tier name only when it is non-empty.
        string value = status.Tier == LicenseTier.Organisation &&
            status.Sponsor?.Name is { Length: > 0 } sponsor
            ? sponsor
            : status.Tier.ToDisplayName();
        return status.IsDevOverride ? value + " (kehitystila)" : value;
    }

    /// <summary>
    /// The voucher row, or a not-yet-known note when the quota is unknown.
    /// </summary>
    public static string VoucherRowValue(LicenseStatus status, VoucherQuota vouchers,
        string currentPeriod)
    {
        return VoucherText(status.Tier, vouchers, currentPeriod) ??
            "Ei vielä tiedossa – näkyy, kun tilaus on tarkistettu.";
    }

    /// <summary>
    /// Invariant culture keeps digits free of host-specific grouping or native digits.
    /// </summary>
    private static string N(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

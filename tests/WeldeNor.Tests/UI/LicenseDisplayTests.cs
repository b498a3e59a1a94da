/*
 * Checks LicenseDisplay's texts for the tier row, the voucher allowance and the status badge, the
 * decode size for a logo, and TopBarLayout's placement and width for that logo. The Status helper
 * builds license statuses and is also used by OnboardingUiTests. Png writes only a header that
 * carries a width and a height.
 */
using System.Buffers.Binary;
using WeldeNor.Core.Licensing;
using WeldeNor.UI.Main;

namespace WeldeNor.Tests.UI;

public class LicenseDisplayTests
{
    /// <summary>
    /// Passes the tier twice and fixes every other field, so only the state, the tier and key
    /// presence vary.
    /// </summary>
    internal static LicenseStatus Status(LicenseTier tier, LicenseState state = LicenseState.Active, bool hasKey = true)
        => new(state, tier, tier, hasKey, null, null, null!, [], true, null, false, null, "");

    internal static byte[] Png(int width, int height)
    {
        // Builds 24 bytes: a fixed 16-byte lead, then width and height as big-endian 32-bit
        // integers at offsets 16 and 20.
        var png = new byte[24];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        return png;
    }

    /// <summary>
    /// Used is fixed at 3. A starter count with no total reads as out of 10, and a count above its
    /// total drops the fraction. A free tier ignores starter counts, and a quota from a period
    /// other than the one passed shows 0 used.
    /// </summary>
    [Theory]
    [InlineData(LicenseTier.Basic, "2026-03", 50, 4, null, false, "Ilmaisia aloitustositteita jäljellä 4/10")]
    [InlineData(LicenseTier.Basic, "2026-03", 50, 12, 10, false, "Ilmaisia aloitustositteita jäljellä 12")]
    [InlineData(LicenseTier.Free, "2026-03", 50, 4, null, false, "Tositteita 3/50 tässä kuussa")] // starter documents are a paid key's
    [InlineData(LicenseTier.Basic, "2026-02", 50, 0, null, false, "Tositteita 0/50 tässä kuussa")] // last month's count is stale
    [InlineData(LicenseTier.Basic, "2026-03", null, null, null, true, "Tositteita 3")]
    public void VoucherLineShowsStarterDocumentsThenTheMonthlyCount(LicenseTier tier, string period, int? limit, int? starterLeft, int? starterTotal, bool compact, string expected)
        => Assert.Equal(expected, LicenseDisplay.VoucherText(tier, new VoucherQuota(period, limit, 3, starterLeft, starterTotal), "2026-03", compact));

    [Fact]
    public void UnknownQuotaShowsTheNotYetKnownNote()
    {
        // A null quota gives no voucher text at all, while the row value shows the not-yet-known
        // note.
        Assert.Null(LicenseDisplay.VoucherText(LicenseTier.Basic, null!, "2026-03"));
        Assert.StartsWith("Ei vielä tiedossa", LicenseDisplay.VoucherRowValue(Status(LicenseTier.Basic), null!, "2026-03"));
    }

    [Fact]
    public void BadgeListsAllowanceTroublePrivacyDevModeAndUpdateInThatOrder()
    {
        var expired = Status(LicenseTier.Basic, LicenseState.Expired) with { IsDevOverride = true };
        // Segments join with a middle dot: an expired license with a key adds the subscription
        // check, the fourth argument false adds the AI-off segment, and the dev override adds dev
        // mode.
        Assert.Equal(
            "Tositteita 3/50 · tarkista tilaus · tekoäly pois käytöstä · kehitystila · Uusi versio 2.1 asentuu, kun suljet ohjelman",
            LicenseDisplay.BadgeText(expired, new VoucherQuota("2026-03", 50, 3, null), "2026-03", false, "2.1", autoUpdate: true));

        // A free tier or a missing key never asks to check the subscription; the first word is capitalised.
        Assert.Equal("Tekoäly pois käytöstä", LicenseDisplay.BadgeText(Status(LicenseTier.Free, LicenseState.Expired), null!, "2026-03", false, null!));
        // Without a key, an expired license adds nothing, and a blank version adds no update
        // segment, which leaves an empty string.
        Assert.Equal("", LicenseDisplay.BadgeText(Status(LicenseTier.Basic, LicenseState.Expired, hasKey: false), null!, "2026-03", true, " "));
        // Without autoUpdate, the version is only announced as available rather than as installing
        // on close.
        Assert.EndsWith("on saatavilla: weldenor.example", LicenseDisplay.BadgeText(Status(LicenseTier.Basic), null!, "2026-03", true, "2.1"));
    }

    [Fact]
    public void AnOrganisationShowsItsSponsorInsteadOfTheTier()
    {
        var sponsored = Status(LicenseTier.Sponsored) with { Sponsor = new LicenseSponsor("Tilitoimisto Oy", "", "") };
        Assert.Equal(("Lisenssi", "Tilitoimisto Oy"), (LicenseDisplay.TierRowLabel(sponsored), LicenseDisplay.TierRowValue(sponsored)));
        var dev = Status(LicenseTier.Basic) with { IsDevOverride = true };
        Assert.Equal(("Taso", "Perusversio (kehitystila)"), (LicenseDisplay.TierRowLabel(dev), LicenseDisplay.TierRowValue(dev)));
    }

    [Fact]
    public void LogoDecodesAtTheBoundingSideInDevicePixels()
    {
        // A 400×100 image scaled to height 40 is 160 wide, which fits within 200, so the height
        // bounds it and a width of 0 leaves that side free; at scale 1.5 the height becomes 60.
        Assert.Equal((0, 40), LicenseDisplay.LogoDecodeSize(Png(400, 100), 200, 40));      // bounded by height
        Assert.Equal((0, 60), LicenseDisplay.LogoDecodeSize(Png(400, 100), 200, 40, 1.5));
        // At 800×100, height 40 would need a width of 320, which is over 200, so the width bounds
        // it: 200 × 1.5 = 300.
        Assert.Equal((300, 0), LicenseDisplay.LogoDecodeSize(Png(800, 100), 200, 40, 1.5)); // bounded by width
        Assert.Equal((200, 0), LicenseDisplay.LogoDecodeSize(Png(800, 100), 200, 40, double.NaN)); // scale falls back to 1
        // A negative size or too few readable bytes falls back to bounding by the height.
        Assert.Equal((0, 40), LicenseDisplay.LogoDecodeSize(Png(800, -1), 200, 40));        // unreadable size
        Assert.Equal((0, 40), LicenseDisplay.LogoDecodeSize(new byte[30], 200, 40));
    }

    [Fact]
    public void TopBarLogoCentresThenShiftsThenHides()
    {
        Assert.Equal(new TopBarLogoPlacement(true, 350, 126), TopBarLayout.PlaceLogo(800, 100, 200, 150));
        Assert.Equal(new TopBarLogoPlacement(true, 538, 114), TopBarLayout.PlaceLogo(800, 100, 400, 150));
        Assert.Equal(new TopBarLogoPlacement(false, 0, 66), TopBarLayout.PlaceLogo(800, 100, 560, 150));
        // At height 30, a 4:1 logo is 120 wide, within the 200 maximum; bytes with no readable
        // size give the maximum.
        Assert.Equal(120, TopBarLayout.LogoWidth(Png(400, 100), 200, 30));
        Assert.Equal(200, TopBarLayout.LogoWidth([1, 2, 3], 200, 30));
    }
}

namespace WeldeNor.UI.Main;

/// <summary>
/// Where the logo goes on the main window's top bar.
/// </summary>
/// <param name="Visible">False when the bar is too narrow to fit the logo without crashing into a button.</param>
/// <param name="Left">The logo's left edge, in DIPs from the bar's left edge.</param>
/// <param name="FileNameMaxWidth">
/// How wide the file name may get before it ellipsis-trims, so it can never run under the logo.
/// </param>
public sealed record TopBarLogoPlacement(bool Visible, double Left, double FileNameMaxWidth);

/// <summary>
/// Pure geometry for the main window's top bar, so the rule is unit-testable without a live window.
/// </summary>
public static class TopBarLayout
{
    /// <summary>Space kept clear before and after the logo, and from the file name to the folder button.</summary>
    public const double Gap = 12d;

    /// <summary>
    /// Centers the logo when there is room; when the current file name is long enough to reach the
    /// center, it shifts just far enough right to clear that name plus <see cref="Gap"/>; and when
    /// even that would crowd the right buttons it hides instead of overlapping either one.
    /// </summary>
    /// <param name="barWidth">The full width of the bar, in DIPs.</param>
    /// <param name="logoWidth">The logo's native width at its drawn height, in DIPs.</param>
    /// <param name="leftWidth">How far the current file name's panel reaches from the bar's left edge.</param>
    /// <param name="rightWidth">How far the right button panel reaches in from the bar's right edge.</param>
    public static TopBarLogoPlacement PlaceLogo(double barWidth, double logoWidth, double leftWidth, double rightWidth)
    {
        // The file name's right edge plus the gap is the furthest left the logo may start.
        var leftBound = leftWidth + Gap;
        var rightBound = barWidth - rightWidth;

        // centre wins whenever nothing crowds it, so the common (short file name) case never shifts
        var centred = (barWidth - logoWidth) / 2;
        double left;
        // Centre is used only if it clears the file name and leaves Gap before the right buttons;
        // e.g. bar 800, logo 100, right 150: centre 350 needs left panel ≤ 338.
        if (centred >= leftBound && centred + logoWidth + Gap <= rightBound)
            left = centred;
        else if (rightBound - Gap - logoWidth >= leftBound)
            left = rightBound - Gap - logoWidth; // nearest fit to centre that still clears the file name
        else
            return new TopBarLogoPlacement(false, 0, Math.Max(0d, rightBound - Gap - leftBound));

        // the file name ends Gap short of the logo, so it can never run under it
        return new TopBarLogoPlacement(true, left, Math.Max(0d, left - Gap - leftBound));
    }

    /// <summary>
    /// The logo's native width at its drawn height (so the image is never drawn stretched), read
    /// from the PNG, or <paramref name="maxWidth"/> when the bytes can't be read.
    /// </summary>
    public static double LogoWidth(ReadOnlySpan<byte> png, double maxWidth, double height)
        => LicenseDisplay.PngSize(png) is { } size
            ? Math.Min(maxWidth, height * size.Width / size.Height)
            : maxWidth;
}

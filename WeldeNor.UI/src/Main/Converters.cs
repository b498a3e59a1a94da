using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace WeldeNor.UI.Main;

/// <summary>Converts a boolean into a <see cref="Visibility"/>.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>When true, <c>true</c> maps to Collapsed instead of Visible.</summary>
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null and non-boolean values count as false, so they collapse unless Invert is set.
        bool visible = value is bool b && b;
        if (Invert) visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Collapsed and any non-Visibility value give false before inversion.
        bool visible = value is Visibility v && v == Visibility.Visible;
        return Invert ? !visible : visible;
    }
}

/// <summary>
/// Draws a red border under a field whose value is not valid. Anything other than
/// <c>false</c> draws no border.
/// </summary>
public sealed class ValidityToBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared transparent brush is reused for every valid field instead of allocating per
    /// conversion.
    /// </summary>
    private static readonly SolidColorBrush Transparent = new(Colors.Transparent);

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null or non-boolean input also yields the transparent brush; only an explicit false
        // draws the border.
        if (value is not bool ok || ok)
            return Transparent;

        // The theme brush follows light/dark mode; the literal is the fallback when it is absent.
        if (Application.Current?.Resources.TryGetValue("SystemFillColorCriticalBrush", out object? brush) is true
            && brush is Brush theme)
            return theme;
        return new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

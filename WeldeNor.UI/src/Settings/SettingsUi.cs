using System;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using WeldeNor.Core;

namespace WeldeNor.UI.Settings;

/// <summary>Utiliteetit asetussivujen rakentamiseen ja yhtenäisyyteen.</summary>
internal static class SettingsUi
{
    // Työkalupalloille yhteisesti: pitkät selitykset rivittyvät eikä leviä riville,
    // vaikka ikkuna olisi leveä.
    public const double ToolTipMaxWidth = 360;

    public static TextBlock PageTitle(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 4),
    };

    public static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Body(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The foreground is read at creation time; if the resource is missing it is null and the
    /// default text colour applies.
    /// </summary>
    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = SecondaryBrush,
    };

    /// <summary>Järjestelmän toissijainen tekstiväri.</summary>
    public static Brush? SecondaryBrush =>
        Application.Current.Resources.TryGetValue("TextFillColorSecondaryBrush", out var v) ? v as Brush : null;

    /// <summary>Järjestelmän pääpainikkeen tyyli.</summary>
    public static Style? AccentButtonStyle =>
        Application.Current.Resources.TryGetValue("AccentButtonStyle", out var v) ? v as Style : null;

    /// <summary>
    /// Lisää elementille tooltipin, jonka leveys on rajattu rivittymään.
    /// </summary>
    public static T WithToolTip<T>(this T element, string text) where T : DependencyObject
    {
        var tt = new ToolTip
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = ToolTipMaxWidth },
        };
        // Setting a tooltip replaces any earlier one on the same element; the caller gets back the
        // same element so the call can be chained.
        ToolTipService.SetToolTip(element, tt);
        return element;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var c in children)
        {
            row.Children.Add(c);
        }
        return row;
    }

    /// <summary>
    /// Spacing comes before the params array, so children can only be passed after an explicit
    /// spacing value.
    /// </summary>
    public static StackPanel Stack(double spacing = 8, params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        foreach (var c in children)
        {
            stack.Children.Add(c);
        }
        return stack;
    }

    /// <summary>Palkki, jolla kerrotaan onko tallennus onnistunut.</summary>
    public static InfoBar InfoBar() => new()
    {
        IsOpen = false,
        IsClosable = true,
        Margin = new Thickness(0, 4, 0, 0),
    };

    public static void Show(InfoBar bar, InfoBarSeverity severity, string message, string? heading = null)
    {
        bar.Severity = severity;
        bar.Title = heading ?? string.Empty;
        bar.Message = message;
        // Severity, title and message are set before the bar opens, so it never shows the previous
        // message. A null title becomes empty text, clearing an earlier title.
        bar.IsOpen = true;
    }

    public static void Hide(InfoBar bar) => bar.IsOpen = false;

    /// <summary>
    /// Any value without its own case, including values added later, maps to Informational.
    /// </summary>
    public static InfoBarSeverity ToInfoBar(StatusSeverity severity) => severity switch
    {
        StatusSeverity.Success => InfoBarSeverity.Success,
        StatusSeverity.Warning => InfoBarSeverity.Warning,
        StatusSeverity.Error => InfoBarSeverity.Error,
        _ => InfoBarSeverity.Informational,
    };

    /// <summary>
    /// Salaisuuden tila tekstinä, ei merkkimääränä: salaisuuden pituutta ei näytetä.
    /// </summary>
    public static string KeyStatus(bool saved) => saved
        ? "Avain tallennettu ✓"
        : "Ei avainta";

    /// <summary>Linkki, joka avataan oletusselaimessa.</summary>
    public static HyperlinkButton Link(string text, string url) => new()
    {
        Content = text,
        NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null,
        Padding = new Thickness(0),
    };

    /// <summary>Kiertävä pyörä kirjautumisen/testin ajalta — ettei sivu näytä jäätyneen.</summary>
    public static ProgressRing Progress() => new()
    {
        Width = 20,
        Height = 20,
        IsActive = false,
        Visibility = Visibility.Collapsed,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Both flags change together; an inactive ring that stays visible still takes up room in the
    /// row.
    /// </summary>
    public static void SetBusy(ProgressRing ring, bool busy)
    {
        ring.IsActive = busy;
        ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Luetteloiden kohta: merkki rivin alussa, teksti rivittyy.</summary>
    public static TextBlock Bullet(string text)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0) };
        // The bullet is a separate run in the same block, so wrapped lines stay inside the block's
        // left margin.
        block.Inlines.Add(new Run { Text = "• " });
        block.Inlines.Add(new Run { Text = text });
        return block;
    }

    /// <summary>
    /// Otsikko sekä selitys, miksi tiedostoa ei saatu luettua. "Vioittunut" on eri asia
    /// kuin "toisen ohjelman käytössä": ensimmäinen uudelleenavaa ei korjaa, toinen korjaa.
    /// </summary>
    public static string FriendlyLoadError(string fileDescription, string error)
    {
        // Matching is by substring of the error text, case-insensitive; any other text falls
        // through to the raw "description: error" form.
        if (error.Contains("vioittunut", StringComparison.OrdinalIgnoreCase))
        {
            return fileDescription + " on vioittunut, joten käytössä ovat oletusarvot. Vanha tiedosto on tallessa varmuuskopiona asetuskansiossa (Tietoja → Avaa asetuskansio). Tallennus korvaa vioittuneen tiedoston.";
        }
        // Only reached when the first check failed, so an error text containing both phrases gets
        // the corrupted-file message.
        if (error.Contains("ei voitu lukea", StringComparison.OrdinalIgnoreCase))
        {
            return fileDescription + " ei voitu lukea – se voi olla toisen ohjelman käytössä. Muutoksia ei voi tallentaa ennen kuin tiedosto on luettavissa. Sulje muut ohjelmat ja avaa asetukset uudelleen.";
        }
        return fileDescription + ": " + error;
    }

    /// <summary>
    /// Avaa kansion Resurssienhallinnassa.
    /// Palauttaa virheilmoituksen, tai null kun kaikki meni hyvin.
    /// </summary>
    public static string? OpenFolder(string path)
    {
        try
        {
            // Creating the folder first lets the file manager open a folder that does not exist
            // yet; an existing folder is left as it is.
            Directory.CreateDirectory(path);
            // The path is quoted so a folder name with spaces reaches the file manager as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            // The exception is caught, logged and returned as text, so the caller shows the
            // message instead of failing.
            AppLog.Error($"[Settings] Kansion avaus epäonnistui: {ex.GetType().Name}: {ex.Message}");
            return "Kansiota ei voitu avata: " + ex.Message;
        }
    }
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Pitkän tekstin lukunäkymä painikkeen vieressä: otsikko, vieritettävä sisältö, sivun omat
/// painikkeet ja Sulje.
/// </summary>
internal sealed class ReadingPopup
{
    private readonly Flyout _flyout;
    private readonly ScrollArea _scroll;

    public ReadingPopup(string title, UIElement content, params Button[] actions)
    {
        _scroll = new ScrollArea(content);
        // The right padding keeps the text clear of the vertical scrollbar.
        _scroll.Viewer.Padding = new Thickness(0, 0, 12, 0);

        var close = SettingsUi.WithToolTip(new Button { Content = "Sulje" }, "Sulkee näkymän.");
        close.Click += (_, _) => Hide();
        var buttons = SettingsUi.Row([.. actions, close]);

        var header = SettingsUi.SectionHeader(title);
        header.Margin = new Thickness(0);

        var presenterStyle = new Style(typeof(FlyoutPresenter));
        presenterStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 640d));
        _flyout = new Flyout
        {
            Content = SettingsUi.Stack(8, header, _scroll, buttons),
            Placement = FlyoutPlacementMode.Auto,
            FlyoutPresenterStyle = presenterStyle,
        };
    }

    public void Show(FrameworkElement anchor)
    {
        // The text area follows the window height, with a floor so that short windows still show
        // a few lines.
        if (anchor.XamlRoot is { } root)
        {
            _scroll.MaxHeight = Math.Max(200, root.Size.Height - 260);
        }
        _flyout.ShowAt(anchor);
    }

    /// <summary>Näyttää näkymän heti, tai kun painike on tullut näkyviin.</summary>
    public void ShowWhenLoaded(FrameworkElement anchor)
    {
        if (anchor.IsLoaded)
        {
            Show(anchor);
            return;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            anchor.Loaded -= OnLoaded;
            Show(anchor);
        }
        anchor.Loaded += OnLoaded;
    }

    public void Hide() => _flyout.Hide();
}

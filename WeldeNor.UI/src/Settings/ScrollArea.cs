using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WeldeNor.UI.Settings;

/// <summary>
/// Pystysuunnassa vierittyvä alue, jonka sisältö voidaan vaihtaa ja vierittää takaisin alkuun.
/// </summary>
internal sealed class ScrollArea : Grid
{
    public ScrollArea(UIElement? content)
    {
        Viewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        };
        Children.Add(Viewer);
    }

    public ScrollViewer Viewer { get; }

    public UIElement? Content
    {
        get => Viewer.Content as UIElement;
        set => Viewer.Content = value;
    }

    /// <summary>
    /// The null arguments keep the horizontal offset and the zoom. Only the vertical offset moves,
    /// to 0, and it moves without animation.
    /// </summary>
    public void ScrollToTop() => Viewer.ChangeView(null, 0, null, disableAnimation: true);
}

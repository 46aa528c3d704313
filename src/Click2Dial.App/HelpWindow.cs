using System;
using System.Collections.Generic;
using System.IO;
using Click2Dial.App.Services;
using Click2Dial.Core.Logging;
using Click2Dial.Core.Phone;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;

namespace Click2Dial.App;

/// <summary>The in-app documentation – Assets/help.md.</summary>
/// <remarks>
/// One window, reused: asking for help while it's open brings it forward and, for a contextual ask,
/// scrolls to the right part.
/// </remarks>
public sealed class HelpWindow : Window
{
    private static HelpWindow? _current;

    private readonly ScrollViewer _scroller;
    private readonly Dictionary<HelpTopic, FrameworkElement> _anchors;

    /// <summary>Open the help – or bring the open copy forward and scroll to <paramref name="topic"/>.</summary>
    public static void Show(HelpTopic topic = HelpTopic.None)
    {
        // Only one help window exists at a time; later calls reuse it until it closes.
        _current ??= new HelpWindow();
        _current.Activate();
        // An unknown topic or None scrolls back to the top instead of keeping the last position.
        _current.ScrollTo(topic);
    }

    private HelpWindow()
    {
        Title = "Click2Dial help";
        SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };

        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "click2dial.ico");
        // A missing icon file is tolerated and the window keeps its default icon.
        if (File.Exists(icoPath))
        {
            AppWindow.SetIcon(icoPath);
        }

        AppWindow.Resize(new SizeInt32(640, 820));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 420;
        }

        var column = new StackPanel { Spacing = 2, Padding = new Thickness(28, 20, 28, 32), MaxWidth = 760 };
        column.Children.Add(new TextBlock { Text = "SETTING UP YOUR PHONE", Style = (Style)Application.Current.Resources["RalnonoEyebrowStyle"] });
        column.Children.Add(new TextBlock { Text = "Click2Dial help", Style = (Style)Application.Current.Resources["RalnonoTitleStyle"], Margin = new Thickness(0, 4, 0, 12) });

        var body = new StackPanel();
        try
        {
            // Render fills the body and returns the heading elements keyed by topic, which
            // ScrollTo uses as jump targets.
            _anchors = HelpMarkdown.Render(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "help.md")), body);
        }
        catch (IOException e)
        {
            AppLog.Error("help", "couldn't load help", e);
            // The anchors are left empty, so every later ScrollTo simply goes to the top.
            _anchors = [];
            body.Children.Add(new TextBlock { Text = "Help couldn't be loaded. Call RALNONO on 01632 960000.", TextWrapping = TextWrapping.Wrap });
        }

        column.Children.Add(body);

        _scroller = new ScrollViewer { Content = column };

        // Backed by the navy radial brush.
        var root = new Grid();
        root.Background = (Brush)Application.Current.Resources["RalnonoNavyRadialBrush"];
        root.Children.Add(_scroller);
        Content = root;

        // Clearing the static lets the next Show build a fresh window instead of activating a
        // closed one.
        Closed += (_, _) => _current = null;
    }

    /// <summary>
    /// Scroll so the anchored section is at the top. A heading's measured offset changes once fonts and
    /// wrapping have settled, so the scroll is deferred a beat rather than done synchronously.
    /// </summary>
    private void ScrollTo(HelpTopic topic)
    {
        if (!_anchors.TryGetValue(topic, out var anchor))
        {
            _scroller.ChangeView(null, 0, null);
            return;
        }

        _scroller.DispatcherQueue.TryEnqueue(() =>
        {
            // The offset is measured against the scrolled column, so it is the absolute scroll
            // position of the heading.
            var offset = anchor.TransformToVisual((UIElement)_scroller.Content).TransformPoint(new Point(0, 0)).Y;
            // 12 pixels of headroom leave space above the heading, clamped at 0, so a heading at 8
            // scrolls to 0.
            _scroller.ChangeView(null, Math.Max(0, offset - 12), null);
        });
    }
}

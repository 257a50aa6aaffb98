using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

/// <summary>
/// The main window's tabs: the first tab holds the main page, and "Return to main window" docks a
/// lab window's content as a further tab. Closing a docked tab closes its lab through the lab's
/// own close checks.
/// </summary>
internal sealed class LabWorkspaceTabs
{
    /// <summary>Set by the main window once its tabs exist; null while no main window is open.</summary>
    internal static LabWorkspaceTabs? Main { get; set; }

    private static readonly ConditionalWeakTable<WebView2, Window> Controllers = [];
    private static readonly ConditionalWeakTable<LabWindow, TabItem> Docked = [];

    internal TabControl Tabs { get; } = new() { BorderThickness = new Thickness(0), Padding = new Thickness(0) };

    internal LabWorkspaceTabs(UIElement mainPage, string caption)
    {
        Tabs.Items.Add(new TabItem { Header = caption, Content = mainPage });
    }

    /// <summary>Moves the lab's content into a tab of the main window and hides the lab window.</summary>
    internal void Dock(LabWindow lab)
    {
        if (Docked.TryGetValue(lab, out var existing))
        {
            Tabs.SelectedItem = existing;
            return;
        }
        var content = (UIElement)lab.Content;
        lab.Content = null;
        var header = new DockPanel();
        var close = CreateCaptionAction("\uE8BB");
        close.ToolTip = "Close";
        DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = lab.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        var tab = new TabItem { Header = header, Content = content };
        Docked.Add(lab, tab);
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
        lab.Hide();
        close.Click += async (_, _) => await lab.RequestCloseAsync();
        lab.Closed += (_, _) =>
        {
            Tabs.Items.Remove(tab);
            Docked.Remove(lab);
        };
        Window.GetWindow(Tabs)?.Activate();
    }

    /// <summary>The docked tab's content of a lab, or null while the lab shows in its own window.</summary>
    internal static UIElement? DockedContent(LabWindow lab)
        => Docked.TryGetValue(lab, out var tab) ? tab.Content as UIElement : null;

    /// <summary>Remembers which window a browser belongs to, before it can be docked elsewhere.</summary>
    internal static void AttachBrowser(WebView2 browser)
    {
        if (Window.GetWindow(browser) is { } window) Controllers.AddOrUpdate(browser, window);
    }

    internal static Window? Controller(WebView2 browser)
        => Controllers.TryGetValue(browser, out var window) ? window : null;

    /// <summary>A flat caption button showing one Segoe MDL2 glyph.</summary>
    internal static Button CreateCaptionAction(string glyph)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Width = 46,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        return button;
    }
}

/*
 * Adds an "Info" entry to right-click menus so a control's tooltip text can be read as a longer
 * explanation, both for WPF controls and for pages hosted in WebView2. For WPF, Attach hooks a
 * window so right mouse-up, the Apps key or Shift+F10 call Open. Open walks up from the clicked or
 * focused element to find a tooltip and the nearest context menu, appends an Info item and opens
 * the menu; choosing that item calls Show. Tooltips themselves are suppressed in attached windows.
 * For WebView2, AttachBrowserAsync injects the embedded script and adds a native Info item only
 * when that script reports information for the clicked element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class StudioContextInfo
{
    /// <summary>
    /// Records which browsers are already attached without keeping a discarded WebView2 alive; the
    /// value object is only a marker.
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, object> Browsers = new();

    internal static string BrowserScript
    {
        get
        {
            // Reads the embedded script afresh on every access; a missing resource throws
            // FileNotFoundException instead of yielding an empty script.
            using var resource = typeof(StudioContextInfo).Assembly
                .GetManifestResourceStream("BrasaRix.Desktop.Results.context-info.js") ?? throw new FileNotFoundException();
            using var reader = new StreamReader(resource);
            return reader.ReadToEnd();
        }
    }

    internal static async Task AttachBrowserAsync(WebView2 browser)
    {
        // Attaching twice would register the document script and both event handlers again, so a
        // browser seen before is skipped. CoreWebView2 must already be initialized, since it is
        // used directly below.
        if (Browsers.TryGetValue(browser, out _)) return;
        Browsers.Add(browser, new object());
        await ApplicationThemeSettings.AttachBrowserAsync(browser);
        // The flag is set ahead of the script on every new document, so the script can see that it
        // is hosted here.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "globalThis.brasaRixNativeContextInfo=true;" + BrowserScript);
        bool? originalMenus = null;
        browser.CoreWebView2.NavigationCompleted += (_, _) =>
        {
            // Native form controls use the browser's own editing actions.
            originalMenus ??= browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled;
            // Runs after every navigation and turns the default menu on, so ContextMenuRequested
            // fires and the native menu can carry Info alongside the browser's own editing items.
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        };
        browser.CoreWebView2.ContextMenuRequested += async (_, args) =>
        {
            // The deferral holds the menu back while the script is queried asynchronously; the
            // finally block completes it on every path, including the early returns.
            CoreWebView2Deferral deferral = args.GetDeferral();
            try
            {
                string? information;
                // ExecuteScriptAsync returns its result as JSON, so a boolean true arrives as the
                // string "true". If the call fails, for example while the browser is closing, the
                // menu is shown unchanged.
                try { information = await browser.CoreWebView2.ExecuteScriptAsync("brasaRixContextInfo.hasNative()"); }
                catch (Exception exception) when (exception is InvalidOperationException or COMException) { return; }
                if (information != "true") return; // Controls without information keep their normal WebView menu.
                CoreWebView2ContextMenuItem info = browser.CoreWebView2.Environment.CreateContextMenuItem(
                    StudioLocalization.Text("Info"), null, CoreWebView2ContextMenuItemKind.Command);
                // Index 0 places Info above the browser's own items.
                args.MenuItems.Insert(0, info);
                info.CustomItemSelected += async (_, _) =>
                {
                    // Optional chaining avoids a script error if the current page no longer
                    // defines the script object.
                    try { await browser.CoreWebView2.ExecuteScriptAsync("globalThis.brasaRixContextInfo?.showNative()"); }
                    catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
                };
            }
            finally
            {
                deferral.Complete();
            }
        };
    }

    internal static void Attach(Window window)
    {
        // Registered for handled events too, so no tooltip pops up anywhere in the window; the
        // tooltip text is reached through Info instead.
        window.AddHandler(FrameworkElement.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) => e.Handled = true), true);
        window.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Already-handled clicks and other buttons are ignored; the event is marked handled
            // only when Open actually showed a menu.
            if (e.Handled || e.ChangedButton != MouseButton.Right || e.OriginalSource is not DependencyObject source) return;
            if (Open(window, source)) e.Handled = true;
        }), handledEventsToo: true);
        window.PreviewKeyDown += (_, e) =>
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Accepts the Apps key, or F10 only while Shift is held; Key.System is unwrapped first
            // because WPF reports F10 that way.
            if (key != Key.Apps && (key != Key.F10 || (Keyboard.Modifiers & ModifierKeys.Shift) == 0)) return;
            if (Keyboard.FocusedElement is DependencyObject source && Open(window, source)) e.Handled = true;
        };
    }

    internal static bool Open(Window owner, DependencyObject source)
    {
        FrameworkElement? target = null;
        ContextMenu? menu = null;
        string? information = null;
        // Walks from the source to the root, keeping the nearest ContextMenu and the nearest
        // non-empty tooltip, which may sit on different elements. For example, a TextBlock inside
        // a Button that has both a menu and a tooltip yields the Button's menu with the Button as
        // target.
        for (DependencyObject? node = source; node is not null; node = Parent(node))
        {
            if (node is not FrameworkElement element) continue;
            if (element is WebView2) return false; // Web content uses its own browser menu.
            menu ??= element.ContextMenu;
            if (!string.IsNullOrWhiteSpace(information)) continue;
            if (element.ToolTip is { } raw)
            {
                // A ToolTip object contributes its Content's text; any other value, such as a
                // plain string, contributes its ToString.
                information = raw is ToolTip tooltip ? tooltip.Content?.ToString() : raw.ToString();
                if (!string.IsNullOrWhiteSpace(information)) target = element;
            }
        }
        // Controls without information keep their normal menu.
        if (target is null || string.IsNullOrWhiteSpace(information)) return false;

        ContextMenu effectiveMenu = menu ?? new ContextMenu();
        // Opening again for another control must not leave the previous retained item behind.
        foreach (MenuItem existing in effectiveMenu.Items.OfType<MenuItem>().Where(i => i.Tag?.ToString() == "brasarix-info").ToArray())
            effectiveMenu.Items.Remove(existing);
        // Editing items are only added to a freshly created menu, so they cannot pile up across
        // openings.
        if (menu is null && target is TextBox)
        {
            // General form fields have no local menu.
            // Give them ordinary editing actions instead of exposing only parent menu content.
            foreach (RoutedUICommand command in new[]
            {
                ApplicationCommands.Cut,
                ApplicationCommands.Copy,
                ApplicationCommands.Paste,
                ApplicationCommands.SelectAll
            })
            {
                effectiveMenu.Items.Add(new MenuItem
                {
                    Header = StudioLocalization.Text(command.Text),
                    Command = command,
                    CommandTarget = target
                });
            }
            effectiveMenu.Items.Add(new Separator());
        }
        // The tag marks the item for removal on the next opening; information is captured by the
        // closure and is non-empty here because of the check above.
        MenuItem info = new MenuItem { Header = "Info", Tag = "brasarix-info" };
        info.Click += (_, e) => { e.Handled = true; Show(owner, information!); };
        effectiveMenu.Items.Add(info);
        // Placing the menu on the target rather than the clicked child ties it and its editing
        // commands to the element that owns the tooltip.
        effectiveMenu.PlacementTarget = target;
        effectiveMenu.IsOpen = true;
        return true;
    }

    /// <summary>
    /// Content elements such as Run are not Visuals, so their parent comes from the logical tree;
    /// for visuals the visual parent is used, which also leads from template parts up to the
    /// control that hosts them.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);

    private static void Show(Window owner, string text)
    {
        TextBlock content = new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };
        // Inside a Lab workspace the text opens as a side page; otherwise a separate dialog is
        // shown.
        LabWorkspace? lab = LabWorkspace.Get(owner);
        if (lab is not null)
        {
            lab.OpenPage("Info", content);
            return;
        }
        Window dialog = new Window
        {
            Owner = LabWindow.DialogHost(owner),
            Title = "Info · BrasaRix",
            Width = 560,
            Height = 360,
            MinWidth = 320,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Tag = "brasarix-info"
        };
        StudioTheme.Apply(dialog);
        // Escape closes this non-modal dialog, which has no button of its own to close it.
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; dialog.Close(); } };
        dialog.Show();
    }
}

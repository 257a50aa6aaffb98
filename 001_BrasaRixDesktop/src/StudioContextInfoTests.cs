/*
 * Runs an end-to-end check of StudioContextInfo and StudioHoverHelp inside a real WPF application
 * and WebView2 browser, writing artifacts into the given output folder and returning 0 on success
 * or 1 on failure. A first, off-screen window checks that right-clicking a WPF button opens its
 * own menu with one Info item, that choosing Info shows the tooltip text on the Lab side page, and
 * that reopening does not duplicate the item. A second window then hosts a WebView2 page and
 * drives mouse input through the DevTools protocol to check delayed hover reminders and the
 * hand-off of field information to the native menu. All browser checks run in that window's Loaded
 * handler, and the shutdown in its finally block is what ends app.Run.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class StudioContextInfoTests
{
    internal static int Run(string output)
    {
        Directory.CreateDirectory(output);
        // Directs the theme settings file into the output folder, next to the other artifacts of
        // this run.
        Environment.SetEnvironmentVariable("BRASARIX_LAB_THEME_SETTINGS", Path.Combine(output, "themes.json"));
        // Explicit shutdown keeps the application alive after the first window closes; only the
        // finally block below ends it.
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        StackPanel root = new();
        ContextMenu originalMenu = new() { Items = { new MenuItem { Header = "Original action" } } };
        Button button = new()
        {
            Content = "Calculate",
            ToolTip = "Retained command documentation",
            ContextMenu = originalMenu
        };
        // The hover preview is expected to keep just the first sentence of a tooltip.
        if (StudioHoverHelp.Preview("Brief guidance. More detail about the command.") != "Brief guidance.")
            throw new Exception("Native hover preview is not concise.");
        TextBox draft = new() { Text = "Retained draft", ToolTip = "Retained field documentation" };
        root.Children.Add(button);
        root.Children.Add(draft);
        // Placed far off-screen and not activated, yet still shown and laid out, so the controls
        // have a visual tree and the menu can open.
        Window window = new()
        {
            Width = 1000,
            Height = 680,
            Left = -20000,
            Top = -20000,
            ShowActivated = false,
            ShowInTaskbar = false,
            Content = root
        };
        StudioTheme.Apply(window);
        ModuleHeader.Attach(window, "freight", null, null, false);
        window.Show();
        window.UpdateLayout();

        int clicks = 0;
        button.Click += (_, _) => clicks++;
        // A synthetic right-button PreviewMouseUp raised on the button must open the button's own
        // menu with exactly two items, its original action plus Info, and must not count as a
        // click.
        button.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right)
        {
            RoutedEvent = Mouse.PreviewMouseUpEvent
        });
        if (!originalMenu.IsOpen || originalMenu.Items.Count != 2 || clicks != 0)
            throw new Exception("Right click did not preserve original native menu without executing the command.");

        originalMenu.IsOpen = false;
        ((MenuItem)originalMenu.Items[1]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.UpdateLayout();
        LabWorkspace lab = LabWorkspace.Get(window) !;
        if (lab.SidePage.Visibility != Visibility.Visible
            || !Find<TextBlock>(lab.SidePage).Any(t => t.Text == "Retained command documentation"))
            throw new Exception("Native Info did not open the existing Lab side page.");
        lab.ClosePage();
        // Info must neither alter the text box nor trigger the button.
        if (draft.Text != "Retained draft" || clicks != 0)
            throw new Exception("Info changed controls or ran an action.");

        // Right click must be able to reopen the same control without duplicating Info.
        if (!StudioContextInfo.Open(window, button) || originalMenu.Items.Count != 2)
            throw new Exception("Reopening duplicated the information item.");
        originalMenu.IsOpen = false;
        window.Close();

        // WebView panels show delayed hover reminders and hand field information to the native menu.
        WebView2 browser = new();
        Window webWindow = new()
        {
            Width = 850,
            Height = 650,
            ShowInTaskbar = false,
            ShowActivated = false,
            Left = 30,
            Top = 30,
            Content = browser
        };
        // Stays 1 unless every browser check passes; Run returns it after app.Run ends.
        int result = 1;
        webWindow.Loaded += async (_, _) =>
        {
            try
            {
                // A user data folder under the output folder gives this run its own browser
                // profile.
                CoreWebView2Environment webEnvironment = await CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(output, "webview"));
                await browser.EnsureCoreWebView2Async(webEnvironment);
                // Default menus start disabled so the later check can tell whether the navigation
                // handler from AttachBrowserAsync turned them back on.
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                await StudioContextInfo.AttachBrowserAsync(browser);
                await StudioHoverHelp.AttachBrowserAsync(browser);
                // Subscribed before NavigateToString so completion of that navigation cannot be
                // missed; a failed navigation surfaces its error status as the exception message.
                TaskCompletionSource navigation = new();
                browser.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    if (e.IsSuccess) navigation.TrySetResult();
                    else navigation.TrySetException(new Exception(e.WebErrorStatus.ToString()));
                };
                // The page has a text field, two buttons whose titles start with a short sentence
                // followed by detail, and a plain span with no title to move onto.
                browser.CoreWebView2.NavigateToString(
                    "<!doctype html><input id='draft' title='Detailed field guidance' value='Retained draft' " +
                    "style='margin:30px;width:300px;height:40px'>" +
                    "<br><button id='go' title='Brief guidance. More detail about what happens after activation.' " +
                    "style='margin:8px 30px;width:200px;height:40px'>Run</button>" +
                    "<button id='other' title='Another action. Detailed explanation remains available.' " +
                    "style='margin:8px;width:150px;height:40px'>Another</button>" +
                    "<br><span id='plain' style='display:inline-block;margin:8px 30px;width:200px;height:40px'>Plain text</span>");
                await navigation.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Moves the pointer over the #go button; the later coordinates aim at #other on
                // the same row, the plain span below it and the #draft field above.
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Input.dispatchMouseEvent", "{\"type\":\"mouseMoved\",\"x\":100,\"y\":138}");
                // After 1.1 seconds the reminder must not exist yet; it is then polled for up to
                // 40 × 50 ms = 2 s, so it has to appear roughly between 1.1 and 3.1 seconds after
                // the move, not counting time spent in script calls.
                await Task.Delay(1100);
                if (await browser.CoreWebView2.ExecuteScriptAsync("!!document.querySelector('.ms-hover-help')") != "false")
                    throw new Exception("Hover preview appeared before the two-second delay.");
                string hover = "";
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    hover = await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('.ms-hover-help')?.textContent ?? ''");
                    if (hover.Contains("Brief guidance", StringComparison.Ordinal)) break;
                    await Task.Delay(50);
                }
                // The reminder must contain only the first sentence; on failure the button's
                // rectangle, the hovered element and the hover script's state are captured into
                // the exception message.
                if (!hover.Contains("Brief guidance", StringComparison.Ordinal) || hover.Contains("More detail", StringComparison.Ordinal))
                {
                    string state = await browser.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify({rect:document.querySelector('#go').getBoundingClientRect().toJSON()," +
                        "hover:document.querySelector(':hover')?.id,script:typeof brasaRixHoverHelp,target:brasaRixHoverHelp?.target?.id})");
                    throw new Exception("Hover preview did not show only the short reminder: " + hover + " state=" + state);
                }
                // The context-info script must still expose the full title, including the detail
                // sentence the reminder drops.
                if (!(await browser.CoreWebView2.ExecuteScriptAsync("brasaRixContextInfo.information(document.getElementById('go')).text"))
                    .Contains("More detail", StringComparison.Ordinal))
                    throw new Exception("The full right-click explanation was lost.");
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Input.dispatchMouseEvent", "{\"type\":\"mouseMoved\",\"x\":320,\"y\":138}");
                // Moving to another command must remove the current reminder at once, checked with
                // no wait; the new one is then polled for up to 55 × 50 ms = 2.75 s.
                if (await browser.CoreWebView2.ExecuteScriptAsync("!!document.querySelector('.ms-hover-help')") != "false")
                    throw new Exception("Hover preview remained after changing command.");
                string second = "";
                for (int attempt = 0; attempt < 55; attempt++)
                {
                    second = await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('.ms-hover-help')?.textContent ?? ''");
                    if (second.Contains("Another action", StringComparison.Ordinal)) break;
                    await Task.Delay(50);
                }
                if (!second.Contains("Another action", StringComparison.Ordinal)
                    || second.Contains("Detailed explanation", StringComparison.Ordinal))
                    throw new Exception("The next command did not receive its own delayed short reminder.");
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Input.dispatchMouseEvent", "{\"type\":\"mouseMoved\",\"x\":100,\"y\":220}");
                // Entering the untitled span must dismiss the reminder as well.
                if (await browser.CoreWebView2.ExecuteScriptAsync("!!document.querySelector('.ms-hover-help')") != "false")
                    throw new Exception("Hover preview remained after entering non-clickable content.");
                // A right press and release over the #draft field, sent as two separate DevTools
                // events.
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    "{\"type\":\"mousePressed\",\"x\":100,\"y\":60,\"button\":\"right\",\"buttons\":2,\"clickCount\":1}");
                await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    "{\"type\":\"mouseReleased\",\"x\":100,\"y\":60,\"button\":\"right\",\"buttons\":0,\"clickCount\":1}");
                // The flag ends up true when the hand-off failed: either default menus are still
                // disabled, or the page does not report native information or has drawn its own
                // context menu. Because ExecuteScriptAsync yields JSON, only a literal true
                // passes.
                bool handedToNative = !browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled;
                if (!handedToNative)
                    handedToNative = await browser.CoreWebView2.ExecuteScriptAsync(
                        "brasaRixContextInfo.hasNative() && !document.querySelector('.ms-context-info-menu')") != "true";
                if (handedToNative)
                    throw new Exception("Field information was not handed to the native editing menu.");

                // Calls the same script function the native Info item calls when it is selected.
                await browser.CoreWebView2.ExecuteScriptAsync("brasaRixContextInfo.showNative()");
                string detail = "";
                // Polls up to 100 × 20 ms = 2 s for an open dialog showing the field's title text.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    detail = await browser.CoreWebView2.ExecuteScriptAsync(
                        "document.querySelector('dialog[open]')?.innerText ?? ''");
                    if (detail.Contains("Detailed field guidance")) break;
                    await Task.Delay(20);
                }
                if (!detail.Contains("Detailed field guidance"))
                    throw new Exception("Selecting native Info did not open the detailed guidance.");
                // The value comes back JSON-encoded, hence the quotes in the expected string.
                if (await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('#draft').value")
                    != "\"Retained draft\"") throw new Exception("Native Info changed draft content.");
                // The flags are written as true because reaching this line means every check above
                // passed.
                File.WriteAllText(Path.Combine(output, "verification.json"), JsonSerializer.Serialize(new
                {
                    hoverAfterDelay = true,
                    hoverReplacedWithoutDelay = true,
                    dwellDismissedOnTextEntry = true,
                    secondHoverAfterDelay = true,
                    nativeInfo = true,
                    legacyFormMenus = true,
                    detailAfterSelection = true,
                    detailText = detail,
                    draftRetained = true
                }, new JsonSerializerOptions { WriteIndented = true }));
                // A copy of the injected script is saved alongside the results.
                File.WriteAllText(Path.Combine(output, "context-info.js"), StudioContextInfo.BrowserScript);
                Console.WriteLine("PASS native right-click Info, retained actions, Lab side page, no command execution, " +
                                  "WebView2 native-menu handoff and detailed-information action, retained draft.");
                result = 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
            }
            finally
            {
                // Disposing the browser and shutting the application down end app.Run whether the
                // checks passed or threw, so Run can return result.
                browser.Dispose();
                app.Shutdown();
            }
        };
        app.Run(webWindow);
        return result;
    }

    /// <summary>
    /// Yields every descendant of type T in the visual tree, depth first with each parent before
    /// its children; the root itself is not included.
    /// </summary>
    private static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (T descendant in Find<T>(child)) yield return descendant;
        }
    }
}

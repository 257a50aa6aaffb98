using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

/// <summary>
/// Base of the studio and lab windows. Closing asks the window and every lab window it owns
/// whether unsaved work may be dropped; one request is shared until it is decided. A lab window
/// may be docked as a tab of the main window, in which case its content lives there.
/// </summary>
internal class LabWindow : Window
{
    private Task<bool>? pendingClose;
    private bool approvedClose;
    private bool isClosed;

    /// <summary>Answers whether the window may close; null means it may always close.</summary>
    internal Func<Task<bool>>? CheckCloseAsync { get; set; }

    /// <summary>
    /// The main window's tab host that "Return to main window" docks this lab into; a lab run on
    /// its own (a standalone session) has none.
    /// </summary>
    internal LabWorkspaceTabs? WorkspaceTabs { get; set; } = BrasaRix.Runtime.StandaloneDesktopSession.IsActive ? null : LabWorkspaceTabs.Main;

    /// <summary>The window that owns dialogs opened by this lab.</summary>
    internal Window DialogOwner => DialogHost(this);

    internal LabWindow()
    {
        Closing += OnClosing;
        Closed += (_, _) => isClosed = true;
    }

    /// <summary>
    /// Asks this window and its owned lab windows; closes all of them only when every check
    /// agrees. A second call while the first is undecided returns the same task.
    /// </summary>
    internal Task<bool> RequestCloseAsync()
    {
        if (isClosed) return Task.FromResult(true);
        return pendingClose ??= DecideAsync();

        async Task<bool> DecideAsync()
        {
            try
            {
                // Yields once, so a repeated request made right after this one sees the same task.
                await Task.Yield();
                foreach (var child in OwnedWindows.OfType<LabWindow>().ToArray())
                    if (child.CheckCloseAsync is { } childCheck && !await childCheck()) return false;
                if (CheckCloseAsync is { } check && !await check()) return false;
                foreach (var child in OwnedWindows.OfType<LabWindow>()) child.approvedClose = true;
                approvedClose = true;
                Close();
                return isClosed;
            }
            finally
            {
                approvedClose = false;
                pendingClose = null;
            }
        }
    }

    /// <summary>
    /// A plain close (caption button, Alt+F4) is held back and turned into a close request, so
    /// the checks run before anything is dropped.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (approvedClose || e.Cancel) return;
        if (CheckCloseAsync is null && !OwnedWindows.OfType<LabWindow>().Any(child => child.CheckCloseAsync is not null)) return;
        e.Cancel = true;
        _ = RequestCloseAsync();
    }

    /// <summary>Asks the page whether it is busy or holds unsaved changes before closing.</summary>
    internal async Task<bool> CheckBrowserDraftAsync(WebView2 browser, string busyExpression, string dirtyExpression, string question)
    {
        // A page that never started has nothing to lose.
        if (browser.CoreWebView2 is null) return true;
        if (await browser.ExecuteScriptAsync(busyExpression) == "true")
        {
            MessageBox.Show(DialogOwner, StudioLocalization.Text("Wait for the current operation to finish."), Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (await browser.ExecuteScriptAsync(dirtyExpression) != "true") return true;
        return MessageBox.Show(DialogOwner, StudioLocalization.Text(question), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>The window that controls a browser, also while its lab is docked in the main window.</summary>
    internal static Window? Controller(WebView2 browser)
        => LabWorkspaceTabs.Controller(browser) ?? GetWindow(browser);

    /// <summary>The element holding a window's content: the docked tab when docked, else the window.</summary>
    internal static object? Surface(Window window)
        => window is LabWindow lab && LabWorkspaceTabs.DockedContent(lab) is { } docked ? docked : window.Content;

    /// <summary>A docked lab's dialogs belong to the main window that shows it.</summary>
    internal static Window DialogHost(Window owner)
        => owner is LabWindow lab && LabWorkspaceTabs.DockedContent(lab) is DependencyObject docked && GetWindow(docked) is { } host
            ? host : owner;
}

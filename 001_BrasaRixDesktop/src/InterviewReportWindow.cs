/*
 * Hosts the local interviews report page in a WebView2 inside a WPF window and bridges the page's
 * JSON messages to an InterviewReportSession for one project. Exports and folder or file choices
 * go through native dialogs. The static entry points send MainWindow owners to MainWindow's own
 * reports view; for other owners they reuse one window per owner and project path. Initialize runs
 * once, either when the window loads or, after EmbedIn, when the moved content loads in its host.
 * The exporting flag is shared by the message handler, the navigation filter and the Closing
 * handler. While it is set, no other request, navigation or close can proceed.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
namespace BrasaRix.Desktop;
internal sealed class InterviewReportWindow : LabWindow
{
    /// <summary>
    /// Keyed by owner window, then by full project path. ConditionalWeakTable does not keep an
    /// owner alive, so its dictionary goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Dictionary<string, InterviewReportWindow>> Windows = new();
    private readonly CoreWebView2Environment environment;
    private readonly Uri address;
    private readonly InterviewReportSession reports;
    private readonly WebView2 browser = new();
    private bool exporting;
    /// <summary>
    /// Set on Closed and checked after awaits, because the window can close while browser startup
    /// or a request is still pending.
    /// </summary>
    private bool closed;
    internal static bool TryOpen(MainWindow owner, JsonElement arguments, bool environmental, out JsonElement result)
    {
        result = default;
        // Returns false, meaning not handled, for environmental requests or for any view other
        // than demand-reports. The result then stays default.
        if (environmental || !arguments.TryGetProperty("view", out var view) || view.GetString() != "demand-reports") return false;
        string project = Path.GetFullPath(arguments.GetProperty("projectPath").GetString()!);
        // A folder counts as a project only if it holds project.sqlite; otherwise the caller gets
        // this message.
        if (!File.Exists(Path.Combine(project, "project.sqlite"))) { throw new InvalidDataException("Select a BrasaRix project containing calibration results"); }
        if (owner.Browser.CoreWebView2 == null) throw new InvalidOperationException("The desktop interface is not ready.");
        result = owner.ShowChoiceInterviewReports(project);
        return true;
    }
    internal static JsonElement Open(Window owner, string project, Uri baseAddress, CoreWebView2Environment environment)
    {
        // Only non-MainWindow owners reach the per-owner window cache below.
        if (owner is MainWindow main) return main.ShowChoiceInterviewReports(project);
        Dictionary<string, InterviewReportWindow> windows = Windows.GetOrCreateValue(owner);
        if (!windows.TryGetValue(project, out InterviewReportWindow? window))
        {
            window = new(project, baseAddress, environment) { Owner = owner };
            windows[project] = window;
            // Removing the entry on close means a later Open for the same project builds a new
            // window instead of reusing a closed one.
            window.Closed += delegate { windows.Remove(project); };
        }
        window.Show();
        // Show does not restore a minimized window, so the state is reset before Activate.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        return JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["windowVisible"] = window.IsVisible,
            ["activated"] = window.Activate(),
            ["projectPath"] = project,
            ["domain"] = "demand"
        });
    }
    internal InterviewReportWindow(string project, Uri baseAddress, CoreWebView2Environment environment) : this(project, baseAddress, environment, contained: false) { }
    internal bool IsExporting => exporting;
    internal InterviewReportWindow(string project, Uri baseAddress, CoreWebView2Environment environment, bool contained)
    {
        this.environment = environment; address = new(baseAddress, "results-studio/interviews.html"); reports = new(project);
        StudioTheme.Apply(this); Width = 1200; Height = 850; MinWidth = 780; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Content = browser; ModuleHeader.Attach(this, "choice", null, project, false);
        Title = StudioLocalization.Text("Interviste e modelli");
        // The cast requires ModuleHeader.Attach to have made Content a DockPanel. Contained mode
        // hides the caption and every bottom-docked child.
        if (contained)
        {
            ModuleHeader.Get(this).Caption.Visibility = Visibility.Collapsed;
            foreach (UIElement child in ((DockPanel)Content).Children)
                if (DockPanel.GetDock(child) == Dock.Bottom) child.Visibility = Visibility.Collapsed;
        }
        Loaded += Initialize;
        // Closing is cancelled while an export runs, so a dialog or a PDF write never outlives the
        // browser.
        Closing += delegate(object? _, CancelEventArgs e) { e.Cancel = exporting; };
        // The LanguageChanged event is reached through the type, so unsubscribing stops it from
        // reaching a closed window and its disposed browser.
        Closed += delegate { closed = true; StudioLocalization.LanguageChanged -= LanguageChanged; browser.Dispose(); };
    }
    private Action? showEmbedded;
    /// <summary>
    /// Shows this reports workspace inside another module's window: the content moves into host,
    /// the browser starts once it is loaded there, and showReports brings the reports tab forward
    /// after a folder or an imported result is chosen.
    /// </summary>
    internal void EmbedIn(Window owner, ContentControl host, Action showReports)
    {
        // A WPF element can have only one parent, so the content is detached from this window
        // before it is placed in host.
        var content = (FrameworkElement)Content;
        Content = null;
        Owner = owner;
        showEmbedded = showReports;
        RoutedEventHandler? start = null;
        // The handler removes itself first, so Initialize runs only once even if the content
        // reloads.
        start = (sender, args) => { content.Loaded -= start; Initialize(sender, args); };
        content.Loaded += start;
        host.Content = content;
    }
    private async void Initialize(object sender, RoutedEventArgs args)
    {
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            // The window may have closed during the await; in that case the browser is not set up
            // further.
            if (closed) return;
            await ApplicationThemeSettings.AttachBrowserAsync(browser);
            await ApplicationZoomSettings.AttachBrowserAsync(browser);
            string? starting = await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(StudioLocalization.BrowserScript);
            StudioLocalization.LanguageChanged += LanguageChanged;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Marking every new-window request as handled keeps all content inside this view.
            browser.CoreWebView2.NewWindowRequested += delegate(object? _, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            browser.CoreWebView2.NavigationStarting += delegate(object? _, CoreWebView2NavigationStartingEventArgs e)
            {
                // Only the report page itself may load, compared without query or fragment, and
                // every navigation is cancelled during an export.
                if (exporting || !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target) || target.GetLeftPart(UriPartial.Path) != address.AbsoluteUri) e.Cancel = true;
            };
            browser.CoreWebView2.WebMessageReceived += Request;
            browser.Source = address;
        }
        catch (Exception ex) { if (!closed) Content = new TextBlock { Text = StudioLocalization.Text(ex.Message), Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap }; }
    }
    private void LanguageChanged()
    {
        if (!closed && browser.CoreWebView2 != null) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = "studio-language",
            ["language"] = StudioLocalization.Language
        }));
    }
    private async void Request(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any document other than the exact report address are ignored.
        if (e.Source != address.AbsoluteUri) return;
        string? requestId = null;
        try
        {
            // The raw JSON length is capped at 65536 characters before parsing.
            if (e.WebMessageAsJson.Length > 65536) throw new InvalidDataException("The result request exceeds its size limit.");
            using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = message.RootElement;
            // requestId is read first so later errors can echo it. If reading it fails, the error
            // reply carries a null requestId.
            requestId = root.GetProperty("requestId").GetString();
            string? command = root.GetProperty("command").GetString();
            // Request is async void, so a new message can arrive while an export awaits its dialog
            // or its write. Such requests are refused until the export ends.
            if (exporting) throw new InvalidOperationException("Wait for the report export to finish.");
            JsonElement result;
            if (command is "report_export_pdf" or "report_export_html")
            {
                // Set before the dialog opens, so navigation and closing stay blocked for the
                // whole export. The finally block clears it on success, on cancel and on failure.
                exporting = true;
                try
                {
                    bool pdf = command == "report_export_pdf";
                    SaveFileDialog dialog = new()
                    {
                        Title = StudioLocalization.Text("Export interview and model report"), FileName = "BrasaRix-interviews-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                        Filter = pdf ? "PDF document (*.pdf)|*.pdf" : "Offline HTML report (*.html)|*.html",
                        DefaultExt = pdf ? ".pdf" : ".html", AddExtension = true, OverwritePrompt = true
                    };
                    if (dialog.ShowDialog(DialogOwner) != true) result = JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["cancelled"] = true });
                    else
                    {
                        await WriteReportAsync(dialog.FileName, pdf);
                        result = JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["exported"] = true, ["format"] = pdf ? "pdf" : "html" });
                    }
                }
                finally { exporting = false; }
            }
            else if (command == "report_folder")
            {
                OpenFolderDialog dialog = new() { Title = StudioLocalization.Text("Select a BrasaRix project containing calibration results") };
                result = dialog.ShowDialog(DialogOwner) == true ? await reports.SelectFolderAsync(dialog.FolderName) : JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["cancelled"] = true });
            }
            else if (command == "report_import")
            {
                OpenFileDialog dialog = new() { Title = StudioLocalization.Text("Open an aggregate calibration result"), Filter = "BrasaRix calibration result (*.json)|*.json", Multiselect = false };
                result = dialog.ShowDialog(DialogOwner) == true ? await reports.ImportAsync(dialog.FileName) : JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["cancelled"] = true });
            }
            else result = await reports.DispatchAsync(command ?? "", root.GetProperty("arguments"));
            // This runs only after a successful folder or import command. showEmbedded stays null
            // unless EmbedIn was called.
            if (command is "report_folder" or "report_import") showEmbedded?.Invoke();
            Reply(new Dictionary<string, object?> { ["requestId"] = requestId, ["ok"] = true, ["result"] = result });
        }
        catch (Exception ex) { Reply(new Dictionary<string, object?> { ["requestId"] = requestId, ["ok"] = false, ["error"] = StudioLocalization.Text(ex.Message) }); }
    }
    internal async Task WriteReportAsync(string path, bool pdf)
    {
        // ExecuteScriptAsync returns its result as JSON, so a true boolean arrives as the text
        // true. Exporting requires the page to still be at the report address and to have set
        // data-report-ready.
        if (browser.Source != address || await browser.ExecuteScriptAsync("document.body.dataset.reportReady === 'true'") != "true") throw new InvalidOperationException("Load an interview report before exporting.");
        if (pdf)
        {
            CoreWebView2PrintSettings settings = environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            // Page size 8.2677 by 11.6929 inches is A4 (210 by 297 mm), with 0.4-inch margins on
            // every side.
            settings.PageWidth = 8.2677; settings.PageHeight = 11.6929;
            settings.MarginLeft = settings.MarginRight = settings.MarginTop = settings.MarginBottom = 0.4;
            // PrintToPdfAsync reports failure as false rather than throwing, so false becomes an
            // IOException here.
            if (!await browser.CoreWebView2.PrintToPdfAsync(path, settings)) throw new IOException("The PDF could not be exported.");
        }
        else
        {
            string json = await browser.ExecuteScriptAsync("document.getElementById('report').outerHTML");
            // The script result is a JSON string literal, so it is deserialized to get the actual
            // markup.
            string body = JsonSerializer.Deserialize<string>(json)!;
            // The exported file stands alone. Its policy allows only inline styles and data:
            // images and blocks all scripts and network loads. The stylesheet is inlined, and only
            // the title text is HTML-encoded, since the body is already markup.
            string html = "<!doctype html><html lang=\"" + StudioLocalization.Language + "\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\"><title>BrasaRix · " + WebUtility.HtmlEncode(StudioLocalization.Text("Interviste e modelli")) + "</title><style>" +
                ResultsResources.Read("interviews.css") + "</style><body>" + body + "</body></html>";
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
        }
    }
    /// <summary>
    /// Replies are dropped once the window is closed or before the browser core exists.
    /// </summary>
    private void Reply(object response) { if (!closed && browser.CoreWebView2 != null) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response)); }
}

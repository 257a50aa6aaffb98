/*
 * Hosts the packaged LUTI web page in a WebView2 control and relays its JSON requests to
 * LutiService. The constructor fixes the project path and page address. Initialize runs once on
 * Loaded to restrict navigation to that address and wire Request. Each message is checked, gets
 * projectPath forced to this window's path, and runs on a worker thread; Reply posts the answer
 * unless the window has closed. LutiResources serves the page's embedded files by name.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>The native LUTI equilibrium application: its own metadata and durable engine, isolated from BrasaRix and all other modules. Its interface is the packaged LUTI application; every data operation is one guarded bridge invocation.</summary>
internal sealed class LutiStudioWindow : LabWindow
{
    private readonly WebView2 browser = new();
    /// <summary>
    /// Not readonly: the example callback replaces it, so later requests carry the newly loaded
    /// project's path.
    /// </summary>
    private string projectPath;
    private readonly Uri address;
    private readonly CoreWebView2Environment environment;
    /// <summary>
    /// Set by the Closed handler and checked after awaits and before posting, so no work touches
    /// the disposed browser.
    /// </summary>
    private bool closed;

    internal LutiStudioWindow(string projectPath, Uri baseAddress, CoreWebView2Environment environment)
    {
        StudioTheme.Apply(this);
        this.projectPath = Path.GetFullPath(projectPath);
        this.environment = environment;
        address = new Uri(baseAddress, "luti-studio/index.html");
        Title = "Land Use · BrasaRix";
        Width = 1400;
        Height = 900;
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = browser;
        Loaded += Initialize;
        Closed += (_, _) => { closed = true; browser.Dispose(); };
        ModuleExamples.Attach(this, "luti", async path =>
        {
            // Initializes the browser for the chosen example before recording its path, then
            // reloads the page.
            await ModuleExamples.InitializeAsync(browser, path, "luti"); projectPath = path;
            await ModuleExamples.NavigateAsync(browser, address);
        }, () => ModuleExamples.CanReplaceBrowserAsync(this, browser, "pending.size > 0 || !document.getElementById('cancel').hidden", "window.brasaRixExampleEdited === true"), projectPath);
    }

    private async void Initialize(object sender, RoutedEventArgs e)
    {
        // Detached first so a later Loaded event cannot start a second initialization.
        Loaded -= Initialize;
        try
        {
            // The window may close while the runtime starts, and the browser is already disposed
            // by then.
            await browser.EnsureCoreWebView2Async(environment); if (closed) return;
            await ModuleExamples.InitializeAsync(browser, projectPath, "luti");
            browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            // Only the exact page address may load; any other target is cancelled, so the page
            // cannot leave the packaged application.
            browser.CoreWebView2.NavigationStarting += (_, e) => { if (e.Uri != address.AbsoluteUri) e.Cancel = true; };
            browser.CoreWebView2.WebMessageReceived += Request;
            browser.Source = address;
        }
        catch (Exception ex) { Content = new System.Windows.Controls.TextBlock { Text = ex.Message, Margin = new Thickness(25) }; }
    }

    private async void Request(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var activityScope = StudioActivityStatus.EnterScope(this);
        // Shell-level messages are consumed here and never reach the LUTI dispatcher.
        if (LabShellBrowser.Handle(browser, e)) return;
        // Declared outside the try so error replies echo the request id; it stays null if parsing
        // fails before the id is read.
        string? id = null;
        try
        {
            if (e.Source != address.AbsoluteUri) return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            id = doc.RootElement.GetProperty("requestId").GetString();
            var command = doc.RootElement.GetProperty("command").GetString();
            if (!LutiService.Handles(command)) throw new InvalidDataException("Unknown LUTI operation.");
            var args = JsonNode.Parse(doc.RootElement.GetProperty("arguments").GetRawText())!.AsObject();
            // Overwrites any projectPath the page sent, so every operation targets this window's
            // project.
            args["projectPath"] = projectPath;
            // Runs on the thread pool so engine work does not block the UI thread.
            var result = await Task.Run(() => LutiService.DispatchAsync(command!, JsonSerializer.SerializeToElement(args), null));
            Reply(new { requestId = id, ok = true, result });
        }
        catch (Exception ex) { Reply(new { requestId = id, ok = false, error = ex.Message }); }
    }

    private void Reply(object response)
    {
        if (!closed && browser.CoreWebView2 is not null) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
    }
}

/// <summary>Embedded LUTI application resources, served only through the application origin.</summary>
internal static class LutiResources
{
    internal static string Read(string name)
    {
        // Only listed names resolve; anything else, including a name with path separators, is
        // reported as missing.
        if (name is not ("index.html" or "luti.js" or "luti.css" or "entry.js" or "prepare-worker.js" or "italy-data.js" or "employment.js" or "allocation.js" or "road-supply.js" or "year-calendar.js" or "prepare-native.cjs")) throw new FileNotFoundException();
        using var stream = typeof(LutiResources).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Luti." + name) ?? throw new FileNotFoundException();
        using var reader = new StreamReader(stream);
        return StudioLocalizedMarkup.Prepare(name, reader.ReadToEnd());
    }
}

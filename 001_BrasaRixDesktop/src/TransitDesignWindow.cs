/*
 * Hosts a browser-based transit design editor in a WPF window and answers the JSON requests its
 * page posts back. TransitDesignWindow loads one page under a base address, blocks any other
 * navigation and popup windows, and replies to each web message with the same requestId plus
 * either data or an error message. Requests go down one of four paths: scheduling commands run
 * through a session object, a handoff to the main window's simulation view, drawing and road
 * picking delegated to the DrawRoute callback, and everything else sent to TransitDesignService.
 * TransitDesignResources returns a fixed set of embedded page files, and TransitDesignWindowTests
 * drives the whole bridge end to end from an off-screen window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using BrasaRix.TransitOperations;
using WpfApplication = System.Windows.Application;
using WpfControls = System.Windows.Controls;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfStartupEventArgs = System.Windows.StartupEventArgs;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using WpfWindowState = System.Windows.WindowState;
using WpfThickness = System.Windows.Thickness;
using WpfShutdownMode = System.Windows.ShutdownMode;

namespace BrasaRix.Desktop;

internal sealed class TransitDesignWindow : LabWindow
{
    /// <summary>
    /// The test class reads this field by reflection under the name "browser", so renaming it
    /// breaks that test.
    /// </summary>
    private readonly WebView2 browser = new();
    /// <summary>
    /// Holds scheduling state across requests: whether a calculation is running and the last saved
    /// result used by export.
    /// </summary>
    private readonly TransitOperationsSession operations = new();
    private readonly Uri address;
    private readonly CoreWebView2Environment environment;
    /// <summary>
    /// Set once the window has closed, so async continuations that resume later skip touching the
    /// disposed browser.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Not readonly because loading an example replaces the project this window works on.
    /// </summary>
    private string projectPath;

    /// <summary>
    /// Supplied from outside the window; while it is null, draw and road-pick requests fail with an
    /// error reply. It receives the drawing source and the request arguments and returns the result
    /// sent back to the page.
    /// </summary>
    internal Func<JsonElement, JsonElement, Task<JsonElement>> DrawRoute { get; set; }

    internal TransitDesignWindow(string projectPath, Uri baseAddress, CoreWebView2Environment environment)
    {
        StudioTheme.Apply(this);
        // The absolute path is what every service call receives as projectPath.
        this.projectPath = Path.GetFullPath(projectPath);
        this.environment = environment;
        // Resolved relative to baseAddress, so the base needs a trailing slash or its last path
        // segment is replaced.
        address = new(baseAddress, "transit-design/index.html");
        Title = "BrasaRix Transit Design";
        Width = 1440;
        Height = 940;
        MinWidth = 1000;
        MinHeight = 650;
        WindowStartupLocation = WpfWindowStartupLocation.CenterScreen;
        Content = browser;
        // The typeof guards let the check run before the page script has defined busy or dirty;
        // the prompt asks whether to close without saving plan changes.
        CheckCloseAsync = () => CheckBrowserDraftAsync(
            browser,
            "typeof busy !== 'undefined' && busy",
            "typeof dirty !== 'undefined' && dirty",
            "Chiudere senza salvare le modifiche al piano?");
        Loaded += Initialize;
        Closed += (_, _) =>
        {
            closed = true;
            browser.Dispose();
        };
        // Swapping in an example follows a fixed order. The page is initialized for the new path
        // and its dirty flag is cleared. Operation state is reset, the path switches and DrawRoute
        // is dropped. Only then does navigation start. The replace check reads the page's busy,
        // pending and dirty globals.
        ModuleExamples.Attach(this, "transit-design", async path =>
        {
            await ModuleExamples.InitializeAsync(browser, path, "transit-design");
            await browser.ExecuteScriptAsync("dirty = false");
            operations.Reset();
            this.projectPath = path;
            DrawRoute = null;
            await ModuleExamples.NavigateAsync(browser, address);
        }, () => ModuleExamples.CanReplaceBrowserAsync(this, browser, "busy || pending.size > 0", "dirty"),
            projectPath);
    }

    private async void Initialize(object sender, WpfRoutedEventArgs e)
    {
        // Unsubscribing makes setup run once even if Loaded fires again.
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            await ModuleExamples.InitializeAsync(browser, projectPath, "transit-design");
            // Closing during the awaits above leaves the browser disposed, so setup stops here.
            if (closed) return;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.NewWindowRequested += static (_, e) => e.Handled = true;
            browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // The exact string comparison cancels anything but the page itself, including the
                // same page with a different query or fragment.
                if (e.Uri != address.AbsoluteUri) e.Cancel = true;
            };
            // The handler is attached before Source is set, so no early message from the page is
            // missed.
            browser.CoreWebView2.WebMessageReceived += Request;
            browser.Source = address;
        }
        catch (Exception error)
        {
            Content = new WpfControls.TextBlock
            {
                Text = error.Message,
                Margin = new WpfThickness(25)
            };
        }
    }

    /// <summary>
    /// Runs as async void, so every exception is caught below and returned as ok = false. The id
    /// stays null if parsing failed before requestId was read.
    /// </summary>
    private async void Request(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var activityScope = StudioActivityStatus.EnterScope(this);
        // Shell-level messages are handled first and never reach the checks below.
        if (LabShellBrowser.Handle(browser, e)) return;
        string id = null;
        try
        {
            // Messages from any other source get no reply at all.
            if (e.Source != address.AbsoluteUri) return;
            // The length is checked on the raw JSON text before parsing, capping requests at
            // 8,100,000 characters.
            const int MaximumMessageCharacters = 8_100_000;
            if (e.WebMessageAsJson.Length > MaximumMessageCharacters)
                throw new InvalidDataException("The design request is too large.");
            var wire = e.WebMessageAsJson;
            using var doc = JsonDocument.Parse(wire);
            var root = doc.RootElement;
            id = root.GetProperty("requestId").GetString();
            var command = root.GetProperty("command").GetString();
            if (command.StartsWith("transit_operations_", StringComparison.Ordinal))
            {
                // Cloned so the arguments no longer depend on doc, which is disposed when this
                // method ends.
                var operationArgs = root.GetProperty("arguments").Clone();
                // Cancel is checked before the IsRunning guard so that it works during a running
                // calculation.
                if (command == "transit_operations_cancel")
                {
                    operations.Cancel();
                    Reply(new { requestId = id, ok = true, data = new { cancelled = true } });
                    return;
                }
                if (operations.IsRunning) throw new InvalidOperationException("Wait for the calculation to finish.");
                JsonElement result;
                if (command == "transit_operations_import")
                {
                    var dialog = new OpenFileDialog { Filter = "JSON|*.json", CheckFileExists = true };
                    // Dismissing the dialog is reported as a successful cancellation, not as an
                    // error.
                    if (dialog.ShowDialog(DialogOwner) != true)
                    {
                        Reply(new { requestId = id, ok = true, data = new { cancelled = true } });
                        return;
                    }
                    result = await operations.Import(projectPath, dialog.FileName, operationArgs);
                }
                else if (command == "transit_operations_export")
                {
                    // This call is awaited first, so if it throws, no save dialog opens.
                    await CivilScenarioStore.Project(projectPath, operationArgs);
                    if (operations.LastSaved is not { } saved) throw new InvalidOperationException("No saved calculation is selected.");
                    var dialog = new SaveFileDialog
                    {
                        Filter = "JSON|*.json",
                        FileName = "transit-operations.json",
                        AddExtension = true
                    };
                    // Dismissing the save dialog still replies ok; nothing is written.
                    if (dialog.ShowDialog(DialogOwner) == true)
                        await File.WriteAllTextAsync(dialog.FileName, saved.GetRawText());
                    result = JsonSerializer.SerializeToElement(new { ok = true });
                }
                else if (command == "transit_operations_run") result = await operations.Run(projectPath, operationArgs);
                else if (command == "transit_operations_list") result = await TransitOperationsSession.List(projectPath, operationArgs);
                else if (command == "transit_operations_open") result = await operations.Open(projectPath, operationArgs);
                else throw new InvalidDataException("Unknown operational scheduling stage.");
                Reply(new { requestId = id, ok = true, data = result });
                return;
            }
            // Needs an open MainWindow and sends it the project's id and revision, then hides this
            // editor instead of closing it.
            if (command == "show_transit_simulation")
            {
                var main = WpfApplication.Current.Windows.OfType<MainWindow>().FirstOrDefault()
                    ?? throw new InvalidOperationException("Apri la pagina TPL dalla finestra principale.");
                var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
                await main.ShowSimulationStudioAsync(JsonSerializer.SerializeToElement(new
                {
                    projectPath,
                    projectId = identity.ProjectId,
                    revision = identity.Revision.ToString(),
                    module = "transit_frequency_assignment"
                }));
                Hide();
                main.Activate();
                Reply(new { requestId = id, ok = true, data = new { shown = true } });
                return;
            }
            if (command is "transit_design_draw" or "transit_design_pick_road")
            {
                if (DrawRoute is null) throw new InvalidOperationException("The shared map editor is unavailable.");
                // The arguments are copied into a mutable node, and projectPath is overwritten
                // with the window's own path whatever the page sent.
                var drawArgs = JsonNode.Parse(root.GetProperty("arguments").GetRawText()).AsObject();
                drawArgs["projectPath"] = projectPath;
                var source = await TransitDesignService.DispatchAsync(
                    "transit_design_drawing_source",
                    JsonSerializer.SerializeToElement(drawArgs));
                // For road picking the roadPicking flag is set on both the source and the
                // arguments. The page's link ids, stop indices and bus access are copied onto the
                // source, and a missing property becomes null. DeepClone is required because a
                // JsonNode can belong to only one parent.
                if (command == "transit_design_pick_road")
                {
                    drawArgs["roadPicking"] = true;
                    var selected = JsonNode.Parse(source.GetRawText()).AsObject();
                    selected["roadPicking"] = true;
                    selected["linkIds"] = drawArgs["linkIds"]?.DeepClone();
                    selected["stopNodeIndices"] = drawArgs["stopNodeIndices"]?.DeepClone();
                    selected["busAccess"] = drawArgs["busAccess"]?.DeepClone();
                    source = JsonSerializer.SerializeToElement(selected);
                }
                // The editor stays minimized while the callback runs, and the finally block
                // restores it unless the window closed meanwhile.
                WindowState = WpfWindowState.Minimized;
                try
                {
                    var drawing = await DrawRoute(source, JsonSerializer.SerializeToElement(drawArgs));
                    Reply(new { requestId = id, ok = true, data = drawing });
                }
                finally
                {
                    if (!closed)
                    {
                        WindowState = WpfWindowState.Normal;
                        Activate();
                    }
                }
                return;
            }
            // Any other command must be one the design service claims, or the request fails.
            if (!TransitDesignService.Handles(command)) throw new InvalidDataException("Unknown design operation.");
            var args = JsonNode.Parse(root.GetProperty("arguments").GetRawText()).AsObject();
            args["projectPath"] = projectPath;
            // Task.Run moves the dispatch off the UI thread; the await resumes on the UI thread,
            // where Reply touches the browser.
            var data = await Task.Run(() => TransitDesignService.DispatchAsync(command, JsonSerializer.SerializeToElement(args)));
            Reply(new { requestId = id, ok = true, data });
        }
        catch (Exception error) { Reply(new { requestId = id, ok = false, error = error.Message }); }
    }

    /// <summary>
    /// Replies are dropped silently once the window has closed or before the browser core exists.
    /// </summary>
    private void Reply(object response)
    {
        if (!closed && browser.CoreWebView2 is not null)
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response));
    }
}

internal static class TransitDesignResources
{
    internal static string Read(string name)
    {
        // Only these five names are served; any other name, or a missing embedded resource, throws
        // FileNotFoundException.
        if (name != "index.html" && name != "design.js" && name != "design.css" && name != "entry.js" &&
            name != "operations.js")
            throw new FileNotFoundException();
        using var stream = typeof(TransitDesignResources).Assembly.GetManifestResourceStream(
            "BrasaRix.Desktop.TransitDesign." + name) ?? throw new FileNotFoundException();
        using var reader = new StreamReader(stream);
        return StudioLocalizedMarkup.Prepare(name, reader.ReadToEnd());
    }
}

internal static class TransitDesignWindowTests
{
    /// <summary>
    /// Returns 0 only if every check passes, otherwise 1. The content host is started
    /// synchronously, and the checks run inside the Startup handler of an application that stays
    /// alive until Shutdown is called.
    /// </summary>
    internal static int Run(string projectPath, string browserRoot)
    {
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        var app = new WpfApplication { ShutdownMode = WpfShutdownMode.OnExplicitShutdown };
        var exit = 1;
        app.Startup += async (_, _) =>
        {
            TransitDesignWindow window = null;
            try
            {
                // A fresh temporary profile folder per run keeps browser state from leaking
                // between runs.
                var profileRoot = Path.Combine(Path.GetTempPath(), "BrasaRixTransitDesignTest", Guid.NewGuid().ToString("N"));
                var environment = await CoreWebView2Environment.CreateAsync(null, profileRoot);
                // Placed far off-screen and not activated, so the window can be shown without
                // appearing to the user.
                window = new TransitDesignWindow(projectPath, host.BaseAddress, environment)
                {
                    WindowStartupLocation = WpfWindowStartupLocation.Manual,
                    Left = -20000,
                    Top = -20000,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                var windowField = typeof(TransitDesignWindow).GetField(
                    "browser",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                var browser = (Microsoft.Web.WebView2.Wpf.WebView2)windowField.GetValue(window)!;
                var ready = new TaskCompletionSource<bool>();
                // TrySetResult is used because NavigationCompleted can fire more than once and
                // only the first result counts.
                browser.NavigationCompleted += (_, e) => ready.TrySetResult(e.IsSuccess);
                window.Show();
                if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(25)))
                    throw new InvalidOperationException("Transit editor navigation failed.");
                var deadline = DateTime.UtcNow.AddSeconds(25);
                // Polls every 100 ms for up to 25 seconds until the page marks itself ready; on
                // timeout the page's visible text becomes the error.
                while (await browser.ExecuteScriptAsync("document.body.dataset.transitDesignReady==='true'") != "true")
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText"));
                    await Task.Delay(100);
                }
                // Checks the title and that the page shows validate and save controls but no
                // simulate control.
                var scopeLooksWrong = window.Title != "BrasaRix Transit Design"
                    || await browser.ExecuteScriptAsync(
                        "document.querySelector('#simulate')===null && document.querySelector('#validate')!==null && document.querySelector('#save')!==null") != "true";
                if (scopeLooksWrong)
                    throw new InvalidOperationException("Transit Design identity or design-only controls are inconsistent.");
                // A preview image is saved into the project folder.
                using (var capture = File.Create(Path.Combine(projectPath, "transit-design-scope.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, capture);
                if (await browser.ExecuteScriptAsync("document.getElementById('error').hidden") != "true")
                    throw new InvalidOperationException(await browser.ExecuteScriptAsync("document.getElementById('error').textContent"));
                // The test project is expected to list exactly four routes.
                if (await browser.ExecuteScriptAsync("document.querySelectorAll('#routes button').length===4") != "true")
                    throw new InvalidOperationException("Native source catalog did not reach the editor.");
                window.DrawRoute = async (source, args) =>
                {
                    var arguments = JsonNode.Parse(args.GetRawText()).AsObject();
                    arguments["drawing"] = JsonSerializer.SerializeToNode(new
                    {
                        stopIds = source.GetProperty("pattern").GetProperty("stopIds"),
                        stops = source.GetProperty("stops"),
                        segments = source.GetProperty("segments")
                    });
                    return await TransitDesignService.DispatchAsync(
                        "transit_design_accept_drawing",
                        JsonSerializer.SerializeToElement(arguments));
                };
                // The first route is opened, and the test waits until the page is idle with a
                // current route selected.
                await browser.ExecuteScriptAsync("document.querySelector('#routes button').click()");
                deadline = DateTime.UtcNow.AddSeconds(15);
                while (await browser.ExecuteScriptAsync("!busy && current()!=null") != "true")
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("Route import did not complete.");
                    await Task.Delay(100);
                }
                await browser.ExecuteScriptAsync("document.getElementById('draw-route').click()");
                deadline = DateTime.UtcNow.AddSeconds(15);
                // Drawing succeeds only when the current route ends up with exactly two segments.
                while (await browser.ExecuteScriptAsync("!busy && current()?.drawing?.segments?.length===2") != "true")
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException(
                            await browser.ExecuteScriptAsync("document.getElementById('error').textContent"));
                    await Task.Delay(100);
                }
                var pickerCalled = false;
                // The second callback only records whether both objects carry roadPicking and the
                // pattern has three stops, then answers with a cancellation.
                window.DrawRoute = (source, args) =>
                {
                    pickerCalled = source.GetProperty("roadPicking").GetBoolean()
                        && args.GetProperty("roadPicking").GetBoolean()
                        && source.GetProperty("pattern").GetProperty("stopIds").GetArrayLength() == 3;
                    return Task.FromResult(TransitDesignModel.Json(new { cancelled = true }));
                };
                await browser.ExecuteScriptAsync("document.getElementById('network-pick').click()");
                deadline = DateTime.UtcNow.AddSeconds(15);
                // The test waits for the page's status line to report that the map selection was
                // cancelled.
                while (await browser.ExecuteScriptAsync(
                    "!busy && document.getElementById('status').textContent.startsWith('Selezione cartografica annullata')") != "true")
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException(await browser.ExecuteScriptAsync("document.getElementById('error').textContent"));
                    await Task.Delay(100);
                }
                if (!pickerCalled)
                    throw new InvalidOperationException(
                        "Native road-picker request did not carry the selected pattern and mode.");
                // Clearing dirty keeps the close check from prompting when the window closes
                // below.
                await browser.ExecuteScriptAsync("dirty=false");
                Console.WriteLine(
                    "Transit design native WebView2 assets, source catalog, drawing acceptance and road-picker return bridge passed.");
                exit = 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                if (window?.Content is WpfControls.TextBlock message)
                    Console.Error.WriteLine("Editor initialization: " + message.Text);
                else
                    Console.Error.WriteLine("Editor content: " + window?.Content?.GetType().Name);
            }
            finally
            {
                // Shutdown ends app.Run, after which the host is disposed and the exit code is
                // returned.
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return exit;
    }
}

/*
 * Captures map images for a project, either the map currently shown in the main window or one
 * image per view of an assignment report. CaptureAsync first checks the project's id and revision
 * against the caller's expectations and reads the Home basemap presentation from the main window
 * on the UI dispatcher. For a report, CaptureReportAsync builds a payload whose features carry the
 * selected load as flow, opens a capture page from a local content host in an off-screen WebView2
 * window, and runs the page's capture function through CaptureBrowserAsync, which matches the
 * reply by a request id. SavePngAsync decodes each returned data URL into a PNG in a new folder
 * under reports/map-screenshots, and the report records the snapshot list and basemap.
 */
using BrasaRix.MatrixWorkbench;
using BrasaRix.ProjectPackages;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using MatrixCore = global::MatrixWorkbenchController.MatrixWorkbenchCore;

namespace BrasaRix.Desktop;

internal static class MapScreenshotService
{
    /// <summary>
    /// Runs on the UI dispatcher because it reads the window list; InvokeAsync of an async lambda
    /// yields a task of a task, so Unwrap returns the inner result. It throws when no MainWindow is
    /// open.
    /// </summary>
    internal static Task<JsonObject> ReadHomePresentationAsync() => Application.Current.Dispatcher.InvokeAsync(async () =>
        await (Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()
               ?? throw new InvalidOperationException("Open the project in BrasaRix to capture its Home map."))
            .ReadMapPresentationAsync()).Task.Unwrap();

    internal static async Task<JsonElement> CaptureAsync(JsonElement arguments)
    {
        string projectPath = MatrixNativeCommands.Required(arguments, "projectPath");
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        // Both the project id and the revision must match, so a request made against an older
        // revision is refused; a missing expectedRevision makes GetProperty throw.
        if (project.ProjectId != MatrixNativeCommands.Required(arguments, "expectedProjectId") || project.Revision != arguments.GetProperty("expectedRevision").GetInt64()) throw new InvalidOperationException("The project changed. Refresh before capturing the map.");
        JsonObject presentation = await ReadHomePresentationAsync();
        if (arguments.TryGetProperty("reportDataPath", out JsonElement reportPath))
        {
            // The report path goes through ActivityDemandService.Contained with the project path
            // before the file is read.
            JsonObject report = JsonNode.Parse(await File.ReadAllTextAsync(ActivityDemandService.Contained(projectPath, reportPath.GetString()!))).AsObject();
            // Schema and project id must both match, so a report from another project is rejected
            // before any capture starts.
            if (report["schema"]?.ToString() != "brasarix.assignment-report.v1" || report["projectId"]?.ToString() != project.ProjectId)
                throw new InvalidDataException("Select an assignment report from this project.");
            await CaptureReportAsync(report, projectPath, presentation);
            // Checked after the capture because CaptureReportAsync leaves mapSnapshots empty when
            // the report has no views.
            if (report["mapSnapshots"]!.AsArray().Count == 0) throw new InvalidDataException("The selected report contains no mapped geometry.");
            // The metadata goes beside the first snapshot, in the capture folder, and holds the
            // whole updated report including snapshot paths and basemap.
            string metadataPath = Path.Combine(Path.GetDirectoryName(report["mapSnapshots"]![0]!["path"]!.ToString())!, "capture.json");
            await File.WriteAllTextAsync(metadataPath, report.ToJsonString());
            return JsonSerializer.SerializeToElement(new
            {
                ok = true,
                metadataPath,
                basemap = new { provider = presentation["provider"], tileId = presentation["tileId"], name = presentation["name"] },
                snapshots = report["mapSnapshots"],
                window = report["revision"]
            });
        }
        // Scale defaults to 2 and must be finite and between 1 and 4 inclusive; 4.5 or NaN throws.
        double scale = arguments.TryGetProperty("scale", out var s) ? s.GetDouble() : 2;
        if (!double.IsFinite(scale) || scale is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(scale));
        // Home screenshots use the map currently visible in the Home WebView.
        JsonObject image = await Application.Current.Dispatcher.InvokeAsync(async () =>
            await Application.Current.Windows.OfType<MainWindow>().First().CaptureCurrentMapAsync(scale)).Task.Unwrap();
        // Each capture gets a new folder named by a 32-digit GUID, so earlier screenshots are
        // never overwritten.
        string folder = ActivityDemandService.Contained(projectPath, Path.Combine(projectPath, "reports", "map-screenshots", Guid.NewGuid().ToString("N")));
        string imagePath = Path.Combine(folder, "map.png");
        await SavePngAsync(imagePath, image["image"]!.ToString());
        // The dataUrl field carries the saved file path.
        return JsonSerializer.SerializeToElement(new
        {
            ok = true,
            dataUrl = imagePath,
            visibleAtGeneration = true,
            basemap = new { provider = presentation["provider"], tileId = presentation["tileId"], name = presentation["name"] },
            projectId = project.ProjectId,
            projectRevision = project.Revision
        });
    }

    /// <summary>
    /// Mutates the report, setting mapSnapshots, basemap and, when images are taken,
    /// mapCaptureDiagnostics. Callers can supply views and a legend maximum; otherwise views come
    /// from AssignmentReport.MapViews and legendMaximum is null.
    /// </summary>
    internal static async Task CaptureReportAsync(JsonObject report, string projectPath, JsonObject presentation, JsonArray? matchedViews = null, double? matchedMaximum = null)
    {
        string folder = ActivityDemandService.Contained(projectPath, Path.Combine(projectPath, "reports", "map-screenshots", Guid.NewGuid().ToString("N")));
        var features = report["features"]!.AsArray();
        var measure = report["loadMeasure"]!.ToString();
        // The capture page colors features by flow. Give it the selected load
        // without changing the report's volume, density or capacity values.
        JsonObject payload = await Task.Run(() =>
        {
            var projectedFeatures = new JsonArray();
            foreach (JsonNode? item in features)
            {
                // Each feature is cloned so setting flow leaves the report's own nodes unchanged;
                // a JsonNode can have only one parent, so the clone is also needed to add it to
                // the new array.
                var feature = item!.DeepClone();
                feature["properties"]!["flow"] = AssignmentReport.Load(item, measure);
                projectedFeatures.Add(feature);
            }
            return new JsonObject
            {
                ["features"] = projectedFeatures,
                ["unit"] = report["loadUnit"]!.DeepClone(),
                ["presentation"] = presentation.DeepClone(),
                ["views"] = matchedViews?.DeepClone() ?? AssignmentReport.MapViews(report),
                ["legendMaximum"] = matchedMaximum,
                ["capacityMap"] = report["method"]?.ToString() == "network"
            };
        });
        // With no views no browser starts and no folder is created, since SavePngAsync is what
        // creates it.
        if (payload["views"]!.AsArray().Count == 0)
        {
            report["mapSnapshots"] = new JsonArray();
            report["basemap"] = presentation.DeepClone();
            return;
        }
        // The root lookup, runtime read and host start run on the thread pool, keeping that work
        // off the UI thread.
        string root = await Task.Run(() => EvteRiaRootLocator.Find(Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot"))!);
        string sharedRuntime = await Task.Run(() => SharedLabMapRuntime.Read(root));
        // The host stays alive until the images return and is disposed at the end of the method.
        await using EvteRiaContentHost host = await Task.Run(() => EvteRiaContentHost.StartAsync(root));
        JsonObject images = await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // This window exists only for rendering. It is outside the desktop,
            // has no taskbar presence and returns its PNG to the caller.
            var options = new CoreWebView2EnvironmentOptions();
            // These flags keep timers and rendering running although the window is off-screen and
            // never activated.
            options.AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-features=CalculateNativeWinOcclusion";
            var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            Window window;
            try
            {
                // The size sets the viewport the page renders at; -20000 places the window beyond
                // the visible desktop.
                window = new Window { WindowStartupLocation = WindowStartupLocation.Manual, Width = 1040, Height = 760, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false, Content = browser };
                window.Show();
                try
                {
                    // A separate user data folder under the temp path keeps this environment apart
                    // from the main window's browser.
                    var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "BrasaRixNativeMapCapture"), options);
                    await browser.EnsureCoreWebView2Async(environment);
                    browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                    // Dialogs are logged and accepted so an alert on the page cannot stall the
                    // capture.
                    browser.CoreWebView2.ScriptDialogOpening += (_, e) => { Console.Error.WriteLine("Map capture dialog: " + e.Message); e.Accept(); };
                    browser.CoreWebView2.WebMessageReceived += (_, e) => { if (JsonNode.Parse(e.WebMessageAsJson) is JsonObject message && message["captureStatus"] is not null) Console.Error.WriteLine("Map capture: " + message["captureStatus"]); };
                    // The captured page is translated from the same Reports
                    // language standard passed by the host.
                    if (report["language"]?.ToString() is string language && ProjectReportService.Languages.Contains(language))
                        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                            "globalThis.brasaRixLanguage=" + JsonSerializer.Serialize(language) + ";globalThis.brasaRixTranslationRows=" + StudioLocalization.BrowserResource + ";" + ResultsResources.Read("studio-localization.js"));
                    // The shared runtime is wrapped in a function that the page calls. It becomes
                    // a no-op once brasaRixSharedMapRuntime exists.
                    await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("globalThis.initializeBrasaRixSharedMapRuntime=()=>{if(globalThis.brasaRixSharedMapRuntime)return;" + sharedRuntime + "};");
                    // The handler is attached before Source is set so the completion event cannot
                    // be missed; continuations run asynchronously rather than inside the event.
                    var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    browser.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                    browser.Source = new Uri(host.BaseAddress, "results-studio/assignment-map-capture.html");
                    // A failed navigation gives IOException; after 45 seconds WaitAsync throws
                    // TimeoutException instead.
                    if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(45))) throw new IOException("The native map capture page could not open.");
                    // The payload's JSON text is a valid JavaScript literal, so it is passed
                    // straight into the page call.
                    return await CaptureBrowserAsync(browser, "() => brasaRixCaptureAssignment(" + payload.ToJsonString() + ")");
                }
                finally
                {
                    // The window closes before the browser is disposed, and the outer finally
                    // disposes the browser even if Show throws.
                    window.Close();
                }
            }
            finally
            {
                browser.Dispose();
            }
        }).Task.Unwrap();
        var snapshots = new JsonArray();
        foreach (JsonNode? fragment in images["images"]!.AsArray())
        {
            var item = fragment!.AsObject();
            // Files are numbered by position with two digits, so the third image becomes 02.png.
            string path = Path.Combine(folder, snapshots.Count.ToString("00") + ".png");
            await SavePngAsync(path, item["image"]!.ToString());
            snapshots.Add(new JsonObject { ["id"] = item["id"]!.DeepClone(), ["path"] = path, ["includeLegend"] = true });
        }
        report["mapCaptureDiagnostics"] = images["diagnostics"]?.DeepClone();
        report["mapSnapshots"] = snapshots;
        var captureBasemap = presentation.DeepClone().AsObject();
        captureBasemap["captureMethod"] = "native-captureBrasaRixMap";
        // The round-trip format keeps the full UTC timestamp with its offset.
        captureBasemap["capturedUtc"] = DateTimeOffset.UtcNow.ToString("O");
        report["basemap"] = captureBasemap;
    }

    private static async Task SavePngAsync(string path, string data)
    {
        const string prefix = "data:image/png;base64,";
        // Only PNG data URLs are accepted; any other reply from the page is an error.
        if (!data.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("The native map did not return a PNG.");
        byte[] png = Convert.FromBase64String(data[prefix.Length..]);
        // The limit is 64 MiB, 67,108,864 bytes, checked on the decoded bytes.
        if (png.Length > 64 * 1024 * 1024) throw new InvalidDataException("The map screenshot exceeds the supported size.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, png);
    }

    /// <summary>
    /// Returns the object the page posts back for this request, or throws IOException with the
    /// page's error message.
    /// </summary>
    internal static async Task<JsonObject> CaptureBrowserAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser, string operation)
    {
        // The request id separates this reply from status messages and other concurrent captures
        // on the same page.
        string requestId = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        browser.CoreWebView2.WebMessageReceived += Handle;
        try
        {
            // The operation runs in an async wrapper under void, so ExecuteScriptAsync returns at
            // once and the result or error arrives later as a web message tagged with the id.
            await browser.ExecuteScriptAsync($"void(async()=>{{try{{chrome.webview.postMessage({{captureRequest:'{requestId}',result:await({operation})()}});}}catch(error){{chrome.webview.postMessage({{captureRequest:'{requestId}',error:String(error?.message||error)}});}}}})()");
            // The handler is removed in finally whether the reply arrives, fails or the
            // three-minute wait times out.
            return await completion.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        finally { browser.CoreWebView2.WebMessageReceived -= Handle; }
        void Handle(object? _, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any page other than the browser's current source are ignored.
            if (e.Source != browser.Source?.AbsoluteUri) return;
            if (JsonNode.Parse(e.WebMessageAsJson) is not JsonObject message || message["captureRequest"]?.ToString() != requestId) return;
            // An error field completes the task with an IOException carrying the page's message.
            if (message["error"] is { } error) completion.TrySetException(new IOException(error.ToString()));
            else completion.TrySetResult(message["result"]!.AsObject());
        }
    }
}

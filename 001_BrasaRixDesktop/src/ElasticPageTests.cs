/*
 * Runs an end-to-end self-test of the elastic demand page and hosts that page in a WPF window
 * backed by WebView2. The test builds an example project and drives ElasticPage with the same JSON
 * envelope the window sends (projectPath, operation, arguments). It checks the catalog, load and
 * compile steps, rejects altered drafts, runs a prepared job to completion, then derives a
 * one-mode draft for a calendar run. The window loads one page and injects a script that turns
 * postMessage into promises keyed by requestId. It filters incoming messages through an allowlist,
 * forwards them to the dispatch delegate and posts replies, while a request counter holds off
 * closing during dispatches.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class ElasticPageTests
{
    /// <summary>
    /// Throws on the first failed check, and only prints PASS with the check count after writing
    /// the fixture JSON into output.
    /// </summary>
    internal static async Task RunAsync(string output)
    {
        Directory.CreateDirectory(output);
        // These locals are captured by the local functions below, so Invoke and BadDraft may only
        // be called after they are assigned.
        string project; BrasaRixProjectIdentity identity; JsonObject draft;
        // The counter rises before the test, so it counts every check reached, including the one
        // that throws.
        int checks = 0; void Check(bool ok, string message) { checks++; if (!ok) throw new InvalidOperationException(message); }
        // Stamps the inspected project id and revision into every argument object, tying each
        // operation to the project state read at startup.
        async Task<JsonElement> Invoke(string op, JsonObject? a = null)
        { a ??= new(); a["expectedProjectId"] = identity.ProjectId; a["expectedRevision"] = identity.Revision;
            return await ElasticPage.DispatchAsync(JsonSerializer.SerializeToElement(new { projectPath = project, operation = op, arguments = a })); }
        // Alters a deep copy so the shared draft stays intact; only InvalidDataException counts as
        // rejection, and any other exception propagates and fails the run.
        async Task BadDraft(Action<JsonObject> change)
        { JsonObject bad = draft.DeepClone().AsObject(); change(bad); bool rejected = false;
            try { await ElasticPage.CompileAsync(identity, bad); } catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Invalid graph must be rejected"); }
        project = await ElasticPage.CreateExampleAsync(output);
        identity = await BrasaRixProjectStore.InspectAsync(project);
        JsonElement catalog = await Invoke("catalog"); Check(catalog.GetProperty("drafts").GetArrayLength() == 1, "Saved demo graph");
        Check(catalog.GetProperty("freight").GetArrayLength() == 1, "Freight link");
        JsonElement load = await Invoke("load", new() { ["path"] = catalog.GetProperty("drafts")[0].GetProperty("path").GetString() });
        draft = JsonNode.Parse(load.GetProperty("draft").GetRawText())!.AsObject();
        Check(load.GetProperty("context").GetProperty("roadArcs").GetInt32() == 80, "Medium 80-arc demo");
        JsonObject compiled = await ElasticPage.CompileAsync(identity, draft);
        // 112 road demand rows means 56 road plus 56 freight entries, and the next checks require
        // 56 mode choices and 56 truck rows.
        Check(compiled["roadDemand"]!.AsArray().Count == 112, "Distinct 56 road and 56 freight ODs");
        Check(compiled["modeChoices"]!.AsArray().Count == 56, "56 person populations");
        Check(compiled["roadDemand"]!.AsArray().Count(r => r!["userClass"]!.GetValue<string>() == "truck") == 56, "Freight vehicle class preserved");
        // Each case breaks the draft one way: a removed edge, a duplicated edge, a fractional
        // iteration limit, a zero tolerance, and personsPerVehicle set on the second alternative
        // of the third node's first row.
        await BadDraft(d => d["edges"]!.AsArray().RemoveAt(0));
        await BadDraft(d => d["edges"]!.AsArray().Add(d["edges"]![0]!.DeepClone()));
        await BadDraft(d => d["outerControls"]!["maximumIterations"] = 1.5);
        await BadDraft(d => d["outerControls"]!["costTolerance"] = 0);
        await BadDraft(d => d["nodes"]![2]!["rows"]![0]!["alternatives"]![1]!["personsPerVehicle"] = 2);
        JsonElement prepared = await Invoke("prepare", new() { ["draft"] = draft.DeepClone() });
        Check(prepared.GetProperty("available").GetBoolean(), "Packaged worker available");

        // Starting with a hash that does not match the prepared input must raise
        // InvalidOperationException.
        bool hashRejected = false;
        try { await Invoke("start", new() { ["inputPath"] = prepared.GetProperty("inputPath").GetString(), ["expectedInputSha256"] = "changed" }); }
        catch (InvalidOperationException) { hashRejected = true; }
        Check(hashRejected, "Changed prepared input refused");

        JsonElement started = await Invoke("start", new() {
            ["inputPath"] = prepared.GetProperty("inputPath").GetString(),
            ["expectedInputSha256"] = prepared.GetProperty("inputSha256").GetString()
        });
        // Polls every 300 ms and gives up 150 s after start; the deadline is tested after each
        // poll, so the final wait can run slightly past it.
        string id = started.GetProperty("runId").GetString()!; DateTime at = DateTime.UtcNow;
        JsonElement latest; do { await Task.Delay(300); latest = await Invoke("job", new() { ["runId"] = id });
            if (DateTime.UtcNow > at.AddSeconds(150)) throw new TimeoutException("Elastic demo execution"); }
        while (latest.GetProperty("status").GetProperty("state").GetString() == "running");
        // The failure message is the whole job JSON, so a failed publish shows the full status.
        Check(latest.GetProperty("status").GetProperty("published").GetBoolean(), latest.ToString());
        JsonElement result = await Invoke("result", new() { ["runId"] = id });
        JsonElement value = result.GetProperty("value");
        Check(value.GetProperty("iterations").GetInt32() > 1, "Real feedback iterations");
        Check(value.GetProperty("converged").GetBoolean(), result.ToString());
        // The pointer selects only the history subtree of the stored result.
        JsonElement history = await Invoke("result", new() { ["runId"] = id, ["pointer"] = "/history" });
        Check(history.GetProperty("value").GetArrayLength() > 1, "Actual convergence history");

        // Builds a reduced draft that keeps only supply and modal nodes, drops edges touching
        // removed nodes and keeps just the first modal row.
        JsonObject oneMode = (JsonObject)draft.DeepClone();
        JsonArray nodes = oneMode["nodes"]!.AsArray();
        // ToArray snapshots the matches so nodes can be removed without changing the sequence
        // being enumerated.
        JsonNode[] obsolete = nodes.Where(n => n!["type"]!.ToString() is not ("supply" or "modal")).ToArray()!;
        HashSet<string> removedIds = obsolete.Select(n => n!["id"]!.ToString()).ToHashSet();
        foreach (JsonNode? n in obsolete) nodes.Remove(n);
        JsonArray edges = oneMode["edges"]!.AsArray();
        foreach (JsonNode? e in edges.Where(e => removedIds.Contains(e!["from"]!.ToString()) || removedIds.Contains(e!["to"]!.ToString())).ToArray()) edges.Remove(e);
        // Single throws unless exactly one modal node remains.
        JsonArray remainingRows = nodes.Single(n => n!["type"]!.ToString() == "modal")!["rows"]!.AsArray();
        while (remainingRows.Count > 1) remainingRows.RemoveAt(remainingRows.Count - 1);
        JsonElement sharedPrepared = await Invoke("prepare", new() { ["draft"] = oneMode });
        JsonElement shared = await Invoke("start", new() {
            ["inputPath"] = sharedPrepared.GetProperty("inputPath").GetString(),
            ["expectedInputSha256"] = sharedPrepared.GetProperty("inputSha256").GetString() });
        string referenceId = shared.GetProperty("runId").GetString()!;
        // One stopwatch times both waits; it is restarted for the calendar run, and the 90 s limit
        // is checked before each 200 ms delay.
        Stopwatch watch = Stopwatch.StartNew(); JsonElement sharedStatus;
        do { if (watch.Elapsed.TotalSeconds > 90) throw new TimeoutException("Shared equilibrium execution.");
            await Task.Delay(200); sharedStatus = await Invoke("job", new() { ["runId"] = referenceId }); }
        while (sharedStatus.GetProperty("status").GetProperty("state").GetString() == "running");
        Check(sharedStatus.GetProperty("status").GetProperty("published").GetBoolean(), sharedStatus.ToString());
        JsonObject sharedDay = new() { ["staticRunId"] = referenceId, ["settings"] = new JsonObject {
            ["name"] = "Shared demand", ["start"] = "2026-11-17", ["end"] = "2026-11-18",
            ["dayLearn"] = .5, ["dayChange"] = .2, ["modeLearn"] = .5, ["modeChange"] = .2, ["events"] = new JsonArray() } };
        JsonElement preview = await Invoke("day-preview", sharedDay);
        // The preview must report one OD pair, 35 persons per hour within 1e-8, and mode choice
        // enabled.
        Check(preview.GetProperty("odPairs").GetInt32() == 1 && Math.Abs(preview.GetProperty("personsPerHour").GetDouble() - 35) < .00000001
            && preview.GetProperty("modeChoice").GetBoolean(), "Share the exact assigned persons and modal law.");
        JsonElement dayStart = await Invoke("day-start", sharedDay);
        string dayId = dayStart.GetProperty("runId").GetString()!; watch.Restart(); JsonElement dayStatus;
        do { if (watch.Elapsed.TotalSeconds > 90) throw new TimeoutException("Shared calendar execution.");
            await Task.Delay(200); dayStatus = await Invoke("day-status", new() { ["runId"] = dayId }); }
        while (dayStatus.GetProperty("state").GetString() is "queued" or "preparing" or "equilibrating" or "running");
        Check(dayStatus.GetProperty("state").GetString() == "completed", dayStatus.ToString());
        JsonElement dayHistory = await Invoke("day-series", new() { ["runId"] = dayId });
        // The settings range must give exactly two points, each still requesting 35 persons.
        Check(dayHistory.GetProperty("points").GetArrayLength() == 2 && dayHistory.GetProperty("points").EnumerateArray()
            .All(p => Math.Abs(p.GetProperty("modal").GetProperty("requestedPersons").GetDouble() - 35) < .00000001),
            "Both dates retain the shared person demand.");
        // An unchanged revision shows that preparing and running jobs did not save into the model.
        BrasaRixProjectIdentity after = await BrasaRixProjectStore.InspectAsync(project);
        Check(after.Revision == identity.Revision, "Model revision preserved");
        await File.WriteAllTextAsync(Path.Combine(output, "elastic-fixture.json"),
            JsonSerializer.Serialize(new { project, catalog, load, prepared, result, history, checks }, TransportMethodsService.Options));
        Console.WriteLine($"PASS {checks} Elastic native checks: {project}");
    }
}

/// <summary>
/// Shows elastic.html and relays the page's operation requests to the injected dispatch delegate.
/// </summary>
internal sealed class ElasticStudioWindow : LabWindow
{
    private readonly string projectPath;
    private readonly Uri address;
    private readonly CoreWebView2Environment environment;
    private readonly Func<JsonElement, Window, Task<JsonElement>> dispatch;
    private readonly WebView2 browser = new();
    private bool closed;
    /// <summary>
    /// Counts dispatches still awaiting a reply.
    /// </summary>
    private int requests;

    internal ElasticStudioWindow(string path, Uri baseAddress, CoreWebView2Environment environment,
        Func<JsonElement, Window, Task<JsonElement>> dispatch)
    {
        projectPath = Path.GetFullPath(path); this.environment = environment; this.dispatch = dispatch;
        // Resolved against baseAddress; this one URI is the only allowed navigation and the only
        // accepted message source.
        address = new Uri(baseAddress, "results-studio/elastic.html");
        StudioTheme.Apply(this); Width = 1440; Height = 900; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Content = browser;
        ModuleHeader.Attach(this, "elastic", null, projectPath, false);
        Loaded += Initialize;
        // requests is tested before and after the awaited browser prompt, because a request can
        // start while the prompt is open.
        CheckCloseAsync = async () => requests == 0 && await CheckBrowserDraftAsync(browser,
            "globalThis.brasaRixExampleBusy?.() || globalThis.brasaRixMultimodalBusy?.()",
            "globalThis.brasaRixElasticDirty?.() || globalThis.brasaRixMultimodalDirty?.()",
            "Discard unsaved loop changes?") && requests == 0;
        // closed lets the async handlers stop once the browser has been disposed.
        Closed += (_, _) => { closed = true; browser.Dispose(); };
    }

    private async void Initialize(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so a later Loaded event cannot run setup a second time.
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            // The window can close while the environment is created, and the browser is then
            // disposed.
            if (closed) return;
            await StudioLocalization.AttachBrowserAsync(browser);
            await ApplicationThemeSettings.AttachBrowserAsync(browser);
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Pop-ups are swallowed and any navigation away from the single page address is
            // cancelled.
            browser.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            browser.CoreWebView2.NavigationStarting += (_, args) =>
            { if (args.Uri != address.AbsoluteUri) args.Cancel = true; };
            browser.CoreWebView2.WebMessageReceived += Request;
            // Each call gets a random requestId and a pending entry with a 120 s timer; a reply
            // settles the matching promise, and unknown ids are ignored.
            _ = await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                """
                (()=>{
                  const pending=new Map();
                  chrome.webview.addEventListener('message',event=>{
                    const value=event.data,item=pending.get(value?.requestId);if(!item)return;
                    pending.delete(value.requestId);clearTimeout(item.timer);
                    value.ok?item.resolve(value.result):item.reject(Error(value.error));
                  });
                  globalThis.brasaRixElasticRequest=(source,operation,args={})=>new Promise((resolve,reject)=>{
                    const requestId=crypto.randomUUID(),timer=setTimeout(()=>{pending.delete(requestId);reject(Error('The desktop interface is not ready.'));},120000);
                    pending.set(requestId,{resolve,reject,timer});
                    chrome.webview.postMessage({requestId,operation,arguments:args});
                  });
                })();
                """);
            // Navigation starts only after the script is registered, so the first document already
            // has the request helper.
            browser.Source = address;
        }
        catch (Exception error)
        {
            // On setup failure the localized message replaces the browser, unless the window
            // already closed.
            if (!closed)
                Content = new TextBlock { Text = StudioLocalization.Text(error.Message), Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
        }
    }

    private async void Request(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are dropped after close, from any other source, or when the JSON exceeds
        // 16,777,216 characters.
        if (closed || e.Source != address.AbsoluteUri || e.WebMessageAsJson.Length > 16_777_216) return;
        using IDisposable? scope = StudioActivityStatus.EnterScope(this);
        // Shell messages are handled first and never reach the operation path.
        if (LabShellBrowser.Handle(browser, e)) return;
        // If parsing fails, the error reply carries a null id, which the page script cannot match
        // and so ignores.
        string? id = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement request = document.RootElement;
            // Messages without an operation are ignored with no reply.
            if (!request.TryGetProperty("operation", out JsonElement operation)) return;
            id = request.GetProperty("requestId").GetString();
            string name = operation.GetString() ?? "";
            // Only these 14 operation names are forwarded; anything else gets an error reply.
            if (name is not ("catalog" or "prepare" or "import" or "cancel" or "result" or "load" or "start"
                    or "job" or "day-catalog" or "day-preview" or "day-start" or "day-status" or "day-cancel" or "day-series"))
                throw new InvalidDataException("Unsupported Multimodal operation.");
            // Clone detaches the arguments from the JsonDocument, whose buffers are released when
            // it is disposed.
            JsonElement arguments = request.GetProperty("arguments").Clone();
            requests++;
            try
            {
                // The project path always comes from the window and never from the page message.
                JsonElement result = await dispatch(JsonSerializer.SerializeToElement(new { projectPath, operation = name, arguments }), DialogOwner);
                Reply(new { requestId = id, ok = true, result });
            }
            finally { requests--; }
        }
        catch (Exception error)
        { Reply(new { requestId = id, ok = false, error = StudioLocalization.Text(error.GetBaseException().Message) }); }
    }

    /// <summary>
    /// Does nothing after close or before the core browser exists, so late replies are dropped.
    /// </summary>
    private void Reply(object response)
    { if (!closed && browser.CoreWebView2 is not null) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(response)); }
}

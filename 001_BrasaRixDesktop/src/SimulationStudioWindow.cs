/*
 * Hosts a local WebView2 page for simulations and passes the page's JSON requests to a session
 * that checks the project before forwarding them. Request parses each message, hands it to
 * SimulationStudioSession.DispatchAsync, and Reply posts the outcome back tagged with the caller's
 * requestId. Before any command runs, the session asks the live handler for status and compares
 * the open and saved project with the binding captured when it was created. Commands then go to
 * the live handler or the native handler. The session's Running flag blocks a second run and also
 * stops the window from closing while a run is in progress.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using BrasaRix.TransitOperations;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// Binding is cloned, so it no longer depends on the lifetime of the JsonDocument that supplied it.
/// </summary>
sealed class SimulationStudioSession
{
    private readonly Func<string, JsonElement, Task<JsonElement>> live;
    private readonly Func<string, JsonElement, Task<JsonElement>> native;
    private readonly string activityId;

    internal SimulationStudioSession(JsonElement binding,
        Func<string, JsonElement, Task<JsonElement>> live,
        Func<string, JsonElement, Task<JsonElement>> native)
    {
        this.live = live;
        this.native = native;
        this.Binding = binding.Clone();
        // A fresh GUID per session keeps one window's progress reports apart from another's.
        activityId = "simulation-studio:" + Guid.NewGuid().ToString("N");
    }
    internal JsonElement Binding { get; private set; }
    internal bool Running { get; private set; }
    /// <summary>
    /// Returns null both for a missing property and for JSON null; any other value becomes its
    /// text, so a revision of 12 compares as "12".
    /// </summary>
    private static string Value(JsonElement value, string property) =>
        value.TryGetProperty(property, out var child) && child.ValueKind != JsonValueKind.Null ? child.ToString() : null;
    internal async Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        // Any command outside this list throws before Running or any report is touched.
        if (command is not ("status" or "run_simulation" or "matrix_catalog" or "assignment_methods" or "matrix_read_source" or "run_peak_assignment" or "show_results_studio" or "show_transit_simulation" or "assignment_supply_read" or "assignment_supply_save" or "assignment_supply_approaches"))
        {
            throw new InvalidDataException("Unsupported simulation-window command.");
        }
        // Only these two commands set Running; the other commands still work while a run is in
        // progress.
        var run = command is "run_simulation" or "run_peak_assignment";
        if (Running && run)
        {
            throw new InvalidOperationException("A simulation is already running in this window.");
        }
        if (run)
        {
            Running = true;
            StudioActivityStatus.Report(activityId,
                command == "run_peak_assignment" ? "Assegnazione stradale" : "Simulazione",
                "Verifica del modello e avvio del calcolo", false);
        }
        var failed = false;
        var outcome = "Completata";
        try
        {
            // Every command, including "status", first asks the live handler for status; a reply
            // without ok=true is returned unchanged and counted as a failure.
            var status = await live("get_simulation_status", Binding);
            if (!status.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                failed = true;
                outcome = "Verifica del modello non riuscita";
                return status;
            }
            var current = status.GetProperty("project");
            // If both sides lack expectedProjectId, both values are null and the check passes.
            if (Value(current, "expectedProjectId") != Value(Binding, "expectedProjectId"))
                throw new InvalidOperationException("The open project changed. Close this window and reopen Simulations.");
            var project = Value(Binding, "projectPath");
            if (!string.IsNullOrWhiteSpace(project))
            {
                var saved = await BrasaRixProjectStore.InspectAsync(project, CancellationToken.None);
                // The saved revision may equal the binding's exactly, or the binding's revision
                // may appear among the saved assignment revisions; GetInt64 throws if
                // expectedRevision is not a number.
                var revisionMatches = saved.Revision.ToString(CultureInfo.InvariantCulture) == Value(Binding, "expectedRevision")
                    || (await Task.Run(() => AssignmentRevisions.Read(saved)))
                        .Includes(Binding.GetProperty("expectedRevision").GetInt64());
                // The saved file must also sit at the same revision the live project reports.
                if (saved.ProjectId != Value(Binding, "expectedProjectId")
                    || saved.Revision.ToString(CultureInfo.InvariantCulture) != Value(current, "expectedRevision")
                    || !revisionMatches)
                    throw new InvalidOperationException("The saved project changed or does not match the open project. Save and reopen Simulations.");
                // The binding moves to the saved revision, so later checks compare against it. For
                // example, binding 7, saved 9 with 7 in its history: the binding becomes 9.
                var updated = JsonNode.Parse(Binding.GetRawText()).AsObject();
                updated["expectedRevision"] = saved.Revision;
                Binding = JsonSerializer.SerializeToElement(updated);
            }
            else if (Value(current, "expectedRevision") != Value(Binding, "expectedRevision"))
                throw new InvalidOperationException("The open project changed. Close this window and reopen Simulations.");
            if (command == "status")
            {
                return JsonSerializer.SerializeToElement(new { ok = true, value = Binding, status });
            }
            // The page's arguments are copied and the binding's id and revision overwrite any the
            // page sent.
            var callArguments = JsonNode.Parse(args.GetRawText()).AsObject();
            foreach (var name in new[] { "expectedProjectId", "expectedRevision" })
                callArguments[name] = JsonNode.Parse(Binding.GetProperty(name).GetRawText());
            if (command == "run_simulation")
            {
                StudioActivityStatus.Report(activityId,
                    "Simulazione", "Calcolo in corso", false);
                var result = await live(command, JsonSerializer.SerializeToElement(callArguments));
                if (result.TryGetProperty("ok", out var state) && state.ValueKind == JsonValueKind.False)
                {
                    failed = true;
                    outcome = "Calcolo non riuscito";
                }
                return result;
            }
            // Every native command except assignment_methods needs a saved project, so projectPath
            // can be null only for assignment_methods.
            if (command != "assignment_methods" && string.IsNullOrWhiteSpace(project))
            {
                throw new InvalidOperationException("Save the project before using static assignment or saved results.");
            }
            callArguments["projectPath"] = project;
            if (run)
            {
                StudioActivityStatus.Report(activityId,
                    "Assegnazione stradale",
                    "Calcolo e pubblicazione dei risultati", false);
            }
            var nativeResult = await native(command, JsonSerializer.SerializeToElement(callArguments));
            // A failed native reply marks the activity failed only for run commands.
            if (run && nativeResult.TryGetProperty("ok", out var nativeOk) && nativeOk.ValueKind == JsonValueKind.False)
            {
                failed = true;
                outcome = "Calcolo non riuscito";
            }
            return nativeResult;
        }
        catch (Exception exception)
        {
            // The exception message becomes the outcome, then the exception is rethrown to
            // Request, which sends it back to the page.
            failed = true;
            outcome = exception.Message;
            throw;
        }
        finally
        {
            // This also runs on the early status-failure return, so Running is always cleared and
            // the activity always finished.
            if (run)
            {
                Running = false;
                StudioActivityStatus.Finish(activityId, outcome, failed, true);
            }
        }
    }
}

/// <summary>
/// Created with an existing WebView2 environment and a session; the page address is resolved
/// relative to baseAddress.
/// </summary>
sealed class SimulationStudioWindow : LabWindow
{
    private readonly Uri address;
    private readonly CoreWebView2Environment environment;
    private readonly WebView2 browser = new();
    private readonly SimulationStudioSession session;
    /// <summary>
    /// Set once the window has closed; checked before each use of the browser.
    /// </summary>
    private bool closed;
    /// <summary>
    /// The model id may arrive before the browser is ready; it is kept here and applied again after
    /// each successful navigation.
    /// </summary>
    private string? selectedModelId;
    internal SimulationStudioWindow(Uri baseAddress, CoreWebView2Environment environment, SimulationStudioSession session)
    {
        StudioTheme.Apply(this);
        this.environment = environment;
        this.session = session;
        address = new Uri(baseAddress, "simulation-studio/index.html");
        Title = "Simulations · BrasaRix";
        Width = 1060; Height = 800; MinWidth = 700; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = browser;
        Loaded += Initialize;
        ModuleHeader.Attach(this, "simulation", null, session.Binding.TryGetProperty("projectPath", out var p)
            ? p.GetString() : null, false);
        // Cancels closing while the session reports a run in progress.
        Closing += (_, e) => { if (session.Running) e.Cancel = true; };
        Closed += (_, _) => { closed = true; browser.Dispose(); };
    }

    internal async Task SelectModelAsync(string modelId)
    {
        selectedModelId = modelId;
        if (!closed && browser.CoreWebView2 != null)
        {
            // Serializing the id turns it into a JavaScript string literal, and the optional call
            // does nothing if the page has not defined the function.
            await browser.ExecuteScriptAsync("globalThis.focusBrasaRixSimulationModel?.(" +
                JsonSerializer.Serialize(modelId) + ")");
        }
    }
    private async void Initialize(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes initialization happen once, even if Loaded fires again.
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            await StudioLocalization.AttachBrowserAsync(browser);
            // The window can close during the awaits above, so setup stops here if it did.
            if (closed) return;
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "document.addEventListener('DOMContentLoaded',()=>document.documentElement.dataset.nativeModuleHeader='true');");
            browser.NavigationCompleted += async (_, args) =>
            {
                // Errors from a browser that is closing are ignored only when the window has
                // already closed.
                try { if (args.IsSuccess && !closed) await SelectModelAsync(selectedModelId!); }
                catch (ObjectDisposedException) when (closed) { }
                catch (InvalidOperationException) when (closed) { }
            };
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            browser.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            // Any navigation other than to the exact page address is cancelled.
            browser.CoreWebView2.NavigationStarting += (_, args) => { if (args.Uri != address.AbsoluteUri) args.Cancel = true; };
            browser.CoreWebView2.WebMessageReceived += Request;
            browser.Source = address;
        }
        catch (Exception error)
        {
            // On failure, the error text replaces the browser as the window content.
            if (!closed) Content = new TextBlock { Text = error.Message, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
        }
    }
    private async void Request(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var activityScope = StudioActivityStatus.EnterScope(this);
        // Messages for the shared shell are handled first and never reach the session.
        if (LabShellBrowser.Handle(browser, e)) return;
        // Only messages from the page address are accepted, and only up to 65536 characters.
        if (e.Source != address.AbsoluteUri || e.WebMessageAsJson.Length > 65536) return;
        string? requestId = null;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var request = document.RootElement;
            // requestId is read before dispatch so an error reply can carry it; if parsing fails
            // first, the reply has a null requestId.
            requestId = request.GetProperty("requestId").GetString();
            var result = await session.DispatchAsync(request.GetProperty("command").GetString()!,
                request.GetProperty("arguments"));
            Reply(new { requestId, ok = true, result });
            // The window hides only after show_transit_simulation succeeds.
            if (request.GetProperty("command").GetString() == "show_transit_simulation")
                Hide();
        }
        catch (Exception error) { Reply(new { requestId, ok = false, error = error.Message }); }
    }
    private void Reply(object result)
    {
        // Replies are dropped once the window is closed or before the browser core exists.
        if (!closed && browser.CoreWebView2 != null) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(result));
    }
}

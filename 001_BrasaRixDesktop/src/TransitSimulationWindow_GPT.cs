/*
 * Runs public-transport simulations for one project inside a WPF window. It lists prepared
 * scenario JSON files and previews the selected one, then starts a "transit-hyperpath" job through
 * TransitSimulationService_GPT and polls it once a second. Saved runs are listed, and their HTML
 * reports open in an embedded WebView2 browser. Guard_GPT runs each user action behind the shared
 * busy flag. activeRun holds the one job being polled; it is set by Start_GPT or picked up again
 * by RefreshHistory_GPT. Browser navigation is limited to about:blank and the single report
 * address that OpenReport_GPT sets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Public-transport simulation window attached to a project.</summary>
internal sealed class TransitSimulationWindow_GPT : LabWindow
{
    /// <summary>
    /// Caches one window per project, keyed by full path and compared case-insensitively, so a
    /// second request reuses the open window.
    /// </summary>
    private static readonly Dictionary<string, TransitSimulationWindow_GPT> Windows_GPT = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not readonly because the example-attach callback can switch the window to another project.
    /// </summary>
    private string projectPath;
    private readonly CoreWebView2Environment environment;
    private readonly WebView2 browser = new();
    private readonly ComboBox scenarios = new() { Margin = new Thickness(0, 6, 0, 12), MinHeight = 32 };
    private readonly ListBox history = new() { MinHeight = 140, MaxHeight = 300, Margin = new Thickness(0, 8, 0, 12) };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 18) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly Button start = new() { Content = "Avvia simulazione", Margin = new Thickness(0, 5, 0, 5), Padding = new Thickness(12, 9, 12, 9) };
    private readonly Button cancel = new() { Content = "Interrompi calcolo", IsEnabled = false, Margin = new Thickness(0, 5, 0, 5), Padding = new Thickness(12, 9, 12, 9) };
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// activeRun is the id of the job being polled, or null when none is tracked; selectedReport is
    /// the run id of the report currently shown, which Export_GPT needs.
    /// </summary>
    private string? activeRun, selectedReport;
    /// <summary>
    /// busy is owned by Guard_GPT and the example callback; polling stops timer ticks from
    /// overlapping; closed is set once the window closes; validScenario is true only after a
    /// preview succeeds with the engine present.
    /// </summary>
    private bool busy, polling, closed, validScenario;
    /// <summary>
    /// The only URI, besides about:blank, that the NavigationStarting filter lets through.
    /// </summary>
    private string? allowedAddress;

    internal static void ShowForProject_GPT(string path, CoreWebView2Environment environment, Window owner)
    {
        // Normalises the path so that different spellings of one project map to the same cache
        // key.
        path = Path.GetFullPath(path);
        if (!Windows_GPT.TryGetValue(path, out var candidate))
        {
            candidate = new TransitSimulationWindow_GPT(path, environment) { Owner = owner };
            Windows_GPT[path] = candidate;
            ModuleExamples.ProjectWindows.TrackProjectWindow(candidate, Windows_GPT, path);
            candidate.Show();
        }
        // A window that already exists may be minimised, so it is restored before being activated.
        if (candidate.WindowState == WindowState.Minimized) candidate.WindowState = WindowState.Normal;
        candidate.Activate();
    }

    internal TransitSimulationWindow_GPT(string projectPath, CoreWebView2Environment environment)
    {
        StudioTheme.Apply(this);
        this.projectPath = Path.GetFullPath(projectPath);
        this.environment = environment;
        Title = "Simulazione TPL · BrasaRix"; Width = 1480; Height = 950; MinWidth = 960; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Grid root = new();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel panel = new() { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock
        {
            Text = "Prepara uno studio da GTFS o da un piano di servizio. Il progetto conserva input, risultati e ipotesi di ogni esecuzione.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray
        });
        // Wraps every panel action in Guard_GPT: a click while another action runs is dropped, and
        // any exception ends up in the status text.
        Button addAction(string label, Func<Task> action)
        {
            Button button = new() { Content = label, Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0) };
            button.Click += async (_, _) => await Guard_GPT(action);
            panel.Children.Add(button);
            return button;
        }
        // A new study is only reloaded when the preparation dialog confirms, and its prepared path
        // is then preselected.
        addAction("Prepara nuovo studio…", async () =>
        {
            TransitPreparationWindow_GPT window = new(this.projectPath) { Owner = DialogOwner };
            bool? result = window.ShowDialog();
            if (result == true) await RefreshScenarios_GPT(window.PreparedPath_GPT);
        });
        addAction("Apri modello TPL…", ImportDialog_GPT);
        panel.Children.Add(scenarios);
        panel.Children.Add(summary);
        panel.Children.Add(start);
        panel.Children.Add(cancel);
        panel.Children.Add(status);
        panel.Children.Add(new Separator());
        panel.Children.Add(new TextBlock { Text = "Esecuzioni salvate", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(history);
        addAction("Aggiorna elenco", RefreshHistory_GPT);
        addAction("Esporta il report aperto…", Export_GPT);
        ScrollViewer panelScroll = new() { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(panelScroll);
        Grid.SetColumn(browser, 1);
        root.Children.Add(browser);
        Content = root;
        // Calls made while another guarded action runs, such as the selection change caused by
        // RefreshScenarios_GPT, are dropped by Guard_GPT; that is why RefreshScenarios_GPT calls
        // Preview_GPT itself.
        scenarios.SelectionChanged += async (_, _) => await Guard_GPT(Preview_GPT);
        history.SelectionChanged += async (_, _) =>
        {
            // Only published runs have a report to show; selecting any other run does nothing.
            if (history.SelectedItem is SavedRun_GPT run && run.Published) await Guard_GPT(() => OpenReport_GPT(run.Id));
        };
        start.Click += async (_, _) => await Guard_GPT(Start_GPT);
        cancel.Click += async (_, _) => await Guard_GPT(Cancel_GPT);
        // Runs outside Guard_GPT. The polling flag stops a slow job query from overlapping the
        // next tick, and a failure stops the timer so the error stays visible.
        timer.Tick += async (_, _) =>
        {
            if (polling || closed || activeRun is null) return;
            polling = true;
            try { await Poll_GPT(); }
            catch (Exception exception) { status.Text = exception.Message; timer.Stop(); }
            finally { polling = false; }
        };
        Loaded += Initialize_GPT;
        // Setting closed lets pending async work stop touching the UI after the browser is
        // disposed.
        Closed += (_, _) => { closed = true; timer.Stop(); browser.Dispose(); };

        // The first callback switches the window to another project. It clears the report state
        // and blank-navigates the browser, which needs CoreWebView2 to be initialised. It then
        // reloads both lists while holding busy directly.
        ModuleExamples.Attach(this, "transit-simulation", async path =>
        {
            busy = true;
            try
            {
                this.projectPath = path;
                selectedReport = null; allowedAddress = null;
                scenarios.ItemsSource = null; history.ItemsSource = null;
                browser.CoreWebView2.Navigate("about:blank");
                await RefreshScenarios_GPT();
                await RefreshHistory_GPT();
            }
            finally { busy = false; start.IsEnabled = validScenario && activeRun is null; }
        }, () =>
        {
            // Reports to RequireIdle whether the window is busy, polling, tracking a job or still
            // has no browser.
            ModuleExamples.RequireIdle(busy || polling || activeRun is not null || browser.CoreWebView2 is null);
            return Task.FromResult(true);
        }, projectPath);
        LabCommandMenus.SetAvailability(this, () => (scenarios.Items.Count > 0, history.Items.Count > 0));
        // Every Button in the panel is exposed as a header command, including start and cancel,
        // because all are added before this point.
        ModuleHeader.AddCommands(this, panel.Children.OfType<Button>().ToArray());
        LabCommandMenus.AddSelector(this, scenarios, "Seleziona scenario TPL…");
    }

    /// <summary>
    /// Unsubscribes itself first, so the browser is set up only once even if Loaded is raised
    /// again.
    /// </summary>
    private async void Initialize_GPT(object sender, RoutedEventArgs e) => await Guard_GPT(async () =>
    {
        Loaded -= Initialize_GPT;
        await browser.EnsureCoreWebView2Async(environment);
        // The window may have closed while the browser was being created; nothing further is
        // configured then.
        if (closed) return;
        browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        browser.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // Cancels every navigation except the current report address and about:blank, so links
            // inside a report cannot leave it.
            if (e.Uri != allowedAddress && e.Uri != "about:blank") e.Cancel = true;
        };
        await RefreshScenarios_GPT();
        await RefreshHistory_GPT();
    });

    private async Task Guard_GPT(Func<Task> action)
    {
        // Refuses rather than queues: a second action while busy, or after closing, returns
        // without running.
        if (busy || closed) return;
        busy = true;
        start.IsEnabled = false;
        try { await action(); }
        catch (Exception exception) { if (!closed) status.Text = exception.Message; }
        finally { busy = false; if (!closed) start.IsEnabled = validScenario && activeRun is null; }
    }

    private async Task ImportDialog_GPT()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Apri un modello TPL preparato",
            Filter = "Modello di simulazione TPL (*.json)|*.json",
            Multiselect = false
        };
        // Import_GPT returns the scenario path relative to the project, and the refresh preselects
        // it.
        if (dialog.ShowDialog(DialogOwner) != true) return;
        string relative = await TransitSimulationService_GPT.Import_GPT(projectPath, dialog.FileName);
        await RefreshScenarios_GPT(relative);
    }

    private async Task RefreshScenarios_GPT(string? selected = null)
    {
        // An explicit path wins; otherwise the current selection is kept across the reload.
        string? keep = selected ?? (scenarios.SelectedItem as Scenario_GPT)?.Path;
        string directory = TransitSimulationService_GPT.Contained_GPT(projectPath, "scenarios/transit-simulation");
        // Takes at most the 100 most recently written JSON files, newest first. Each label is the
        // local write time plus the first eight characters of the file name; for example
        // "a1b2c3d4e5.json" becomes "dd/MM HH:mm:ss · a1b2c3d4", and shorter names are kept whole.
        Scenario_GPT[] values = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.json")
            .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(100)
                .Select(file => new Scenario_GPT(
                    Path.GetRelativePath(projectPath, file),
                    File.GetLastWriteTime(file).ToString("dd/MM HH:mm:ss") + " · " + Path.GetFileNameWithoutExtension(file)[..Math.Min(8, Path.GetFileNameWithoutExtension(file).Length)])).ToArray()
            : [];
        scenarios.ItemsSource = values;
        // Falls back to the first (newest) file, or to null when the folder is empty.
        scenarios.SelectedItem = values.FirstOrDefault(s => s.Path == keep) ?? values.FirstOrDefault();
        await Preview_GPT();
    }

    private async Task Preview_GPT()
    {
        // Reset first, so that a throw from reading, inspecting or validating below leaves start
        // disabled while Guard_GPT shows the error.
        validScenario = false;
        summary.Text = "";
        if (scenarios.SelectedItem is not Scenario_GPT selected) { summary.Text = "Nessun modello importato."; return; }
        string path = TransitSimulationService_GPT.Contained_GPT(projectPath, selected.Path);
        JsonObject input = TransitSimulationService_GPT.Read_GPT(path);
        BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(projectPath);
        TransitSimulationService_GPT.ValidateBoundary_GPT(project, input);
        var information = TransitSimulationService_GPT.Summary_GPT(input);
        // Serialising the summary to a JsonElement lets its fields be read by name; "runs" is
        // printed only when it is a number.
        JsonElement element = JsonSerializer.SerializeToElement(information);
        summary.Text = $"{element.GetProperty("method").GetString()}\nDomanda: {element.GetProperty("flow").GetDouble():N2} {element.GetProperty("flowUnit").GetString()}\n" +
            (element.GetProperty("runs").ValueKind == JsonValueKind.Number ? $"Corse: {element.GetProperty("runs").GetInt32()}\n" : "") +
            $"Regole di cambio: {element.GetProperty("transfers").GetInt32()} · collegamenti pedonali: {element.GetProperty("walks").GetInt32()}\n" +
            element.GetProperty("qualification").GetString() + string.Concat(element.GetProperty("warnings").EnumerateArray().Select(w => "\n" + w.GetString()));
        status.Text = File.Exists(TransitSimulationService_GPT.Worker_GPT()) ? "Modello pronto per il controllo e l’esecuzione." : "Il motore TPL non è presente in questa installazione.";
        // A scenario counts as valid only if the worker file exists, so a missing engine keeps
        // start disabled.
        validScenario = File.Exists(TransitSimulationService_GPT.Worker_GPT());
    }

    /// <summary>
    /// Two calls in order: "prepare" returns the input hash, which is sent back as
    /// expectedInputSha256 to "start", and "start" returns the runId to poll.
    /// </summary>
    private async Task Start_GPT()
    {
        if (scenarios.SelectedItem is not Scenario_GPT selected) return;
        JsonObject args = new() { ["method"] = "transit-hyperpath", ["inputPath"] = selected.Path };
        JsonElement prepared = await TransitSimulationService_GPT.Call_GPT(projectPath, "prepare", args);
        args["expectedInputSha256"] = prepared.GetProperty("inputSha256").GetString();
        JsonElement job = await TransitSimulationService_GPT.Call_GPT(projectPath, "start", args);
        activeRun = job.GetProperty("runId").GetString();
        status.Text = "Simulazione in corso. Puoi chiudere questa finestra e riaprire i risultati dal progetto.";
        cancel.IsEnabled = true;
        timer.Start();
    }

    /// <summary>
    /// Polls right after the cancel request so the final state shows without waiting for a tick; if
    /// the job still reports running, the timer keeps going.
    /// </summary>
    private async Task Cancel_GPT()
    {
        if (activeRun is null) return;
        await TransitSimulationService_GPT.Call_GPT(projectPath, "cancel", new JsonObject { ["runId"] = activeRun });
        await Poll_GPT();
    }

    private async Task Poll_GPT()
    {
        if (activeRun is null) return;
        // Keeps the id locally because activeRun is cleared below, before the report is opened.
        string id = activeRun;
        JsonElement result = await TransitSimulationService_GPT.Call_GPT(projectPath, "job", new JsonObject { ["runId"] = id });
        JsonElement state = result.GetProperty("status");
        if (state.GetProperty("state").GetString() == "running") return;
        // Start is re-enabled only when no guarded action is running, because this also runs from
        // timer ticks outside Guard_GPT.
        timer.Stop(); activeRun = null; cancel.IsEnabled = false; start.IsEnabled = !busy && validScenario;
        // A backend error message takes priority over the message chosen from the final state.
        status.Text = state.TryGetProperty("error", out var message) ? message.GetString() :
            state.GetProperty("state").GetString() switch { "completed" => "Risultato salvato nel progetto.", "cancelled" => "Calcolo interrotto.", _ => "Esecuzione interrotta prima del completamento." };
        await RefreshHistory_GPT();
        if (state.TryGetProperty("published", out var published) && published.GetBoolean()) await OpenReport_GPT(id);
    }

    /// <summary>
    /// Reads the catalog in pages, starting at offset 0 and following nextOffset until it is null
    /// or reaches 1000. For example, next offsets of 500 and then 1000 fetch pages 0 and 500 only.
    /// </summary>
    private async Task RefreshHistory_GPT()
    {
        List<SavedRun_GPT> runs = [];
        const int pageSize = 1000;
        int? offset = 0;
        while (offset is not null && offset < pageSize)
        {
            JsonElement catalog = await TransitSimulationService_GPT.Call_GPT(projectPath, "catalog",
                new JsonObject { ["offset"] = offset.Value });
            foreach (JsonElement run in catalog.GetProperty("runs").EnumerateArray())
            {
                // The catalog can hold runs of other methods; only transit-hyperpath runs are
                // listed.
                if (run.GetProperty("manifest").GetProperty("method").GetString() != "transit-hyperpath") continue;
                string id = run.GetProperty("runId").GetString()!;
                string member = run.GetProperty("status").GetProperty("state").GetString()!;
                bool ready = run.GetProperty("status").TryGetProperty("published", out var publishedValue) && publishedValue.GetBoolean();
                DateTimeOffset created = run.GetProperty("manifest").GetProperty("createdUtc").GetDateTimeOffset();
                // Known states get Italian labels, and any other state is shown as received.
                string state = member switch { "running" => "in corso", "completed" => "completata", "cancelled" => "interrotta", "failed" => "errore", _ => member };
                // A published run that hit its iteration limit is labelled as non-converging
                // instead of completed.
                if (ready && run.GetProperty("status").TryGetProperty("iterationLimit", out var iterationLimit) && iterationLimit.GetBoolean())
                    state = "non convergente";
                string label = created.ToLocalTime().ToString("dd/MM HH:mm:ss") + " · " + state;
                runs.Add(new SavedRun_GPT(id, label, ready, created));
                // Picks up a running job found in the catalog, the first one when none is tracked,
                // and resumes polling. This is how a window reopened during a run picks up its
                // progress.
                if (member == "running" && (activeRun is null || activeRun == id)) { activeRun = id; cancel.IsEnabled = true; start.IsEnabled = false; timer.Start(); }
            }
            JsonElement next = catalog.GetProperty("nextOffset");
            offset = next.ValueKind == JsonValueKind.Null ? null : next.GetInt32();
        }
        // Pages are merged first, then sorted newest first by creation time.
        history.ItemsSource = runs.OrderByDescending(r => r.Created).ToArray();
    }

    /// <summary>
    /// Maps a per-run virtual host onto the report's folder with CORS denied and loads index.html
    /// from it. allowedAddress is set before Source so the NavigationStarting filter admits this
    /// load.
    /// </summary>
    internal async Task OpenReport_GPT(string runId)
    {
        var report = await TransitSimulationService_GPT.ReportPath_GPT(projectPath, runId);
        if (closed) return;  // async checkpoint: only navigate a window that is still open
        // Creates the browser here if this runs before Initialize_GPT has done so.
        if (browser.CoreWebView2 is null) await browser.EnsureCoreWebView2Async(environment);
        if (browser.CoreWebView2 is null) throw new InvalidOperationException("The report view is not ready.");
        string host = "transit-" + runId + ".local";
        browser.CoreWebView2.SetVirtualHostNameToFolderMapping(host, Path.GetDirectoryName(report.Path)!, CoreWebView2HostResourceAccessKind.DenyCors);
        allowedAddress = "https://" + host + "/index.html";
        browser.Source = new Uri(allowedAddress);
        selectedReport = runId;
        status.Text = report.Stale ? "Risultato storico: la revisione del progetto è cambiata dopo questa simulazione." : "Risultato salvato nella revisione corrente del progetto.";
    }

    private async Task Export_GPT()
    {
        // Export needs a report opened through OpenReport_GPT first.
        if (selectedReport is null) throw new InvalidOperationException("Apri prima un risultato salvato.");
        var report = await TransitSimulationService_GPT.ReportPath_GPT(projectPath, selectedReport);
        SaveFileDialog dialog = new()
        {
            Title = "Esporta grafici e risultati TPL",
            FileName = "BrasaRix-TPL.html",
            Filter = "Report interattivo (*.html)|*.html",
            OverwritePrompt = true
        };
        // Copies only the report file at report.Path, overwriting the chosen target after the
        // dialog's prompt.
        if (dialog.ShowDialog(DialogOwner) == true) File.Copy(report.Path, dialog.FileName, true);
    }

    /// <summary>
    /// ToString returns Label, so the combo box and list box show the label text for each item.
    /// </summary>
    private sealed record Scenario_GPT(string Path, string Label)
    { public override string ToString() => Label; }
    private sealed record SavedRun_GPT(string Id, string Label, bool Published, DateTimeOffset Created)
    { public override string ToString() => Label; }
}

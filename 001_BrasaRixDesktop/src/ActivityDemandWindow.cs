/*
 * Drives an activity-based demand workflow for one project folder: it prepares a synthetic
 * scenario from the saved network, generates or imports demand and publishes matrices, runs an
 * outer demand–assignment loop, and browses a paged catalogue of saved scenarios and demand runs.
 * Long operations go through OperateAsync and are marked by a non-null `cancellation`. Read-only
 * catalogue queries go through ReadCatalogueAsync and are marked by `catalogueBusy`. SetBusy and
 * SetCatalogueBusy recompute every control's enabled state from both flags. Each catalogue query
 * passes through ReadDemandAsync, which pins the project identity and revision and drops the
 * answer if the window closed or the project changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal sealed class ActivityDemandWindow : LabWindow
{
    readonly ComboBox savedScenarios = new() { MinHeight = 30, Margin = new Thickness(0, 8, 0, 8) };
    readonly ComboBox savedDemandRuns = new() { MinHeight = 30, Margin = new Thickness(0, 8, 0, 8) };
    readonly StackPanel scenarioDetails = new();
    readonly StackPanel aggregateDetails = new();
    readonly TextBlock catalogueStatus = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Every catalogue button, enabled and disabled together by SetCatalogueBusy and also
    /// registered as header commands.
    /// </summary>
    readonly List<Button> catalogueActions = new();
    Button? cataloguePrevious;
    Button? catalogueNext;
    /// <summary>
    /// The offset moves in steps of 50 and is shared by both lists; the two totals come from the
    /// last catalogue response and decide whether the Next button can be used.
    /// </summary>
    int catalogueOffset, scenarioCount, demandRunCount;
    /// <summary>
    /// While catalogueBusy is true, SelectionChanged events raised by reassigning ItemsSource are
    /// ignored instead of starting a nested read; catalogueClosed lets reads that finish after
    /// Closed be dropped.
    /// </summary>
    bool catalogueBusy, catalogueClosed;
    /// <summary>
    /// Not readonly because the example loader switches the window to another project;
    /// ReadDemandAsync compares against a snapshot of it.
    /// </summary>
    string projectPath;
    Action openMatrices;
    /// <summary>
    /// Explicit network root; when null, NetworkRoot falls back to the locator on every call.
    /// </summary>
    readonly string? evteRiaRoot;
    /// <summary>
    /// Default texts are parsed only when an action runs, so malformed input fails inside
    /// OperateAsync and is reported in status.
    /// </summary>
    readonly TextBox zoneCount = Field("8"), populationFactor = Field("1"), telework = Field("0");
    readonly TextBox iterations = Field("12"), relaxation = Field("0.5");
    /// <summary>
    /// Holds comma-separated coordinates; it is editable only while fullNetwork is unchecked and no
    /// operation runs.
    /// </summary>
    readonly TextBox bbox = new() { IsEnabled = false, MinHeight = 30, Margin = new Thickness(0, 8, 0, 8) };
    readonly CheckBox fullNetwork = new() { Content = "Assegna su tutta la rete del progetto", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button prepare = new() { Content = "Prepara scenario dalla rete", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 10, 0, 12) };
    readonly Button loop = new() { Content = "Avvia ciclo e pubblica se convergente", Padding = new Thickness(12, 7, 12, 7), HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox input = new() { IsReadOnly = true, MinHeight = 30, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0) };
    readonly Button choose = new() { Content = "Scegli scenario…", Padding = new Thickness(12, 7, 12, 7) };
    readonly Button generate = new() { Content = "Genera e pubblica", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
    readonly Button import = new() { Content = "Pubblica risultato esistente…", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
    readonly Button cancel = new() { Content = "Annulla", IsEnabled = false, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Non-null exactly while OperateAsync is running, so it doubles as the "long operation in
    /// progress" flag checked across the window.
    /// </summary>
    CancellationTokenSource? cancellation;

    void AddCataloguePages(Panel panel)
    {
        var scenarios = new StackPanel();
        scenarios.Children.Add(savedScenarios);
        var actions = new WrapPanel();
        scenarios.Children.Add(actions);
        // Each catalogue button runs through ReadCatalogueAsync, so a click does nothing while
        // another read or a long operation is active.
        Button Action(string label, Func<Task> run)
        {
            var button = new Button { Content = label, Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 8) };
            button.Click += async (_, _) => await ReadCatalogueAsync(run);
            actions.Children.Add(button); catalogueActions.Add(button); return button;
        }
        Action("Aggiorna", async () => { catalogueOffset = 0; await LoadCatalogueAsync(); });
        // Clamped at zero, so pressing Previous at offset 0 reloads the first page.
        cataloguePrevious = Action("Precedente", async () => { catalogueOffset = Math.Max(0, catalogueOffset - 50); await LoadCatalogueAsync(); });
        // Not bounded here; SetCatalogueBusy disables Next once offset + 50 reaches the larger of
        // the two totals.
        catalogueNext = Action("Successivo", async () => { catalogueOffset += 50; await LoadCatalogueAsync(); });
        Action("Apri scenario selezionato", async () =>
        {
            // SelectedValue is the item's Value, which is the scenario's inputPath.
            if (savedScenarios.SelectedValue is not string path) return;
            var scenario = await ReadDemandAsync("activity_demand_scenario", new { inputPath = path });
            // scenarioPath is resolved against the project folder and then passed to Contained,
            // the same check Pick applies to chosen files.
            input.Text = ActivityDemandService.Contained(projectPath,
                Path.GetFullPath(scenario.GetProperty("scenarioPath").GetString()!, projectPath));
            PresentDescriptor(scenario);
        });
        scenarios.Children.Add(scenarioDetails);
        scenarios.Children.Add(catalogueStatus);
        panel.Children.Add(Card(scenarios));

        var runsPanel = new StackPanel();
        runsPanel.Children.Add(savedDemandRuns);
        var openRun = new Button { Content = "Aggiorna risultati", Padding = new Thickness(12, 7, 12, 7),
            HorizontalAlignment = HorizontalAlignment.Left };
        // Reloads both lists at the current offset without resetting it, unlike "Aggiorna".
        openRun.Click += async (_, _) => await ReadCatalogueAsync(LoadCatalogueAsync);
        catalogueActions.Add(openRun); runsPanel.Children.Add(openRun);
        runsPanel.Children.Add(aggregateDetails);
        panel.Children.Add(Card(runsPanel));
        // Selecting a scenario only shows its descriptor; input.Text changes only through "Apri
        // scenario selezionato".
        savedScenarios.SelectionChanged += async (_, _) =>
        {
            if (catalogueBusy || savedScenarios.SelectedValue is not string path) return;
            await ReadCatalogueAsync(async () =>
            {
                var scenario = await ReadDemandAsync("activity_demand_scenario", new { inputPath = path });
                PresentDescriptor(scenario);
            });
        };
        savedDemandRuns.SelectionChanged += async (_, _) =>
        {
            if (catalogueBusy || savedDemandRuns.SelectedValue is not string id) return;
            await ReadCatalogueAsync(async () =>
            {
                var result = await ReadDemandAsync("activity_demand_result", new { runId = id });
                PresentAggregate(result);
            });
        };
        // The first catalogue load waits until the window is loaded.
        Loaded += async (_, _) => await ReadCatalogueAsync(LoadCatalogueAsync);
        Closed += (_, _) => catalogueClosed = true;
        // Both combo boxes display CatalogueItem.Label and return CatalogueItem.Value as their
        // selected value.
        savedScenarios.DisplayMemberPath = savedDemandRuns.DisplayMemberPath = "Label";
        savedScenarios.SelectedValuePath = savedDemandRuns.SelectedValuePath = "Value";
        ModuleHeader.AddCommands(this, catalogueActions.ToArray());
    }

    /// <summary>
    /// Serializes the anonymous arguments to a JSON object and adds the project path plus the id
    /// and revision read just before, e.g. { offset = 50 } becomes
    /// {"offset":50,"projectPath":…,"expectedProjectId":…,"expectedRevision":…}; dispatch runs on
    /// the thread pool.
    /// </summary>
    async Task<JsonElement> ReadDemandAsync(string command, object extra)
    {
        // Snapshot used after the awaits to detect a project switch made by the example loader.
        var source = projectPath;
        var identity = await BrasaRixProjectStore.InspectAsync(source);
        var args = JsonNode.Parse(JsonSerializer.Serialize(extra))!.AsObject();
        args["projectPath"] = source;
        args["expectedProjectId"] = identity.ProjectId;
        args["expectedRevision"] = identity.Revision;
        var element = await Task.Run(() =>
            ActivityDemandCommands.DispatchAsync(command, JsonSerializer.SerializeToElement(args), NetworkRoot()));
        // Throwing OperationCanceledException makes ReadCatalogueAsync discard a late or outdated
        // answer silently instead of rendering it.
        if (catalogueClosed || projectPath != source) throw new OperationCanceledException();
        return element;
    }

    async Task ReadCatalogueAsync(Func<Task> operation)
    {
        // Silently ignored while another catalogue read, a long operation, or a closed window is
        // present.
        if (catalogueBusy || cancellation != null || catalogueClosed) return;
        catalogueBusy = true;
        // With catalogueBusy already set, this disables the catalogue controls and, through
        // SetCatalogueBusy, the long-operation buttons as well.
        SetBusy(false);
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { status.Text = catalogueStatus.Text = StudioLocalization.Message(error.Message); }
        finally { catalogueBusy = false; if (!catalogueClosed) SetBusy(cancellation != null); }
    }

    async Task LoadCatalogueAsync()
    {
        // A single offset pages both lists, so page 2 means items 50–99 of scenarios and of runs
        // alike.
        var catalogue = await ReadDemandAsync("activity_demand_catalog", new { offset = catalogueOffset });
        scenarioCount = catalogue.GetProperty("totalScenarios").GetInt32();
        demandRunCount = catalogue.GetProperty("totalRuns").GetInt32();
        savedScenarios.ItemsSource = catalogue.GetProperty("scenarios").EnumerateArray()
            .Select(s => new CatalogueItem(s.GetProperty("inputPath").GetString()!,
                s.GetProperty("inputPath").GetString() + StaleSuffix(s)))
            .ToArray();
        savedDemandRuns.ItemsSource = catalogue.GetProperty("runs").EnumerateArray()
            .Select(s => new CatalogueItem(s.GetProperty("runId").GetString()!,
                s.GetProperty("runId").GetString() + StaleSuffix(s)))
            .ToArray();
        // Details are cleared because the new ItemsSource resets the selection they belonged to.
        scenarioDetails.Children.Clear(); aggregateDetails.Children.Clear();
        // The empty message depends only on scenarios: 0 scenarios and 3 runs still reads "Nessuno
        // scenario salvato."
        catalogueStatus.Text = scenarioCount == 0
            ? StudioLocalization.Text("Nessuno scenario salvato.")
            : StudioLocalization.Format("Scenari: {0} · Risultati: {1}", scenarioCount, demandRunCount);
        if (demandRunCount == 0) aggregateDetails.Children.Add(new TextBlock
        {
            Text = "Nessun risultato disponibile.",
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// Each catalogue item must carry a boolean "stale" property; GetBoolean throws on any other
    /// kind.
    /// </summary>
    internal static string StaleSuffix(JsonElement item) => item.GetProperty("stale").GetBoolean()
        ? " · " + StudioLocalization.Text("Revisione precedente") : "";

    /// <summary>
    /// Adds a two-column label/value row; booleans are shown as localized Sì/No and every other
    /// kind as its JsonElement text.
    /// </summary>
    static void Value(Panel parent, string label, JsonElement value)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        var text = new TextBlock
        {
            Text = value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? StudioLocalization.Text(value.GetBoolean() ? "Sì" : "No") : value.ToString(),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(text, 1); row.Children.Add(text); parent.Children.Add(row);
    }

    /// <summary>
    /// Shows only the listed keys that are present and scalar; missing keys, objects and arrays are
    /// skipped.
    /// </summary>
    void PresentDescriptor(JsonElement result)
    {
        scenarioDetails.Children.Clear();
        foreach (var (key, label) in new[]{("persons","Persone sintetiche"),("zones","Zone"),
            ("facilities","Attività e servizi"),("sourceRevision","Revisione"),
            ("stale","Revisione precedente"),("calibrated","Calibrato")})
            if (result.TryGetProperty(key, out var value) && value.ValueKind is not JsonValueKind.Object
                and not JsonValueKind.Array) Value(scenarioDetails, label, value);
        scenarioDetails.Children.Add(new TextBlock
        {
            Text = "Popolazione sintetica, non calibrata. L’area di assegnazione rimane una scelta esplicita.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        });
    }

    /// <summary>
    /// sourceRevision, stale and published are required, because GetProperty throws when a key is
    /// missing; the summary, mode, export and outer-loop fields are optional.
    /// </summary>
    void PresentAggregate(JsonElement result)
    {
        aggregateDetails.Children.Clear();
        foreach (var (key, label) in new[]{("sourceRevision","Revisione"),("stale","Revisione precedente"),
            ("published","Pubblicato")}) Value(aggregateDetails, label, result.GetProperty(key));
        var summary = result.GetProperty("summary");
        foreach (var (key, label) in new[]{("households","Famiglie"),("persons","Persone"),
            ("person_trips","Spostamenti di persone"),("car_vehicle_trips","Spostamenti di veicoli"),
            ("calibrated","Calibrato")})
            if (summary.TryGetProperty(key, out var value)) Value(aggregateDetails, label, value);
        if (summary.TryGetProperty("mode_trips", out var modes))
            foreach (var mode in modes.EnumerateObject())
                Value(aggregateDetails, mode.Name switch { "car" => "Auto", "walk" => "A piedi",
                    "bike" => "Bicicletta", "transit" => "Trasporto pubblico", _ => mode.Name }, mode.Value);
        if (result.TryGetProperty("export", out var export)
            && export.TryGetProperty("unserved_activity_requests", out var unserved))
            Value(aggregateDetails, "Richieste di attività non soddisfatte", unserved);
        // converged and iterations are read only when outerLoop is an object, and both must then
        // exist.
        if (result.TryGetProperty("outerLoop", out var outerLoop)
            && outerLoop.ValueKind == JsonValueKind.Object)
        {
            Value(aggregateDetails, "Convergenza", outerLoop.GetProperty("converged"));
            Value(aggregateDetails, "Iterazioni", outerLoop.GetProperty("iterations"));
        }
    }

    /// <summary>
    /// busy means a long operation; catalogue controls are enabled only when neither a long
    /// operation nor a catalogue read is active.
    /// </summary>
    void SetCatalogueBusy(bool busy)
    {
        foreach (var button in catalogueActions) button.IsEnabled = !busy && !catalogueBusy;
        savedScenarios.IsEnabled = savedDemandRuns.IsEnabled = !busy && !catalogueBusy;
        // &= can only narrow the state just set, so Previous stays off while busy and is also off
        // at offset 0.
        if (cataloguePrevious != null) cataloguePrevious.IsEnabled &= catalogueOffset > 0;
        // With 120 scenarios and 30 runs, offset 0 gives 50 < 120 (enabled) and offset 100 gives
        // 150 < 120 (disabled).
        if (catalogueNext != null)
            catalogueNext.IsEnabled &= catalogueOffset + 50 < Math.Max(scenarioCount, demandRunCount);
        // During a catalogue read this overrides SetBusy, which would otherwise have re-enabled
        // the long-operation buttons.
        if (catalogueBusy) { foreach (var button in new[] { choose, prepare, generate, import, loop }) button.IsEnabled = false; }
    }

    /// <summary>
    /// Standalone form: shows the examples menu and the top-docked header elements.
    /// </summary>
    internal ActivityDemandWindow(string path, Action openMatrices, string? networkRoot = null) : this(path, openMatrices, networkRoot, false)
    {
    }

    /// <summary>
    /// contained hides the caption, every top-docked element of the frame and the workspace menu,
    /// for hosting inside another view.
    /// </summary>
    internal ActivityDemandWindow(string path, Action openMatrices, string? networkRoot, bool contained)
    {
        StudioTheme.Apply(this);
        projectPath = path;
        this.openMatrices = openMatrices;
        evteRiaRoot = networkRoot;
        Title = "Activity · BrasaRix";
        Width = 960; Height = 850; MinWidth = 780; MinHeight = 600;
        Background = Brushes.White;
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");

        var frame = new DockPanel();
        Content = frame;
        var root = new StackPanel { Margin = new Thickness(28) };
        frame.Children.Add(new ScrollViewer { Content = root, Background = Brushes.White,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var scenario = new StackPanel(); root.Children.Add(Card(scenario));
        scenario.Children.Add(new TextBlock { Text = "Prepara una popolazione dimostrativa usando zone, accessi e tempi della rete salvata, oppure apri uno scenario esistente.", TextWrapping = TextWrapping.Wrap });
        var prepareFields = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        AddField(prepareFields, "Zone dimostrative", zoneCount);
        AddField(prepareFields, "Moltiplicatore nuclei", populationFactor);
        AddField(prepareFields, "Telelavoro (%)", telework);
        scenario.Children.Add(prepareFields);
        scenario.Children.Add(prepare);
        scenario.Children.Add(input);
        var actions = new WrapPanel();
        scenario.Children.Add(actions);
        foreach (var button in new[] { choose, generate, import, cancel }) actions.Children.Add(button);

        var generic = new StackPanel();
        root.Children.Add(Card(generic));
        generic.Children.Add(new TextBlock
        {
            Text = "Ciclo esterno domanda–assegnazione",
            FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0)
        });
        generic.Children.Add(new TextBlock
        {
            Text = "Assegnazione dinamica macroscopica a code puntuali, senza spillback. Il ciclo aggiorna i tempi e rigenera la domanda. Le matrici finali sono pubblicate solo a convergenza raggiunta.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        });
        generic.Children.Add(fullNetwork);
        generic.Children.Add(new TextBlock
        {
            Text = "Area limitata: ovest, sud, est, nord (gradi, punto decimale). La proposta comprende le zone selezionate; non include traffico esterno.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0)
        });
        generic.Children.Add(bbox);
        var tuning = new WrapPanel();
        AddField(tuning, "Iterazioni massime", iterations);
        AddField(tuning, "Rilassamento (0–1)", relaxation);
        generic.Children.Add(tuning);
        generic.Children.Add(loop);
        generic.Children.Add(new TextBlock
        {
            Text = "Gli scenari dimostrativi descrivono una popolazione sintetica e non sono una stima calibrata della domanda locale. Le matrici coprono solo le persone e le zone dello scenario.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 12, 0, 0)
        });

        root.Children.Add(status);

        var open = new Button
        {
            Content = "Apri matrici del progetto", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 20, 0, 0)
        };
        open.Click += (_, _) => this.openMatrices();
        root.Children.Add(open);

        // Pick returns null when the dialog is cancelled or the file lies outside the project, and
        // input.Text is then left unchanged.
        choose.Click += (_, _) => { var picked = Pick("Scegli input_snapshot.json dello scenario"); if (picked != null) input.Text = picked; };
        generate.Click += async (_, _) => await ExecuteAsync(null);
        // Telework is typed as a percentage and divided by 100, so "25" becomes 0.25.
        prepare.Click += async (_, _) => await OperateAsync(async () =>
        {
            var scenario = await ActivityDemandWorkflow.PrepareAsync(projectPath, NetworkRoot(),
                new ActivityDemandPreparation(Integer(zoneCount), Integer(populationFactor),
                    Number(telework) / 100), cancellation!.Token, Progress());
            input.Text = scenario.InputPath;
            // The suggested bbox is written as F7 invariant numbers joined by ", ", which is the
            // format the loop handler splits and parses back.
            bbox.Text = string.Join(", ", scenario.SuggestedBbox.Select(x => x.ToString("F7", CultureInfo.InvariantCulture)));
            status.Text = $"Scenario preparato: {scenario.Persons} persone sintetiche, {scenario.Zones} zone. Puoi generare la domanda o avviare il ciclo esterno; scegli esplicitamente l’area da assegnare.";
        });
        loop.Click += async (_, _) => await OperateAsync(async () =>
        {
            if (string.IsNullOrEmpty(input.Text)) throw new InvalidOperationException("Prepara o scegli prima uno scenario.");
            // With full network checked no bbox is sent; otherwise every comma-separated part must
            // parse, and an empty or malformed field throws FormatException, reported by
            // OperateAsync.
            var selectedBbox = fullNetwork.IsChecked == true ? null : bbox.Text.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            var outer = await ActivityDemandWorkflow.RunLoopAsync(projectPath, NetworkRoot(),
                input.Text, selectedBbox, new ActivityDemandLoopControls(
                    Integer(iterations), Number(relaxation), 42), cancellation!.Token, Progress());
            // A non-null Run means the loop converged and published; otherwise only the status and
            // artifact location are reported.
            status.Text = outer.Run is { } run
                ? $"Ciclo convergente in {outer.Iterations} iterazioni. Pubblicati {run.Layers.Sum(l => l.Total):N0} spostamenti. Apri le matrici del progetto."
                : $"Ciclo non convergente dopo {outer.Iterations} iterazioni ({outer.Status}). Nessuna pubblicazione automatica. Risultati conservati in {outer.Artifacts}";
        });
        fullNetwork.Checked += (_, _) => bbox.IsEnabled = false;
        // Unchecking enables the bbox field only when no operation is running.
        fullNetwork.Unchecked += (_, _) => bbox.IsEnabled = cancellation == null;
        import.Click += async (_, _) =>
        {
            // The result file must belong to the chosen scenario, so a scenario is required before
            // picking it.
            if (string.IsNullOrEmpty(input.Text)) { status.Text = "Scegli prima lo scenario."; return; }
            var picked = Pick("Scegli result.json della stessa esecuzione");
            if (picked != null) await ExecuteAsync(picked);
        };
        cancel.Click += (_, _) => cancellation?.Cancel();
        // A close attempt during an operation only requests cancellation and is vetoed; the user
        // closes again once OperateAsync has finished.
        Closing += (_, e) => { if (cancellation != null) { cancellation.Cancel(); e.Cancel = true; status.Text = "Annullamento in corso; potrai chiudere al termine."; } };

        status.Text = "Pronto. Prepara uno scenario dalla rete oppure scegline uno nella cartella del progetto.";
        if (contained)
        {
            ModuleHeader.Attach(this, "abm", null, path, false);
            ModuleHeader.Get(this).Caption.Visibility = Visibility.Collapsed;
            foreach (UIElement element in ((DockPanel)Content).Children)
                if (DockPanel.GetDock(element) == Dock.Top) element.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Loading an example switches projectPath and openMatrices and resets the fields to
            // the example's values; in-flight catalogue reads for the old project are then dropped
            // by ReadDemandAsync.
            ModuleExamples.Attach(this, "abm", async example =>
            {
                var scenario = await ModuleExamples.PrepareAbmAsync(example, NetworkRoot());
                projectPath = example;
                this.openMatrices = () => new MatrixStudioWindow(projectPath).Show();
                input.Text = scenario.InputPath;
                bbox.Text = string.Join(", ", scenario.SuggestedBbox.Select(x => x.ToString("F7", CultureInfo.InvariantCulture)));
                zoneCount.Text = "36";
                populationFactor.Text = "8";
                telework.Text = "0";
                iterations.Text = "12";
                relaxation.Text = "0.5";
                fullNetwork.IsChecked = true;
                status.Text = $"Esempio pronto: {scenario.Persons} persone sintetiche, {scenario.Zones} zone. Premi Genera e pubblica.";
            }, () => { ModuleExamples.RequireIdle(cancellation != null); return Task.FromResult(true); }, path);
        }
        // The lambda reads projectPath when invoked, so availability follows a project switch made
        // by the example loader.
        LabCommandMenus.SetAvailability(this, () => (File.Exists(Path.Combine(projectPath, "project.sqlite")),
            Directory.Exists(Path.Combine(projectPath, "matrices"))));
        ModuleHeader.AddCommands(this, choose, prepare, generate, loop, import, cancel, open);
        // Catalogue cards are added after the header commands so they appear below the workflow
        // cards in root.
        AddCataloguePages(root);
        LabWorkspace.Get(this)?.SetSections(root, "Configuration",
            "Ciclo esterno domanda–assegnazione", "Scenari salvati", "Risultati salvati");
        // Generate, loop and import depend on a non-empty input path, so editing it re-evaluates
        // enabled states.
        input.TextChanged += (_, _) => SetBusy(cancellation != null);
        SetBusy(false);
        if (contained) LabWorkspace.Get(this).Menu.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A project change is allowed only when neither a long operation nor a catalogue read is
    /// active.
    /// </summary>
    internal bool CanChangeProject => cancellation == null && !catalogueBusy;

    /// <summary>
    /// Resource references rather than fixed brushes let the StudioCard and StudioRule resources
    /// change after creation.
    /// </summary>
    static Border Card(UIElement content)
    {
        var border = new Border { Child = content, Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 16),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
        border.SetResourceReference(Border.BackgroundProperty, "StudioCard");
        border.SetResourceReference(Border.BorderBrushProperty, "StudioRule");
        return border;
    }

    /// <summary>
    /// Returns the Contained form of the chosen file, or null when the dialog is cancelled or
    /// Contained rejects the file with InvalidDataException.
    /// </summary>
    string? Pick(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title, InitialDirectory = projectPath,
            Filter = "Scenario o risultato ABM (*.json)|*.json", CheckFileExists = true
        };
        if (dialog.ShowDialog(DialogOwner) != true) return null;
        try { return ActivityDemandService.Contained(projectPath, dialog.FileName); }
        catch (InvalidDataException) { status.Text = "Il file deve trovarsi nella cartella di questo progetto."; return null; }
    }

    /// <summary>
    /// A null result generates demand from the scenario; a path publishes that existing result file
    /// instead.
    /// </summary>
    async Task ExecuteAsync(string? result)
    {
        if (string.IsNullOrEmpty(input.Text)) { status.Text = "Scegli prima lo scenario."; return; }
        await OperateAsync(async () =>
        {
            var run = await ActivityDemandService.RunAsync(projectPath, input.Text, result,
                cancellation!.Token, Progress());
            // The unserved count is read from the report; if the path is missing, the exception
            // reaches OperateAsync's catch.
            var unserved = run.Report!.Value.GetProperty("activityDemand")
                .GetProperty("export").GetProperty("unserved_activity_requests").GetInt32();
            status.Text = $"Pubblicati {run.Layers.Sum(l => l.Total):N0} spostamenti, {run.Layers.Count} matrici e {run.ZoneCount} zone. Richieste di attività non soddisfatte: {unserved}. Apri le matrici del progetto per consultarli.";
        });
    }

    /// <summary>
    /// Only one long operation can run at a time; its token comes from `cancellation`, which lives
    /// only for this call.
    /// </summary>
    async Task OperateAsync(Func<Task> operation)
    {
        if (cancellation != null) return;
        cancellation = new CancellationTokenSource();
        SetBusy(true);
        try { await operation(); }
        catch (OperationCanceledException) { status.Text = "Operazione annullata. Nessuna matrice parziale pubblicata."; }
        catch (Exception error) { status.Text = "Operazione non completata. " + error.Message; }
        finally { cancellation.Dispose(); cancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// The generic enable pass is refined afterwards: with an empty input, generate, loop and
    /// import stay disabled even when idle, and bbox also requires fullNetwork to be unchecked.
    /// </summary>
    void SetBusy(bool busy)
    {
        foreach (var item in new Control[] { choose, generate, import, prepare, loop, zoneCount,
            populationFactor, telework, fullNetwork, iterations, relaxation })
            item.IsEnabled = !busy;
        generate.IsEnabled = loop.IsEnabled = import.IsEnabled = !busy && !string.IsNullOrWhiteSpace(input.Text);
        bbox.IsEnabled = !busy && fullNetwork.IsChecked != true;
        cancel.IsEnabled = busy;
        SetCatalogueBusy(busy);
    }

    /// <summary>
    /// The fallback locator runs on each call, so its answer is not cached.
    /// </summary>
    string? NetworkRoot() => evteRiaRoot
        ?? EvteRiaRootLocator.Find(null, null, null);

    /// <summary>
    /// Progress&lt;T&gt; captures the current synchronization context; created here on the UI
    /// thread, it updates status there even when reports come from background work.
    /// </summary>
    IProgress<string> Progress() => new Progress<string>(text => status.Text = text);

    static TextBox Field(string text) => new()
    {
        Text = text, Width = 110, MinHeight = 28, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 5, 0, 8)
    };

    static void AddField(Panel parent, string label, TextBox box)
    {
        var panel = new StackPanel { MinWidth = 140, Margin = new Thickness(0, 0, 20, 0) };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(box);
        parent.Children.Add(panel);
    }

    /// <summary>
    /// Parses only invariant integers, so "8" works while "8.0" or "1,5" throw.
    /// </summary>
    static int Integer(TextBox box) => int.Parse(box.Text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Commas are turned into dots first, so "0,5" and "0.5" both parse as 0.5.
    /// </summary>
    static double Number(TextBox box) => double.Parse(box.Text.Replace(',', '.'),
        CultureInfo.InvariantCulture);
    /// <summary>
    /// Value is the inputPath or runId returned by SelectedValue; Label is the same text plus any
    /// stale suffix.
    /// </summary>
    private sealed record CatalogueItem(string Value, string Label);
}

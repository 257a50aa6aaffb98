/*
 * Collects the inputs for a transit study from either a GTFS archive or a saved service plan,
 * together with demand rows, imported CSV tables and calculation parameters, and saves a prepared
 * study. On `Loaded` the window fetches the plan versions that are not stale. "Read" loads the
 * chosen source and fills the stop choices, the demand columns and, for a plan, one timing row per
 * segment. CSV imports replace the demand, access or walk state and record their provenance in
 * `inputSources`. "Save" validates everything, builds a JSON request for `TransitPreparation_GPT`,
 * stores the returned path in `PreparedPath_GPT` and closes with `DialogResult` true; `Guard_GPT`
 * wraps each async step and blocks overlapping runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal sealed class TransitPreparationWindow_GPT : Window
{
    /// <summary>
    /// Project identifier passed to every load, inspect and save call.
    /// </summary>
    private readonly string project;
    /// <summary>
    /// Cancelled when the window closes; its token goes to feed inspection and to both save paths.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Index 0 means a GTFS archive and index 1 a saved plan; the code tests `SelectedIndex`, not
    /// the text.
    /// </summary>
    private readonly ComboBox source = new() { ItemsSource = new[] { "Archivio GTFS", "Piano di servizio salvato" }, SelectedIndex = 0 };
    /// <summary>
    /// Index 0 selects the schedule method; it only has that meaning when the GTFS source is
    /// chosen.
    /// </summary>
    private readonly ComboBox mode = new() { ItemsSource = new[] { "Orari delle corse", "Frequenze medie" }, SelectedIndex = 0 };
    private readonly ComboBox versions = new(), periods = new();
    /// <summary>
    /// Holds `Choice_GPT` items, and the first one, with an empty Id, stands for all lines;
    /// `Save_GPT` rejects mixing it with specific lines.
    /// </summary>
    private readonly ListBox routes = new() { SelectionMode = SelectionMode.Extended, Height = 100 };
    private readonly TransitStudyOptions_GPT studyOptions = new();
    /// <summary>
    /// Raw text fields that are parsed only at save; transfer defaults to 60 seconds, iterations to
    /// 2000 and tolerance to 0.0001.
    /// </summary>
    private readonly TextBox file = new() { IsReadOnly = true }, start = new(), end = new(), capacity = new(),
        transfer = new() { Text = "60" }, evidence = new(), iterations = new() { Text = "2000" }, tolerance = new() { Text = "0.0001" };
    private readonly DatePicker date = new();
    /// <summary>
    /// `scope` must be ticked unless only the supply is prepared, and `waiting` must be ticked in
    /// every non-schedule case; `scope` is unticked whenever access or walk data changes, so the
    /// user confirms again.
    /// </summary>
    private readonly CheckBox waiting = new() { Content = "Assumo attesa esponenziale per il modello a frequenze", Margin = new(0, 8, 0, 8) }, rebuildShapes = new() { Content = StudioLocalization.Text("Rebuild shapes on reference network"), Margin = new(0, 8, 0, 8) }, supplyOnly = new() { Content = "Prepara solo l’offerta a frequenze per il modello di domanda", Margin = new(0, 8, 0, 8) }, scope = new()
    {
        Content = "Domanda tra fermate: accesso/egresso nulli e nessun trasferimento pedonale",
        Margin = new(0, 8, 0, 8)
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) };
    private readonly TextBlock units = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel gtfsPanel = new(), nativePanel = new();
    /// <summary>
    /// `demands` has its columns rebuilt by `DemandColumns_GPT` for each stop or zone set;
    /// `timings` stays bound to `timingRows`.
    /// </summary>
    private readonly DataGrid demands = new() { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 140, Height = 180 },
        timings = new() { AutoGenerateColumns = false, CanUserAddRows = false, Height = 160 };
    /// <summary>
    /// Not readonly because `ApplyTable_GPT` swaps in a new collection, which must then be rebound
    /// to the grid.
    /// </summary>
    private ObservableCollection<DemandRow_GPT> demandRows = new();
    private readonly ObservableCollection<TimingRow_GPT> timingRows = new();
    /// <summary>
    /// Stops or zones offered as origin and destination. Empty means no source has been read, and
    /// imports refuse to run.
    /// </summary>
    private Choice_GPT[] stopChoices = Array.Empty<Choice_GPT>();
    /// <summary>
    /// Null means stop-to-stop demand. When set, demand is zonal, and the zone ids replace stops as
    /// the demand choices.
    /// </summary>
    private JsonArray? accessRows;
    private JsonArray walkRows = new();
    /// <summary>
    /// Provenance objects, each with a "kind"; an import removes any entry of its own kind before
    /// adding its own.
    /// </summary>
    private JsonArray inputSources = new();
    private readonly Button load = new() { Content = "Leggi la fonte selezionata", Padding = new(12, 8, 12, 8) };
    private readonly Button save = new() { Content = "Prepara e salva lo studio", Padding = new(14, 10, 14, 10), IsEnabled = false };
    /// <summary>
    /// `feed` is set by a GTFS read and `design` by a plan read; `Guard_GPT` re-enables save only
    /// when one of them is non-null.
    /// </summary>
    private TransitPreparation_GPT.Feed_GPT? feed;
    private JsonObject? design;
    /// <summary>
    /// Stops a second guarded action from starting while one is running.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set on close; after that, guarded actions neither start nor touch the UI.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Set only after a successful save, just before `DialogResult` becomes true.
    /// </summary>
    internal string? PreparedPath_GPT { get; private set; }
    internal TransitPreparationWindow_GPT(string project)
    {
        this.project = project;
        Title = "Prepara lo studio TPL · BrasaRix"; Width = 1080; Height = 920; MinWidth = 850; MinHeight = 650;
        FontSize = 14; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel all = new() { Margin = new(24) };
        all.Children.Add(new TextBlock { Text = "Offerta, ipotesi e domanda", FontSize = 25, FontWeight = FontWeights.SemiBold });
        all.Children.Add(new TextBlock { Text = "La preparazione conserva una nuova copia dello studio. Il calcolo si avvia dopo averne controllato il riepilogo.", TextWrapping = TextWrapping.Wrap });
        Label(all, "Fonte dell’offerta", source);
        Button chooseFile = new() { Content = "Scegli archivio GTFS (.zip)…", Margin = new(0, 8, 0, 4) };
        // A newly chosen archive invalidates any feed already read, so the user must read it
        // again.
        chooseFile.Click += delegate
        {
            OpenFileDialog picker = new() { Filter = "GTFS (*.zip)|*.zip" };
            if (picker.ShowDialog(this) == true) { file.Text = picker.FileName; Invalidate_GPT(); }
        };
        gtfsPanel.Children.Add(chooseFile); gtfsPanel.Children.Add(file); gtfsPanel.Children.Add(rebuildShapes);
        Grid controls = new();
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        (string Label, Control Control)[] pairs =
        {
            ("Metodo", mode), ("Giorno di servizio · fuso orario del feed", date), ("Inizio fascia · HH:mm:ss", start),
            ("Fine fascia · HH:mm:ss, anche oltre le 24:00", end), ("Capacità base per mezzo · passeggeri", capacity),
            ("Linee · tutte oppure seleziona un gruppo", routes)
        };
        // Lays out the six label/control pairs in two columns: row `index / 2`, column `index %
        // 2`, with a new auto row on each even index. For example, index 3 lands at row 1, column
        // 1, with a 12-pixel left margin.
        for (int index = 0; index < pairs.Length; index++)
        {
            if (index % 2 == 0) controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel cell = new() { Margin = new(index % 2 == 0 ? 0 : 12, 0, index % 2 == 0 ? 12 : 0, 0) };
            Label(cell, pairs[index].Label, pairs[index].Control);
            Grid.SetRow(cell, index / 2); Grid.SetColumn(cell, index % 2);
            controls.Children.Add(cell);
        }
        gtfsPanel.Children.Add(controls);
        Label(nativePanel, "Versione del piano · solo revisione corrente", versions);
        Label(nativePanel, "Fascia del piano", periods);
        nativePanel.Children.Add(new TextBlock
        {
            Text = "Il piano fornisce frequenze e capacità dei mezzi. Completa i secondi di ogni tratto, comprese le soste; la somma deve coincidere con i minuti salvati. Per ottenere orari delle corse usa un GTFS.",
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8)
        });
        timings.ItemsSource = timingRows;
        timings.Columns.Add(new DataGridTextColumn { Header = "Percorso / totale", Binding = new System.Windows.Data.Binding("Label"), IsReadOnly = true, Width = new(1, DataGridLengthUnitType.Star) });
        timings.Columns.Add(new DataGridTextColumn { Header = "Tratto", Binding = new System.Windows.Data.Binding("Segment"), IsReadOnly = true, Width = new(1, DataGridLengthUnitType.Star) });
        timings.Columns.Add(new DataGridTextColumn { Header = "Secondi", Binding = new System.Windows.Data.Binding("Seconds") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 100 });
        nativePanel.Children.Add(timings);
        all.Children.Add(gtfsPanel); all.Children.Add(nativePanel); all.Children.Add(load);
        Label(all, "Tempo di cambio (GTFS) / discesa (piano) · secondi · ipotesi modificabile", transfer);
        all.Children.Add(waiting);
        all.Children.Add(supplyOnly);
        all.Children.Add(scope);
        supplyOnly.Checked += delegate { UpdateMode_GPT(); };
        supplyOnly.Unchecked += delegate { UpdateMode_GPT(); };
        Label(all, "Domanda esplicita · aggiungi le relazioni e rimuovi le righe non utilizzate", demands);
        all.Children.Add(units);
        demands.ItemsSource = demandRows;
        WrapPanel demandActions = new();
        // The "demand" button is mapped later to cohorts or rates by `ImportTable_GPT`; "access"
        // and "walks" pass through unchanged.
        foreach ((string text, string kind) in new[] { ("Domanda da CSV…", "demand"), ("Accessi zona–fermata da CSV…", "access"), ("Percorsi pedonali da CSV…", "walks") })
        {
            Button button = new() { Content = text, Margin = new(0, 8, 8, 8), Padding = new(8) };
            button.Click += async (_, _) => await Guard_GPT(async () => await ImportTable_GPT(kind)); demandActions.Children.Add(button);
        }
        Button reset = new() { Content = "Ripristina domanda tra fermate", Margin = new(0, 8, 8, 8), Padding = new(8) };
        // Drops zonal access and every provenance entry except walks, then rebuilds the columns
        // over the stops, which also clears the demand rows, and unticks `scope`.
        reset.Click += delegate { accessRows = null; inputSources = new(inputSources.Where(s => s!["kind"]!.GetValue<string>() == "walks").Select(s => s!.DeepClone()).ToArray()); DemandColumns_GPT(stopChoices); scope.IsChecked = false; ConnectionLabel_GPT(); status.Text = "Accessi zonali rimossi. Inserisci nuovamente la domanda tra fermate; i percorsi pedonali restano disponibili."; };
        demandActions.Children.Add(reset);
        Button removeWalks = new() { Content = "Rimuovi percorsi pedonali", Margin = new(0, 8, 8, 8), Padding = new(8) };
        removeWalks.Click += delegate
        {
            // Clears the walk rows and their provenance only; access and demand sources stay.
            walkRows = new(); inputSources = new(inputSources.Where(s => s!["kind"]!.GetValue<string>() != "walks").Select(s => s!.DeepClone()).ToArray());
            scope.IsChecked = false; ConnectionLabel_GPT();
        };
        demandActions.Children.Add(removeWalks);
        all.Children.Add(demandActions);
        Label(all, "Fonte della domanda, capacità e tempi / ipotesi dello studio", evidence);
        all.Children.Add(new Expander { Header = "Categorie dei passeggeri e capacità per linea o corsa", Content = studyOptions, Margin = new(0, 12, 0, 12) });
        StackPanel advanced = new(); Label(advanced, "Massimo numero di iterazioni", iterations); Label(advanced, "Tolleranza del residuo", tolerance);
        all.Children.Add(new Expander { Header = "Parametri del calcolo", Content = advanced, Margin = new(0, 12, 0, 12) });
        DockPanel root = new();
        StackPanel footer = new() { Margin = new(24, 0, 24, 18) };
        footer.Children.Add(status); footer.Children.Add(save); DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer); root.Children.Add(new ScrollViewer { Content = all, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Changing the source discards all loaded state before switching panels.
        source.SelectionChanged += delegate { Invalidate_GPT(); UpdateMode_GPT(); };
        // Demand units differ between methods (cohort passengers versus passengers per hour), so
        // the rows are cleared and demand provenance is dropped, while walk and access provenance
        // is kept.
        mode.SelectionChanged += delegate { demandRows.Clear(); inputSources = new(inputSources.Where(s => s!["kind"]!.GetValue<string>() is "walks" or "access").Select(s => s!.DeepClone()).ToArray()); UpdateMode_GPT(); status.Text = "Metodo cambiato: inserisci nuovamente la domanda nelle unità indicate."; };
        // A different version makes the loaded design, periods and timings invalid; the user must
        // read the source again.
        versions.SelectionChanged += delegate { design = null; save.IsEnabled = false; periods.ItemsSource = null; timingRows.Clear(); };
        // Each period has its own active patterns, so the timings and stop choices are rebuilt.
        periods.SelectionChanged += delegate { PopulateDesign_GPT(); };
        load.Click += async (_, _) => await Guard_GPT(async () => await Load_GPT()); save.Click += async (_, _) => await Guard_GPT(async () => await Save_GPT());
        // Runs through `Guard_GPT`, so a failure to fetch versions appears in `status` instead of
        // escaping the event handler.
        Loaded += async (_, _) => { await Guard_GPT(async () => { JsonObject response = await TransitPreparation_GPT.Designs_GPT(project); versions.ItemsSource = response["versions"]!.AsArray().Where(v => !v!["stale"]!.GetValue<bool>()).Select(v => new Choice_GPT(v!["id"]!.GetValue<string>(), v["name"]!.GetValue<string>())).ToArray(); UpdateMode_GPT(); }); };
        // Cancels any in-flight token-aware call and stops later status updates.
        Closed += delegate { closed = true; cancellation.Cancel(); };
    }
    /// <summary>
    /// Resets everything derived from the source: feed, design, stops, connections, demand, timings
    /// and the save button.
    /// </summary>
    private void Invalidate_GPT()
    {
        feed = null; design = null; stopChoices = Array.Empty<Choice_GPT>(); ResetConnections_GPT(); save.IsEnabled = false;
        demands.Columns.Clear(); demandRows.Clear(); timingRows.Clear(); status.Text = "Rileggi la fonte per scegliere fermate e domanda.";
    }
    /// <summary>
    /// Clears zonal access, walks and all provenance, and unticks `scope` so the changed connection
    /// setup is confirmed again.
    /// </summary>
    private void ResetConnections_GPT()
    {
        accessRows = null; walkRows = new(); inputSources = new();
        scope.IsChecked = false; ConnectionLabel_GPT();
    }
    /// <summary>
    /// Describes the current connection setup in the `scope` checkbox, stop-based or zonal, with
    /// the row counts.
    /// </summary>
    private void ConnectionLabel_GPT()
    {
        scope.Content = accessRows is null
            ? $"Domanda tra fermate: accesso/egresso nulli · {walkRows.Count} percorsi pedonali espliciti"
            : $"Domanda zonale: {accessRows.Count} accessi zona–fermata · {walkRows.Count} percorsi pedonali espliciti";
    }
    /// <summary>
    /// GTFS with schedules imports cohorts; every other case imports hourly rates. Without access
    /// rows, zones equal the stop ids. It returns a completed Task so it fits `Guard_GPT`, and a
    /// cancelled dialog changes nothing.
    /// </summary>
    private Task ImportTable_GPT(string requested)
    {
        if (stopChoices.Length == 0) throw new InvalidDataException("Leggi prima la fonte dell’offerta.");
        bool map = source.SelectedIndex == 0 && mode.SelectedIndex == 0;
        string kind = requested == "demand" ? map ? "cohorts" : "rates" : requested;
        HashSet<string> stopIds = stopChoices.Select(s => s.Id).ToHashSet();
        HashSet<string> zones = accessRows is null ? stopIds : accessRows.Select(a => a!["zone"]!.GetValue<string>()).ToHashSet();
        TransitCsvWindow_GPT csvWindow = new(project, kind, stopIds, zones) { Owner = this };
        if (csvWindow.ShowDialog() != true) return Task.CompletedTask;
        ApplyTable_GPT(kind, csvWindow.Rows_GPT, csvWindow.Provenance_GPT);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Applies imported rows by kind. Demand replaces the rows outright, access switches to zonal
    /// demand, and walks replace `walkRows`; each then refreshes provenance and the label.
    /// </summary>
    internal void ApplyTable_GPT(string kind, JsonArray rows, JsonObject provenance)
    {
        if (kind is "cohorts" or "rates")
        {
            // Passengers are formatted round-trip with the invariant culture. A cohort departure
            // in seconds becomes HH:mm:ss without wrapping the hours, so 30600 gives 08:30:00 and
            // 90000 gives 25:00:00.
            demandRows = new(rows.Select(r => new DemandRow_GPT
            {
                Origin = r!["origin"]!.GetValue<string>(),
                Destination = r["destination"]!.GetValue<string>(),
                Passengers = r["passengers"]!.GetValue<double>().ToString("R", CultureInfo.InvariantCulture),
                UserClass = r["userClass"]?.GetValue<string>() ?? "default",
                Departure = kind == "cohorts" ? $"{(int)r["departure"]! / 3600:00}:{((int)r["departure"]! / 60) % 60:00}:{((int)r["departure"]!) % 60:00}" : ""
            }));
            // Rebinding is required because `demandRows` is now a new collection object.
            demands.ItemsSource = demandRows;
            // Registers any new user classes, so the categories check at save can find them.
            studyOptions.AddCategories_GPT(demandRows.Select(d => d.UserClass));
        }
        else if (kind == "access") { accessRows = (JsonArray)rows.DeepClone(); DemandColumns_GPT(accessRows.Select(a => a!["zone"]!.GetValue<string>()).Distinct().Select(z => new Choice_GPT(z, z)).ToArray()); inputSources = new(inputSources.Where(s => s!["kind"]!.GetValue<string>() == "walks").Select(s => s!.DeepClone()).ToArray()); scope.IsChecked = false; }
        else { walkRows = (JsonArray)rows.DeepClone(); scope.IsChecked = false; }
        // Removes any earlier entry of this kind and appends a copy of the new provenance.
        inputSources = new(inputSources.Where(s => s!["kind"]!.GetValue<string>() != kind).Select(s => s!.DeepClone()).ToArray());
        inputSources.Add((JsonObject)provenance.DeepClone()); ConnectionLabel_GPT();
        status.Text = $"Importate {rows.Count:N0} righe. {(kind == "access" ? "Inserisci ora la domanda fra le zone importate." : "Controlla valori e unità; le nuove categorie hanno pesi iniziali pari a 1, modificabili nei parametri dei passeggeri.")}";
    }
    /// <summary>
    /// Three states: a plan (frequencies), GTFS schedules, and GTFS frequencies. The supply-only
    /// option exists only for GTFS frequencies. Column 3 is "Partenza", shown only for schedules.
    /// </summary>
    private void UpdateMode_GPT()
    {
        bool frequencies = source.SelectedIndex == 1, schedules = !frequencies && mode.SelectedIndex == 0;
        gtfsPanel.Visibility = frequencies ? Visibility.Collapsed : Visibility.Visible; nativePanel.Visibility = frequencies ? Visibility.Visible : Visibility.Collapsed;
        waiting.Visibility = schedules ? Visibility.Collapsed : Visibility.Visible;
        supplyOnly.Visibility = !frequencies && !schedules ? Visibility.Visible : Visibility.Collapsed;
        bool only = !frequencies && !schedules && supplyOnly.IsChecked == true;
        demands.IsEnabled = !only; scope.IsEnabled = !only;
        save.Content = only ? "Prepara e salva l’offerta" : "Prepara e salva lo studio";
        units.Text = schedules ? "Passeggeri della coorte; partenza obbligatoria nella fascia selezionata, HH:mm:ss." : "Passeggeri/ora: non il totale dell’intera fascia. La partenza della coorte non è utilizzata.";
        if (demands.Columns.Count >= 4) demands.Columns[3].Visibility = schedules ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Disables the whole content while the action runs. Cancellation and errors become status text
    /// unless the window has closed. Afterwards save is enabled only if a feed or a design is
    /// loaded.
    /// </summary>
    private async Task Guard_GPT(Func<Task> action)
    {
        if (busy || closed) return; busy = true; load.IsEnabled = save.IsEnabled = false; source.IsEnabled = false; ((UIElement)Content).IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { if (!closed) status.Text = "Preparazione interrotta."; }
        catch (Exception error) { if (!closed) status.Text = error.Message; }
        finally { busy = false; if (!closed) { ((UIElement)Content).IsEnabled = true; source.IsEnabled = true; load.IsEnabled = true; save.IsEnabled = feed is not null || design is not null; } }
    }
    /// <summary>
    /// Builds the origin and destination combo columns, which store `Choice_GPT.Id` and display
    /// `Name`. It clears existing rows, so callers lose any entered demand, and it then reapplies
    /// the mode to show or hide the departure column.
    /// </summary>
    private void DemandColumns_GPT(Choice_GPT[] stops)
    {
        demands.Columns.Clear(); demandRows.Clear();
        foreach (string name in new[] { "Origin", "Destination" })
            demands.Columns.Add(new DataGridComboBoxColumn { Header = name == "Origin" ? "Origine" : "Destinazione", ItemsSource = stops, DisplayMemberPath = nameof(Choice_GPT.Name), SelectedValuePath = nameof(Choice_GPT.Id), SelectedValueBinding = new System.Windows.Data.Binding(name) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, MinWidth = 200, Width = new(1, DataGridLengthUnitType.Star) });
        demands.Columns.Add(new DataGridTextColumn { Header = "Passeggeri", Binding = new System.Windows.Data.Binding(nameof(DemandRow_GPT.Passengers)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 115 });
        demands.Columns.Add(new DataGridTextColumn { Header = "Partenza", Binding = new System.Windows.Data.Binding(nameof(DemandRow_GPT.Departure)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 115 });
        demands.Columns.Add(new DataGridTextColumn { Header = "Categoria", Binding = new System.Windows.Data.Binding(nameof(DemandRow_GPT.UserClass)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 115 });
        UpdateMode_GPT();
    }
    /// <summary>
    /// GTFS: inspects the archive, resets connections, lists routes after the "all lines" entry and
    /// labels stops as "name · id". Plan: loads the selected version and lists its periods;
    /// selecting index 0 triggers `PopulateDesign_GPT`.
    /// </summary>
    private async Task Load_GPT()
    {
        status.Text = "Lettura della fonte in corso…";
        if (source.SelectedIndex == 0)
        {
            feed = await TransitPreparation_GPT.InspectFeed_GPT(project, file.Text, cancellation.Token);
            ResetConnections_GPT();
            routes.ItemsSource = new[] { new Choice_GPT("", "Tutte le linee") }.Concat(feed.Catalog["routes"]!.AsArray().Select(r => new Choice_GPT(r!["id"]!.GetValue<string>(), r["name"]!.GetValue<string>()))).ToArray();
            routes.SelectedIndex = 0;
            stopChoices = feed.Catalog["stops"]!.AsArray().Select(s => new Choice_GPT(s!["id"]!.GetValue<string>(), s["name"]!.GetValue<string>() + " · " + s["id"]!.GetValue<string>())).ToArray();
            DemandColumns_GPT(stopChoices); status.Text = $"Feed letto: {feed.Catalog["routes"]!.AsArray().Count} linee, {feed.Catalog["stops"]!.AsArray().Count} fermate. Completa giorno, fascia, capacità e domanda.";
        }
        else
        {
            if (versions.SelectedItem is not Choice_GPT version) throw new InvalidDataException("Scegli una versione salvata del piano.");
            design = await TransitPreparation_GPT.Design_GPT(project, version.Id);
            periods.ItemsSource = design["plan"]!["periods"]!.AsArray().Select(p => new Choice_GPT(p!["id"]!.GetValue<string>(), $"{p["id"]} · {p["startMinute"]}–{p["endMinute"]} minuti dal giorno di servizio")).ToArray();
            periods.SelectedIndex = 0;
            status.Text = "Piano letto: completa tempi dei tratti e domanda tra le fermate attive.";
        }
    }
    /// <summary>
    /// Keeps only the patterns with a positive frequency in the chosen period and adds one timing
    /// row per consecutive stop pair, so a pattern with 4 stops yields 3 rows. The distinct stops
    /// of those patterns become the demand choices.
    /// </summary>
    private void PopulateDesign_GPT()
    {
        timingRows.Clear(); if (design is null || periods.SelectedItem is not Choice_GPT period) return;
        // The active stops change with the period, so any zonal access or walks loaded earlier are
        // discarded.
        ResetConnections_GPT();
        var patterns = design["plan"]!["patterns"]!.AsArray().Where(p => p!["frequencies"]![period.Id]!.GetValue<double>() > 0).ToArray();
        foreach (var pattern in patterns)
        {
            var stops = pattern!["stopIds"]!.AsArray();
            for (int index = 1; index < stops.Count; index += 1) timingRows.Add(new() { Pattern = pattern["id"]!.GetValue<string>(), Label = $"{pattern["name"]} · {pattern["runningMinutes"]} min", Segment = $"{stops[index - 1]} → {stops[index]}" });
        }
        stopChoices = patterns.SelectMany(p => p!["stopIds"]!.AsArray()).Select(s => s!.GetValue<string>()).Distinct().Select(s => new Choice_GPT(s, s)).ToArray();
        DemandColumns_GPT(stopChoices);
    }
    private async Task Save_GPT()
    {
        // Commits cells still being edited, so typed values reach the row objects before they are
        // read.
        demands.CommitEdit(DataGridEditingUnit.Cell, true); demands.CommitEdit(DataGridEditingUnit.Row, true);
        timings.CommitEdit(DataGridEditingUnit.Cell, true); timings.CommitEdit(DataGridEditingUnit.Row, true);
        // Same three-state classification as `UpdateMode_GPT`, recomputed here from the current
        // controls.
        bool frequencies = source.SelectedIndex == 1, schedules = !frequencies && mode.SelectedIndex == 0;
        bool onlySupply = !frequencies && !schedules && supplyOnly.IsChecked == true;
        // Requires the scope confirmation unless only the supply is prepared, and the
        // exponential-wait confirmation whenever the method is not schedules.
        if ((!onlySupply && scope.IsChecked != true) || (!schedules && waiting.IsChecked != true)) throw new InvalidDataException("Conferma l’ambito della domanda e, per le frequenze, l’ipotesi di attesa.");
        if (string.IsNullOrWhiteSpace(evidence.Text)) throw new InvalidDataException("Descrivi fonti e ipotesi dello studio.");
        if (!onlySupply && demandRows.Count == 0) throw new InvalidDataException("Aggiungi almeno una relazione di domanda.");
        // `users` comes from the study options and supplies the valid category ids; the same array
        // is later sent as "users".
        JsonArray demand = new(); var users = studyOptions.Users_GPT();
        HashSet<string> categories = users.Select(u => u!["id"]!.GetValue<string>()).ToHashSet();
        // With supply only, no rows are read and `demand` stays empty.
        foreach (DemandRow_GPT row in onlySupply ? Enumerable.Empty<DemandRow_GPT>() : demandRows)
        {
            if (!categories.Contains(row.UserClass)) throw new InvalidDataException("La domanda usa una categoria non definita nei parametri dei passeggeri.");
            if (string.IsNullOrWhiteSpace(row.Origin) || string.IsNullOrWhiteSpace(row.Destination)) throw new InvalidDataException("Scegli origine e destinazione per ogni riga di domanda.");
            // The plan source stores hourly rates under "passengersPerHour"; both GTFS methods use
            // "passengers".
            var entry = new JsonObject { ["origin"] = row.Origin, ["destination"] = row.Destination, [frequencies ? "passengersPerHour" : "passengers"] = TransitPreparation_GPT.Number_GPT(row.Passengers, "Domanda", false) };
            // GTFS schedules parse the departure, GTFS frequencies send 0, and the plan source
            // omits the field.
            if (!frequencies) entry["departure"] = schedules ? TransitPreparation_GPT.Seconds_GPT(row.Departure) : 0;
            // "userClass" is set after `Add`, but the object is shared by reference, so it is
            // still part of the array.
            demand.Add(entry); entry["userClass"] = row.UserClass;
        }
        double seconds = TransitPreparation_GPT.Number_GPT(transfer.Text, "Tempo di cambio/discesa", true);
        double maxIterations = TransitPreparation_GPT.Number_GPT(iterations.Text, "Iterazioni", false);
        // Transfer seconds and iterations must be whole and fit in an int; 60.5 is rejected, and
        // so is any value above `int.MaxValue`.
        if (seconds != Math.Truncate(seconds) || seconds > int.MaxValue || maxIterations != Math.Truncate(maxIterations) || maxIterations > int.MaxValue) throw new InvalidDataException("Secondi e iterazioni devono essere interi nel campo ammesso.");
        JsonObject controls = new() { ["maximumIterations"] = (int)maxIterations, ["tolerance"] = TransitPreparation_GPT.Number_GPT(tolerance.Text, "Tolleranza", false) };
        status.Text = "Preparazione e verifica dello studio…";
        if (frequencies)
        {
            if (design is null || periods.SelectedItem is not Choice_GPT period) throw new InvalidDataException("Rileggi il piano.");
            JsonArray times = new();
            // Groups the timing rows per pattern; the seconds keep row order, which follows the
            // pattern's stop order from `PopulateDesign_GPT`.
            foreach (var group in timingRows.GroupBy(t => t.Pattern))
                times.Add(new JsonObject { ["patternId"] = group.Key, ["segmentSeconds"] = JsonSerializer.SerializeToNode(group.Select(t => TransitPreparation_GPT.Number_GPT(t.Seconds, "Tempo del tratto", true))), ["evidence"] = evidence.Text });
            BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(project);
            JsonObject request = TransitPreparation_GPT.NativeRequest_GPT(identity, design, period.Id, times, demand, seconds, evidence.Text, accessRows, walkRows);
            request["controls"] = controls;
            // A copy of the provenance goes into the request, so later edits in the window do not
            // alter it.
            request["provenance"]!["inputSources"] = inputSources.DeepClone();
            studyOptions.Capacities_GPT(request, true);
            request["users"] = users;
            string path = await TransitPreparation_GPT.Save_GPT(identity, request, cancellation.Token, false);
            PreparedPath_GPT = path;
        }
        else
        {
            if (feed is null || date.SelectedDate is null) throw new InvalidDataException("Leggi il feed e scegli il giorno di servizio.");
            if (TransitPreparation_GPT.Seconds_GPT(end.Text) <= TransitPreparation_GPT.Seconds_GPT(start.Text)) throw new InvalidDataException("La fine della fascia deve seguire l’inizio.");
            // The service date is always written as yyyy-MM-dd in the invariant culture;
            // "waitingAssumption" is sent as "exponential" for both methods.
            JsonObject request = new() { ["mode"] = schedules ? "schedule" : "frequency", ["serviceDate"] = date.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["periodStart"] = start.Text, ["periodEnd"] = end.Text, ["vehicleCapacity"] = TransitPreparation_GPT.Number_GPT(capacity.Text, "Capacità", false), ["transferSeconds"] = (int)seconds, ["waitingAssumption"] = "exponential", ["demand"] = demand, ["qualification"] = evidence.Text, ["controls"] = controls };
            request["rebuildShapesOnReferenceNetwork"] = rebuildShapes.IsChecked == true;
            if (onlySupply) request["supplyOnly"] = true;
            // "access" is added only when demand is prepared and zonal access exists. "walks" and
            // "inputSources" are always written, and with supply only the provenance is cut down
            // to walks.
            if (!onlySupply && accessRows is not null) request["access"] = (JsonArray)accessRows.DeepClone(); request["walks"] = (JsonArray)walkRows.DeepClone(); request["inputSources"] = onlySupply ? new JsonArray(inputSources.Where(s => s!["kind"]!.GetValue<string>() == "walks").Select(s => s!.DeepClone()).ToArray()) : (JsonArray)inputSources.DeepClone();
            // No selection fails, as does "all" combined with specific lines. "All" alone sends no
            // "routeIds"; otherwise the chosen ids are sent.
            string[] selected = routes.SelectedItems.Cast<Choice_GPT>().Select(r => r.Id).ToArray(); if (selected.Length == 0 || (selected.Length > 1 && selected.Contains(""))) throw new InvalidDataException("Scegli Tutte le linee oppure un gruppo di linee, senza combinare le due opzioni."); if (!selected.Contains("")) request["routeIds"] = JsonSerializer.SerializeToNode(selected);
            request["users"] = users; studyOptions.Capacities_GPT(request, false);
            PreparedPath_GPT = await TransitPreparation_GPT.PrepareFeed_GPT(project, feed, request, cancellation.Token);
        }
        // The dialog result can only be set while the window is open.
        if (!closed) DialogResult = true;
    }
    /// <summary>
    /// Adds a wrapped caption above the control and gives the control a minimum height of 28.
    /// </summary>
    private static void Label(Panel target, string label, Control control)
    { target.Children.Add(new TextBlock { Text = label, Margin = new(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap }); control.MinHeight = 28; target.Children.Add(control); }
    /// <summary>
    /// `ToString` returns `Name`, so lists and combo boxes display the name while bindings use
    /// `Id`.
    /// </summary>
    internal sealed record Choice_GPT(string Id, string Name) { public override string ToString() => Name; }
    /// <summary>
    /// Keeps the user's raw text in every field; numbers and times are parsed only in `Save_GPT`.
    /// </summary>
    internal sealed class DemandRow_GPT
    {
        public string Origin { get; set; } = ""; public string Destination { get; set; } = "";
        public string Passengers { get; set; } = "";
        public string Departure { get; set; } = "";
        public string UserClass { get; set; } = "default";
    }
    /// <summary>
    /// `Pattern` groups the rows per pattern at save; `Seconds` holds raw text parsed per segment.
    /// </summary>
    internal sealed class TimingRow_GPT
    {
        public string Pattern { get; set; } = ""; public string Label { get; set; } = ""; public string Segment { get; set; } = ""; public string Seconds { get; set; } = "";
    }
}

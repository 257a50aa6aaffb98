using System.Buffers;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using StaticMultimodal.Studio;

namespace BrasaRix.Desktop;

internal sealed partial class MatrixStudioWindow : LabWindow
{
    /// <summary>
    /// Inventory grid; its ItemsSource is replaced by a fresh DemandMatrixItem array on each
    /// refresh, and its selection drives the Edit matrix button.
    /// </summary>
    private readonly DataGrid _demandMatrices;
    private readonly TextBlock _matrixInventoryStatus;
    /// <summary>
    /// Editor content captured from the workspace before the inventory surface is installed;
    /// SelectMatrixPage puts it back when the editor page is chosen.
    /// </summary>
    private UIElement? _matrixEditorSurface;
    private UIElement? _matrixInventorySurface;
    /// <summary>
    /// Snapshot of the workspace controls that existed before the inventory panel was added; they
    /// are hidden on the inventory and compute pages.
    /// </summary>
    private UIElement[] _matrixEditorControls = [];
    private StackPanel? _matrixInventoryControls;
    private Button? _matrixInventoryTab, _matrixEditorTab, _openInventoryMatrix;
    /// <summary>
    /// Generation counter for inventory refreshes: each refresh takes the next number and drops its
    /// result if another refresh or the window's Closed handler has incremented it since.
    /// </summary>
    private int _matrixInventoryRequest;
    internal readonly ContentControl DemandBrowserHost;
    private Action? demandPresentationChanged;
    private Button? demandMethodTab;
    /// <summary>
    /// Awaited before a matrix is opened or created, so those operations wait until this source is
    /// completed.
    /// </summary>
    private readonly TaskCompletionSource _catalogReady = new();
    /// <summary>
    /// Pending cell values keyed by (origin zone id, destination zone id); the cell-edit handler
    /// refuses new keys once 10000 are held.
    /// </summary>
    private readonly Dictionary<(string, string), double> _matrixEdits = new();
    /// <summary>
    /// Non-null exactly while a matrix is in edit mode; its ProjectId and Revision are sent with
    /// save and prepare commands so the command can detect a changed project.
    /// </summary>
    private ModelDemand.Snapshot? _matrixEditSnapshot;
    private string? _matrixEditId;
    /// <summary>
    /// Set when the edited model matrix has no nativeMatrix link; then CurrentRunId becomes null
    /// and loads go through LoadInlineMatrixWindowAsync instead of MatrixStore.
    /// </summary>
    private string? _inlineMatrixId;
    private MatrixStoreLayer? _inlineLayer;
    private Button? _beginMatrixEdit, _saveMatrixEdit, _discardMatrixEdit, _prepareMatrix;
    private bool _matrixBusy;
    /// <summary>
    /// True from PreparingCellForEdit until the edit commits or is cancelled; while true, saving is
    /// enabled and New matrix is disabled.
    /// </summary>
    private bool _matrixCellEditing;
    /// <summary>
    /// Marks a matrix that exists only in _matrixEditSnapshot; it can be saved with no edited cells
    /// and is skipped when streaming stored cells.
    /// </summary>
    private bool _newMatrix;
    private Func<string, long, Task>? _matrixSaved;
    private Button? _newMatrixCommand;
    /// <summary>
    /// Window size: at most 36 origin rows and 20 destination columns are fetched and rendered per
    /// load.
    /// </summary>
    internal const int PageRows = 36;
    internal const int PageColumns = 20;
    private string _projectPath;
    private Action<string, string>? _selectZones;
    private readonly ComboBox _runs, _layers;
    private readonly TextBox _search;
    private readonly CheckBox _heat;
    private readonly TextBlock _summary, _range, _status, _selection, _empty;
    private readonly ProgressBar _progress;
    private readonly DataGrid _grid;
    private readonly Button _previousRows, _nextRows, _previousColumns, _nextColumns, _showOnMap;
    /// <summary>
    /// Cancellation source of the latest window or catalog load; BeginRequest cancels and replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Incremented by every BeginRequest; IsCurrent compares against it to ignore results and
    /// errors from superseded loads.
    /// </summary>
    private int _requestVersion;
    private bool _closed;
    /// <summary>
    /// Raised while run and layer combo selections are changed in code, so those changes can be
    /// told apart from user selections.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Offsets into the filtered zone list for the first shown origin and destination; reset to 0
    /// on search, layer or catalog changes.
    /// </summary>
    private int _rowStart;
    private int _columnStart;
    /// <summary>
    /// Trimmed search text of the last applied search, kept apart from the live text box so paging
    /// reuses the same filter.
    /// </summary>
    private string _appliedSearch = "";
    /// <summary>
    /// Last loaded window, used for paging limits, selection lookup and edit comparison; null while
    /// the grid is cleared.
    /// </summary>
    private MatrixStoreWindow? _window;

    /// <summary>
    /// One inventory row; Editable is true only when the matrix reports no demandError and its unit
    /// is hourly or daily.
    /// </summary>
    private sealed record DemandMatrixItem(
        string Id,
        string Name,
        string Unit,
        double Total,
        string Diagnostic,
        bool Editable);

    /// <summary>
    /// Combo item for a published run; ToString supplies the displayed caption.
    /// </summary>
    private sealed record RunItem(MatrixStoreRun Run)
    {
        public override string ToString()
        {
            // When the run report has transportMethods.scenario, the caption leads with the
            // scenario and the first eight characters of the run id, e.g. "Base · 1,200 zones ·
            // revision 4 · 3f2a9c1b".
            if (Run.Report?.TryGetProperty("transportMethods", out var method) == true &&
                method.TryGetProperty("scenario", out var scenario))
                return $"{scenario.GetString()} · {Run.ZoneCount:N0} zones · revision {Run.SourceRevision} · {Run.RunId[..8]}";
            // Without a scenario the full run id is shown.
            return $"{Run.RunId} · {Run.ZoneCount:N0} zones · revision {Run.SourceRevision}";
        }
    }

    private sealed record LayerItem(MatrixStoreLayer Layer)
    {
        /// <summary>
        /// Caption such as "Cars [vehicles/hour]".
        /// </summary>
        public override string ToString() => Layer.Name + " [" + Layer.Unit + "]";
    }

    /// <summary>
    /// One grid row: the origin axis, its preformatted margin and one ViewCell per window column,
    /// in the same order as the window's Columns.
    /// </summary>
    private sealed record ViewRow(
        MatrixStoreAxis Axis,
        string MarginText,
        string MarginDescription,
        IReadOnlyList<ViewCell> Cells)
    {
        /// <summary>
        /// Shows the id once when label and id match, e.g. "Z1", otherwise "Centre [Z1]".
        /// </summary>
        public string OriginText => Axis.Label == Axis.Id ? Axis.Id : Axis.Label + " [" + Axis.Id + "]";

        public string OriginDescription =>
            "Origin: " + Axis.Label +
            "\nID: " + Axis.Id;
    }

    /// <summary>
    /// Display state of one matrix cell; it raises PropertyChanged so an edited value appears
    /// without rebuilding the grid.
    /// </summary>
    private sealed class ViewCell(string text, string description, Brush background, double? value = null)
        : INotifyPropertyChanged
    {
        public string Text { get; private set; } = text;
        public string Description { get; private set; } = description;
        public Brush Background { get; private set; } = background;
        public double? Value { get; private set; } = value;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores the committed value, reformats the text and full-precision tooltip, and switches
        /// to a fixed highlight colour; only Text, Description and Background raise change
        /// notifications, because those are the bound properties.
        /// </summary>
        internal void Update(double number, string unit)
        {
            Value = number;
            Text = Number(number);
            Description = number.ToString("G17", CultureInfo.CurrentCulture) + " " + unit;
            Background = FrozenBrush(255, 244, 226);
            foreach (var name in new[] { nameof(Text), nameof(Description), nameof(Background) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Builds the inventory page next to the existing editor and replaces the workspace menu with
    /// the Demand matrices and Editor tabs.
    /// </summary>
    private void InitializeMatrixInventory()
    {
        var workspace = LabWorkspace.Get(this);
        // The editor surface and controls have to be captured before the inventory panel is added,
        // otherwise SelectMatrixPage would treat the inventory panel as an editor control.
        _matrixEditorSurface = (UIElement?)workspace.Visual.Content;
        _matrixEditorControls = workspace.Controls.Children.Cast<UIElement>().ToArray();

        // Removes every menu button except the one tagged "lab-back"; ToArray copies the list
        // first so removal does not change the collection being enumerated.
        foreach (var button in workspace.Menu.Children.OfType<Button>()
                     .Where(b => !Equals(b.Tag, "lab-back"))
                     .ToArray())
            workspace.Menu.Children.Remove(button);
        _matrixInventoryTab = workspace.AddMenu("Demand matrices", () => SelectMatrixPage("matrices"));
        _matrixEditorTab = workspace.AddMenu("Editor", () => SelectMatrixPage("editor"));
        LabNavigation.SetIcon(_matrixInventoryTab, "\uE8FD");
        LabNavigation.SetIcon(_matrixEditorTab, "\uE70F");

        _matrixInventoryControls = new StackPanel();
        var inventoryActions = new StackPanel();
        inventoryActions.Children.Add(new TextBlock
        {
            Text = "Demand matrices",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        _openInventoryMatrix = Button("Edit matrix", OpenInventoryMatrixAsync);
        inventoryActions.Children.Add(_openInventoryMatrix);
        // The editor's status line is not visible on the inventory page, so a changed message from
        // creating a matrix is copied to the inventory status.
        inventoryActions.Children.Add(Button("New matrix", async () =>
        {
            var previous = _status.Text;
            await RequestNewMatrixAsync();
            if (MatrixPage == "matrices" && _status.Text != previous)
                _matrixInventoryStatus.Text = _status.Text;
        }));
        inventoryActions.Children.Add(Button("Refresh", RefreshDemandInventoryAsync));
        var inventoryCard = new Border { Child = inventoryActions, Padding = new Thickness(12), CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1) };
        inventoryCard.SetResourceReference(Border.BackgroundProperty, "StudioCard");
        inventoryCard.SetResourceReference(Border.BorderBrushProperty, "StudioRule");
        _matrixInventoryControls.Children.Add(inventoryCard);
        workspace.Controls.Children.Add(_matrixInventoryControls);

        var inventory = new DockPanel();
        inventory.SetResourceReference(Panel.BackgroundProperty, "StudioPaper");
        _matrixInventoryStatus.SetResourceReference(TextBlock.ForegroundProperty, "StudioInk");
        _demandMatrices.SetResourceReference(Control.BorderBrushProperty, "StudioRule");
        _demandMatrices.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "StudioRule");
        _demandMatrices.SetResourceReference(DataGrid.VerticalGridLinesBrushProperty, "StudioRule");
        var inventoryHeaderStyle = new Style(typeof(DataGridColumnHeader));
        inventoryHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("StudioPanel")));
        inventoryHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("StudioInk")));
        inventoryHeaderStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7)));
        _demandMatrices.ColumnHeaderStyle = inventoryHeaderStyle;
        DockPanel.SetDock(_matrixInventoryStatus, Dock.Bottom);
        inventory.Children.Add(_matrixInventoryStatus);
        inventory.Children.Add(_demandMatrices);
        _matrixInventorySurface = inventory;
        // One star-sized text column per inventory field; the tuple gives header, binding path and
        // relative width.
        foreach (var (header, path, width) in new[]
        {
            ("Name", nameof(DemandMatrixItem.Name), 3d),
            ("Matrix identifier", nameof(DemandMatrixItem.Id), 2d),
            ("Unit", nameof(DemandMatrixItem.Unit), 1d),
            ("Total", nameof(DemandMatrixItem.Total), 1d)
        })
        {
            var binding = new Binding(path);
            // Totals are shown with three decimals, e.g. 1234.5 as "1,234.500" in an English
            // culture.
            if (path == nameof(DemandMatrixItem.Total)) binding.StringFormat = "N3";
            var style = new Style(typeof(TextBlock));
            // Each cell's tooltip repeats its bound value, so text cut off by the column width can
            // still be read.
            style.Setters.Add(new Setter(ToolTipProperty, new Binding(path)));
            _demandMatrices.Columns.Add(new StudioTextColumn
            {
                Header = header,
                Binding = binding,
                ElementStyle = style,
                Width = new DataGridLength(width, DataGridLengthUnitType.Star),
                MinWidth = path == nameof(DemandMatrixItem.Unit) ? 140 : 90
            });
        }
        AutomationProperties.SetName(_demandMatrices, "Demand matrices");
        _demandMatrices.SelectionChanged += (_, _) => UpdateInventorySelection();
        // A double click opens the matrix only when it lands inside a row, not on a header or
        // empty grid space.
        _demandMatrices.MouseDoubleClick += async (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(_demandMatrices, source) is DataGridRow)
                await OpenInventoryMatrixAsync();
        };
        _demandMatrices.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await OpenInventoryMatrixAsync();
            }
        };
        // The first inventory load waits for Loaded, because SelectMatrixPage only refreshes once
        // the window is loaded.
        Loaded += async (_, _) => await RefreshDemandInventoryAsync();
        // Incrementing the counter on close makes any refresh still in flight discard its result.
        Closed += (_, _) => _matrixInventoryRequest++;
        // Re-applies the localized tab captions and row count; subscribed to language changes
        // below and unsubscribed on close.
        void UpdateInventoryCaption()
        {
            _matrixInventoryTab!.Content = StudioLocalization.Text("Demand matrices");
            _matrixEditorTab!.Content = StudioLocalization.Text("Editor");
            _matrixInventoryStatus.Text = StudioLocalization.Format(
                "Available demand matrices: {0}", _demandMatrices.Items.Count);
        }
        StudioLocalization.LanguageChanged += UpdateInventoryCaption;
        Closed += (_, _) => StudioLocalization.LanguageChanged -= UpdateInventoryCaption;
        UpdateInventoryCaption();

        SelectMatrixPage("matrices");
    }

    internal string? MatrixPage { get; private set; }

    /// <summary>
    /// Switches between "matrices", "editor" and "compute"; "compute" is honoured only after
    /// ConfigureDemandGeneration has added its tab, and any other unknown value falls back to
    /// "matrices", e.g. "compute" before configuration shows the inventory.
    /// </summary>
    internal void SelectMatrixPage(string page)
    {
        if (_matrixInventorySurface is null) return;
        var compute = page == "compute" && demandMethodTab is not null;
        var inventory = !compute && page != "editor";
        MatrixPage = compute ? "compute" : inventory ? "matrices" : "editor";
        var workspace = LabWorkspace.Get(this);
        workspace.ClosePage();
        workspace.Secondary.Visibility = Visibility.Collapsed;
        workspace.Visual.Content = compute ? DemandBrowserHost :
            inventory ? _matrixInventorySurface : _matrixEditorSurface;
        // The first body column gets 310 pixels, and 0 on the compute page so the demand browser
        // can use the full width.
        workspace.Body.ColumnDefinitions[0].Width = new GridLength(compute ? 0 : 310);
        workspace.Controls.Visibility = compute
            ? Visibility.Collapsed : Visibility.Visible;
        workspace.Secondary.Visibility = compute ? Visibility.Visible : Visibility.Collapsed;
        // Editor controls are visible only on the editor page, while the inventory panel is
        // visible only on the inventory page.
        foreach (var control in _matrixEditorControls)
            control.Visibility = inventory || compute
                ? Visibility.Collapsed : Visibility.Visible;
        _matrixInventoryControls!.Visibility = inventory ? Visibility.Visible : Visibility.Collapsed;
        LabNavigation.SetIsCurrent(_matrixInventoryTab, inventory);
        LabNavigation.SetIsCurrent(_matrixEditorTab, !inventory && !compute);
        if (demandMethodTab is not null)
            LabNavigation.SetIsCurrent(demandMethodTab, compute);
        // Tells the demand generation page that the presentation changed, so it can react to being
        // shown or hidden.
        demandPresentationChanged?.Invoke();
        UpdateInventorySelection();
        // Each return to the inventory page reloads the list once the window is loaded; the
        // refresh is not awaited.
        if (inventory && IsLoaded) _ = RefreshDemandInventoryAsync();
    }

    /// <summary>
    /// Edit matrix is enabled only when no matrix operation is running and the selected row is
    /// editable.
    /// </summary>
    private void UpdateInventorySelection()
    {
        if (_openInventoryMatrix is not null)
            _openInventoryMatrix.IsEnabled = !_matrixBusy
                && _demandMatrices.SelectedItem is DemandMatrixItem { Editable: true };
    }

    /// <summary>
    /// Reloads the demand snapshot and rebuilds the inventory rows; the request number and project
    /// path are captured first so the result is dropped if the window closed, a newer refresh
    /// started or the project changed meanwhile.
    /// </summary>
    internal async Task RefreshDemandInventoryAsync()
    {
        if (_matrixInventorySurface is null || _closed) return;
        var request = ++_matrixInventoryRequest;
        var path = _projectPath;
        try
        {
            var snapshot = await ModelDemand.LoadAsync(path);
            if (_closed || request != _matrixInventoryRequest || path != _projectPath) return;
            var selected = (_demandMatrices.SelectedItem as DemandMatrixItem)?.Id;
            // Each matrix entry becomes a row whose name falls back to its key, and whose
            // editability follows from its diagnostic and unit.
            var rows = snapshot.Matrices.Select(pair =>
            {
                var matrix = pair.Value!.AsObject();
                var unit = ModelDemand.Text(matrix, "unit");
                var diagnostic = ModelDemand.Text(matrix, "demandError");
                return new DemandMatrixItem(
                    pair.Key,
                    ModelDemand.Text(matrix, "name", pair.Key),
                    unit,
                    ModelDemand.Number(matrix, "total"),
                    diagnostic,
                    diagnostic.Length == 0 && (ModelDemand.IsHourly(unit) || ModelDemand.IsDaily(unit)));
            }).ToArray();
            _demandMatrices.ItemsSource = rows;
            // Keeps the previously selected matrix selected by id, otherwise selects the first
            // row, or nothing when the list is empty.
            _demandMatrices.SelectedItem = rows.FirstOrDefault(row => row.Id == selected) ?? rows.FirstOrDefault();
            _matrixInventoryStatus.Text = StudioLocalization.Format("Available demand matrices: {0}", rows.Length);
            UpdateInventorySelection();
        }
        catch (Exception error)
        {
            // Failures are reported only by the latest refresh of an open window.
            if (request == _matrixInventoryRequest && !_closed)
                _matrixInventoryStatus.Text = StudioLocalization.Text(error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Opens the selected inventory row in the editor; non-editable rows show their diagnostic or a
    /// generic hint instead, and failures go to the inventory status.
    /// </summary>
    private async Task OpenInventoryMatrixAsync()
    {
        if (_matrixBusy || _demandMatrices.SelectedItem is not DemandMatrixItem matrix) return;
        if (!matrix.Editable)
        {
            _matrixInventoryStatus.Text = StudioLocalization.Text(
                matrix.Diagnostic.Length > 0
                    ? matrix.Diagnostic
                    : "Choose a demand matrix in Matrix Editor before editing cells.");
            return;
        }
        try { await OpenModelMatrixAsync(matrix.Id); }
        catch (Exception error) { _matrixInventoryStatus.Text = StudioLocalization.Text(error.GetBaseException().Message); }
    }

    internal string ProjectPathForDemand => _projectPath;
    internal string DemandProcedure { get; private set; } = "models";
    private readonly List<Button> demandProcedureTabs = [];

    /// <summary>
    /// Adds the Compute demand menu tab and two procedure tabs to the secondary bar; the callback
    /// runs on procedure change, host visibility change and window close.
    /// </summary>
    internal void ConfigureDemandGeneration(Action changed)
    {
        demandPresentationChanged = changed;
        var workspace = LabWorkspace.Get(this);
        demandMethodTab = workspace.AddMenu("Compute demand", () => SelectMatrixPage("compute"));
        LabNavigation.SetIcon(demandMethodTab, "\uE716");
        foreach (var (key, caption) in new[] { ("models", "Compute demand"), ("osm", "Build demand from OSM") })
        {
            var tab = new Button { Content = StudioLocalization.Text(caption), Tag = key, Margin = new Thickness(0, 0, 6, 0) };
            // A procedure tab records its key as DemandProcedure, refreshes which tab is marked
            // current and notifies the caller.
            tab.Click += (_, _) => { DemandProcedure = key; UpdateDemandProcedureTabs(); changed(); };
            workspace.Secondary.Children.Add(tab);
            demandProcedureTabs.Add(tab);
        }
        void UpdateDemandCaptions()
        {
            demandMethodTab!.Content = StudioLocalization.Text("Compute demand");
            // Indexes 0 and 1 follow the order of the tuple array above: "models" and then "osm".
            demandProcedureTabs[0].Content = StudioLocalization.Text("Compute demand");
            demandProcedureTabs[1].Content = StudioLocalization.Text("Build demand from OSM");
        }
        StudioLocalization.LanguageChanged += UpdateDemandCaptions;
        DemandBrowserHost.IsVisibleChanged += (_, _) => changed();
        Closed += (_, _) => { StudioLocalization.LanguageChanged -= UpdateDemandCaptions; changed(); };
        UpdateDemandCaptions();
        UpdateDemandProcedureTabs();
    }

    /// <summary>
    /// Marks as current the procedure tab whose Tag equals DemandProcedure.
    /// </summary>
    private void UpdateDemandProcedureTabs()
    {
        foreach (var tab in demandProcedureTabs)
            LabNavigation.SetIsCurrent(tab, Equals(tab.Tag, DemandProcedure));
    }

    internal int PendingMatrixCellCount => _matrixEdits.Count;
    internal string? EditingMatrixId => _matrixEditId;

    /// <summary>
    /// Creates the editor commands and wires the grid editing events and the close guard; saved is
    /// called with the project path and the committed revision after a save or prepare.
    /// </summary>
    private void InitializeMatrixEditing(Func<string, long, Task> saved)
    {
        _matrixSaved = saved;
        _beginMatrixEdit = Button("Edit matrix", async () =>
        {
            try { await BeginSelectedMatrixEditingAsync(); }
            catch (Exception error) { _status.Text = StudioLocalization.Text(error.GetBaseException().Message); }
        });
        _saveMatrixEdit = Button("Save matrix", SaveMatrixEditsAsync);
        _discardMatrixEdit = Button("Discard matrix edits", async () =>
        {
            // Discarding drops all pending state and reloads the catalog, which also resets the
            // grid to stored values.
            ClearMatrixEditing();
            await RefreshCatalogAsync();
        });
        _prepareMatrix = Button("Prepare hourly vehicle matrix", PrepareSelectedMatrixAsync);
        _newMatrixCommand = Button("New matrix", RequestNewMatrixAsync);
        ModuleHeader.AddCommands(this,
            _newMatrixCommand, _beginMatrixEdit, _saveMatrixEdit, _discardMatrixEdit, _prepareMatrix);
        _grid.BeginningEdit += (_, e) =>
        {
            // Cells can be edited only in edit mode while idle, and never in the frozen origin or
            // total columns.
            if (_matrixEditSnapshot is null || _matrixBusy || e.Column.DisplayIndex < _grid.FrozenColumnCount)
                e.Cancel = true;
        };
        _grid.PreparingCellForEdit += (_, e) =>
        {
            // Fills the editor with the stored value at full G17 precision rather than the rounded
            // display text; the cell index is the display index minus the frozen columns, e.g.
            // display index 3 with 2 frozen columns gives cell 1.
            if (MatrixCellInput(e.EditingElement) is { } input && e.Row.Item is ViewRow view)
            {
                _matrixCellEditing = true;
                UpdateMatrixEditActions(false);
                var index = e.Column.DisplayIndex - _grid.FrozenColumnCount;
                input.Text = view.Cells[index].Value?.ToString("G17", CultureInfo.CurrentCulture) ?? "";
                input.SelectAll();
            }
        };
        _grid.CellEditEnding += (_, e) =>
        {
            // Cancelled edits only clear the editing flag; pending values stay untouched.
            if (e.EditAction != DataGridEditAction.Commit) { _matrixCellEditing = false; return; }
            if (MatrixCellInput(e.EditingElement) is not { } input ||
                e.Row.Item is not ViewRow view ||
                _window is null)
                return;
            var index = e.Column.DisplayIndex - _grid.FrozenColumnCount;
            if (index < 0 || index >= _window.Columns.Count) return;
            // Accepts current-culture or invariant numbers that are finite and non-negative;
            // cancelling the commit keeps the editor open for correction.
            if (!TryMatrixNumber(input.Text, out var number) || !double.IsFinite(number) || number < 0)
            {
                e.Cancel = true;
                _status.Text = StudioLocalization.Text("Check the demand values.");
                return;
            }
            // Once 10000 distinct cells are pending, only cells that are already pending can be
            // changed.
            if (_matrixEdits.Count >= 10000 &&
                !_matrixEdits.ContainsKey((view.Axis.Id, _window.Columns[index].Id)))
            {
                e.Cancel = true;
                _status.Text = StudioLocalization.Text("Save the current matrix edits before adding more cells.");
                return;
            }
            _matrixCellEditing = false;
            // Records the value and updates the visible cell in place, so no reload is needed
            // before saving.
            RecordMatrixCell(view.Axis.Id, _window.Columns[index].Id, number);
            view.Cells[index].Update(number, SelectedLayer!.Unit);
            UpdateMatrixEditActions(false);
            _status.Text = StudioLocalization.Format(
                "Unsaved matrix cells: {0}. Save to update totals.", _matrixEdits.Count);
        };
        // Closing is blocked while an operation is running, and asks for confirmation while edits,
        // an open cell editor or an unsaved new matrix exist.
        Closing += (_, e) =>
        {
            if (_matrixBusy) { e.Cancel = true; return; }
            if ((_matrixEdits.Count > 0 || _matrixCellEditing || _newMatrix) &&
                MessageBox.Show(DialogOwner, StudioLocalization.Text("Discard unsaved matrix changes?"),
                    StudioLocalization.Text("Matrix Editor"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        UpdateMatrixEditActions(false);
    }

    /// <summary>
    /// Editing template for window column index: a right-aligned TextBox bound one-way to the cell
    /// text, which PreparingCellForEdit then replaces with the full-precision value.
    /// </summary>
    private static DataTemplate MatrixCellEditingTemplate(int index)
    {
        var input = new FrameworkElementFactory(typeof(TextBox));
        input.SetBinding(TextBox.TextProperty, new Binding($"Cells[{index}].Text") { Mode = BindingMode.OneWay });
        input.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
        return new DataTemplate { VisualTree = input };
    }

    /// <summary>
    /// Finds the first TextBox depth-first inside an editing element; ApplyTemplate is called so
    /// templated children exist before they are searched.
    /// </summary>
    private static TextBox? MatrixCellInput(DependencyObject element)
    {
        if (element is TextBox direct) return direct;
        (element as FrameworkElement)?.ApplyTemplate();
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
            if (MatrixCellInput(VisualTreeHelper.GetChild(element, index)) is { } nested)
                return nested;
        return null;
    }

    /// <summary>
    /// Overlays a pending edit on a loaded cell, giving an edited 0 the status "zero" and any other
    /// value "value", so pending edits survive paging and re-rendering.
    /// </summary>
    private MatrixStoreCell PreviewMatrixCell(string origin, string destination, MatrixStoreCell cell)
    {
        return _matrixEdits.TryGetValue((origin, destination), out var edited)
            ? cell with { Value = edited, Status = edited == 0 ? "zero" : "value" }
            : cell;
    }

    /// <summary>
    /// Validates that edit mode is active, both zone ids belong to the snapshot and the value is
    /// finite and non-negative, then stores the value, or removes it when it equals the loaded
    /// known value.
    /// </summary>
    internal void RecordMatrixCell(string origin, string destination, double value)
    {
        if (_matrixEditSnapshot is null || _matrixEditId is null ||
            !_matrixEditSnapshot.ZoneIds.Contains(origin) || !_matrixEditSnapshot.ZoneIds.Contains(destination) ||
            !double.IsFinite(value) || value < 0)
            throw new InvalidOperationException("Choose a demand matrix in Matrix Editor before editing cells.");

        var originAxis = _window?.Rows.FirstOrDefault(a => a.Id == origin);
        var destinationAxis = _window?.Columns.FirstOrDefault(a => a.Id == destination);
        // The loaded value is found only when both zones are inside the current window; otherwise
        // current is null and the value is always stored.
        var current = originAxis is not null && destinationAxis is not null
            ? _window!.Cells.FirstOrDefault(c =>
                c.Origin == originAxis.Ordinal && c.Destination == destinationAxis.Ordinal)
            : null;
        // Restoring the original value, e.g. 5 changed to 7 and back to 5, removes the pending
        // entry so it no longer counts as unsaved.
        if (current?.Value == value && current.Status is "value" or "zero")
            _matrixEdits.Remove((origin, destination));
        else
            _matrixEdits[(origin, destination)] = value;
    }

    /// <summary>
    /// Central enable logic for editing commands; it also records busy in _matrixBusy, which other
    /// methods check before starting work.
    /// </summary>
    private void UpdateMatrixEditActions(bool busy)
    {
        _matrixBusy = busy;
        var editing = _matrixEditSnapshot is not null;
        _grid.IsReadOnly = busy || !editing;
        // Run and layer pickers are locked during edit mode, so the grid cannot switch away from
        // the matrix being edited.
        _runs.IsEnabled = _layers.IsEnabled = !busy && !editing;
        if (_beginMatrixEdit is not null)
            _beginMatrixEdit.IsEnabled = !busy && !editing && CurrentRunId is not null;
        if (_saveMatrixEdit is not null)
            _saveMatrixEdit.IsEnabled =
                !busy && editing && (_matrixEdits.Count > 0 || _newMatrix || _matrixCellEditing);
        if (_discardMatrixEdit is not null)
            _discardMatrixEdit.IsEnabled = !busy && editing;
        if (_prepareMatrix is not null)
            _prepareMatrix.IsEnabled =
                !busy && editing && _matrixEditSnapshot!.Matrices[_matrixEditId!] is JsonObject prepared
                && ModelDemand.IsDaily(ModelDemand.Text(prepared, "unit"));
        if (_newMatrixCommand is not null)
            _newMatrixCommand.IsEnabled = !busy && !_matrixCellEditing &&
                                          _matrixEdits.Count == 0 && !_newMatrix;
    }

    /// <summary>
    /// True when no cell is being edited, or when the open cell and its row both commit; false
    /// means validation cancelled the commit, and callers stop.
    /// </summary>
    private bool CommitMatrixCell()
    {
        return !_matrixCellEditing ||
               _grid.CommitEdit(DataGridEditingUnit.Cell, true) &&
               _grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Leaves edit mode: open grid edits are cancelled first, then pending cells, the snapshot and
    /// any inline matrix are dropped, and the busy flag is kept.
    /// </summary>
    private void ClearMatrixEditing()
    {
        _grid.CancelEdit(DataGridEditingUnit.Cell);
        _grid.CancelEdit(DataGridEditingUnit.Row);
        _matrixCellEditing = false;
        _newMatrix = false;
        _matrixEdits.Clear();
        _matrixEditId = null;
        _matrixEditSnapshot = null;
        _inlineMatrixId = null;
        _inlineLayer = null;
        UpdateMatrixEditActions(_matrixBusy);
    }

    /// <summary>
    /// Finds the model matrix linked by nativeMatrix to the currently selected run and layer;
    /// FirstOrDefault then yields a pair with a null Key when none matches.
    /// </summary>
    private async Task BeginSelectedMatrixEditingAsync()
    {
        var snapshot = await ModelDemand.LoadAsync(_projectPath);
        var selected = snapshot.Matrices.FirstOrDefault(pair =>
            pair.Value?["nativeMatrix"] is JsonObject native &&
            ModelDemand.Text(native, "runId") == CurrentRunId &&
            ModelDemand.Text(native, "layerId") == CurrentLayerId);
        if (selected.Key is null)
            throw new InvalidOperationException("Choose a demand matrix in Matrix Editor before editing cells.");
        await OpenModelMatrixAsync(selected.Key);
    }

    /// <summary>
    /// Opens a model matrix for editing; if it is already open it only switches to the editor, and
    /// otherwise it refuses while edits are pending.
    /// </summary>
    internal async Task OpenModelMatrixAsync(string id)
    {
        await _catalogReady.Task;
        if (_matrixEditId == id && _matrixEditSnapshot is not null)
        {
            SelectMatrixPage("editor");
            Activate();
            return;
        }
        if (!CommitMatrixCell()) return;
        if (_matrixEdits.Count > 0 || _newMatrix)
            throw new InvalidOperationException("Save or discard matrix edits before switching matrices.");
        var snapshot = await ModelDemand.LoadAsync(_projectPath);
        // Only object entries whose unit is hourly or daily can be edited.
        if (snapshot.Matrices[id] is not JsonObject matrix ||
            !ModelDemand.IsHourly(ModelDemand.Text(matrix, "unit")) &&
            !ModelDemand.IsDaily(ModelDemand.Text(matrix, "unit")))
            throw new InvalidOperationException("Choose a demand matrix in Matrix Editor before editing cells.");
        // Edit mode is cleared before the catalog refresh, because RefreshCatalogAsync refuses to
        // run while edits are pending.
        ClearMatrixEditing();
        await RefreshCatalogAsync();
        // Matrices linked to a published run show that run's layer as the base grid.
        if (matrix["nativeMatrix"] is JsonObject native)
            await SelectLayerAsync(ModelDemand.Text(native, "runId"), ModelDemand.Text(native, "layerId"));
        // The snapshot and id are set only after the refresh, because RefreshCatalogAsync clears
        // edit mode whenever a snapshot is present.
        _matrixEditSnapshot = snapshot;
        _matrixEditId = id;
        if (matrix["nativeMatrix"] is null)
        {
            _inlineMatrixId = id;
            // Inline layer of kind "demand", so IsAdditive shows totals; its numeric fields beyond
            // the matrix total are left at 0.
            _inlineLayer = new MatrixStoreLayer(
                id, ModelDemand.Text(matrix, "name", id), ModelDemand.Text(matrix, "unit"),
                "demand", "zero", ModelDemand.Number(matrix, "total"), 0, 0, 0, 0, 0);
            await LoadInlineMatrixWindowAsync();
        }
        SelectMatrixPage("editor");
        UpdateMatrixEditActions(false);
        _status.Text = StudioLocalization.Text("Edit matrix cells, then save the matrix.");
    }

    /// <summary>
    /// Commits any open cell, then sends all pending cells in one command; on success edit mode is
    /// cleared, the saved callback runs and the matrix is reopened, while on failure the edits stay
    /// for another try.
    /// </summary>
    internal async Task SaveMatrixEditsAsync()
    {
        if (_matrixBusy || _matrixEditSnapshot is null || _matrixEditId is null) return;
        if (!_grid.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !_grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        if (_matrixEdits.Count == 0 && !_newMatrix) return;
        var snapshot = _matrixEditSnapshot;
        var id = _matrixEditId;
        SetBusy(true);
        _status.Text = StudioLocalization.Text("Saving matrix…");
        try
        {
            var args = JsonSerializer.SerializeToElement(new
            {
                projectPath = _projectPath,
                expectedProjectId = snapshot.ProjectId,
                expectedRevision = snapshot.Revision,
                sourceMatrixId = _newMatrix ? null : id,
                newMatrixId = id,
                replaceExisting = !_newMatrix,
                name = ModelDemand.Text(snapshot.Matrices[id]!.AsObject(), "name", id),
                cells = _matrixEdits.Select(p => new { originId = p.Key.Item1, destinationId = p.Key.Item2, value = p.Value }).ToArray()
            });
            // The command runs on the thread pool so the window stays responsive.
            var result = await Task.Run(() => ModelDemandCommands.DispatchAsync("demand_matrix_edit", args));
            // The new revision is read from committedRevision when present, otherwise from
            // revision.
            var committed = result.TryGetProperty("committedRevision", out var revision)
                ? revision.GetInt64()
                : result.GetProperty("revision").GetInt64();
            ClearMatrixEditing();
            if (_matrixSaved is not null)
                try { await _matrixSaved(_projectPath, committed); } catch { }
            try { await OpenModelMatrixAsync(id); _status.Text = StudioLocalization.Text("Matrix saved."); }
            catch { _status.Text = StudioLocalization.Text("Matrix saved. Refresh to reload it."); }
        }
        catch (Exception error) { _status.Text = StudioLocalization.Text(error.GetBaseException().Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Loads one window of an inline matrix on a background thread within one database transaction
    /// at the snapshot revision; zone ids serve as both label and id, and the result replaces
    /// _window only if no newer request started.
    /// </summary>
    private async Task LoadInlineMatrixWindowAsync()
    {
        if (_matrixEditSnapshot is not { } snapshot || _inlineMatrixId is not { } id ||
            _inlineLayer is null) return;
        var (version, token) = BeginRequest("Loading matrix cells…");
        try
        {
            var data = await Task.Run(() =>
            {
                using var db = ModelDemand.Open(_projectPath);
                using var transaction = db.BeginTransaction();
                var current = ModelDemand.Load(db, transaction, snapshot.Revision);
                // Ordinals are positions in the full zone list; margins and cell lookups use them
                // as indexes.
                var rows = current.ZoneIds.Select((zone, index) => new MatrixStoreAxis(index, zone, zone)).ToArray();
                // The search is a case-insensitive substring match on zone ids; rows and columns
                // are both paged from the same filtered list.
                var filtered = rows.Where(a => _appliedSearch.Length == 0 ||
                    a.Id.Contains(_appliedSearch, StringComparison.OrdinalIgnoreCase)).ToArray();
                var visible = filtered.Skip(_rowStart).Take(PageRows).ToArray();
                var columns = filtered.Skip(_columnStart).Take(PageColumns).ToArray();
                var ordinals = rows.ToDictionary(a => a.Id, a => a.Ordinal);
                var wantedRows = visible.Select(a => a.Id).ToHashSet();
                var wantedColumns = columns.Select(a => a.Id).ToHashSet();
                var values = new Dictionary<(string, string), double>();
                // Totals are sized by the full zone count, so margins include every destination
                // and origin, not only those in the window.
                var rowTotals = new double[rows.Length];
                var columnTotals = new double[rows.Length];
                var maximum = 0d;
                // A new matrix has no stored cells, so streaming is skipped and every cell and
                // total is zero.
                if (!_newMatrix)
                    ModelDemand.StreamMatrix(db, transaction, current, id, (origin, destination, value) =>
                    {
                        // Cancellation is checked per streamed entry, so a superseded load of a
                        // large matrix stops early.
                        token.ThrowIfCancellationRequested();
                        rowTotals[ordinals[origin]] += value;
                        columnTotals[ordinals[destination]] += value;
                        maximum = Math.Max(maximum, value);
                        if (wantedRows.Contains(origin) && wantedColumns.Contains(destination))
                            values[(origin, destination)] = values.GetValueOrDefault((origin, destination)) + value;
                    }, token);
                // Cells are emitted origin by origin and then destination by destination, which is
                // the row-major order Render indexes into.
                return new MatrixStoreWindow(
                    "netw:" + id, id, rows.Length, _rowStart, _columnStart,
                    visible, columns,
                    [.. visible.SelectMany(o => columns.Select(d => new MatrixStoreCell(
                        o.Ordinal, d.Ordinal, values.GetValueOrDefault((o.Id, d.Id)),
                        values.GetValueOrDefault((o.Id, d.Id)) == 0 ? "zero" : "value")))],
                    [.. visible.Select(a => new MatrixStoreMargin(a.Ordinal, rowTotals[a.Ordinal], 0, 0))],
                    [.. columns.Select(a => new MatrixStoreMargin(a.Ordinal, columnTotals[a.Ordinal], 0, 0))],
                    _newMatrix ? 0 : ModelDemand.Number(current.Matrices[id]!.AsObject(), "total"), "zero", 0, maximum, filtered.Length, 0, 0);
            }, token);
            if (!IsCurrent(version)) return;
            _window = data;
            Render(data, _inlineLayer);
        }
        catch (Exception error) { if (IsCurrent(version)) _status.Text = StudioLocalization.Text(error.GetBaseException().Message); }
        finally { if (IsCurrent(version)) SetBusy(false); }
    }

    /// <summary>
    /// Derives a new hourly vehicle matrix from the edited daily matrix using a trip share, persons
    /// per car and period length, then opens the result; pending edits must be saved or discarded
    /// first.
    /// </summary>
    private async Task PrepareSelectedMatrixAsync()
    {
        if (_matrixBusy || _matrixEditSnapshot is not { } snapshot || _matrixEditId is not { } sourceId) return;
        if (_matrixEdits.Count > 0)
        {
            _status.Text = StudioLocalization.Text("Save or discard matrix edits before switching matrices.");
            return;
        }
        var dialog = new Window
        {
            Owner = DialogOwner,
            Title = StudioLocalization.Text("Prepare hourly vehicle matrix"),
            Width = 440,
            Height = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StudioTheme.Apply(dialog);
        var panel = new StackPanel { Margin = new Thickness(20) };
        dialog.Content = panel;
        TextBox TextField(string label, string value)
        {
            var field = new TextBox { Text = value, Margin = new Thickness(0, 4, 0, 12) };
            panel.Children.Add(new TextBlock { Text = StudioLocalization.Text(label), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(field);
            return field;
        }
        // Defaults are a 0.15 share, 1.2 persons per car and a 3-hour period.
        var share = TextField("Share of daily person trips in the selected period (0–1)", "0.15");
        var persons = TextField("Persons per car", "1.2");
        var hours = TextField("Duration (hours)", "3");
        // The dialog's only button confirms; closing the window cancels without changing anything.
        panel.Children.Add(Button("Prepare hourly vehicle matrix", () => { dialog.DialogResult = true; return Task.CompletedTask; }));
        if (dialog.ShowDialog() != true) return;
        // Values are only checked for being numbers here and are sent as parsed.
        if (!TryMatrixNumber(share.Text, out var shareValue) || !TryMatrixNumber(persons.Text, out var personsValue) ||
            !TryMatrixNumber(hours.Text, out var hoursValue))
        {
            _status.Text = StudioLocalization.Text("Check the demand values.");
            return;
        }
        SetBusy(true);
        try
        {
            // New ids are "matrix_" followed by 32 hexadecimal digits of a new GUID.
            var id = "matrix_" + Guid.NewGuid().ToString("N");
            var args = JsonSerializer.SerializeToElement(new
            {
                projectPath = _projectPath,
                expectedProjectId = snapshot.ProjectId,
                expectedRevision = snapshot.Revision,
                sourceMatrixId = sourceId,
                newMatrixId = id,
                name = ModelDemand.Text(snapshot.Matrices[sourceId]!.AsObject(), "name", sourceId) + " · veh/h",
                dailyPeakShare = shareValue,
                personsPerCar = personsValue,
                periodHours = hoursValue
            });
            // Runs the prepare command on the thread pool; its revision is passed to the saved
            // callback before the new matrix is opened.
            var result = await Task.Run(() => ModelDemandCommands.DispatchAsync("demand_matrix_prepare", args));
            var revision = result.GetProperty("revision").GetInt64();
            ClearMatrixEditing();
            if (_matrixSaved is not null)
                try { await _matrixSaved(_projectPath, revision); } catch { }
            await OpenModelMatrixAsync(id);
        }
        catch (Exception error) { _status.Text = StudioLocalization.Text(error.GetBaseException().Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture; because NumberStyles.Float
    /// excludes thousands separators, "1.5" fails under a comma-decimal culture and is then read
    /// invariantly as 1.5.
    /// </summary>
    private static bool TryMatrixNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Creates a new empty matrix only in memory, in vehicles/hour with total 0; nothing is written
    /// until SaveMatrixEditsAsync, and the project must have zones.
    /// </summary>
    internal async Task CreateModelMatrixAsync(string name)
    {
        await _catalogReady.Task;
        if (!CommitMatrixCell()) return;
        if (_matrixBusy || _matrixEdits.Count > 0 || _newMatrix)
            throw new InvalidOperationException("Save or discard matrix edits before switching matrices.");
        var snapshot = await ModelDemand.LoadAsync(_projectPath);
        if (snapshot.ZoneIds.Length == 0)
            throw new InvalidOperationException("Create project zones before a demand matrix.");
        ClearMatrixEditing();
        var id = "matrix_" + Guid.NewGuid().ToString("N");
        // The matrices object is deep-cloned so the new entry does not change the loaded
        // snapshot's node tree.
        var matrices = snapshot.Matrices.DeepClone().AsObject();
        matrices[id] = new JsonObject { ["name"] = name, ["unit"] = "vehicles/hour", ["total"] = 0 };
        _matrixEditSnapshot = snapshot with { Matrices = matrices };
        _matrixEditId = _inlineMatrixId = id;
        _inlineLayer = new MatrixStoreLayer(
            id, name, "vehicles/hour", "demand", "zero", 0, 0, 0, 0, 0, 0);
        // Setting _newMatrix makes the save send no source and makes the loader skip streaming.
        _newMatrix = true;
        _rowStart = _columnStart = 0;
        await LoadInlineMatrixWindowAsync();
        SelectMatrixPage("editor");
        UpdateMatrixEditActions(false);
    }

    /// <summary>
    /// Asks for a matrix name of up to 240 characters; Create closes only for non-blank text, and
    /// the result is trimmed, or null when cancelled.
    /// </summary>
    private string? AskMatrixName()
    {
        var dialog = new Window
        {
            Owner = DialogOwner,
            Title = StudioLocalization.Text("New matrix"),
            Width = 430,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        StudioTheme.Apply(dialog);
        var panel = new StackPanel { Margin = new Thickness(20) };
        var input = new TextBox
        {
            Text = StudioLocalization.Text("Demand matrix"),
            MaxLength = 240,
            Margin = new Thickness(0, 8, 0, 12)
        };
        panel.Children.Add(new TextBlock { Text = StudioLocalization.Text("Name") });
        panel.Children.Add(input);
        panel.Children.Add(Button("Create", () =>
        {
            if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true;
            return Task.CompletedTask;
        }));
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Asks for a name and creates the matrix; errors are shown in the editor status.
    /// </summary>
    internal async Task RequestNewMatrixAsync()
    {
        if (_matrixBusy) return;
        var name = AskMatrixName();
        if (name is null) return;
        try { await CreateModelMatrixAsync(name); }
        catch (Exception error) { _status.Text = StudioLocalization.Text(error.Message); }
    }

    /// <summary>
    /// An inline matrix's layer takes precedence over the layer picker.
    /// </summary>
    private MatrixStoreLayer? SelectedLayer => _inlineLayer ?? (_layers.SelectedItem as LayerItem)?.Layer;
    /// <summary>
    /// Null while an inline matrix is open, which disables Edit matrix and keeps loads off
    /// MatrixStore.
    /// </summary>
    internal string? CurrentRunId =>
        _inlineMatrixId is null ? (_runs.SelectedItem as RunItem)?.Run.RunId : null;
    /// <summary>
    /// For inline matrices the revision comes from the edit snapshot instead of the selected run.
    /// </summary>
    internal long? CurrentSourceRevision =>
        _inlineMatrixId is null ? (_runs.SelectedItem as RunItem)?.Run.SourceRevision : _matrixEditSnapshot?.Revision;
    internal string? CurrentLayerId => SelectedLayer?.Id;

    /// <summary>
    /// Reloads published runs, keeps the previous run and layer when they still exist, then loads
    /// the first window; it refuses while edits are pending and otherwise leaves edit mode.
    /// </summary>
    internal async Task RefreshCatalogAsync()
    {
        if (!CommitMatrixCell()) return;
        if (_matrixEdits.Count > 0 || _newMatrix)
        {
            _status.Text = StudioLocalization.Text("Save or discard matrix edits before switching matrices.");
            return;
        }
        if (_matrixEditSnapshot is not null) ClearMatrixEditing();
        var oldRun = CurrentRunId;
        var oldLayer = CurrentLayerId;
        var (version, token) = BeginRequest("Reading published matrix runs…");
        // Selection is re-populated under _suppressSelection, so the combo changes made here are
        // known to be programmatic.
        ClearGrid("Reading published matrix runs…");
        try
        {
            var catalog = await MatrixStore.CatalogAsync(_projectPath, token);
            if (!IsCurrent(version)) return;
            _suppressSelection = true;
            _runs.ItemsSource = catalog.Runs.Select(run => new RunItem(run)).ToArray();
            _runs.SelectedItem = _runs.Items.Cast<RunItem>().FirstOrDefault(item => item.Run.RunId == oldRun) ??
                                 _runs.Items.Cast<RunItem>().FirstOrDefault();
            _suppressSelection = false;
            PopulateLayers(oldLayer);
            _rowStart = _columnStart = 0;
            // With no runs the grid shows an explanation instead of loading a window.
            if (catalog.Runs.Count == 0)
            {
                ClearGrid("No published matrix runs are available in this project.\nCompleted matrix runs will appear here after publication.");
                _status.Text = "The project has no published matrix runs.";
            }
            else await LoadWindowAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (IsCurrent(version)) ShowError("Could not read matrix runs", error); }
        finally { _suppressSelection = false; if (IsCurrent(version)) SetBusy(false); }
    }

    /// <summary>
    /// Selects a run and layer that must exist in the loaded catalog and loads from the first row
    /// and column; a missing run or layer throws ArgumentException.
    /// </summary>
    internal async Task SelectLayerAsync(string runId, string layerId)
    {
        var runItem = _runs.Items.Cast<RunItem>().FirstOrDefault(item => item.Run.RunId == runId) ??
                      throw new ArgumentException("The requested published run is not in the current catalog.", nameof(runId));
        if (!runItem.Run.Layers.Any(layer => layer.Id == layerId))
            throw new ArgumentException("The requested layer is not in the published run.", nameof(layerId));
        _suppressSelection = true;
        _runs.SelectedItem = runItem;
        _suppressSelection = false;
        PopulateLayers(layerId);
        _rowStart = _columnStart = 0;
        await LoadWindowAsync();
    }

    /// <summary>
    /// Shows a published run and layer in the editor; a null layer means the run's first layer, and
    /// a run that is not in the catalog, or a selection that does not stick, throws.
    /// </summary>
    internal async Task OpenSavedMatrixAsync(string runId, string? layerId, bool openingNewWindow)
    {
        if (CurrentRunId == runId && (layerId is null || CurrentLayerId == layerId))
        {
            SelectMatrixPage("editor");
            return;
        }
        if (openingNewWindow)
        {
            // A new window may still be loading, so this polls every 80 ms for up to 30 seconds
            // until it is idle.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (_matrixBusy && DateTime.UtcNow < deadline) await Task.Delay(80);
        }
        if (_matrixBusy || _matrixCellEditing || _matrixEdits.Count > 0 || _newMatrix)
            throw new InvalidOperationException(StudioLocalization.Text("Save or discard matrix edits before switching matrices."));
        await RefreshCatalogAsync();
        var runItem = _runs.Items.Cast<RunItem>().Single(item => item.Run.RunId == runId);
        await SelectLayerAsync(runId, layerId ?? runItem.Run.Layers.First().Id);
        SelectMatrixPage("editor");
        if (CurrentRunId != runId || (layerId is not null && CurrentLayerId != layerId))
            throw new InvalidOperationException();
    }

    /// <summary>
    /// Fills the layer picker from the selected run, selecting the preferred layer or else the
    /// first.
    /// </summary>
    private void PopulateLayers(string? preferred)
    {
        _suppressSelection = true;
        _layers.ItemsSource = (_runs.SelectedItem as RunItem)?.Run.Layers.Select(layer => new LayerItem(layer)).ToArray();
        _layers.SelectedItem = _layers.Items.Cast<LayerItem>().FirstOrDefault(item => item.Layer.Id == preferred) ??
                               _layers.Items.Cast<LayerItem>().FirstOrDefault();
        _suppressSelection = false;
    }

    /// <summary>
    /// Applies the trimmed search text and restarts paging at the first origin and destination.
    /// </summary>
    private async Task ApplySearchAsync()
    {
        _appliedSearch = _search.Text.Trim();
        _rowStart = _columnStart = 0;
        await LoadWindowAsync();
    }

    /// <summary>
    /// Loads the current window from MatrixStore, or from the project database for inline matrices;
    /// an open cell is committed first, and a failed commit stops the load.
    /// </summary>
    private async Task LoadWindowAsync()
    {
        if (!CommitMatrixCell()) return;
        if (_inlineMatrixId is not null)
        {
            await LoadInlineMatrixWindowAsync();
            return;
        }
        var runId = CurrentRunId;
        var layer = SelectedLayer;
        // BeginRequest runs before the null check so an older load is cancelled even when nothing
        // is selected.
        var (version, token) = BeginRequest("Loading matrix cells and full matrix margins…");
        ClearGrid("Loading matrix cells…");
        if (runId is null || layer is null)
        {
            ClearGrid("Select a published run and layer to inspect a matrix.");
            _status.Text = "No matrix layer selected.";
            SetBusy(false);
            return;
        }
        try
        {
            var data = await MatrixStore.WindowAsync(_projectPath, runId, layer.Id,
                _rowStart, PageRows, _columnStart, PageColumns, _appliedSearch, token);
            if (!IsCurrent(version)) return;
            _window = data;
            Render(data, layer);
            // In edit mode the status keeps reporting the pending cell count instead of the
            // read-only message.
            _status.Text = _matrixEditSnapshot is null
                ? $"Ready · {data.Cells.Count:N0} cells in this working window · read only."
                : StudioLocalization.Format("Unsaved matrix cells: {0}. Save to update totals.", _matrixEdits.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (IsCurrent(version)) ShowError("Could not load the matrix", error); }
        finally { if (IsCurrent(version)) SetBusy(false); }
    }

    /// <summary>
    /// Starts a new load: cancels and disposes the previous token source, increments the version,
    /// shows the message and marks the window busy.
    /// </summary>
    private (int Version, CancellationToken Token) BeginRequest(string message)
    {
        _pending?.Cancel();
        _pending?.Dispose();
        _pending = new CancellationTokenSource();
        _requestVersion++;
        _status.Text = message;
        SetBusy(true);
        return (_requestVersion, _pending.Token);
    }

    /// <summary>
    /// A result is current only while the window is open and no newer request has started.
    /// </summary>
    private bool IsCurrent(int version) => !_closed && version == _requestVersion;

    /// <summary>
    /// Shows or hides progress and enables paging; for example, with 50 matching zones and rows
    /// starting at 36, 36 + 36 ≥ 50 disables Next while Previous stays enabled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        var filtered = _window?.FilteredZoneCount ?? 0;
        _previousRows.IsEnabled = !busy && _window is not null && _rowStart > 0;
        _nextRows.IsEnabled = !busy && _window is not null && _rowStart + PageRows < filtered;
        _previousColumns.IsEnabled = !busy && _window is not null && _columnStart > 0;
        // Destinations are paged through the same filtered list, so both directions use the
        // filtered zone count.
        _nextColumns.IsEnabled = !busy && _window is not null && _columnStart + PageColumns < filtered;
        UpdateMatrixEditActions(busy);
    }

    /// <summary>
    /// Removes the window and all grid columns, showing the message in their place.
    /// </summary>
    private void ClearGrid(string message)
    {
        _window = null;
        _grid.ItemsSource = null;
        _grid.Columns.Clear();
        _empty.Text = message;
        _empty.Visibility = Visibility.Visible;
        _summary.Text = "";
        _range.Text = "";
        _selection.Text = "Select a cell to inspect its origin, destination and exact value.";
        _showOnMap.IsEnabled = false;
    }

    private void ShowError(string message, Exception error)
    {
        ClearGrid(message + ". Use Refresh to try again.");
        _status.Text = message + ": " + error.Message;
    }

    /// <summary>
    /// Rebuilds the grid from the cached window without loading, so presentation changes such as
    /// the heat flag and pending edits are applied.
    /// </summary>
    private void Redraw()
    {
        if (!CommitMatrixCell()) return;
        if (_window is not null && SelectedLayer is { } layer) Render(_window, layer);
    }

    /// <summary>
    /// Rebuilds all columns and rows: an origin column, a total column for additive layers, and one
    /// template column per destination whose cells bind to Cells[index].
    /// </summary>
    private void Render(MatrixStoreWindow data, MatrixStoreLayer layer)
    {
        _grid.ItemsSource = null;
        _grid.Columns.Clear();
        var additive = IsAdditive(layer);
        _grid.Columns.Add(new StudioTextColumn
        {
            Header = "Origin ↓ / destination →",
            Binding = new Binding(nameof(ViewRow.OriginText)),
            Width = 210,
            ElementStyle = TextStyle(TextAlignment.Left, nameof(ViewRow.OriginDescription))
        });
        if (additive)
            _grid.Columns.Add(new StudioTextColumn
            {
                Header = "Total from origin\n(all destinations)",
                Binding = new Binding(nameof(ViewRow.MarginText)),
                Width = 145,
                ElementStyle = TextStyle(TextAlignment.Right, nameof(ViewRow.MarginDescription))
            });
        // Editing and selection subtract this count from display indexes to reach cell indexes.
        _grid.FrozenColumnCount = additive ? 2 : 1;

        var columnMargins = data.ColumnMargins.ToDictionary(margin => margin.Ordinal);
        for (var column = 0; column < data.Columns.Count; column++)
        {
            var axis = data.Columns[column];
            var header = new StackPanel();
            header.Tag = "studio-user-data";
            header.Children.Add(new TextBlock
            {
                Text = axis.Label,
                FontWeight = FontWeights.SemiBold,
                MaxWidth = 135,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            header.Children.Add(new TextBlock
            {
                Text = axis.Id,
                FontSize = 10,
                Foreground = Muted,
                MaxWidth = 135,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var tip = "Destination: " + axis.Label + "\nID: " + axis.Id;
            // Destination totals are added to headers only for additive layers that report a
            // margin for that column.
            if (additive && columnMargins.TryGetValue(axis.Ordinal, out var margin))
            {
                header.Children.Add(new TextBlock { Text = "Σ " + MarginText(margin), FontSize = 11, Foreground = Muted });
                tip += "\nTotal to destination from all origins: " + MarginDescription(margin, layer.Unit);
            }
            header.ToolTip = tip;

            var factory = new FrameworkElementFactory(typeof(Border));
            factory.SetBinding(Border.BackgroundProperty, new Binding($"{nameof(ViewRow.Cells)}[{column}].{nameof(ViewCell.Background)}"));
            factory.SetBinding(ToolTipProperty, new Binding($"{nameof(ViewRow.Cells)}[{column}].{nameof(ViewCell.Description)}"));
            factory.SetValue(Border.PaddingProperty, new Thickness(7, 4, 7, 4));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding($"{nameof(ViewRow.Cells)}[{column}].{nameof(ViewCell.Text)}"));
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            text.SetValue(TextBlock.ForegroundProperty, Ink);
            factory.AppendChild(text);

            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = header,
                CellTemplate = new DataTemplate { VisualTree = factory },
                CellEditingTemplate = MatrixCellEditingTemplate(column),
                Width = 105,
                MinWidth = 70,
                ClipboardContentBinding = new Binding($"{nameof(ViewRow.Cells)}[{column}].{nameof(ViewCell.Text)}")
            });
        }

        var rowMargins = data.RowMargins.ToDictionary(margin => margin.Ordinal);
        var rows = new List<ViewRow>(data.Rows.Count);
        for (var row = 0; row < data.Rows.Count; row++)
        {
            var axis = data.Rows[row];
            var cells = new List<ViewCell>(data.Columns.Count);
            for (var column = 0; column < data.Columns.Count; column++)
            {
                // Row-major lookup, e.g. 20 columns, row 2 and column 3 give cell 43.
                var cell = data.Cells[(row * data.Columns.Count) + column];
                cells.Add(PresentCell(
                    PreviewMatrixCell(axis.Id, data.Columns[column].Id, cell),
                    layer.Unit, data.Minimum, data.Maximum, _heat.IsChecked == true));
            }
            // Origins without a reported margin show "—".
            rowMargins.TryGetValue(axis.Ordinal, out var margin);
            rows.Add(new ViewRow(axis,
                margin is null ? "—" : MarginText(margin),
                margin is null ? "No margin available" : MarginDescription(margin, layer.Unit),
                cells));
        }

        _grid.ItemsSource = rows;
        _empty.Text = "No zones match this search. Clear the search to return to the matrix.";
        _empty.Visibility = data.Rows.Count == 0 || data.Columns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Missing or unavailable cells make the total a known-value sum and add counts to the
        // summary.
        var incomplete = data.MissingCells > 0 || data.UnavailableCells > 0;
        _summary.Text = $"{layer.Name} · {layer.Unit} · {data.ZoneCount:N0} × {data.ZoneCount:N0} zones" +
                        (!additive ? " · Totals are not additive for this layer" :
                            $" · {(incomplete ? "Known-value sum" : "Matrix total")}: {Number(data.Total)} {layer.Unit}") +
                        (incomplete ? $" · {data.MissingCells:N0} missing / {data.UnavailableCells:N0} unavailable cells" : "") +
                        (additive
                            ? "\nΣ column headers and origin totals cover the whole matrix, including zones outside this window; * marks incomplete margins."
                            : "") +
                        $"\nHeat range: {Number(data.Minimum)} to {Number(data.Maximum)} {layer.Unit}";
        // Range turns a start and count into a 1-based span, e.g. start 36 and count 14 give
        // "37–50".
        _range.Text = $"Origins {Range(data.RowStart, data.Rows.Count)} · destinations {Range(data.ColStart, data.Columns.Count)} of {data.FilteredZoneCount:N0}{(_appliedSearch.Length > 0 ? " matching zones" : " zones")} · window limit {PageRows} × {PageColumns}";
        DescribeSelection();
    }

    /// <summary>
    /// Shows origin, destination and the exact value of the first selected cell, and enables the
    /// map button only when a zone selector is set.
    /// </summary>
    private void DescribeSelection()
    {
        _showOnMap.IsEnabled = false;
        if (!TryGetSelection(out var origin, out var destination, out var cell))
        {
            _selection.Text = "Select a cell to inspect its origin, destination and exact value.";
            return;
        }
        _selection.Text = $"{origin.Label} [{origin.Id}] → {destination.Label} [{destination.Id}]\n" + cell.Description;
        _showOnMap.IsEnabled = _selectZones is not null;
    }

    /// <summary>
    /// Resolves the first selected grid cell to its origin, destination and cell; frozen columns
    /// and missing windows give false.
    /// </summary>
    private bool TryGetSelection(out MatrixStoreAxis origin, out MatrixStoreAxis destination, out ViewCell cell)
    {
        origin = destination = null!;
        cell = null!;
        if (_window is null || _grid.SelectedCells.Count == 0) return false;
        var selection = _grid.SelectedCells[0];
        var column = selection.Column.DisplayIndex - _grid.FrozenColumnCount;
        if (selection.Item is not ViewRow row || column < 0 || column >= row.Cells.Count) return false;
        origin = row.Axis;
        destination = _window.Columns[column];
        cell = row.Cells[column];
        return true;
    }

    /// <summary>
    /// Asks the map to select the selected origin and destination zones, reporting success or error
    /// in the status.
    /// </summary>
    private Task ShowSelectionOnMapAsync()
    {
        if (_selectZones is not null && TryGetSelection(out var origin, out var destination, out _))
        {
            try
            {
                _selectZones(origin.Id, destination.Id);
                _status.Text = $"Map selection requested: {origin.Id} → {destination.Id}.";
            }
            catch (Exception error) { _status.Text = "Could not select zones on the map: " + error.Message; }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Formats a cell by status: missing and unavailable cells get fixed text and shades, while
    /// known values get compact text, a full-precision tooltip and an optional heat colour.
    /// </summary>
    private static ViewCell PresentCell(
        MatrixStoreCell cell,
        string unit,
        double minimum,
        double maximum,
        bool heat)
    {
        if (cell.Status == "missing")
            return new ViewCell("—", "Missing: no value is available for this OD pair.", FrozenBrush(241, 245, 249));
        if (cell.Status == "unavailable")
            return new ViewCell("N/A", "Unavailable: this OD pair is explicitly unavailable.", FrozenBrush(237, 232, 242));
        if (cell.Value is not { } value || !double.IsFinite(value))
            return new ViewCell("—", "Missing numeric value.", FrozenBrush(241, 245, 249));

        var brush = Brushes.White;
        // Zero values stay white even with heat enabled.
        if (heat && value != 0)
        {
            // Heat scales linearly between minimum and maximum, e.g. minimum 0, maximum 100 and
            // value 50 give ratio 0.5 and RGB (186, 225, 237); with no spread the ratio is 1, the
            // darkest shade.
            var ratio = maximum > minimum ? Math.Clamp((value - minimum) / (maximum - minimum), 0, 1) : 1;
            brush = FrozenBrush((byte)(244 - (ratio * 116)), (byte)(249 - (ratio * 48)), (byte)(253 - (ratio * 31)));
        }
        return new ViewCell(value == 0 ? "0" : Number(value),
            value.ToString("G17", CultureInfo.CurrentCulture) + " " + unit + (value == 0 ? " · known zero" : " · known value"),
            brush,
            value);
    }

    /// <summary>
    /// Layers of kind "demand" or "additive", in any case, are treated as summable, which turns on
    /// totals and margins.
    /// </summary>
    private static bool IsAdditive(MatrixStoreLayer layer) =>
        layer.Kind.Equals("demand", StringComparison.OrdinalIgnoreCase) ||
        layer.Kind.Equals("additive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses scientific notation below 0.0001 or from 1e9 in magnitude, otherwise four decimals with
    /// trailing zeros and separator trimmed, e.g. 1234.5 gives "1,234.5" and 12 gives "12" in an
    /// English culture.
    /// </summary>
    private static string Number(double value)
    {
        if (value != 0 && (Math.Abs(value) < 0.0001 || Math.Abs(value) >= 1_000_000_000))
            return value.ToString("0.###E+0", CultureInfo.CurrentCulture);
        return value.ToString("N4", CultureInfo.CurrentCulture).TrimEnd('0')
            .TrimEnd(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToCharArray());
    }

    /// <summary>
    /// An asterisk marks margins that skip missing or unavailable cells.
    /// </summary>
    private static string MarginText(MatrixStoreMargin margin) =>
        Number(margin.Total) + (margin.Missing > 0 || margin.Unavailable > 0 ? " *" : "");

    private static string MarginDescription(MatrixStoreMargin margin, string unit) =>
        $"{margin.Total.ToString("G17", CultureInfo.CurrentCulture)} {unit}; " +
        $"{margin.Missing:N0} missing, {margin.Unavailable:N0} unavailable";

    private static string Range(int start, int count) =>
        count == 0 ? "0" : $"{start + 1:N0}–{start + count:N0}";

    private static readonly System.Windows.Media.Brush Ink = FrozenBrush(11, 23, 57);
    private static readonly System.Windows.Media.Brush Muted = FrozenBrush(71, 85, 105);

    /// <summary>
    /// Freezing makes the brush unchangeable, so the static instances and cell brushes can be
    /// shared safely between bindings.
    /// </summary>
    private static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private static Style TextStyle(TextAlignment alignment, string tooltipPath)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, alignment));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(7, 5, 7, 4)));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(ToolTipProperty, new Binding(tooltipPath)));
        return style;
    }

    /// <summary>
    /// Stacks a small muted caption above a control and gives the control a minimum height and
    /// padding.
    /// </summary>
    private static FrameworkElement Labelled(string label, Control control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        var caption = new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "StudioMuted");
        panel.Children.Add(caption);
        control.MinHeight = 32;
        control.Padding = new Thickness(7, 4, 7, 4);
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Creates a command button that awaits its action on click; exceptions are not caught here, so
    /// actions that can fail handle their own errors.
    /// </summary>
    private static Button Button(string caption, Func<Task> action)
    {
        var button = new Button
        {
            Content = caption,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0),
            MinHeight = 32
        };
        button.Click += async (_, _) => await action();
        return button;
    }
}

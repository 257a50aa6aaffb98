using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaRix.Desktop;

internal sealed partial class MatrixStudioWindow
{
    /// <summary>
    /// Matrix Studio on a project: the published-run editor (run and layer pickers, zone search,
    /// bounded 36 × 20 window with paging, heat shading and cell inspection) in the lab workspace,
    /// with the demand-matrix inventory as its first page. selectZones receives a selected cell's
    /// origin and destination ids for the map; saved runs after a matrix edit is saved.
    /// </summary>
    internal MatrixStudioWindow(string path, Action<string, string>? selectZones = null, Func<string, long, Task>? saved = null)
    {
        StudioTheme.Apply(this);
        // Resolved once here, so a relative path follows the working directory at construction
        // time.
        _projectPath = Path.GetFullPath(path);
        _selectZones = selectZones;
        Width = 1320; Height = 850; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _runs = new ComboBox { MinWidth = 280 };
        _layers = new ComboBox { MinWidth = 220 };
        _search = new TextBox { MinWidth = 180 };
        _heat = new CheckBox { Content = "Heat shading", IsChecked = true, Margin = new Thickness(0, 8, 0, 8) };
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _range = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _selection = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 6) };
        _empty = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _progress = new ProgressBar { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
        _grid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = false,
            SelectionUnit = DataGridSelectionUnit.Cell, SelectionMode = DataGridSelectionMode.Single,
            EnableRowVirtualization = true, EnableColumnVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column
        };
        AutomationProperties.SetName(_grid, "Matrix window");
        _demandMatrices = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single, HeadersVisibility = DataGridHeadersVisibility.Column
        };
        _matrixInventoryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 6) };
        DemandBrowserHost = new ContentControl();
        // Going back never moves the row offset below zero.
        _previousRows = Button("Previous origins", async () => { _rowStart = Math.Max(0, _rowStart - PageRows); await LoadWindowAsync(); });
        _nextRows = Button("Next origins", async () => { _rowStart += PageRows; await LoadWindowAsync(); });
        _previousColumns = Button("Previous destinations", async () => { _columnStart = Math.Max(0, _columnStart - PageColumns); await LoadWindowAsync(); });
        _nextColumns = Button("Next destinations", async () => { _columnStart += PageColumns; await LoadWindowAsync(); });
        _showOnMap = Button("Show on map", ShowSelectionOnMapAsync);

        _runs.SelectionChanged += async (_, _) =>
        {
            // Skips reloads while selections are being changed in code.
            if (_suppressSelection) return;
            PopulateLayers(CurrentLayerId);
            // Paging restarts at the first origin and destination, because offsets from the
            // previous run or layer may not fit the new one.
            _rowStart = _columnStart = 0;
            await LoadWindowAsync();
        };
        _layers.SelectionChanged += async (_, _) =>
        {
            if (_suppressSelection) return;
            _rowStart = _columnStart = 0;
            await LoadWindowAsync();
        };
        _heat.Checked += (_, _) => Redraw();
        _heat.Unchecked += (_, _) => Redraw();
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await ApplySearchAsync(); } };
        _grid.SelectedCellsChanged += (_, _) => DescribeSelection();

        var visual = new DockPanel();
        DockPanel.SetDock(_progress, Dock.Top);
        visual.Children.Add(_progress);
        DockPanel.SetDock(_status, Dock.Bottom);
        visual.Children.Add(_status);
        var surface = new Grid();
        surface.Children.Add(_grid);
        // Both children share the single grid cell. _empty is added later, so it draws over the
        // matrix grid.
        surface.Children.Add(_empty);
        // As the last child of the DockPanel, the surface fills the space between the progress bar
        // and the status line.
        visual.Children.Add(surface);
        Content = visual;
        ModuleHeader.Attach(this, "matrix", null, _projectPath, false);

        // The null-forgiving operator means this line throws if no lab workspace is attached to
        // the window by now.
        var controls = LabWorkspace.Get(this)!.Controls;
        controls.Children.Add(Labelled("Published run", _runs));
        controls.Children.Add(Labelled("Layer", _layers));
        controls.Children.Add(Labelled("Zone search", _search));
        var search = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        search.Children.Add(Button("Find zones", ApplySearchAsync));
        search.Children.Add(Button("Clear", async () => { _search.Text = ""; await ApplySearchAsync(); }));
        search.Children.Add(Button("Refresh", RefreshCatalogAsync));
        controls.Children.Add(search);
        controls.Children.Add(_heat);
        var paging = new WrapPanel();
        foreach (var button in new[] { _previousRows, _nextRows, _previousColumns, _nextColumns, _showOnMap })
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            paging.Children.Add(button);
        }
        controls.Children.Add(paging);
        controls.Children.Add(_range);
        controls.Children.Add(_summary);
        controls.Children.Add(_selection);

        // A no-op default lets the editing code call the saved callback without a null check.
        InitializeMatrixEditing(saved ?? ((_, _) => Task.CompletedTask));
        InitializeMatrixInventory();
        // This placeholder shows until the first catalog refresh on Loaded replaces it.
        ClearGrid("Reading published matrix runs…");
        Loaded += async (_, _) =>
        {
            // The finally completes _catalogReady even when the first catalog read throws, so code
            // awaiting it is never left waiting.
            try { await RefreshCatalogAsync(); }
            finally { _catalogReady.TrySetResult(); }
        };
        Closed += (_, _) =>
        {
            // Marks the window closed and cancels any in-flight load, so late work can see the
            // window is gone.
            _closed = true;
            _pending?.Cancel();
            // Closing also completes _catalogReady, in case the window closes before Loaded ran.
            // TrySetResult tolerates the second completion when both paths fire.
            _catalogReady.TrySetResult();
        };
    }
}

/*
 * A modal dialog that collects what ChoiceSupplySource needs: a project folder, a run containing
 * skim layers, the origin and destination columns, scenario, period and a grid of matrix bindings.
 * Opening a project, whether from the folder picker or from the preferred path when the window
 * loads, fills the run list from the project catalog. Choosing a run lists its skim layers. The
 * create button commits grid edits, validates the inputs and copies them into the public fields
 * before setting DialogResult. Callers should read those fields only after the dialog returns
 * true.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

internal sealed class ChoiceSupplyWindow : LabWindow
{
    /// <summary>
    /// Null until a catalog has been read successfully from the folder.
    /// </summary>
    internal string? ProjectPath;
    internal string RunId = string.Empty;
    internal string Origin = string.Empty;
    internal string Destination = string.Empty;
    internal string Scenario = string.Empty;
    internal string Period = string.Empty;
    /// <summary>
    /// Replaced with a copy of the grid rows on confirmation, so later grid edits do not change it.
    /// </summary>
    internal List<ChoiceSupplyBinding> Bindings = [];
    internal ChoiceSupplyWindow(ChoiceForm form, string[] columns, string? preferredProjectPath = null)
    {
        ChoiceStudioTheme.Apply(this);
        Title = "Collega risultati dell'offerta"; Width = 1080; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner; MinWidth = 800; MinHeight = 560;
        var panel = new StackPanel { Margin = new Thickness(20) }; Content = new ScrollViewer { Content = panel, Background = Background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Title is captured before the header is attached and reused as the page heading.
        string productTitle = Title; ModuleHeader.Attach(this, "choice", null, null, false); ModuleHeader.SetProject(this, "choice", form.Name);
        panel.Children.Add(new TextBlock { Text = productTitle, FontSize = 20, Margin = new Thickness(0,0,0,12) });
        panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,12), Text = "Scegli matrici di costo pubblicate. Gli identificativi OD delle interviste devono corrispondere alle zone del modello. La fonte originale resta invariata; vengono aggiunte colonne con valori, stato e disponibilità di rete. La disponibilità personale richiede una verifica separata." });
        var choose = new Button { Content = "Scegli progetto BrasaRix", Padding = new Thickness(10) }; panel.Children.Add(choose);
        var runs = new ComboBox { DisplayMemberPath = "RunId", Margin = new Thickness(0,10,0,10) }; panel.Children.Add(runs);
        var layers = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(layers);
        // Each helper appends a label and its control to the panel, so call order sets the layout
        // order.
        ComboBox Pick(string label) { panel.Children.Add(new TextBlock { Text = label }); var c = new ComboBox { ItemsSource = columns, Margin = new Thickness(0,5,0,8) }; panel.Children.Add(c); return c; }
        TextBox Field(string label, string value) { panel.Children.Add(new TextBlock { Text = label }); var c = new TextBox { Text = value, Margin = new Thickness(0,5,0,8) }; panel.Children.Add(c); return c; }
        ComboBox origin = Pick("Colonna zona di origine"), destination = Pick("Colonna zona di destinazione");
        // Period starts from the form's period; scenario starts empty and must be typed.
        TextBox scenario = Field("Scenario dei risultati selezionati", ""), period = Field("Periodo dei risultati e orizzonte dei costi", form.Period);
        var bindings = new ObservableCollection<ChoiceSupplyBinding>();
        // Columns come from ChoiceSupplyBinding properties, and CanUserAddRows lets the user
        // append new binding rows directly.
        var grid = new DataGrid { ItemsSource = bindings, AutoGenerateColumns = true, CanUserAddRows = true, MinHeight = 170, MaxHeight = 250 }; panel.Children.Add(grid);
        // Known properties get Italian headers; any other property keeps its own name.
        grid.AutoGeneratingColumn += delegate(object? _, DataGridAutoGeneratingColumnEventArgs e)
        {
            DataGridColumn c = e.Column; c.Header = e.PropertyName switch
            {
                nameof(ChoiceSupplyBinding.SourceValue) => "Modo nella fonte (long)",
                nameof(ChoiceSupplyBinding.Layer) => "ID matrice",
                nameof(ChoiceSupplyBinding.Column) => "Nuova colonna",
                nameof(ChoiceSupplyBinding.TargetUnit) => "Unità in uscita",
                nameof(ChoiceSupplyBinding.Factor) => "Moltiplicatore unità",
                _ => e.PropertyName
            };
        };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,10) }; panel.Children.Add(status);
        // ProjectPath is set only after the catalog read succeeds, so a failing folder leaves the
        // previous path in place. Only runs with at least one skim layer are offered.
        async Task OpenProjectAsync(string folder)
        {
            MatrixStoreCatalog catalog = await MatrixStore.CatalogAsync(folder, default);
            ProjectPath = folder;
            runs.ItemsSource = catalog.Runs.Where(r => r.Layers.Any(l => l.Kind == "skim")).ToArray();
            status.Text = "Progetto letto senza aprire la mappa. Scegli il risultato e associa le matrici agli attributi; le conversioni di unità sono esplicite.";
        }
        // async void handler: exceptions are caught here because nothing awaits it. Cancelling the
        // folder dialog changes nothing.
        async void PickProjectAsync(object? sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog(); dialog.Title = "Cartella del progetto contenente project.sqlite"; if (dialog.ShowDialog(DialogOwner) != true) return;
            try { await OpenProjectAsync(dialog.FolderName); }
            catch (Exception) { status.Text = "Progetto non leggibile o senza matrici pubblicate."; }
        }
        choose.Click += PickProjectAsync;
        if (!string.IsNullOrWhiteSpace(preferredProjectPath))
        {
            // Wired only when a preferred path is given; a failure just reports and leaves manual
            // selection available.
            async void LoadPreferenceAsync(object? sender, RoutedEventArgs e)
            {
                try { await OpenProjectAsync(preferredProjectPath!); }
                catch (Exception) { status.Text = "Il progetto collegato non è più leggibile o non contiene matrici pubblicate. Puoi sceglierne un altro."; }
            }
            Loaded += LoadPreferenceAsync;
        }
        runs.SelectionChanged += delegate
        {
            // Updates only when the selection is a run; it lists that run's skim layers with their
            // units, plus the source revision.
            if (runs.SelectedItem is MatrixStoreRun r) layers.Text = "Matrici disponibili: " + string.Join(" · ", r.Layers.Where(l => l.Kind == "skim").Select(l => $"{l.Id}: {l.Name} [{l.Unit}]")) + $" · revisione sorgente {r.SourceRevision}";
        };
        var create = new Button { Content = "Crea fonte derivata con i costi del modello", Padding = new Thickness(12) }; panel.Children.Add(create);
        create.Click += delegate
        {
            // Pending cell and row edits are committed first so the row being typed is in bindings
            // before validation; if a commit fails, the click does nothing.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            if (ProjectPath is null || runs.SelectedItem is not MatrixStoreRun run || origin.SelectedItem is not string o || destination.SelectedItem is not string d || bindings.Count == 0 || string.IsNullOrWhiteSpace(scenario.Text) || string.IsNullOrWhiteSpace(period.Text)) { status.Text = "Completa progetto, risultato, colonne OD, scenario, periodo e associazioni."; return; }
            // The same layer-kind and positive finite factor rules that ReadAsync enforces, plus a
            // non-blank new column name.
            if (bindings.Any(b => !run.Layers.Any(l => l.Id == b.Layer && l.Kind == "skim") || string.IsNullOrWhiteSpace(b.Column) || string.IsNullOrWhiteSpace(b.TargetUnit) || !double.IsFinite(b.Factor) || b.Factor <= 0)) { status.Text = "Verifica ID delle matrici, nomi delle nuove colonne, unità e moltiplicatori."; return; }
            // Scenario and period are trimmed; setting DialogResult ends a modal ShowDialog with
            // true.
            RunId = run.RunId; Origin = o; Destination = d; Scenario = scenario.Text.Trim(); Period = period.Text.Trim(); Bindings = [.. bindings]; DialogResult = true;
        };
    }
}

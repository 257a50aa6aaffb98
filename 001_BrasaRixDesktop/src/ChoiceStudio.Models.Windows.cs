/*
 * Runs the choice-study editor window. Each command goes through a guard that ignores clicks while
 * another command or analysis runs and turns thrown messages into status text. Long runner calls
 * also go through a cancellable busy wrapper. RenderForm rebuilds the editor from the ChoiceForm
 * object and registers every control by property name, and Capture copies those controls back
 * before any save, discard check or re-render. Saving, importing and analysing serialize the form
 * into the study document, send JSON requests to the authoring runner, store replies as result
 * files and reload the results list. A static class validates the form into mapping and analysis
 * requests and prepares reports for HTML export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal sealed partial class ChoiceStudioWindow : LabWindow
{
internal void SetPreferredSupplyProject(string? projectPath)
{
    // A blank or whitespace path clears the preference; any other path is stored in absolute form.
    // LinkSupply later offers it as the default project, and loading an example study clears it
    // again.
    preferredSupplyProject = string.IsNullOrWhiteSpace(projectPath) ? null : Path.GetFullPath(projectPath);
    if (preferredSupplyProject != null)
        status.Text = "Progetto dei tempi collegato: verrà letto in background solo quando scegli Collega offerta.";
}

/// <summary>
/// Every button runs its action through Guard. A click while a command or analysis is already
/// running is therefore dropped rather than queued.
/// </summary>
private void AddCommand(string title, Func<Task> action)
{
    var button = new Button { Content = title, Margin = new(6), Padding = new(10, 6, 10, 6) };
    button.Click += async (_, _) => await Guard(action);
    commands.Children.Add(button);
}

/// <summary>
/// Returns at once while an analysis token exists or another command is active. Messages from
/// InvalidDataException and InvalidOperationException are shown as they are, because this window
/// throws them with user-facing text; any other failure gets a generic message. Cancellation keeps
/// previous results.
/// </summary>
private async Task Guard(Func<Task> action)
{
    if (pending != null || commandBusy) return;
    commandBusy = true;
    editor.IsEnabled = results.IsEnabled = commands.IsEnabled = false;
    try { await action(); }
    catch (OperationCanceledException) { status.Text = "Analisi annullata o tempo massimo raggiunto. I risultati precedenti sono conservati."; }
    catch (Exception error) { status.Text = error is InvalidDataException or InvalidOperationException ? error.Message : "Operazione non completata. Verifica la cartella, il file e il runtime locale."; }
    finally
    {
        commandBusy = false;
        results.IsEnabled = commands.IsEnabled = true;
        // The editor comes back only when a study is loaded, so a failed New or Open leaves it
        // disabled.
        editor.IsEnabled = document != null;
    }
}

/// <summary>
/// Capture runs first so the comparison sees what is on screen. If a grid holds an invalid cell,
/// discarding is refused and the reason is shown. Only when the saved form JSON differs from the
/// serialized current form is the user asked to confirm.
/// </summary>
private bool CanDiscard()
{
    if (document == null) return true;
    try { Capture(); }
    catch (InvalidDataException error) { status.Text = error.Message; return false; }
    // This works right after loading because LoadAsync replaces an empty saved form with the
    // serialized default.
    if (JsonNode.DeepEquals(document.Form, JsonSerializer.SerializeToNode(form))) return true;
    return MessageBox.Show(DialogOwner, "Ci sono modifiche non salvate. Vuoi abbandonarle?", "Studio di scelta", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
}

private async Task NewStudy()
{
    if (!CanDiscard()) return;
    var dialog = new OpenFolderDialog { Title = "Scegli una cartella nuova o vuota per lo studio" };
    if (dialog.ShowDialog(DialogOwner) == true)
    {
        var root = dialog.FolderName;
        // Creating the folder structure runs on the thread pool so the window stays responsive.
        var saved = await Task.Run(() => ChoiceStudyStore.Create(root));
        await LoadAsync(root, saved);
    }
}

private async Task OpenStudy()
{
    if (!CanDiscard()) return;
    var dialog = new OpenFileDialog { Title = "Apri studio di scelta", Filter = "Studio di scelta|study.json" };
    if (dialog.ShowDialog(DialogOwner) == true)
    {
        // The study root is the folder that contains the chosen study.json.
        var root = Path.GetDirectoryName(dialog.FileName)!;
        var saved = await Task.Run(() => ChoiceStudyStore.Open(root));
        await LoadAsync(root, saved);
    }
}

internal async Task LoadAsync(string root, ChoiceStudyDocument saved)
{
    ModuleHeader.SetProject(this, "choice", saved.Name);
    // Bumping the generation makes any ShowResult still in flight abandon its report instead of
    // showing it for the new study.
    reportGeneration++;
    if (reportView.CoreWebView2 != null)
    {
        // This grants the NavigationStarting handler exactly one navigation, which the placeholder
        // page uses up.
        allowReportNavigation = true;
        reportView.NavigateToString("<!doctype html><html lang='it'><meta charset='utf-8'><p>Nessun risultato selezionato per questo studio.</p></html>");
    }
    tabs.SelectedIndex = 0;
    folder = root;
    document = saved;
    // A study saved with an empty form starts from defaults. Its document form is then set to
    // those defaults so that CanDiscard finds no changes: comparing an empty object with a
    // serialized default form would otherwise prompt immediately.
    form = saved.Form.Count == 0 ? new() : JsonSerializer.Deserialize<ChoiceForm>(saved.Form) ?? new();
    if (saved.Form.Count == 0)
        document = saved with { Form = JsonSerializer.SerializeToNode(form)!.AsObject() };
    // The inspection saved in the form is restored so the column drop-downs are filled without
    // importing again.
    inspection = form.Inspection;
    RenderForm();
    editor.IsEnabled = true;
    await LoadResultsAsync();
    status.Text = $"Versione {saved.Revision}";
    status.ToolTip = root;
}

private void Heading(string title, string? help = null)
{
    // Later Field, Check and Table calls add to whichever card was opened last, so the order of
    // calls decides where each control appears.
    section = new StackPanel();
    var group = new Border
    {
        Child = section,
        Padding = new(20),
        Margin = new(0, 0, 0, 16),
        BorderBrush = (Brush)FindResource("StudioRule"),
        BorderThickness = new(1),
        CornerRadius = new(5)
    };
    group.SetResourceReference(Border.BackgroundProperty, "StudioCard");
    editor.Children.Add(group);
    section.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) });
    if (help != null) section.Children.Add(new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new(0, 0, 0, 14) });
}

/// <summary>
/// Names in this list, and Site when a questionnaire was recognised, become drop-downs; every other
/// name becomes a text box. Each control is stored under its name, which Capture treats as a
/// ChoiceForm property name.
/// </summary>
private void Field(string name, string label, string value)
{
    var row = new DockPanel { Margin = new(0, 4, 0, 4) };
    row.Children.Add(new TextBlock { Text = label, Width = 265, Padding = new(0, 0, 16, 0), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
    if (name is "Layout" or "Chosen" or "Weight" or "Sheet" or "Occasion" or "Alternative" or "Available" or "Reference" or "Respondent" || name == "Site" && form.Survey != null)
    {
        // Layout offers two fixed values, Sheet the inspected sheet names, Reference the
        // alternative codes, Site the questionnaire sites, and every other name the columns of the
        // current sheet.
        string[] columns = name == "Layout" ? ["wide", "long"] :
            name == "Sheet" ? inspection?.Select(s => s?["name"]?.ToString() ?? "").ToArray() ?? [] :
            name == "Reference" ? form.Alternatives.Select(a => a.Code).ToArray() :
            name == "Site" ? form.Survey!["sites"]!.AsArray().Select(s => s!.ToString()).ToArray() :
            AvailableColumns();
        var selector = new ComboBox
        {
            ItemsSource = new[] { "" }.Concat(columns).Append(value).Distinct().ToArray(),
            Text = value,
            SelectedItem = value,
            IsEditable = name == "Reference",
            Padding = new(6),
            MinWidth = 200
        };
        selections[name] = selector;
        row.Children.Add(selector);
        // Changing the sheet captures the form and rebuilds it so that every column list shows the
        // columns of the newly chosen sheet.
        if (name == "Sheet")
            selector.SelectionChanged += async (_, _) => await Guard(() => { Capture(); RenderForm(); return Task.CompletedTask; });
    }
    else
    {
        var box = new TextBox { Text = value, Padding = new(6), MinWidth = 200 };
        fields[name] = box;
        row.Children.Add(box);
    }
    section.Children.Add(row);
}

private string[] AvailableColumns()
{
    // Uses the inspected sheet named by form.Sheet and falls back to the first sheet, for example
    // a CSV or a blank selection. Without an inspection the result is empty.
    var sheet = inspection?.FirstOrDefault(s => s?["name"]?.ToString() == form.Sheet) ?? inspection?.FirstOrDefault();
    return sheet?["columns"]?.AsArray().Select(c => c!["name"]!.ToString()).ToArray() ?? [];
}

private void Check(string name, string label, bool value)
{
    var box = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = value, Margin = new(0, 6, 0, 6) };
    checks[name] = box;
    section!.Children.Add(box);
}

private DataGrid Table<T>(IEnumerable<T> source, params (string Binding, string Header)[] columns)
{
    // The grid edits its own copy of the source, so added, edited and deleted rows reach the form
    // only when Capture reads the collection back.
    var grid = new DataGrid
    {
        ItemsSource = new ObservableCollection<T>(source),
        AutoGenerateColumns = false,
        CanUserAddRows = true,
        CanUserDeleteRows = true,
        MinHeight = 110,
        MaxHeight = 280,
        Margin = new(0, 5, 0, 10)
    };
    foreach (var column in columns)
    {
        // Direction always offers the three fixed values. Column and Availability offer a blank
        // entry plus the columns of the current sheet, which are read when the grid is built.
        string[] choices = column.Binding == "Direction"
            ? ["negative", "positive", "none"]
            : new[] { "" }.Concat(AvailableColumns()).ToArray();
        if (column.Binding is "Column" or "Availability" or "Direction")
            grid.Columns.Add(new StudioComboBoxColumn
            {
                Header = column.Header,
                SelectedItemBinding = new Binding(column.Binding),
                ItemsSource = choices,
                Width = new(1, DataGridLengthUnitType.Star)
            });
        else
            grid.Columns.Add(new StudioTextColumn
            {
                Header = column.Header,
                Binding = new Binding(column.Binding),
                Width = new(1, DataGridLengthUnitType.Star)
            });
    }
    // Grids are stored in creation order; Capture casts them by that position.
    grids.Add(grid);
    section!.Children.Add(grid);
    return grid;
}

private void RenderForm()
{
    try
    {
    // Every registry is emptied before rebuilding so that Capture never writes values from
    // controls that are no longer shown.
    editor.Children.Clear();
    fields.Clear();
    selections.Clear();
    checks.Clear();
    grids.Clear();
    Heading("1 · Studio e fonte", "Le interviste restano locali. Il confronto richiede gli attributi delle alternative disponibili, comprese quelle non scelte.");
    Field("Name", "Nome dello studio", form.Name);
    Field("Site", "Contesto / sede", form.Site);
    Field("Year", "Anno", form.Year);
    Field("Period", "Periodo di riferimento", form.Period);

    // With a recognised questionnaire, only the four study fields are registered and rendering
    // stops here. Capture then finds no grids and leaves the alternative, attribute and column
    // lists unchanged.
    if (form.Survey != null)
    {
        Heading("Questionario MobilityManager riconosciuto", "Seleziona sede e anno, poi Analizza questionario. Il rapporto descrive il campione, confronta i predittori sui profili quando possibile e segnala gli attributi mancanti delle alternative. Non calibra un modello di utilità su dati incompleti.");
        section!.Children.Add(new TextBlock { Text = "Azienda: " + form.Survey["company"], TextWrapping = TextWrapping.Wrap });
        return;
    }
    // One summary per inspected sheet, labelled "CSV" when the name is empty, with its row count
    // and each column's missing-value count.
    if (inspection != null)
        foreach (var sheet in inspection)
            section.Children.Add(new TextBlock
            {
                Text = $"Foglio: {(sheet!["name"]?.ToString() is { Length: > 0 } sheetName ? sheetName : "CSV")} · righe: {sheet["rows"]}\nColonne: " + string.Join(" · ", sheet["columns"]!.AsArray().Select(c => $"{c!["name"]} (mancanti: {c["missing"]})")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 10, 0, 8)
            });
    else
    {
        section.Children.Add(new TextBlock { Text = "Importa un CSV, TSV o XLSX per vedere fogli, colonne e valori mancanti.", TextWrapping = TextWrapping.Wrap });
    }

    Heading("2 · Struttura delle interviste", "wide = una riga per scelta; long = una riga per alternativa. Seleziona le colonne della fonte negli elenchi.");
    Field("Layout", "Formato: wide oppure long", form.Layout);
    Field("Sheet", "Foglio XLSX (obbligatorio per XLSX)", form.Sheet);
    Field("Chosen", "Scelta (wide) / indicatore scelto (long)", form.Chosen);
    Field("Occasion", "Identificativo della scelta (solo long)", form.Occasion);
    Field("Alternative", "Alternativa (solo long)", form.Alternative);
    Field("Available", "Disponibilità (solo long)", form.Available);
    Field("Weight", "Peso campionario (facoltativo)", form.Weight);
    Field("Respondent", "Identificativo persona (se ripetuta)", form.Respondent);
    Check("IndependentRows", "Confermo che ogni scelta appartiene a una persona diversa, se non indico la colonna persona.", form.IndependentRows);
    Check("AssumeAvailable", "Assumo esplicitamente disponibili le alternative senza colonna di disponibilità.", form.AssumeAvailable);
    Check("UnitWeights", "Confermo pesi unitari se non indico una colonna dei pesi.", form.UnitWeights);

    Heading("3 · Alternative", "Codici brevi senza spazi; valore nella fonte = testo che identifica il modo nelle interviste. Disponibilità per alternativa usata solo in formato wide.");
    // These three tables must be built in this order (alternatives, attributes, columns), because
    // Capture reads them back by position.
    Table(form.Alternatives, ("Code", "Codice"), ("Label", "Etichetta"), ("SourceValue", "Valore nella fonte"), ("Availability", "Colonna disponibilità"), ("Nest", "Nido (nested)"));
    Field("Reference", "Codice dell'alternativa di riferimento", form.Reference);

    Heading("4 · Attributi", "Indica unità e scala numerica. Direzione attesa: negative, positive oppure none (nessun vincolo). La colonna qui è usata nel formato long.");
    Table(form.Attributes, ("Name", "Nome attributo"), ("Unit", "Unità"), ("Scale", "Scala"), ("Direction", "Direzione attesa"), ("Column", "Colonna (long)"));

    Heading("5 · Colonne per alternativa (solo wide)", "Una riga per ogni coppia alternativa–attributo. I dati mancanti non vengono sostituiti con zero.");
    Table(form.Columns, ("Alternative", "Codice alternativa"), ("Attribute", "Nome attributo"), ("Column", "Colonna della fonte"));

    Heading("6 · Modelli da confrontare", "Seleziona almeno due metodi. Tutti useranno gli stessi attributi e la stessa partizione. Il risultato non abilita automaticamente l'uso negli scenari.");
    Check("Logit", "Logit · preferenze con coefficienti interpretabili", form.Logit);
    Check("Forest", "Random forest · previsione con alberi", form.Forest);
    Check("Boosting", "Gradient boosting · previsione con alberi successivi", form.Boosting);
    Check("Nested", "Nested logit · assegna ogni alternativa a un nido; almeno due nidi, uno con più alternative.", form.Nested);
    Check("Mixed", "Mixed logit · coefficiente normale casuale, 128 estrazioni; identifica le persone se ripetute.", form.Mixed);
    Field("RandomAttribute", "Attributo casuale (mixed logit)", form.RandomAttribute);
    }
    finally
    {
        // The finally block refreshes the workspace sections and the interview overlay even when
        // the questionnaire branch returns early.
        LabWorkspace.Get(this)?.SetSections(editor, null);
        if (interviewTab?.IsSelected == true)
            SelectInterviewWorkspace();
    }
}

private void Capture()
{
    // The cell edit and then the row edit are committed on every grid. If either is rejected the
    // capture stops before any form property is changed.
    foreach (var grid in grids)
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
            throw new InvalidDataException("Correggi il valore non valido nella tabella prima di continuare.");
    // Each registry key must match a ChoiceForm property name. Text values are trimmed before they
    // are stored.
    foreach (var item in fields)
        typeof(ChoiceForm).GetProperty(item.Key)!.SetValue(form, item.Value.Text.Trim());
    foreach (var item in selections)
        typeof(ChoiceForm).GetProperty(item.Key)!.SetValue(form, item.Value.Text.Trim());
    foreach (var item in checks)
        typeof(ChoiceForm).GetProperty(item.Key)!.SetValue(form, item.Value.IsChecked == true);
    // The lists are replaced only when all three grids exist, which is the full editor rather than
    // the questionnaire view.
    if (grids.Count == 3)
    {
        form.Alternatives = ((ObservableCollection<ChoiceAlternative>)grids[0].ItemsSource).ToList();
        form.Attributes = ((ObservableCollection<ChoiceAttribute>)grids[1].ItemsSource).ToList();
        form.Columns = ((ObservableCollection<ChoiceColumn>)grids[2].ItemsSource).ToList();
    }
    form.Inspection = inspection;
}

/// <summary>
/// Capture must come before serialization. The store returns the updated document, whose revision
/// appears in the status line.
/// </summary>
internal async Task SaveAsync()
{
    RequireStudy();
    Capture();
    var root = folder!;
    var proposed = document! with { Name = form.Name, Form = JsonSerializer.SerializeToNode(form)!.AsObject() };
    document = await Task.Run(() => ChoiceStudyStore.Save(root, proposed));
    ModuleHeader.SetProject(this, "choice", form.Name);
    status.Text = $"Studio salvato · versione {document.Revision}.";
}

private void RequireStudy()
{
    if (document == null || folder == null) throw new InvalidOperationException("Crea o apri prima uno studio.");
}

/// <summary>
/// The file is copied and hashed before the busy phase. The copied source is assigned to the
/// document only after inspection succeeds, so a failed inspection leaves the study pointing at its
/// previous source.
/// </summary>
private async Task ImportSource()
{
    RequireStudy();
    var dialog = new OpenFileDialog { Title = "Importa una copia locale delle interviste", Filter = "Interviste|*.csv;*.tsv;*.xlsx" };
    if (dialog.ShowDialog(DialogOwner) != true) return;
    var importRoot = folder!;
    var importFile = dialog.FileName;
    var (relative, sha) = await Task.Run(() => ChoiceStudyStore.Import(importRoot, importFile));
    var proposed = document! with { SourceRelativePath = relative, SourceSha256 = sha };
    await Busy(async token =>
    {
        var reply = await runner.RunAsync(await SourceRequestAsync(proposed, "inspect"), token);
        CheckReply(reply);
        token.ThrowIfCancellationRequested();
        // Capturing before inspection replaces the sheet list keeps the user's unsaved edits
        // through the following re-render.
        Capture();
        document = proposed;
        inspection = reply["sheets"]!.AsArray();
        form.Inspection = inspection;
        // The survey is cloned so the form holds its own node, detached from the reply.
        form.Survey = reply["survey"]?.DeepClone().AsObject();
        RenderForm();
        // Saving here persists the new source path, hash, inspection and survey together.
        await SaveAsync();
        status.Text = form.Survey == null
            ? "Fonte copiata e ispezionata. Completa o verifica le associazioni delle colonne prima della stima."
            : "Questionario MobilityManager riconosciuto. Seleziona sede e anno e usa Analizza questionario.";
    });
}

/// <summary>Builds an authoring request after verifying the imported source copy.</summary>
private Task<JsonObject> SourceRequestAsync(ChoiceStudyDocument saved, string operation)
{
    // The folder is read before the thread-pool work starts. The copy is re-hashed every time, so
    // a request is never built from a file that changed after import.
    var root = folder!;
    return Task.Run(() =>
    {
        if (saved.SourceRelativePath == null || saved.SourceSha256 == null)
            throw new InvalidOperationException("Importa prima le interviste.");
        var source = ChoiceStudyStore.Contained(root, saved.SourceRelativePath);
        if (ChoiceStudyStore.Hash(source) != saved.SourceSha256)
            throw new InvalidDataException("La copia delle interviste è cambiata. Importa nuovamente la fonte.");
        return new JsonObject
        {
            ["operation"] = operation,
            ["sourceFileSha256"] = saved.SourceSha256,
            ["source"] = new JsonObject
            {
                ["path"] = source,
                ["relativePath"] = saved.SourceRelativePath,
                ["format"] = Path.GetExtension(source)[1..]
            }
        };
    });
}

/// <summary>
/// These forwarders keep the window's static names while the work happens in ChoiceStudioRequests.
/// </summary>
internal static JsonObject Mapping(ChoiceForm form) => ChoiceStudioRequests.Mapping(form);
internal static JsonObject AnalysisRequest(string root, ChoiceStudyDocument saved, ChoiceForm form, bool compare) => ChoiceStudioRequests.AnalysisRequest(root, saved, form, compare);
internal static string ExportHtml(JsonObject saved) => ChoiceStudioRequests.ExportHtml(saved);
}

// The study's requests and export are held apart from the window, so that the agent service
// builds them without loading the window assembly.
internal static class ChoiceStudioRequests
{
/// <summary>Creates the JSON mapping with complete validation before launching research logic.</summary>
internal static JsonObject Mapping(ChoiceForm form)
{
    // Layout must be exactly "wide" or "long". The limits are inclusive: 2 to 12 alternatives and
    // 1 to 12 attributes, so 13 alternatives or 0 attributes throw.
    if (form.Layout is not ("wide" or "long") ||
        form.Alternatives.Count is < 2 or > 12 ||
        form.Attributes.Count is < 1 or > 12)
        throw new InvalidDataException("Verifica formato, alternative (2–12) e attributi (1–12).");
    // Year must parse as an integer; site and period must not be blank.
    if (!int.TryParse(form.Year, out var year) ||
        string.IsNullOrWhiteSpace(form.Site) || string.IsNullOrWhiteSpace(form.Period))
        throw new InvalidDataException("Completa contesto, anno e periodo di riferimento.");
    var alternatives = new JsonArray(form.Alternatives.Select(a => new JsonObject { ["code"] = a.Code, ["label"] = a.Label }).ToArray());
    var attributes = new JsonArray(form.Attributes.Select(a => new JsonObject { ["name"] = a.Name, ["unit"] = a.Unit, ["scale"] = a.Scale, ["expectedDirection"] = a.Direction }).ToArray());
    var values = new JsonObject();
    // Maps each source value to its alternative code. A blank value throws, and so does a value
    // used twice, for example two alternatives both labelled "Auto".
    foreach (var alternative in form.Alternatives)
    {
        if (string.IsNullOrWhiteSpace(alternative.SourceValue) || values.ContainsKey(alternative.SourceValue))
            throw new InvalidDataException("Ogni alternativa deve avere un valore nella fonte distinto.");
        values[alternative.SourceValue] = alternative.Code;
    }
    var fields = new JsonObject();
    // The weight column is sent only when one was named.
    if (form.Weight.Length > 0) fields["weight"] = form.Weight;
    // In long layout every attribute takes its column from the attributes table, and availability
    // is optional.
    if (form.Layout == "long")
    {
        fields["choiceOccasion"] = form.Occasion;
        fields["alternative"] = form.Alternative;
        fields["chosenIndicator"] = form.Chosen;
        if (form.Available.Length > 0) fields["available"] = form.Available;
        var attrs = new JsonObject();
        foreach (var attribute in form.Attributes) attrs[attribute.Name] = attribute.Column;
        fields["attributes"] = attrs;
    }
    else
    {
        // In wide layout each alternative–attribute pair needs exactly one row in the columns
        // table. For example, 3 alternatives with 2 attributes need 6 rows; a missing or repeated
        // pair throws.
        fields["chosen"] = form.Chosen;
        var rows = new JsonArray();
        foreach (var alternative in form.Alternatives)
        {
            var attrs = new JsonObject();
            foreach (var attribute in form.Attributes)
            {
                var matches = form.Columns.Where(c => c.Alternative == alternative.Code && c.Attribute == attribute.Name).ToArray();
                if (matches.Length != 1) throw new InvalidDataException("Associa una colonna a ogni coppia alternativa–attributo, senza duplicati.");
                attrs[attribute.Name] = matches[0].Column;
            }
            var row = new JsonObject { ["code"] = alternative.Code, ["label"] = alternative.Label, ["attributes"] = attrs };
            // Per-alternative availability is added only when a column was named.
            if (alternative.Availability.Length > 0)
                row["available"] = alternative.Availability;
            rows.Add(row);
        }
        fields["alternatives"] = rows;
    }
    // The value map goes under chosenValues in wide layout and under alternativeValues in long
    // layout.
    var values2 = form.Layout == "wide" ? "chosenValues" : "alternativeValues";
    return new JsonObject
    {
        ["layout"] = form.Layout,
        ["sheet"] = form.Sheet.Length == 0 ? null : form.Sheet,
        ["study"] = new JsonObject
        {
            ["studyId"] = "choice-study",
            ["site"] = form.Site,
            ["year"] = year,
            ["referencePeriod"] = form.Period,
            ["sourceTitle"] = form.Name
        },
        ["fields"] = fields,
        [values2] = values,
        ["specification"] = new JsonObject
        {
            ["referenceAlternative"] = form.Reference,
            ["alternatives"] = alternatives,
            ["attributes"] = attributes
        }
    };
}

/// <summary>Creates a complete request for repeated comparison or estimation.</summary>
internal static JsonObject AnalysisRequest(string root, ChoiceStudyDocument saved, ChoiceForm form, bool compare)
{
    // A recognised questionnaire must go through its own analysis because it lacks complete
    // alternative attributes.
    if (form.Survey != null)
        throw new InvalidOperationException("Per questo formato usa Analizza questionario. Il confronto di utilità richiede una tabella con gli attributi delle alternative completi.");
    // The base request comes from ChoiceAgentService.SourceRequest, with operation "compare" or
    // "prepare".
    var request = ChoiceAgentService.SourceRequest(root, saved, compare ? "compare" : "prepare");
    if (saved.SourceRelativePath!.EndsWith(".xlsx") && form.Sheet.Length == 0)
        throw new InvalidDataException("Scegli esplicitamente il foglio XLSX.");
    // Without a respondent column the user must confirm that the rows are independent.
    if (form.Respondent.Length == 0 && !form.IndependentRows)
        throw new InvalidDataException("Indica la colonna persona oppure conferma che le scelte appartengono a persone diverse.");
    request["mapping"] = Mapping(form);
    request["assumeAvailable"] = form.AssumeAvailable;
    request["unitWeights"] = form.UnitWeights;
    if (form.Respondent.Length > 0) request["respondentColumn"] = form.Respondent;
    var candidates = new JsonArray();
    // The three non-nested families each receive the full list of attribute names.
    foreach (var item in new[] { (form.Logit, "conditional_logit"), (form.Forest, "random_forest"), (form.Boosting, "gradient_boosting") })
        if (item.Item1) candidates.Add(new JsonObject { ["id"] = item.Item2, ["family"] = item.Item2, ["attributes"] = new JsonArray(form.Attributes.Select(a => (JsonValue)a.Name).ToArray()) });
    foreach (var item in new[] { (form.Nested, "nested_logit"), (form.Mixed, "mixed_logit") })
        if (item.Item1)
        {
            var candidate = new JsonObject { ["id"] = item.Item2, ["family"] = item.Item2, ["attributes"] = new JsonArray(form.Attributes.Select(a => (JsonValue)a.Name).ToArray()) };
            if (item.Item2 == "nested_logit")
            {
                // Every alternative needs a nest. Alternatives are grouped by nest name, so
                // car→private and bus, train→public give
                // {"private":["car"],"public":["bus","train"]}.
                if (form.Alternatives.Any(a => string.IsNullOrWhiteSpace(a.Nest)))
                    throw new InvalidDataException("Indica un nido per ogni alternativa.");
                var nests = new JsonObject();
                foreach (var group in form.Alternatives.GroupBy(a => a.Nest))
                    nests[group.Key] = new JsonArray(group.Select(a => (JsonValue)a.Code).ToArray());
                candidate["nests"] = nests;
            }
            else
            {
                // The mixed model gets the chosen random attribute and a fixed 128 draws.
                candidate["randomAttribute"] = form.RandomAttribute;
                candidate["draws"] = 128;
            }
            candidates.Add(candidate);
        }
    // The two-model minimum counts all five families together.
    if (candidates.Count < 2) throw new InvalidDataException("Seleziona almeno due modelli.");
    request["candidates"] = candidates;
    return request;
}

internal static string ExportHtml(JsonObject saved)
{
    // Saved HTML containing a script or iframe tag, in any letter case, is refused.
    var html = saved["html"]!.GetValue<string>();
    if (html.Contains("<script", StringComparison.OrdinalIgnoreCase) || html.Contains("<iframe", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Il documento salvato contiene elementi non ammessi per l'esportazione.");
    const string policy = "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'\">";
    // The policy meta tag is inserted after every "<head>", whatever its case.
    html = html.Replace("<head>", "<head>" + policy, StringComparison.OrdinalIgnoreCase);
    // With no head tag, the doctype and policy go in front. Example: "<html><body>…" becomes
    // "<!doctype html><meta …><html><body>…". If the text already contained
    // "Content-Security-Policy", nothing is added in front.
    if (!html.Contains("Content-Security-Policy", StringComparison.Ordinal))
        html = "<!doctype html>" + policy + html;
    return html;
}
}

internal sealed partial class ChoiceStudioWindow : LabWindow
{

private async Task Analyze(bool compare)
{
    RequireStudy();
    // Saving first means the request is built from the captured form and the revision just stored.
    await SaveAsync();
    var root = folder!;
    var saved = document!;
    var request = await Task.Run(() => AnalysisRequest(root, saved, form, compare));
    await Busy(async token =>
    {
        var reply = await runner.RunAsync(request, token);
        CheckReply(reply);
        token.ThrowIfCancellationRequested();
        if (compare)
        {
            // Only a comparison is kept as a result. "Verifica dati" (prepare) just reports
            // counts, for example split counts [600,200,200] shown as "600 / 200 / 200".
            document = await Task.Run(() => ChoiceStudyStore.SaveResult(folder!, document!, reply));
            await LoadResultsAsync();
            status.Text = "Confronto completato e salvato. L'idoneità agli scenari non è validata.";
        }
        else
        {
            status.Text = $"Dati verificati: {reply["records"]} scelte; stima / confronto / test: {string.Join(" / ", reply["splitCounts"]!.AsArray())}. Nessuna riga eliminata.";
        }
    });
    // Selecting the results tab raises the tab handler, but its Guard returns at once because this
    // command still holds commandBusy. ShowResult is therefore called directly.
    if (compare)
    {
        tabs.SelectedIndex = 1;
        await ShowResult();
    }
}

private async Task AnalyzeQuestionnaire()
{
    RequireStudy();
    await SaveAsync();
    // The site must be one of the questionnaire's sites and the year must parse as an integer.
    // This is checked after saving, so the captured values are used.
    if (form.Survey == null || !form.Survey["sites"]!.AsArray().Any(s => s!.ToString() == form.Site) || !int.TryParse(form.Year, out var year))
        throw new InvalidDataException("Importa un questionario MobilityManager e seleziona sede e anno.");
    var request = await SourceRequestAsync(document!, "questionnaire");
    request["site"] = form.Site;
    request["year"] = year;
    await Busy(async token =>
    {
        var reply = await runner.RunAsync(request, token);
        CheckReply(reply);
        token.ThrowIfCancellationRequested();
        document = await Task.Run(() => ChoiceStudyStore.SaveResult(folder!, document!, reply));
        await LoadResultsAsync();
    });
    tabs.SelectedIndex = 1;
    await ShowResult();
}

private async Task Plan(bool design)
{
    RequireStudy();
    await SaveAsync();
    JsonObject? reference = null;
    JsonObject? previous = null;
    // Uses the selected result, or else the document's stored result path. When neither exists,
    // planning starts with no seed.
    if ((results.SelectedItem is ComboBoxItem selected ? (string)selected.Tag! : document!.ResultRelativePath) is { } relative)
    {
        var saved = await Task.Run(() => ChoiceStudyStore.ReadResult(folder!, relative));
        var report = saved["report"]!;
        // An audit report provides its first case as a reference. A report of the same kind as the
        // requested plan provides its specification as the starting point.
        if (report["contractVersion"]?.ToString() == "brasarix.mobility-examples-audit.v1")
            reference = report["cases"]![0]!.AsObject();
        if (report["kind"]?.ToString() == (design ? "rp_sp_design" : "starting_model"))
            previous = report["specification"]!.DeepClone().AsObject();
    }
    JsonObject? rp = null;
    // A design first fetches the RP template in its own busy phase before the dialog opens.
    if (design)
        await Busy(async token =>
        {
            var reply = await runner.RunAsync(new JsonObject { ["operation"] = "rp_template" }, token);
            CheckReply(reply);
            rp = reply["template"]!.AsObject();
        });
    var dialog = new ChoicePlanningWindow(design, form, reference, previous, rp) { Owner = this };
    // Cancelling the dialog ends the command without calling the runner.
    if (dialog.ShowDialog() != true) return;
    await Busy(async token =>
    {
        var reply = await runner.RunAsync(new JsonObject
        {
            ["operation"] = design ? "design" : "starting",
            ["specification"] = dialog.Specification
        }, token);
        CheckReply(reply);
        token.ThrowIfCancellationRequested();
        document = await Task.Run(() => ChoiceStudyStore.SaveResult(folder!, document!, reply));
        await LoadResultsAsync();
    });
    tabs.SelectedIndex = 1;
    await ShowResult();
}

private async Task LinkSupply()
{
    RequireStudy();
    await SaveAsync();
    if (form.Survey != null)
        throw new InvalidOperationException("Esporta una tabella di interviste con zone OD e alternative esplicite prima del collegamento.");
    var dialog = new ChoiceSupplyWindow(form, AvailableColumns(), preferredSupplyProject) { Owner = this };
    if (dialog.ShowDialog() != true) return;
    // The first step asks the runner for the origin–destination pairs found in the interview
    // source.
    var request = await SourceRequestAsync(document!, "supply_keys");
    request["sheet"] = form.Sheet;
    request["originColumn"] = dialog.Origin;
    request["destinationColumn"] = dialog.Destination;
    if (form.Layout == "long")
        request["alternativeColumn"] = form.Alternative;
    await Busy(async token =>
    {
        var keys = await runner.RunAsync(request, token);
        CheckReply(keys);
        // The supply snapshot is read only for those pairs, using the project, run, bindings,
        // scenario and period chosen in the dialog.
        var snapshot = await ChoiceSupplySource.ReadAsync(
            dialog.ProjectPath, dialog.RunId, keys["pairs"]!.AsArray(), dialog.Bindings,
            dialog.Scenario, dialog.Period, token);
        // The same request is reused with its operation and snapshot replaced, so the join runs on
        // the same source, sheet and columns.
        request["operation"] = "supply_join";
        request["snapshot"] = snapshot;
        var joined = await runner.RunAsync(request, token);
        CheckReply(joined);
        token.ThrowIfCancellationRequested();
        // A new GUID in "N" format (32 hex digits) gives each derived CSV its own file name, so
        // earlier sources are kept.
        var relative = "sources/modelled-" + Guid.NewGuid().ToString("N") + ".csv";
        var path = ChoiceStudyStore.Contained(folder!, relative);
        var sha = await Task.Run(() =>
        {
            File.WriteAllText(path, joined["csv"]!.GetValue<string>());
            return ChoiceStudyStore.Hash(path);
        });
        var proposed = document! with { SourceRelativePath = relative, SourceSha256 = sha };
        var inspected = await runner.RunAsync(await SourceRequestAsync(proposed, "inspect"), token);
        CheckReply(inspected);
        token.ThrowIfCancellationRequested();
        var provenance = joined["provenance"]!.DeepClone().AsObject();
        // This is read before the document is replaced, so the provenance records the interview
        // file's hash rather than the derived CSV's hash.
        provenance["interviewSourceSha256"] = document!.SourceSha256;
        await Task.Run(() => File.WriteAllText(path + ".provenance.json", provenance.ToJsonString()));
        document = proposed;
        form.Supply = provenance;
        // The sheet is cleared because the derived source is a CSV file.
        form.Sheet = "";
        inspection = inspected["sheets"]!.AsArray();
        form.Inspection = inspection;
        RenderForm();
        await SaveAsync();
        status.Text = "Fonte derivata salvata. Associa le nuove colonne, verifica unità e disponibilità personali prima della stima. Gli originali sono conservati.";
    });
}

private async Task ExportReport()
{
    RequireStudy();
    // Exporting needs a selected result, and that result must belong to the open study.
    if (results.SelectedItem is not ComboBoxItem selected) throw new InvalidOperationException("Seleziona prima un risultato salvato.");
    var root = folder!;
    var relative = (string)selected.Tag!;
    var saved = await Task.Run(() => ChoiceStudyStore.ReadResult(root, relative));
    if (saved["studyId"]?.ToString() != document!.Id) throw new InvalidDataException("Il risultato appartiene a un altro studio.");
    var dialog = new SaveFileDialog { Title = "Esporta rapporto locale", Filter = "Rapporto HTML|*.html", FileName = "rapporto-scelte.html", OverwritePrompt = true };
    if (dialog.ShowDialog(DialogOwner) == true)
    {
        var file = dialog.FileName;
        await Task.Run(() => File.WriteAllText(file, ExportHtml(saved)));
        status.Text = "Rapporto HTML esportato senza dati individuali. Verifica le celle poco numerose prima di condividerlo.";
    }
}

private async Task ExportSpecification()
{
    RequireStudy();
    if (results.SelectedItem is not ComboBoxItem selected) throw new InvalidOperationException("Seleziona prima un risultato salvato.");
    var root = folder!;
    var relative = (string)selected.Tag!;
    var saved = await Task.Run(() => ChoiceStudyStore.ReadResult(root, relative));
    if (saved["studyId"]?.ToString() != document!.Id) throw new InvalidDataException("Il risultato appartiene a un altro studio.");
    var dialog = new SaveFileDialog
    {
        Title = "Esporta specifica riproducibile",
        Filter = "Specifica e risultati JSON|*.json",
        FileName = "studio-scelte.json",
        OverwritePrompt = true
    };
    if (dialog.ShowDialog(DialogOwner) == true)
    {
        var file = dialog.FileName;
        await Task.Run(() =>
        {
            using var output = File.Create(file);
            // Only the report subtree is written, as indented JSON.
            JsonSerializer.Serialize(output, saved["report"], new JsonSerializerOptions { WriteIndented = true });
        });
    }
}

private async Task Busy(Func<CancellationToken, Task> action)
{
    // The token source stays non-null for the whole run. Guard uses it to refuse other commands,
    // and the cancel button and window closing use it to cancel.
    pending = new();
    editor.IsEnabled = results.IsEnabled = commands.IsEnabled = false;
    status.Text = "Analisi locale in corso…";
    try { await action(pending.Token); }
    finally
    {
        pending.Dispose();
        pending = null;
        // Inside a Guard command, commandBusy is still true here, so the controls stay disabled
        // until Guard's own finally re-enables them.
        editor.IsEnabled = results.IsEnabled = commands.IsEnabled = !commandBusy;
    }
}

private static void CheckReply(JsonObject reply)
{
    // Returns only when "ok" is true. Every other reply throws, with a message chosen by error
    // code; an unknown or missing code gets the generic message.
    if (reply["ok"]?.GetValue<bool>() == true) return;
    var error = reply["error"]?.ToString();
    var message = error switch
    {
        "invalid_design" or "invalid_levels" => "Verifica livelli distinti e non negativi, unità, scale, alternative e numero di compiti/blocchi.",
        "insufficient_design_candidates" => "I livelli e i vincoli non consentono abbastanza schede distinte. Rivedi il disegno o riduci compiti e blocchi.",
        "invalid_starting_model" or "invalid_starting_inputs" or "no_available_alternative" => "Verifica tempi, attrazioni, disponibilità e disutilità del tempo del modello iniziale.",
        "missing_zone_key" or "select_one_sheet" or "supply_pair_mismatch" => "Verifica foglio e codici delle zone OD. Nessun valore mancante è sostituito con zero.",
        "duplicate_supply_output" or "supply_output_would_overwrite_source" => "Indica nuove colonne senza sovrascrivere quelle della fonte; nel formato long associa ciascun modo una sola volta per attributo.",
        "result_too_large" or "too_many_supply_pairs" => "Operazione troppo grande: suddividi la campagna o riduci coppie OD, matrici e schede.",
        "review_availability_assumption" => "Indica la disponibilità delle alternative o conferma l'ipotesi esplicita.",
        "review_unit_weights" => "Indica i pesi oppure conferma i pesi unitari.",
        "tabular_missing_required_values" => "Ci sono valori mancanti nelle colonne richieste. Nessuna riga è stata eliminata.",
        "invalid_mapping_column" => "Una colonna associata non esiste nel foglio selezionato.",
        "unmapped_chosen_value" or "unmapped_alternative_value" => "Alcune modalità nella fonte non corrispondono alle alternative indicate.",
        "common_sample_quality_failed" => "Il campione non soddisfa i requisiti comuni: verifica disponibilità, scelte, pesi unitari e attributi.",
        "insufficient_choices_for_split" or "insufficient_independent_groups" or "insufficient_training_choices" => "Casi insufficienti per separare stima, confronto e test senza mescolare le persone.",
        _ => "Dati o associazioni non validi. Verifica alternative, unità, disponibilità e identificativi."
    };
    throw new InvalidDataException(message);
}

private async Task LoadResultsAsync()
{
    var root = folder;
    // Lists the 100 newest comparison files by creation time, labelled with local time and tagged
    // with a path relative to the study.
    var items = await Task.Run(() =>
    {
        if (root == null) return Array.Empty<(string Label, string Path)>();
        var directory = ChoiceStudyStore.Contained(root, "results");
        if (!Directory.Exists(directory)) return Array.Empty<(string, string)>();
        return new DirectoryInfo(directory).EnumerateFiles("comparison-*.json")
            .OrderByDescending(file => file.CreationTimeUtc).Take(100)
            .Select(file => ($"Rapporto del {file.CreationTime:dd/MM/yyyy HH:mm:ss}", "results/" + file.Name))
            .ToArray();
    });
    // If another study was opened while the folder was being scanned, this list is discarded.
    if (root != folder) return;
    // The flag suppresses the selection handler, so the first result is selected without
    // displaying it.
    loadingResult = true;
    try
    {
        results.Items.Clear();
        foreach (var (label, path) in items)
            results.Items.Add(new ComboBoxItem { Content = label, Tag = path });
        if (results.Items.Count > 0) results.SelectedIndex = 0;
    }
    finally { loadingResult = false; }
}

/// <summary>Displays a persisted report together with its saved source identity and integrity checks.</summary>
internal async Task ShowResult()
{
    if (folder == null || results.SelectedItem is not ComboBoxItem selected) return;
    // Each call takes a new generation; after every await, an older call returns. For example, if
    // result A gets 5 and B gets 6, A stops when its read finishes.
    var generation = ++reportGeneration;
    var root = folder;
    var relative = (string)selected.Tag!;
    var studyId = document?.Id;
    var saved = await Task.Run(() => ChoiceStudyStore.ReadResult(root, relative));
    if (generation != reportGeneration || root != folder) return;
    if (saved["studyId"]?.ToString() != studyId) throw new InvalidDataException("Il risultato appartiene a un altro studio.");
    // The view is configured once, on first use: scripts, web messages and host objects are off,
    // and new windows and downloads are suppressed.
    if (reportView.CoreWebView2 == null)
    {
        await reportView.EnsureCoreWebView2Async(environment);
        reportView.CoreWebView2.Settings.IsScriptEnabled = false;
        reportView.CoreWebView2.Settings.IsWebMessageEnabled = false;
        reportView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        reportView.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        reportView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            var initial = e.Uri == "about:blank" || e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase);
            // Navigation is allowed only while the one-shot flag is set, and only to about:blank
            // or inline HTML. The flag is reset on every navigation start.
            e.Cancel = !allowReportNavigation || !initial;
            allowReportNavigation = false;
        };
        reportView.CoreWebView2.DownloadStarting += (_, e) => e.Cancel = true;
        reportView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        reportView.CoreWebView2.WebResourceRequested += (_, e) =>
        {
            // Any resource whose scheme is neither about nor data gets a 403 response.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) || uri.Scheme is not ("about" or "data"))
                e.Response = reportView.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
    }
    // The generation is checked again because initialising the view awaits.
    if (generation != reportGeneration) return;
    allowReportNavigation = true;
    reportView.NavigateToString(saved["html"]!.GetValue<string>());
    status.Text = $"Risultato salvato dalla versione {saved["studyRevision"]}. Eventuali modifiche successive richiedono un nuovo confronto.";
}
}

/*
 * Dialog for importing one kind of transit table ("cohorts", "rates", "access", or anything else
 * shown as walking paths) from a delimited file. The user picks a column delimiter and reads a
 * file, which builds one header selector per required field. On import, the rows are mapped as a
 * long list or as a matrix, the source is retained, and the result is exposed through Rows_GPT and
 * Provenance_GPT. The table and the selector map are shared state: changing the delimiter discards
 * both, changing the layout rebuilds the selectors, and importing requires a successful read
 * first.
 */
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

internal sealed class TransitCsvWindow_GPT : Window
{
    private readonly string project, kind;
    /// <summary>
    /// In the long layout, stops and endpoints are both passed to Map_GPT; the matrix layout checks
    /// both axes against endpoints only.
    /// </summary>
    private readonly ISet<string> stops, endpoints;
    /// <summary>
    /// "Tab" sits at index 2 and is turned into a tab character when the file is read. A comma is
    /// the default decimal separator.
    /// </summary>
    private readonly ComboBox delimiter = new() { ItemsSource = new[] { ";", ",", "Tab" }, SelectedIndex = 0 }, decimals = new() { ItemsSource = new[] { ",", "." }, SelectedIndex = 0 };
    private readonly StackPanel fields = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// Maps each field name to the combo box choosing its header; Columns_GPT rebuilds it from the
    /// current table and layout.
    /// </summary>
    private readonly Dictionary<string, ComboBox> mapping = new();
    /// <summary>
    /// Stays null until a read succeeds; the delimiter handler and Read_GPT reset it.
    /// </summary>
    private TransitCsv_GPT.Table_GPT? table;
    private readonly ComboBox layout = new() { ItemsSource = new[] {
        "Elenco delle relazioni origine–destinazione",
        "Matrice · origini sulle righe, destinazioni nelle intestazioni"
    }, SelectedIndex = 0 };
    /// <summary>
    /// Read only for a cohort matrix, as the departure time shared by every cell.
    /// </summary>
    private readonly TextBox departure = new();
    /// <summary>
    /// Both results are set only by a successful Accept_GPT, so the caller should read them only
    /// after DialogResult is true.
    /// </summary>
    internal JsonArray Rows_GPT { get; private set; }
    internal JsonObject Provenance_GPT { get; private set; }
    private readonly Button import = new() { Content = "Importa le righe controllate", IsEnabled = false, Padding = new Thickness(10) };

    internal TransitCsvWindow_GPT(string project, string kind, ISet<string> stops, ISet<string> endpoints)
    {
        this.project = project; this.kind = kind; this.stops = stops; this.endpoints = endpoints;
        Title = "Importa tabella TPL · BrasaRix"; Width = 720; Height = 730; MinWidth = 550; FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = kind switch { "cohorts" => "Domanda per orario di partenza", "rates" => "Domanda in passeggeri/ora", "access" => "Accessi zona–fermata", _ => "Percorsi pedonali diretti" }, FontSize = 23 });
        panel.Children.Add(new TextBlock { Text = "CSV con intestazione, UTF-8 o Unicode con BOM. Scegli separatori e colonne. Gli identificativi restano testo: 001 è diverso da 1.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        // Rates and cohorts also get the layout selector, and only cohorts get the
        // common-departure box.
        if (kind is "rates" or "cohorts") panel.Children.Add(new TextBlock { Text = kind == "rates" ? "I valori devono essere già espressi in passeggeri/ora. Nessuna conversione automatica da totali giornalieri o di periodo." : "Ogni riga indica i passeggeri di una coorte con partenza HH:mm:ss. Nessuna distribuzione automatica della domanda nel tempo.", TextWrapping = TextWrapping.Wrap });
        Labeled("Separatore delle colonne", delimiter, panel); Labeled("Separatore decimale · senza migliaia", decimals, panel);
        if (kind is "rates" or "cohorts") Labeled("Disposizione dei dati", layout, panel);
        if (kind == "cohorts") Labeled("Partenza comune della matrice · HH:mm:ss (solo per matrice)", departure, panel);
        // Changing the layout changes the selectors; silently re-reading at that point would discard
        // validation that the researcher has not yet deliberately repeated.
        layout.SelectionChanged += (_, _) => { if (table is not null) Columns_GPT(); };
        var read = new Button { Content = "Leggi file CSV…", Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 10) };
        panel.Children.Add(read); panel.Children.Add(fields); panel.Children.Add(status); panel.Children.Add(import);
        // A new delimiter splits the columns differently, so the loaded table and its mapping are
        // discarded rather than reused.
        delimiter.SelectionChanged += (_, _) => { table = null; fields.Children.Clear(); mapping.Clear(); import.IsEnabled = false;
            status.Text = "Rileggi il file con il nuovo separatore."; };
        read.Click += (_, _) => { try { var d = new OpenFileDialog { Filter = "Tabelle CSV / TSV (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt" };
            // Read errors appear in the status line instead of escaping the click handler.
            if (d.ShowDialog(this) == true) Read_GPT(d.FileName); } catch (Exception e) { status.Text = e.Message; } };
        import.Click += (_, _) => { try { Accept_GPT(); DialogResult = true; } catch (Exception e) { status.Text = e.Message; } };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    internal void Read_GPT(string file)
    {
        table = null; fields.Children.Clear(); mapping.Clear(); import.IsEnabled = false;
        // Index 2 means tab; otherwise the selected text itself is the delimiter.
        var read = TransitCsv_GPT.Read_GPT(file, delimiter.SelectedIndex == 2 ? "\t" : delimiter.SelectedItem!.ToString()!);
        table = read; fields.Children.Clear(); mapping.Clear(); import.IsEnabled = false;
        Columns_GPT();
        // The preview shows at most 10 cells of the first row, each cut to 80 characters. Import
        // is enabled only after this line, so an exception here leaves it disabled.
        status.Text = $"{read.FileName} · {read.Rows.Length:N0} righe. Prima riga: {string.Join(" | ", read.Rows[0].Take(10).Select(s => s.Length > 80 ? s[..80] + "…" : s))}.";
        import.IsEnabled = true;
    }

    private void Columns_GPT()
    {
        // A visible label and header preview keeps import reproducible rather than position-based.
        var t = table!; fields.Children.Clear(); mapping.Clear();
        var labels = new Dictionary<string, string> {
            ["origin"] = "Origine", ["destination"] = "Destinazione", ["passengers"] = "Passeggeri",
            ["departure"] = "Partenza · HH:mm:ss", ["zone"] = "Zona", ["stop"] = "Fermata",
            ["accessSeconds"] = "Accesso · secondi", ["egressSeconds"] = "Egresso · secondi",
            ["from"] = "Da fermata", ["to"] = "A fermata", ["seconds"] = "Tempo pedonale · secondi" };
        // The matrix layout needs only the origin header column, because destinations come from
        // the remaining headers; the long layout asks for every field of the kind.
        foreach (var field in layout.SelectedIndex == 1 ? ["origin"] : TransitCsv_GPT.Fields_GPT(kind))
        {
            var box = new ComboBox { ItemsSource = t.Headers, MinHeight = 30 };
            // A header equal to the field name, ignoring case, is preselected. Otherwise nothing
            // is selected, which Accept_GPT reads as "".
            box.SelectedItem = t.Headers.FirstOrDefault(h => h.Equals(field, StringComparison.OrdinalIgnoreCase));
            mapping[field] = box;
            fields.Children.Add(new TextBlock { Text = labels[field], Margin = new Thickness(0, 8, 0, 4) });
            fields.Children.Add(box);
        }
        if (layout.SelectedIndex == 0 && kind is "rates" or "cohorts")
        {
            // The leading "" entry lets the optional userClass stay unmapped.
            var box = new ComboBox { ItemsSource = new[] { "" }.Concat(t.Headers).ToArray(), MinHeight = 30 };
            box.SelectedItem = t.Headers.FirstOrDefault(h => h.Equals("userClass", StringComparison.OrdinalIgnoreCase)) ?? "";
            mapping["userClass"] = box;
            fields.Children.Add(new TextBlock { Text = "Categoria passeggeri · facoltativa, vuoto = default", Margin = new Thickness(0, 8, 0, 4) });
            fields.Children.Add(box);
        }
    }

    internal void Accept_GPT()
    {
        if (table is null) throw new InvalidDataException("Leggi una tabella.");
        // A selector with no choice becomes "", so the mapping routines see an empty header name.
        var columns = mapping.ToDictionary(p => p.Key, p => p.Value.SelectedItem?.ToString() ?? "");
        // An empty userClass is dropped, so no category column is passed on.
        if (columns.GetValueOrDefault("userClass") == "") columns.Remove("userClass");
        // For a cohort matrix, departure.Text is passed as the common departure, and Matrix_GPT
        // rejects it if it is missing.
        var rows = layout.SelectedIndex == 1
            ? TransitCsv_GPT.Matrix_GPT(table, kind, columns["origin"], decimals.SelectedItem.ToString()!, endpoints, departure.Text)
            : TransitCsv_GPT.Map_GPT(table, kind, columns, decimals.SelectedItem.ToString()!, stops, endpoints);
        // Retention runs only after mapping succeeds, so a rejected table leaves no retained copy.
        Provenance_GPT = TransitCsv_GPT.Retain_GPT(project, table, kind, columns, decimals.SelectedItem.ToString()!);
        Rows_GPT = rows;
        // The provenance records the layout, and for a cohort matrix also the departure it used,
        // so the import can be reproduced.
        Provenance_GPT["layout"] = layout.SelectedIndex == 1 ? "origin-row/destination-column" : "long";
        if (layout.SelectedIndex == 1 && kind == "cohorts") Provenance_GPT["commonDeparture"] = departure.Text;
    }

    private static void Labeled(string label, Control control, StackPanel panel)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) });
        control.MinHeight = 30;
        panel.Children.Add(control);
    }
}

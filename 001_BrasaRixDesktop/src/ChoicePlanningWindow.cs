/*
 * Builds a modal dialog that gathers one of two specifications. In design mode it collects
 * alternative codes, task and block counts, an attribute grid with levels and priors, a dominance
 * option, and optionally RP questions read from a template tree. Otherwise it collects a target, a
 * time coefficient and per-alternative starting values, with an optional button that derives
 * constants from sample mode counts. Defaults are placed first, then a previous specification
 * overwrites them. The save handler assembles the result into Specification and sets DialogResult
 * to true, so callers should read Specification only after a true result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BrasaRix.Desktop;

internal sealed class ChoicePlanningWindow : LabWindow
{
    /// <summary>
    /// Assigned only inside the save handler, just before DialogResult becomes true.
    /// </summary>
    internal JsonObject Specification { get; private set; }
    internal ChoicePlanningWindow(bool design, ChoiceForm form, JsonObject? reference = null, JsonObject? previous = null, JsonObject? rpTemplate = null)
    {
        ChoiceStudioTheme.Apply(this);
        Title = design ? "Progetta interviste RP/SP" : "Modelli iniziali senza interviste";
        Width = 1000; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 800; MinHeight = 560;
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, Background = this.Background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var title = Title;
        ModuleHeader.Attach(this, "choice");
        ModuleHeader.SetProject(this, "choice", form.Name);
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16), Text = design
            ? "Modello RP MobilityManager e schede SP. Rivedi livelli, unità e coefficienti iniziali: sono ipotesi per il disegno. I livelli si separano con ; e i decimali con il punto. Nomi e direzioni: negative, positive, none."
            : "Ripartizione modale o destinazione con parametri espliciti. Tempi in minuti; attrazione usata solo per le destinazioni. Le costanti sono inizialmente nulle. Il rapporto confronta sensibilità 0,5 / 1 / 1,5: non sono intervalli di confidenza." });
        // A form with fewer than two alternatives falls back to the three default codes.
        var codes = form.Alternatives.Count >= 2 ? form.Alternatives.Select(a => a.Code).ToArray() : ["car", "transit", "cycle"];
        var grid = new DataGrid { AutoGenerateColumns = true, CanUserAddRows = true, MinHeight = 220, MaxHeight = 340, Margin = new Thickness(0, 15, 0, 12) };
        // Each box is created only in the branch for the current mode, so the later null-forgiving
        // uses depend on design having the same value there.
        TextBox? alternatives = null, tasks = null, blocks = null, beta = null;
        ComboBox target = new() { ItemsSource = new[] { "Scelta modale", "Scelta della destinazione" }, SelectedIndex = 0, Padding = new Thickness(6) };
        CheckBox exclude = new() { Content = "Escludi schede con alternative dominate in tutti gli attributi", Margin = new Thickness(0, 10, 0, 10) };
        var questions = new ObservableCollection<ChoiceRpQuestion>();
        DataGrid rpGrid = new() { ItemsSource = questions, AutoGenerateColumns = true, CanUserAddRows = false, CanUserDeleteRows = false, MaxHeight = 300 };
        if (design)
        {
            alternatives = AddText("Codici delle alternative separati da ;", string.Join(";", codes));
            tasks = AddText("Compiti per persona / blocco (1–24)", "8"); blocks = AddText("Blocchi (1–16)", "2");
            List<ChoiceAttribute> attributes = form.Attributes.Count > 0 ? form.Attributes :
                [new() { Name = "travel_time", Unit = "min/one-way", Scale = 60 }, new() { Name = "travel_cost", Unit = "EUR/one-way", Scale = 10 }];
            // Levels are chosen by name: any attribute whose name contains "cost" gets 0;3;6,
            // every other one gets 10;20;40, and each prior starts at 0.
            grid.ItemsSource = new ObservableCollection<ChoiceDesignAttribute>(attributes.Select(a => new ChoiceDesignAttribute { Name = a.Name, Unit = a.Unit, Scale = a.Scale, Direction = a.Direction, Levels = a.Name.Contains("cost") ? "0;3;6" : "10;20;40", Prior = 0 }));
            panel.Children.Add(exclude);
            if (rpTemplate is not null)
            {
                // Sections are walked recursively and only nodes carrying a prompt become
                // questions, in template order.
                foreach (JsonNode section in rpTemplate["sections"]!.AsArray()) AddRpQuestions(section);
                if (previous?["rpEdits"] is JsonArray edits)
                    foreach (JsonNode edit in edits)
                    {
                        // Single throws unless exactly one template question has the saved code,
                        // and that exception is not caught in the constructor, so every saved edit
                        // must match the current template.
                        var item = questions.Single(v => v.Code == edit!["code"]!.ToString());
                        item.Prompt = edit["prompt"]!.ToString(); item.Enabled = edit["enabled"]!.GetValue<bool>();
                    }
                rpGrid.AutoGeneratingColumn += (_, e) =>
                {
                    // Any column other than Code and Prompt, here the Enabled flag, gets the
                    // "Includi" header.
                    e.Column.Header = e.PropertyName switch { "Code" => "Codice", "Prompt" => "Domanda RP", _ => "Includi" };
                    if (e.PropertyName == "Code") e.Column.IsReadOnly = true;
                };
                panel.Children.Add(new Expander { Header = "Domande RP · seleziona e modifica i testi", Content = rpGrid });
            }
        }
        else
        {
            panel.Children.Add(target);
            beta = AddText("Disutilità del tempo per minuto (valore positivo)", "0.1");
            // Changing the target overwrites whatever was typed with the default for that target:
            // 0.1 for mode, 0.04 for destination.
            target.SelectionChanged += (_, _) => beta.Text = target.SelectedIndex == 0 ? "0.1" : "0.04";
            grid.ItemsSource = new ObservableCollection<ChoiceStartingAlternative>(codes.Select(c => new ChoiceStartingAlternative { Code = c }));
            var counts = reference?["sampleModeCounts"] as JsonObject;
            // The button is offered only when at least two modes have a positive count, since one
            // mode alone gives no share ratio.
            if (counts is not null && counts.Count(c => c.Value!.GetValue<int>() > 0) >= 2)
            {
                var use = new Button { Content = "Inizializza costanti dalle quote del questionario selezionato (da rivedere)", Padding = new Thickness(8) };
                panel.Children.Add(use);
                use.Click += (_, __) =>
                {
                    // Zero-count modes are dropped and the first remaining mode becomes the
                    // reference, whose constant is ln(1) = 0. With car 60, transit 30 and cycle 0,
                    // cycle is omitted, car gets 0 and transit gets ln(30/60) ≈ -0.693.
                    var retained = counts.Where(c => c.Value!.GetValue<int>() > 0).ToArray();
                    double denominator = retained[0].Value!.GetValue<int>();
                    grid.ItemsSource = new ObservableCollection<ChoiceStartingAlternative>(retained.Select(c => new ChoiceStartingAlternative
                    {
                        Code = c.Key, Constant = Math.Log(c.Value!.GetValue<int>() / denominator)
                    }));
                    // Tag = true records that this initialization was used; the save handler
                    // searches the panel's buttons for it.
                    use.IsEnabled = false; use.Tag = true;
                };
            }
        }
        panel.Children.Add(grid);
        // The restore runs after the defaults, so previous values replace them, including the
        // whole grid source.
        if (previous is not null)
        {
            if (design)
            {
                alternatives!.Text = string.Join(";", previous["alternatives"]!.AsArray().Select(v => v!.ToString()));
                tasks!.Text = previous["tasks"]!.ToString(); blocks!.Text = previous["blocks"]!.ToString();
                // excludeDominated, prior and direction are optional and default to false, 0 and
                // "none"; name, unit, scale and levels must be present.
                exclude.IsChecked = previous["excludeDominated"]?.GetValue<bool>() ?? false;
                grid.ItemsSource = new ObservableCollection<ChoiceDesignAttribute>(previous["attributes"]!.AsArray().Select(a => new ChoiceDesignAttribute
                {
                    Name = a!["name"]!.ToString(),
                    Unit = a["unit"]!.ToString(), Scale = a["scale"]!.GetValue<double>(),
                    Prior = a["prior"]?.GetValue<double>() ?? 0,
                    Direction = a["direction"]?.ToString() ?? "none",
                    Levels = string.Join(";", a["levels"]!.AsArray().Select(v => v!.ToString()))
                }));
            }
            else
            {
                // Any target other than "mode" selects destination. Setting the index raises
                // SelectionChanged, which resets beta, so beta must be assigned after this line.
                target.SelectedIndex = previous["target"]!.ToString() == "mode" ? 0 : 1;
                beta!.Text = previous["betaPerMinute"]!.ToString();
                grid.ItemsSource = new ObservableCollection<ChoiceStartingAlternative>(
                    JsonSerializer.Deserialize<List<ChoiceStartingAlternative>>(previous["alternatives"]!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
            }
        }
        // One map serves both row types, since only one of them is bound to the grid at a time.
        var labels = new Dictionary<string, string> { ["Name"] = "Attributo", ["Unit"] = "Unità", ["Scale"] = "Scala",
            ["Levels"] = "Livelli", ["Prior"] = "Coefficiente iniziale", ["Direction"] = "Segno atteso", ["Code"] = "Alternativa", ["TimeMinutes"] = "Tempo (minuti)", ["Attraction"] = "Attrazione", ["Constant"] = "Costante", ["Available"] = "Disponibile" };
        // Property names missing from the map are used unchanged as headers.
        grid.AutoGeneratingColumn += (_, e) => e.Column.Header = labels.GetValueOrDefault(e.PropertyName, e.PropertyName);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(status);
        var save = new Button { Content = design ? "Genera disegno e rapporto" : "Calcola modello e sensibilità", Padding = new Thickness(15), Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(save);
        save.Click += (_, _) =>
        {
            try
            {
                // The cell edit is committed first, then the row. A false result from either means
                // the grid still holds an invalid edit, so the save stops here.
                if (!grid.CommitEdit() || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidOperationException("Correggi i valori della tabella.");
                // The RP grid is committed even when it is not shown; with no template it has no
                // rows to commit.
                if (!rpGrid.CommitEdit() || !rpGrid.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidOperationException("Correggi le domande RP.");
                if (design)
                {
                    var rows = (ObservableCollection<ChoiceDesignAttribute>)grid.ItemsSource;
                    Specification = new JsonObject
                    {
                        ["alternatives"] = new JsonArray(alternatives!.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(c => (JsonValue)JsonValue.Create(c)!).ToArray()),
                        ["tasks"] = int.Parse(tasks!.Text), ["blocks"] = int.Parse(blocks!.Text), ["seed"] = 2026,
                        ["excludeDominated"] = exclude.IsChecked == true,
                        ["attributes"] = new JsonArray(rows.Select(a => (JsonNode)new JsonObject
                        {
                            ["name"] = a.Name, ["unit"] = a.Unit, ["scale"] = a.Scale, ["prior"] = a.Prior,
                            ["direction"] = a.Direction,
                            ["levels"] = new JsonArray(a.Levels.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(v => (JsonValue)JsonValue.Create(double.Parse(v, CultureInfo.InvariantCulture))!).ToArray())
                        }).ToArray())
                    };
                    // Every question is stored, disabled ones included, so a later reopen can
                    // replay prompts and flags through the edit loop above.
                    Specification["rpEdits"] = JsonSerializer.SerializeToNode(questions.Select(q => new { code = q.Code, prompt = q.Prompt, enabled = q.Enabled }));
                }
                else
                {
                    var rows = (ObservableCollection<ChoiceStartingAlternative>)grid.ItemsSource;
                    // Beta is parsed with the invariant culture, and the alternatives keep the
                    // grid's row order.
                    Specification = JsonSerializer.SerializeToNode(new
                    {
                        target = target.SelectedIndex == 0 ? "mode" : "destination",
                        betaPerMinute = double.Parse(beta!.Text, CultureInfo.InvariantCulture),
                        alternatives = rows.Select(u => new { code = u.Code, timeMinutes = u.TimeMinutes, attraction = u.Attraction, constant = u.Constant, available = u.Available })
                    })!.AsObject();
                    // Only the initialization button ever has Tag set to true, so this is true
                    // only after its click.
                    if (panel.Children.OfType<Button>().Any(w => w.Tag is true))
                    {
                        // Constants taken from mode shares are not accepted for a destination
                        // target. Specification is already assigned at this point even though the
                        // dialog stays open.
                        if (target.SelectedIndex != 0)
                            throw new InvalidOperationException("Le quote modali non identificano costanti di destinazione.");
                        Specification["surveyReference"] = new JsonObject
                        {
                            ["company"] = reference!["company"]!.DeepClone(),
                            ["site"] = reference["site"]!.DeepClone(),
                            ["year"] = reference["year"]!.DeepClone(),
                            ["sourceFileSha256"] = reference["sourceFileSha256"]!.DeepClone(),
                            ["status"] = "sample_initialization_not_transfer_validated",
                            ["zeroCountModesOmitted"] = true
                        };
                    }
                }
                // Reached only after Specification is fully built. Format, overflow and
                // invalid-operation errors leave the dialog open with the status message; other
                // exception types propagate.
                DialogResult = true;
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or InvalidOperationException) { status.Text = "Controlla i valori: numeri validi, punto decimale, livelli separati da ;."; }
        };

        // Appends the label and box to the panel at call time, so the order of calls sets the
        // on-screen order.
        TextBox AddText(string label, string value)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
            var box = new TextBox { Text = value, Padding = new Thickness(6) }; panel.Children.Add(box);
            return box;
        }
        // A child with a prompt is a question whose enabled flag defaults to true; any other child
        // is treated as a section and must have a children array.
        void AddRpQuestions(JsonNode section)
        {
            foreach (JsonNode child in section["children"]!.AsArray())
            {
                if (child!["prompt"] is not null)
                    questions.Add(new ChoiceRpQuestion
                    {
                        Code = child["code"]!.ToString(), Prompt = child["prompt"]!.ToString(),
                        Enabled = child["enabled"]?.GetValue<bool>() ?? true
                    });
                else AddRpQuestions(child);
            }
        }
    }
}

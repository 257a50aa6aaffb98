/*
 * Runs a hidden WPF acceptance test for the studio's live language switching, then writes either a
 * PASS line or the exception text to the output file and returns 0 or 1. The test builds a window
 * mixing authored captions with user data, attaches localization, and cycles through every
 * language in the browser resource. For each language it checks UI texts and activity messages
 * against that language's column of the resource rows. The first two languages also get PNG
 * snapshots. Last, it checks that the HTML markup helper marks authored controls but leaves
 * template-generated options alone.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrasaRix.Desktop;

internal static partial class StudioLocalizationTests
{
    internal static int Run(string output)
    {
        // OnExplicitShutdown keeps the application alive while the window is shown and closed, so
        // only the finally block's Shutdown ends app.Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Stays 1 unless every check passes, so an exception anywhere reports failure.
        var result = 1;
        app.Startup += async (_, _) =>
        {
            Window? window = null;
            // Kept so the finally block can restore the language whatever language the loop
            // stopped on.
            var originalLanguage = StudioLocalization.Language;
            try
            {
                using var resource = JsonDocument.Parse(StudioLocalization.BrowserResource);
                // Language order here is the column order inside each row, which the Text helper
                // relies on.
                var languages = resource.RootElement.GetProperty("languages").EnumerateArray()
                    .Select(x => x.GetString()!).ToArray();
                var rows = resource.RootElement.GetProperty("rows").EnumerateArray().ToArray();
                var button = new Button { Content = "Carica esempio", ToolTip = "Impostazioni" };
                var input = new TextBox { Text = "Carica esempio" };
                var data = new TextBlock();
                data.SetBinding(TextBlock.TextProperty, new Binding("Name") { Source = new Row<string>("Impostazioni") });
                var table = new DataGrid { AutoGenerateColumns = false,
                    ItemsSource = new[] { new Row<string>("Impostazioni") } };
                var column = new StudioTextColumn { Header = "Nome", Binding = new Binding("Name") };
                table.Columns.Add(column);
                var imported = new DataGridTextColumn { Header = "Nome", Binding = new Binding("Name") };
                table.Columns.Add(imported);
                var userCaption = new TextBlock { Text = "Impostazioni",
                    Tag = "studio-user-data" };
                var stack = new StackPanel();
                stack.Children.Add(button);
                stack.Children.Add(input);
                stack.Children.Add(data);
                stack.Children.Add(table);
                stack.Children.Add(userCaption);
                var tab = new TabItem { Header = "Risultati", Content = stack };
                // The window sits far off screen and is not activated, so the test runs without
                // showing anything or taking focus.
                window = new Window { Title = "Cantieri e fasi costruttive · BrasaRix",
                    Content = new TabControl { Items = { tab } },
                    Left = -20_000, Top = -20_000, Width = 700, Height = 400,
                    ShowInTaskbar = false, ShowActivated = false };
                var activityBar = StudioActivityStatus.CreateBar(window);
                // The content is detached before it moves into the dock panel, because a WPF
                // element can have only one parent. With the bar docked at the bottom, the
                // original content is the last child and fills the remaining space.
                var localizedContent = (UIElement)window.Content!;
                window.Content = null;
                window.Content = new DockPanel();
                DockPanel.SetDock(activityBar, Dock.Bottom);
                ((DockPanel)window.Content).Children.Add(activityBar);
                ((DockPanel)window.Content).Children.Add(localizedContent);
                // Localization is attached before Show and before the first language switch, so
                // every later check sees attached elements.
                StudioLocalization.Attach(window);
                window.Show();
                StudioActivityStatus.Report("localization-test", "Creazione del modello",
                    "Preparing public transport services");
                for (var i = 0; i < languages.Length; i++)
                {
                    StudioLocalization.SetLanguage(languages[i]);
                    // Awaiting hands control back to the dispatcher so the switch can reach the
                    // visual tree before the checks.
                    await System.Threading.Tasks.Task.Delay(750);
                    // Authored texts must follow the language. The text box, the bound text, the
                    // plain DataGridTextColumn header and the caption tagged as user data must
                    // keep their Italian values.
                    if (window.Title != Text("Cantieri e fasi costruttive", i, rows) + " · BrasaRix"
                        || (string)button.Content != Text("Carica esempio", i, rows)
                        || (string)button.ToolTip != Text("Impostazioni", i, rows)
                        || (string)tab.Header != Text("Risultati", i, rows)
                        || (string)column.Header != Text("Nome", i, rows)
                        || input.Text != "Carica esempio" || data.Text != "Impostazioni"
                        || (string)imported.Header != "Nome"
                        || userCaption.Text != "Impostazioni")
                        throw new InvalidOperationException($"Native localization acceptance failed: {languages[i]}");
                    var detail = FindDescendant<TextBlock>(activityBar, block => block.Text.Contains(" · "));
                    // The activity message was reported in English, yet the detail line must show
                    // the current language's entry for the Italian source row.
                    if (!detail.Text.Contains(Text("Preparazione dei servizi di trasporto pubblico", i, rows)))
                        throw new InvalidOperationException($"Activity message language: {languages[i]}");
                    var toggle = FindDescendant<System.Windows.Controls.Primitives.ToggleButton>(activityBar, null);
                    // Checking the bar's toggle is expected to open the history popup; the short
                    // delay lets it lay out before it is searched.
                    toggle.IsChecked = true;
                    await System.Threading.Tasks.Task.Delay(50);
                    var popup = FindDescendant<System.Windows.Controls.Primitives.Popup>(activityBar, null);
                    var historyText = FindDescendant<TextBox>(popup.Child, null).Text;
                    if (!historyText.Contains(Text("Preparazione dei servizi di trasporto pubblico", i, rows)))
                        throw new InvalidOperationException($"Activity history language: {languages[i]}");
                    // Snapshots are taken only for the first two languages, named by language code
                    // next to the output file.
                    if (i < 2)
                    {
                        var shown = (FrameworkElement)popup.Child!;
                        var image = new RenderTargetBitmap((int)Math.Ceiling(shown.ActualWidth),
                            (int)Math.Ceiling(shown.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                        image.Render(shown);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
                        using var stream = File.Create(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,
                            $"activity-log-{languages[i]}.png"));
                        encoder.Save(stream);
                    }
                    toggle.IsChecked = false;
                    // Counts must survive translation. For "12 service patterns and 34 stops
                    // imported", the expected text is the row template with {0} replaced by 12 and
                    // {1} by 34.
                    if (StudioLocalization.Message("12 service patterns and 34 stops imported")
                        != Text("{0} percorsi di servizio e {1} fermate importati", i, rows)
                            .Replace("{0}", "12").Replace("{1}", "34"))
                        throw new InvalidOperationException($"Native template translation: {languages[i]}");
                    // A trailing " · 20%" suffix must pass through untouched after the translated
                    // message.
                    if (StudioLocalization.Message("Preparing public transport services · 20%")
                        != Text("Preparazione dei servizi di trasporto pubblico", i, rows) + " · 20%")
                        throw new InvalidOperationException($"Native progress count: {languages[i]}");
                    // History already held in French must be re-translated into the current
                    // language.
                    if (StudioLocalization.Message("Préparation des services de transports publics")
                        != Text("Preparazione dei servizi di trasporto pubblico", i, rows))
                        throw new InvalidOperationException($"Retained translated history: {languages[i]}");
                    if (i < 2)
                    {
                        // The bar is drawn through a VisualBrush into a rectangle at the origin,
                        // so the image holds the bar without its offset inside the dock panel.
                        var image = new RenderTargetBitmap((int)activityBar.ActualWidth,
                            (int)activityBar.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                        var visual = new DrawingVisual();
                        using (var context = visual.RenderOpen())
                            context.DrawRectangle(new VisualBrush(activityBar), null,
                                new Rect(0, 0, activityBar.ActualWidth, activityBar.ActualHeight));
                        image.Render(visual);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
                        using var stream = File.Create(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,
                            $"activity-{languages[i]}.png"));
                        encoder.Save(stream);
                    }
                }
                StudioActivityStatus.Finish("localization-test", "Completed", false, true);
                var wiredMarkup = StudioLocalizedMarkup.Prepare("index.html",
                    "<select><option value=\"car\">Car</option></select>" +
                    "<input value=\"User value\" placeholder=\"Project name\">" +
                    "<option value=\"${id}\">${name}</option>");
                // Passes only if the literal option is marked, the user's input value is
                // unchanged, and the option built from ${id} is left unmarked.
                if (!wiredMarkup.Contains("value=\"car\" data-studio-label=\"true\"")
                    || !wiredMarkup.Contains("value=\"User value\"")
                    || wiredMarkup.Contains("value=\"${id}\" data-studio-label"))
                    throw new InvalidOperationException("Authored-control/data boundary failed.");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
                File.WriteAllText(output, "PASS: twelve native languages; live title, tab, tooltip and column " +
                    "switching; activity bar and retained history; progress templates and counters; " +
                    "unchanged inputs and bound data; authored markup isolation.\n");
                result = 0;
            }
            catch (Exception error)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
                File.WriteAllText(output, error.ToString());
            }
            finally
            {
                StudioLocalization.SetLanguage(originalLanguage);
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        return result;
    }

    /// <summary>
    /// Picks the last row whose first cell equals the source, so later duplicates win, and returns
    /// the cell at the language index. For example, Text("Risultati", 2, rows) gives the third cell
    /// of that row, and index 0 gives the source itself. An unknown source makes Last throw, which
    /// fails the run.
    /// </summary>
    private static string Text(string source, int column, JsonElement[] rows) =>
        rows.Last(row => row[0].GetString() == source)[column].GetString()!;
}

/// <summary>
/// Implementing IStudioLocalizedColumn is what separates this column from a plain
/// DataGridTextColumn, whose header the test expects to stay unchanged.
/// </summary>
internal sealed class StudioTextColumn : DataGridTextColumn, IStudioLocalizedColumn;

internal sealed class StudioComboBoxColumn : DataGridComboBoxColumn, IStudioLocalizedColumn;

internal static class StudioLocalizedMarkup
{
    /// <summary>
    /// Marks authored HTML controls with data-studio-label="true" and leaves all other text as it
    /// is.
    /// </summary>
    internal static string Prepare(string name, string content)
    {
        // Only names ending in .html, in any letter case, are rewritten.
        if (!name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            return content;
        // Matches every option start tag, and any input, button, select, textarea, svg, canvas or
        // nav start tag that has an aria-label, placeholder or title attribute. A bare select is
        // not matched.
        return System.Text.RegularExpressions.Regex.Replace(content,
            @"<(?:option\b[^>]*|(?:input|button|select|textarea|svg|canvas|nav)\b[^>]*(?:aria-label|placeholder|title)\s*=[^>]*)>",
            match =>
            {
                var tag = match.Value;
                // Tags already marked, opted out with data-no-translate, or holding a ${ template
                // expression are returned unchanged. The last case keeps generated options from
                // being treated as authored.
                if (tag.Contains("data-studio-label", StringComparison.OrdinalIgnoreCase)
                    || tag.Contains("data-no-translate", StringComparison.OrdinalIgnoreCase)
                    || tag.Contains("${", StringComparison.Ordinal))
                    return tag;
                // The attribute goes in before the final character, so <option value="car">
                // becomes <option value="car" data-studio-label="true">.
                return tag[..^1] + " data-studio-label=\"true\">";
            }, System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}

/*
 * Regroups a window's command buttons into titled cards and keeps their enabled state in step with
 * whether data and results are available. State is kept per window in a ConditionalWeakTable. The
 * first Add for a window builds five group cards, places them, and starts a 300 ms timer that
 * calls Refresh until the window closes. Each Add classifies a button by its caption, restyles it,
 * wraps it in a Border and files it under a group. Refresh enables each wrapper by its rule and
 * hides any group that holds only its heading.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using WebView = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

internal static class LabCommandMenus
{
    /// <summary>
    /// Keys are held weakly, so a closed window and its state can be collected together.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = [];

    private sealed class State
    {
        internal readonly Dictionary<string, StackPanel> Groups = [];
        internal readonly List<(Border Border, string Enable)> Items = [];
        /// <summary>
        /// Until SetAvailability is called, neither flag is set, so only buttons with the "none"
        /// rule start enabled.
        /// </summary>
        internal Func<(bool Data, bool Results)> Availability = () => (false, false);
    }

    /// <summary>
    /// This can run before or after the first Add. GetOrCreateValue creates the state if needed,
    /// and the new callback takes effect at once.
    /// </summary>
    internal static void SetAvailability(Window owner, Func<(bool Data, bool Results)> read)
    {
        var state = States.GetOrCreateValue(owner);
        state.Availability = read;
        Refresh(state);
    }

    internal static void Add(Window owner, WrapPanel commands, Button source, bool example)
    {
        var state = States.GetOrCreateValue(owner);
        // Groups is empty only on the first Add for this owner, so the cards and the timer are
        // created once per window.
        if (state.Groups.Count == 0)
        {
            var dock = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var group in new[] {
                ("data", "Dati"), ("prepare", "Preparazione"), ("compute", "Elaborazioni"),
                ("results", "Risultati"), ("view", "Vista") })
            {
                var panel = new StackPanel { Tag = group.Item1 };
                // The heading is always the first child of each group panel, which is why Refresh
                // shows a group only when it has more than one child.
                panel.Children.Add(new TextBlock { Text = group.Item2, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0,0,0,8) });
                var frame = new Border { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0,0,0,12),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
                // Resource references let the card colours follow theme changes.
                frame.SetResourceReference(Border.BackgroundProperty, "StudioCard");
                frame.SetResourceReference(Border.BorderBrushProperty, "StudioRule");
                dock.Children.Add(frame);
                state.Groups[group.Item1] = panel;
            }
            LabWorkspace? workspace = LabWorkspace.Get(owner);
            // If the window has a workspace, the cards go at the top of its controls. Otherwise
            // they are appended to the commands panel.
            if (workspace is not null) { workspace.Controls.Children.Insert(0, dock); workspace.EnsurePrimaryPage(); } else commands.Children.Add(dock);
            // The availability callback has no change notification, so it is polled every 300 ms.
            // The timer is stopped when the window closes.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            timer.Tick += (_, _) => Refresh(state);
            timer.Start();
            owner.Closed += (_, _) => timer.Stop();
        }

        // A button with null content is classified as an empty caption, which falls through to the
        // prepare group with the data rule.
        var classification = Classify(source.Content?.ToString() ?? "", example);
        string section = classification.Item1;
        string enable = classification.Item2;
        source.ClearValue(FrameworkElement.StyleProperty);
        source.ClearValue(FrameworkElement.HeightProperty);
        source.MinHeight = 36;
        source.Margin = new Thickness(0, 3, 0, 3);
        source.Padding = new Thickness(10, 7, 10, 7);
        source.HorizontalAlignment = HorizontalAlignment.Stretch;
        source.HorizontalContentAlignment = HorizontalAlignment.Left;
        // IsEnabled is set on this wrapper rather than on the button, and WPF disables the button
        // along with its parent.
        var border = new Border { Child = source };
        state.Groups[section].Children.Add(border);
        state.Items.Add((border, enable));
        Refresh(state);
    }

    internal static void AddSelector(Window owner, ComboBox selector, string caption)
    {
        // Selectors keep their caption as an accessible name for screen readers.
        AutomationProperties.SetName(selector, caption);
    }

    /// <summary>
    /// Rules are tested in order and the first match wins. For example, "Prepara nuovo studio…"
    /// matches the exact list before the "Prepara" prefix, giving data/none. "Salva risultati" hits
    /// the "Salva" prefix before the "risultat" test, giving data/data. Enable is "none", "data" or
    /// "results". When example is true, every button goes to data with no rule.
    /// </summary>
    private static (string Group, string Enable) Classify(string text, bool example)
    {
        if (example || text is "Nuovo studio" or "Apri studio" or "Importa interviste" or "Apri dati EvteRia" or "Scegli scenario…" or "Collega campagna" or "Importa modello del progetto" or "Collega dati theBIKEnet" or "Apri campagna" or "Open campaign" or "Start / connect" or "Aggiorna elenco" or "Reload" or "Apri modello TPL…" or "Prepara nuovo studio…")
            return ("data", "none");
        if (text == "Theme") return ("view", "none");
        if (text.StartsWith("Salva", StringComparison.Ordinal) || text.StartsWith("Esporta specifica", StringComparison.Ordinal)) return ("data", "data");
        if (text.StartsWith("Prepara", StringComparison.Ordinal) || text.StartsWith("Verifica", StringComparison.Ordinal) || text is "Collega offerta" or "Modelli iniziali" or "Progetta RP/SP") return ("prepare", "data");
        if (text.StartsWith("Annulla", StringComparison.Ordinal) || text.StartsWith("Interrompi", StringComparison.Ordinal)) return ("compute", "none");
        if (text.StartsWith("Esporta rapporto", StringComparison.Ordinal) || text.Contains("matrici", StringComparison.OrdinalIgnoreCase) || text.Contains("risultat", StringComparison.OrdinalIgnoreCase) || text == "Show on map") return ("results", "results");
        if (text.StartsWith("Genera", StringComparison.Ordinal) || text.StartsWith("Avvia", StringComparison.Ordinal) || text.StartsWith("Analizza", StringComparison.Ordinal) || text.StartsWith("Confronta", StringComparison.Ordinal) || text == "Calculate") return ("compute", "data");
        return ("prepare", "data");
    }

    private static void Refresh(State state)
    {
        (bool data, bool results) availability;
        // If the callback throws, it is treated as nothing available.
        try { availability = state.Availability(); } catch { availability = (false, false); }
        foreach (var item in state.Items)
            item.Border.IsEnabled = item.Enable == "none" || (item.Enable == "results" ? availability.results : availability.data);
        foreach (var group in state.Groups.Values)
            ((Border)group.Parent).Visibility = group.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }
}

/*
 * Routes road-element commands onto the WPF UI thread and manages the selection and details
 * windows they open. DispatchAsync keys each selection window by file path plus run context:
 * "road_elements_open" opens or activates one, "road_elements_pick" forwards to an open one, and
 * any other command checks a saved selection before showing its details. The static helpers build
 * styled buttons, labels, lists and list items.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrasaRix.Desktop;

internal static class RoadElementWindows
{
    /// <summary>
    /// The map is only touched inside the dispatcher callback, so it is used from the UI thread
    /// alone. Keys compare case-insensitively, so paths differing only in case share a window.
    /// </summary>
    private static readonly Dictionary<string, RoadElementSelectionWindow> Windows = new(StringComparer.OrdinalIgnoreCase);

    internal static Task<JsonElement> DispatchAsync(string path, string command, JsonObject args)
    {
        Application app = Application.Current ?? throw RoadElementResults.Error("Open the selection window in BrasaRix.");
        // InvokeAsync of an async lambda yields a task of a task; Unwrap makes the caller await
        // the inner result.
        return app.Dispatcher.InvokeAsync(async () =>
        {
            // A missing method becomes "static", and any other missing value adds an empty
            // segment. For example, two calls that differ only in day get separate windows.
            string key = Path.GetFullPath(path) + "|" + (args["method"]?.ToString() ?? "static") + "|" + args["runId"]?.ToString() + "|" + args["day"]?.ToString() + "|" + args["studyFingerprint"]?.ToString() + "|" + args["simulationId"]?.ToString() + "|" + args["simulationVersion"]?.ToString() + "|" + args["resultId"]?.ToString();
            if (command == "road_elements_open")
            {
                if (Windows.TryGetValue(key, out RoadElementSelectionWindow? existing))
                {
                    existing.Activate();
                }
                else
                {
                    // An active ResultsStudioWindow is preferred as owner, then any
                    // ResultsStudioWindow, then none.
                    Window? parent = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.GetType().Name == "ResultsStudioWindow")
                        ?? app.Windows.OfType<Window>().FirstOrDefault(w => w.GetType().Name == "ResultsStudioWindow");
                    RoadElementSelectionWindow window = new(path, RoadElementResults.Context(args), parent);
                    Windows[key] = window;
                    // Removing the entry on close lets a later open create a fresh window instead
                    // of activating a closed one.
                    window.Closed += (_, _) => Windows.Remove(key);
                    window.Show();
                }
            }
            else if (command == "road_elements_pick")
            {
                // With no matching window the pick is skipped, yet the call still reports visible.
                if (Windows.TryGetValue(key, out RoadElementSelectionWindow? existing)) await existing.PickAsync(args);
            }
            else
            {
                JsonObject saved = RoadElementResults.Selection(path, RoadElementResults.Required(args, "selectionId"));
                // Both project id and revision must match, so a selection saved against an earlier
                // revision is refused.
                if (saved["projectId"]?.ToString() != args["expectedProjectId"]!.ToString() || saved["revision"]!.GetValue<long>() != args["expectedRevision"]!.GetValue<long>())
                    throw RoadElementResults.Error("The saved selection belongs to an older model revision.");
                JsonElement catalog = await RoadElementResults.DispatchAsync(path, "road_elements_catalog", RoadElementResults.Element(RoadElementResults.Context(args)));
                // No match gives a default JsonElement whose kind is Undefined, which the next
                // check rejects; more than one match makes SingleOrDefault throw.
                JsonElement detail = catalog.GetProperty("selections").EnumerateArray().SingleOrDefault(s => s.GetProperty("id").GetString() == saved["id"]!.ToString());
                if (detail.ValueKind != JsonValueKind.Object) throw RoadElementResults.Error("Select an element first.");
                // The details window receives the catalog entry, not the stored copy.
                saved = JsonNode.Parse(detail.GetRawText())!.AsObject();
                new RoadElementDetailsWindow(path, RoadElementResults.Context(args), saved, app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)).Show();
            }
            return RoadElementResults.Element(new JsonObject { ["visible"] = true });
        }).Task.Unwrap();
    }

    internal static Button Button(string text, RoutedEventHandler action)
    {
        Button b = new() { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(4), MinHeight = 34 };
        b.Click += action;
        return b;
    }
    internal static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(4, 5, 4, 5), TextWrapping = TextWrapping.Wrap };
    internal static ListBox List() => new() { Margin = new Thickness(4), SelectionMode = SelectionMode.Extended, MinHeight = 150, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    internal static ListBoxItem Item(JsonObject value)
    {
        StackPanel stack = new() { Margin = new Thickness(3) };
        // "node" and "path" map to their headings; any other kind, or none, shows as Arcs.
        stack.Children.Add(new TextBlock { Text = value["kind"]?.ToString() == "node" ? "Nodes" : value["kind"]?.ToString() == "path" ? "Paths" : "Arcs", FontSize = 11 });
        // A non-empty id is shown, otherwise the key, which must then be present.
        stack.Children.Add(new TextBlock { Text = (value["id"]?.ToString() is { Length: > 0 } id ? id : value["key"]!.ToString()) + " · " + value["name"]?.ToString(), Tag = "studio-user-data", TextWrapping = TextWrapping.Wrap });
        return new ListBoxItem { Content = stack, DataContext = value };
    }
}

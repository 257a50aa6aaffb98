/*
 * Shows a window that lists the items of one selection and, for the chosen item, a tree of its
 * saved detail results fetched with the "road_elements_detail" command. Selecting a list entry
 * runs Load. Load builds the request from a copy of the context plus the item's kind and key,
 * stores the returned "detail" object in current, and calls Render. Render rebuilds the tree from
 * current. A language change re-renders it on the UI thread so its labels are translated again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

internal sealed class RoadElementDetailsWindow : Window
{
  private readonly string path;
  private readonly JsonObject context;
  private readonly JsonObject selection;
  /// <summary>
  /// Holds the last detail received; while it is null, Render only clears the tree.
  /// </summary>
  private JsonObject? current;
  private readonly ListBox list = RoadElementWindows.List();
  private readonly TreeView tree = new() { Margin = new Thickness(8) };
  private readonly TextBlock message = RoadElementWindows.Label("");

  internal RoadElementDetailsWindow(string path, JsonObject context, JsonObject selection, Window owner)
  {
    this.path = path;
    // Deep-cloned so later edits to the caller's object cannot change requests. Load clones it
    // again for each request, so keys added there never accumulate.
    this.context = context.DeepClone().AsObject();
    this.selection = selection;
    Owner = owner;
    StudioTheme.Apply(this);
    Title = "Element details · BrasaRix";
    Width = 1160; Height = 800; MinWidth = 780; MinHeight = 560;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    DockPanel root = new() { Margin = new Thickness(16) };
    Content = root;
    StackPanel head = new();
    DockPanel.SetDock(head, Dock.Top);
    root.Children.Add(head);
    head.Children.Add(new TextBlock { Text = selection["name"]!.ToString(), Tag= "studio-user-data", FontSize = 20, Margin = new Thickness(4) });
    head.Children.Add(message);
    Grid grid = new();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    root.Children.Add(grid);
    grid.Children.Add(list);
    Grid.SetColumn(tree, 1);
    grid.Children.Add(tree);
    foreach (var node in selection["items"]!.AsArray()) list.Items.Add(RoadElementWindows.Item(node!.AsObject()));
    list.SelectionMode = SelectionMode.Single;
    list.SelectionChanged += async (_, _) => await Load();
    // Setting index 0 raises SelectionChanged, which starts the first Load; with an empty list the
    // tree simply stays empty.
    Loaded += async (_, _) => { if (list.Items.Count > 0) list.SelectedIndex = 0; await Task.CompletedTask; };
    StudioLocalization.LanguageChanged += LanguageChanged;
    // LanguageChanged is static, so unsubscribing on close stops it from reaching a window that
    // has been closed.
    Closed += (_, _) => StudioLocalization.LanguageChanged -= LanguageChanged;
  }

  private async Task Load()
  {
    if (list.SelectedItem is not ListBoxItem { DataContext: JsonObject item }) return;
    JsonObject args = context.DeepClone().AsObject();
    args["selectionId"] = selection["id"]!.DeepClone();
    args["kind"] = item["kind"]!.DeepClone();
    args["key"] = item["key"]!.DeepClone();
    // Identifies the requested item so that a late reply can be discarded. For example, if
    // "path:7" is requested and the user then picks "arc:3", the "path:7" result is ignored.
    string token = item["kind"]?.ToString() + ":" + item["key"]?.ToString();
    message.Text = "";
    try
    {
      // The dispatch runs on a worker thread. The await resumes on the UI thread, so the selection
      // check and Render run where the controls live.
      JsonElement result = await Task.Run(() => RoadElementResults.DispatchAsync(path, "road_elements_detail", RoadElementResults.Element(args)));
      if (list.SelectedItem is ListBoxItem { DataContext: JsonObject currentItem }
        && currentItem["kind"]?.ToString() + ":" + currentItem["key"]?.ToString() == token)
      {
        current = JsonNode.Parse(result.GetRawText())!["detail"]!.AsObject();
        Render();
      }
    }
    catch (System.Exception error)
    {
      // current keeps the previous detail, so a later language change re-renders that detail over
      // this error.
      tree.Items.Clear();
      message.Text = error.GetBaseException().Message;
    }
  }

  private void LanguageChanged()
  {
    // The event may come from another thread; Invoke runs Render on the window's dispatcher.
    if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(Render);
    else Render();
  }

  private void Render()
  {
    tree.Items.Clear();
    if (current is null) return;
    message.Text = current["available"]?.GetValue<bool>() == true
      ? RoadElementResults.Text("Saved numerical results")
      : RoadElementResults.Text("Results unavailable");
    if (current["element"]?["kind"]?.ToString() == "path")
      message.Text += " · " + RoadElementResults.Text("Arc travel-time sum excludes turn delays. Daily path flows are not stored.");
    // This header is "Baseline static path" only for a path computed with method "day". Neither
    // header string is a Labels key, so Add shows it as-is and keeps it expanded.
    Add(tree.Items, current["element"]?["kind"]?.ToString() == "path"
      && current["method"]?.ToString() == "day"
      ? "Baseline static path" : "Model properties", current["model"]);
    // Works on a copy so current stays whole for later re-renders, while the second subtree omits
    // model and element.
    JsonObject copy = current.DeepClone().AsObject();
    copy.Remove("model"); copy.Remove("element");
    Add(tree.Items, "Saved numerical results", copy);
  }

  /// <summary>
  /// Maps JSON keys to English labels, which Add passes through RoadElementResults.Text; a key that
  /// is not listed is shown as itself.
  /// </summary>
  private static readonly Dictionary<string, string> Labels = new()
  {
    ["model"] = "Model properties",
    ["flow"] = "Flow (vehicles/hour)",
    ["timeSeconds"] = "Travel time (seconds)",
    ["incomingVehiclesPerHour"] = "Sum of incoming arc flows (vehicles/hour)",
    ["outgoingVehiclesPerHour"] = "Sum of outgoing arc flows (vehicles/hour)",
    ["arcTimeSumSeconds"] = "Sum of arc travel times (seconds)",
    ["pathVehiclesPerHour"] = "Path flow (vehicles/hour)",
    ["arcs"] = "Arc results",
    ["tail"] = "Tail node",
    ["head"] = "Head node",
    ["runId"] = "Saved run",
    ["revision"] = "Revision",
    ["date"] = "Date",
    ["day"] = "Day",
    ["unit"] = "Unit",
    ["method"] = "Method",
    ["run"] = "Execution metadata",
    ["projectId"] = "Project identity",
    ["available"] = "Results present"
    ,["properties"] = "Properties"
    ,["id"] = "ID"
    ,["name"] = "Name"
    ,["ltyp"] = "Road type"
    ,["leng"] = "Length (m)"
    ,["nlan"] = "Lanes"
    ,["sped"] = "Free-flow speed (km/h)"
    ,["capa"] = "Capacity (vehicles/hour)"
    ,["geometry"] = "Geometry"
    ,["coordinates"] = "Coordinates"
    ,["type"] = "Type"
    ,["ordinal"] = "Model element index"
    ,["roadOrdinals"] = "Ordered arcs"
    ,["origin"] = "Origin"
    ,["destination"] = "Destination"
    ,["index"] = "Path index"
    ,["vehiclesPerHour"] = "Path flow (vehicles/hour)"
  };

  /// <summary>
  /// Recurses through the value: an object adds one child per property, an array adds one child per
  /// element labeled by its index, and a scalar becomes a "label: value" header.
  /// </summary>
  private static void Add(ItemCollection parent, string key, JsonNode? value)
  {
    TreeViewItem item = new()
    {
      Tag= "studio-user-data",
      Header = RoadElementResults.Text(Labels.GetValueOrDefault(key, key)),
      IsExpanded = key is "Model properties" or "Baseline static path" or "Saved numerical results"
        or "properties" or "arcs"
    };
    if (value is JsonObject obj)
      foreach (var child in obj) Add(item.Items, child.Key, child.Value);
    else if (value is JsonArray arr)
    {
      // For example, an "arcs" array with 3 elements gets the header "Arc results (3)".
      item.Header = RoadElementResults.Text(Labels.GetValueOrDefault(key, key)) + " (" + arr.Count.ToString(CultureInfo.CurrentCulture) + ")";
      for (int i = 0; i < arr.Count; i++)
      {
        Add(item.Items, i.ToString(CultureInfo.InvariantCulture), arr[i]);
        // Arc entries open automatically only when there are at most 20 of them.
        if (key == "arcs" && arr.Count <= 20) ((TreeViewItem)item.Items[^1]).IsExpanded = true;
      }
    }
    else
    {
      // Numbers use G17 in the current UI language's culture, so 0.1 appears as
      // 0.10000000000000001, with a comma in comma-decimal cultures. A null value appears as "—".
      string text = value is JsonValue rawValue && rawValue.TryGetValue<double>(out double number)
        ? number.ToString("G17", CultureInfo.GetCultureInfo(StudioLocalization.Language))
        : value?.ToString() ?? "—";
      // "static" is looked up as "Statica" and "day" as "Day-to-day" before translation; any other
      // method name passes through unchanged.
      if (key == "method") text = RoadElementResults.Text(text == "static" ? "Statica" : text == "day" ? "Day-to-day" : text);
      if (key == "unit" && text == "vehicles/hour") text = "veh/h";
      if (key == "available") text = text == "true" ? "✓" : "✗";
      item.Header = RoadElementResults.Text(Labels.GetValueOrDefault(key, key)) + ": " + text;
    }
    parent.Add(item);
  }
}

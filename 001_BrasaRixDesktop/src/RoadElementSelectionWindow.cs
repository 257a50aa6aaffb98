/*
 * Lets the user build a list of road elements (arcs, nodes or paths) from text search results or
 * from map picks passed in through PickAsync, save it under a name, and open a details window for
 * the saved selection. Every request goes through Call, which merges extra arguments over a deep
 * copy of the shared context and runs the dispatch on the thread pool. Action wraps each request
 * so only one runs at a time, with the window disabled. The selectionId field ties these steps
 * together: saving or loading a saved selection sets it, any edit clears it, and that switches the
 * Save and Details buttons. After each state change, Notify posts the kind, mode and items to the
 * owner's web view.
 */
using BrasaRix.TransitOperations;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaRix.Desktop;
internal sealed class RoadElementSelectionWindow : Window
{
 readonly string path;
 /// <summary>
 /// Base arguments for every request. Call copies it rather than changing it, and its method,
 /// simulationName, runId and date fields build the caption.
 /// </summary>
 readonly JsonObject context;
 readonly Window host;
 readonly ComboBox kind=new(){Width=130,Margin=new(4),SelectedIndex=0},saved=new(){MinWidth=300,Margin=new(4),DisplayMemberPath="Content"};
 readonly TextBox query=new(){MinWidth=260,Margin=new(4),MaxLength=120},name=new(){MinWidth=300,Margin=new(4),MaxLength=120};
 readonly CheckBox mapPick=new(){Content="Select on map",Margin=new(12,8,4,8),IsChecked=true};
 readonly ListBox matches=RoadElementWindows.List(),selected=RoadElementWindows.List();
 readonly TextBlock message=RoadElementWindows.Label("");
 readonly TextBlock caption=new()
 {
  Margin=new(4),Tag="studio-user-data",TextWrapping=TextWrapping.Wrap
 };
 readonly DockPanel root=new(){Margin=new(16)};
 readonly Button save,details;
 /// <summary>
 /// busy blocks overlapping requests and closing. loading marks programmatic changes to the saved
 /// list and the name, so their handlers don't treat them as user edits.
 /// </summary>
 bool busy,loading;
 /// <summary>
 /// Id of the saved selection that matches the current list. Null means there are unsaved changes,
 /// which enables Save and disables Details.
 /// </summary>
 string? selectionId;
 /// <summary>
 /// Index 1 gives "node", index 2 gives "path", and index 0 (Arcs) or any other index gives "link".
 /// </summary>
 internal string Kind=>kind.SelectedIndex==1?"node":kind.SelectedIndex==2?"path":"link";
 internal RoadElementSelectionWindow(string path,JsonObject context,Window owner)
 {
  this.path=path;this.context=context;host=owner;Owner=owner;StudioTheme.Apply(this);
  Title="Select elements · BrasaRix";Width=1050;Height=730;MinWidth=780;MinHeight=560;
  Content=root;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  header.Children.Add(caption);
  header.Children.Add(RoadElementWindows.Label("Select on map, or search by ID or name. Save the selection before opening details."));
  var savedPanel=new WrapPanel();savedPanel.Children.Add(RoadElementWindows.Label("Saved selections"));savedPanel.Children.Add(saved);
  header.Children.Add(savedPanel);
  var search=new WrapPanel();
  foreach(var text in new[]{"Arcs","Nodes","Paths"})kind.Items.Add(new ComboBoxItem{Content=text});kind.SelectedIndex=0;
  search.Children.Add(kind);search.Children.Add(query);search.Children.Add(RoadElementWindows.Button("Search",async(_,_)=>await Action(Search)));
  search.Children.Add(mapPick);
  header.Children.Add(search);UpdateKindLabels();
  // The handler is removed on close so the static event does not keep this window alive.
  StudioLocalization.LanguageChanged+=UpdateKindLabels;
  Closed+=(_,_)=>StudioLocalization.LanguageChanged-=UpdateKindLabels;
  header.Children.Add(RoadElementWindows.Label("First 200 matches. Refine the search when necessary."));
  var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
  var actions=new WrapPanel();actions.Children.Add(RoadElementWindows.Label("Selection name"));actions.Children.Add(name);
  save=RoadElementWindows.Button("Save selection",async(_,_)=>await Action(Save));
  details=RoadElementWindows.Button("Element details",(_,_)=>OpenDetails());
  actions.Children.Add(save);actions.Children.Add(details);footer.Children.Add(actions);footer.Children.Add(message);
  var grid=new Grid();grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.ColumnDefinitions.Add(new());
  root.Children.Add(grid);
  var left=new DockPanel();var leftTitle=RoadElementWindows.Label("Search results");DockPanel.SetDock(leftTitle,Dock.Top);
  left.Children.Add(leftTitle);left.Children.Add(matches);grid.Children.Add(left);
  var transfer=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
  transfer.Children.Add(RoadElementWindows.Button("Add",(_,_)=>Add()));
  transfer.Children.Add(RoadElementWindows.Button("Remove",(_,_)=>
  {
   // The selected items are copied to an array first, because removing items from the list changes
   // the SelectedItems collection being enumerated.
   foreach(ListBoxItem item in selected.SelectedItems.Cast<ListBoxItem>().ToArray())selected.Items.Remove(item);Changed();
  }));
  Grid.SetColumn(transfer,1);grid.Children.Add(transfer);
  var right=new DockPanel();var rightTitle=RoadElementWindows.Label("Selected elements");DockPanel.SetDock(rightTitle,Dock.Top);
  right.Children.Add(rightTitle);right.Children.Add(selected);Grid.SetColumn(right,2);grid.Children.Add(right);
  matches.MouseDoubleClick+=(_,_)=>Add();
  // Results belong to the previous kind, so they are cleared, and the web view is told the new
  // kind.
  kind.SelectionChanged+=(_,_)=>{matches.Items.Clear();Notify();};
  mapPick.Checked+=(_,_)=>Notify();mapPick.Unchecked+=(_,_)=>Notify();
  // Typing a name counts as an edit and drops the saved id, except while a saved selection is
  // filling the box.
  name.TextChanged+=(_,_)=>{if(!loading)Changed();};
  saved.SelectionChanged+=(_,_)=>
  {
   if(loading||saved.SelectedItem is not ComboBoxItem{DataContext:JsonObject row})return;
   // A selection from an older model revision is not loaded: the list and name are emptied and a
   // message explains why.
   if(row["stale"]?.GetValue<bool>()==true)
   {
    selected.Items.Clear();name.Clear();Changed();message.Text=RoadElementResults.Text("The saved selection belongs to an older model revision.");return;
   }
   // loading stays true while the list and name are filled, so the name's TextChanged handler does
   // not clear the id restored below.
   loading=true;selected.Items.Clear();
   foreach(var item in row["items"]!.AsArray())selected.Items.Add(RoadElementWindows.Item(item!.AsObject()));
   name.Text=row["name"]!.ToString();selectionId=row["id"]!.ToString();loading=false;Update();Notify();
  };
  Loaded+=async(_,_)=>{await Action(Refresh);Notify();};
  // The window stays open until the running request finishes.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
  // Passing false tells the web view to leave element mode whatever the checkbox state.
  Closed+=(_,_)=>Notify(false);
  Update();
 }

 async Task<JsonObject> Call(string command,JsonObject? extra=null)
 {
  // Each extra key overwrites the same key from the copied context. Values are deep-cloned because
  // a JsonNode can have only one parent.
  var args=context.DeepClone().AsObject();if(extra!=null)foreach(var item in extra)args[item.Key]=item.Value?.DeepClone();
  // The returned element is reparsed into a mutable JsonObject.
  var value=await Task.Run(()=>RoadElementResults.DispatchAsync(path,command,RoadElementResults.Element(args)));
  return JsonNode.Parse(value.GetRawText())!.AsObject();
 }
 async Task Action(Func<Task> action)
 {
  // A second call while one runs is dropped, not queued. Any exception is shown as its innermost
  // message.
  if(busy)return;busy=true;root.IsEnabled=false;
  try{message.Text="";await action();}
  catch(Exception error){message.Text=error.GetBaseException().Message;}
  finally{busy=false;root.IsEnabled=true;Update();}
 }
 void Update()
 {
  // Save needs at least one element, a non-blank name and unsaved changes.
  save.IsEnabled=selected.Items.Count>0&&!string.IsNullOrWhiteSpace(name.Text)&&selectionId==null;
  details.IsEnabled=selectionId!=null;
 }
 void Changed(){selectionId=null;Update();Notify();}
 void UpdateKindLabels()
 {
  // The handler may be raised off the UI thread, so it re-enters itself through the dispatcher
  // before touching controls.
  if(!Dispatcher.CheckAccess()){Dispatcher.Invoke(UpdateKindLabels);return;}
  string[] values=["Arcs","Nodes","Paths"];
  for(var index=0;index<kind.Items.Count;index++)((ComboBoxItem)kind.Items[index]).Content=RoadElementResults.Text(values[index]);
  // For example, method "day", no simulationName, runId "R1" and no date give "Day-to-day · R1":
  // runId replaces a missing name, and blank parts are dropped along with their separators.
  caption.Text=string.Join(" · ",new[]
  {
   RoadElementResults.Text(context["method"]?.ToString()=="day"?"Day-to-day":"Statica"),
   context["simulationName"]?.ToString()??context["runId"]?.ToString(),
   context["date"]?.ToString()
  }.Where(item=>!string.IsNullOrWhiteSpace(item)));
 }
 async Task Refresh()
 {
  // Clearing and reselecting items happen under loading, so the saved list's handler ignores them.
  var catalog=await Call("road_elements_catalog");loading=true;saved.Items.Clear();
  foreach(var row in catalog["selections"]!.AsArray())saved.Items.Add(new ComboBoxItem
  {
   Content=row!["name"]!.ToString(),DataContext=row,Tag="studio-user-data"
  });
  // Reselects the current saved selection in the rebuilt list. If its id is no longer there,
  // nothing is selected.
  if(selectionId!=null)saved.SelectedItem=saved.Items.Cast<ComboBoxItem>()
   .FirstOrDefault(i=>((JsonObject)i.DataContext)["id"]!.ToString()==selectionId);
  loading=false;
 }
 async Task Search()
 {
  var result=await Call("road_elements_search",new(){["kind"]=Kind,["query"]=query.Text});
  ShowMatches(result["items"]!.AsArray());
 }
 void ShowMatches(JsonArray items)
 {
  matches.Items.Clear();foreach(var item in items)matches.Items.Add(RoadElementWindows.Item(item!.AsObject()));
 }
 void Add()
 {
  foreach(ListBoxItem item in matches.SelectedItems.Cast<ListBoxItem>())
  {
   JsonObject row=(JsonObject)item.DataContext;
   // Duplicates are matched on kind and key and skipped silently, before the 500 limit is checked.
   if(selected.Items.Cast<ListBoxItem>().Any(i=>((JsonObject)i.DataContext)["kind"]!.ToString()==row["kind"]!.ToString()
    &&((JsonObject)i.DataContext)["key"]!.ToString()==row["key"]!.ToString()))continue;
   // With 499 entries and three new rows chosen, the first row is added and the second stops the
   // loop with a message.
   if(selected.Items.Count>=500)
   {message.Text=RoadElementResults.Text("Select between 1 and 500 elements.");break;}
   selected.Items.Add(RoadElementWindows.Item(row.DeepClone().AsObject()));
  }
  Changed();
 }
 async Task Save()
 {
  var items=new JsonArray(selected.Items.Cast<ListBoxItem>().Select(i=>((JsonObject)i.DataContext).DeepClone()).ToArray());
  var result=await Call("road_elements_save",new(){["name"]=name.Text,["items"]=items});
  // The new id marks the list as saved. Refresh then reloads the catalog and selects the new
  // entry.
  selectionId=result["selection"]!["id"]!.ToString();await Refresh();Notify();message.Text=RoadElementResults.Text("Selection saved.");
 }
 void OpenDetails()
 {
  // Opens without blocking, owned by the host window, and only once a selection is saved.
  if(selectionId!=null)new RoadElementDetailsWindow(path,context,RoadElementResults.Selection(path,selectionId),host).Show();
 }
 internal async Task PickAsync(JsonObject args)
 {
  // Map clicks are ignored when Select on map is off or a request is running.
  if(mapPick.IsChecked!=true||busy)return;
  await Action(async()=>
  {
   // Kind is read here on the UI thread because the combo can't be accessed inside Task.Run. A
   // missing ordinal is sent as -1.
   var project=await BrasaRixProjectStore.InspectAsync(path);string pickedKind=Kind;
   JsonArray result=await Task.Run(()=>RoadElementResults.Pick(project,context,pickedKind,args["ordinal"]?.GetValue<int>()??-1,
    args["nodeId"]?.GetValue<string>()));
   ShowMatches(result);
   // A single arc or node hit is added at once. Path hits and multiple hits stay in the results
   // for the user to choose.
   if(result.Count==1&&Kind!="path"){matches.SelectedIndex=0;Add();}
   Activate();
  });
 }
 /// <summary>
 /// When given, active overrides the checkbox. Otherwise the map mode follows Select on map.
 /// </summary>
 void Notify(bool? active=null)
 {
  // Nothing is sent unless the owner shows a WebView2 that is initialized: its content, or the last
  // child of the module header's panel, in its own window or docked.
  var surface=LabWindow.Surface(host);
  if(((surface as Panel)?.Children.OfType<Microsoft.Web.WebView2.Wpf.WebView2>().LastOrDefault()??surface as Microsoft.Web.WebView2.Wpf.WebView2) is {CoreWebView2:not null}view)
  {
   // Each message carries the whole current list and a copy of the context, not just the change.
   var payload=new JsonObject
   {
    ["type"]="road-element-mode",["method"]=context["method"]?.DeepClone(),["active"]=active??mapPick.IsChecked==true,["kind"]=Kind,
    ["selectionId"]=selectionId,["context"]=context.DeepClone(),
    ["items"]=new JsonArray(selected.Items.Cast<ListBoxItem>().Select(i=>((JsonObject)i.DataContext).DeepClone()).ToArray())
   };
   view.CoreWebView2.PostWebMessageAsJson(payload.ToJsonString());
  }
 }
}

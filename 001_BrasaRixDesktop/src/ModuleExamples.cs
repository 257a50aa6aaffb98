/*
 * Builds demo projects for the lab modules and prepares WebView2 pages to show them. CreateAsync
 * checks the recipe catalog and creates a uniquely named project folder. It writes the model, the
 * EXAMPLE.json marker, the provenance and any module input, then runs the module's own
 * preparation, which can include matrices and assignment results. On the browser side,
 * InitializeAsync registers a start-up script that exposes the project path and example input to
 * the page. CanReplaceBrowserAsync checks that the page is idle and asks before discarding edits,
 * and NavigateAsync waits for the page to load. Per-window and per-browser state lives in weak
 * tables, so tracking never keeps a window or browser alive.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Runtime.CompilerServices; using System.Text.Json; using System.Threading.Tasks; using System.Windows; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.Wpf; namespace BrasaRix.Desktop;
/// <summary>
/// Shared per-window or per-browser state: Script holds the id of the injected start-up script so
/// it can be removed later, and Replaced collects callbacks that Notify fires when the project is
/// replaced.
/// </summary>
static class ModuleExamples{private sealed class ViewState{internal string?Script;internal bool Loading,Example;internal event Action?Replaced;internal void Notify()=>Replaced?.Invoke();internal void Subscribe(Action callback)=>Replaced+=callback;}
/// <summary>
/// ConditionalWeakTable attaches a ViewState to each Window or WebView2 without holding a reference
/// that would stop it from being collected; the entry disappears with its key.
/// </summary>
private static readonly ConditionalWeakTable<Window,ViewState> Windows=new();private static readonly ConditionalWeakTable<WebView2,ViewState> Browsers=new();
// Window tracking is held apart (its type constraint names the window), so that creating an
// example does not load the window assembly.
/// <summary>
/// Release runs at most once, whether the window closes or its project is replaced. It removes the
/// registry entry only while that key still maps to this window, so a newer window registered under
/// the same key stays.
/// </summary>
internal static bool IsExample(Window window)=>Windows.TryGetValue(window,out var state)&&state.Example;internal static bool IsLoading(Window window)=>Windows.TryGetValue(window,out var state)&&state.Loading;internal static void OnProjectReplaced(Window window,Action callback)=>Windows.GetOrCreateValue(window).Subscribe(callback);internal static class ProjectWindows{internal static void TrackProjectWindow<T>(T window,System.Collections.Generic.IDictionary<string,T> registry,string key,Action?release=null)where T:Window{var released=false;void Release(){if(released)return;released=true;if(registry.TryGetValue(key,out var current)&&ReferenceEquals(current,window))registry.Remove(key);release?.Invoke();}window.Closed+=(_,_)=>Release();OnProjectReplaced(window,Release);}}internal static void RequireIdle(bool busy){if(busy)throw new InvalidOperationException("Attendi la fine del calcolo o dell’operazione prima di caricare l’esempio.");}
/// <summary>
/// Recipe files are read from an Examples folder beside the executable.
/// </summary>
internal static string Library=>Path.Combine(AppContext.BaseDirectory,"Examples");
/// <summary>
/// A non-empty BRASARIX_EXAMPLES_DIRECTORY overrides the location and is made absolute. An unset or
/// empty variable falls back to Documents\BrasaRix\Examples.
/// </summary>
internal static string WorkingRoot=>Environment.GetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY") is {Length:>0} configured?Path.GetFullPath(configured):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"BrasaRix","Examples");
/// <summary>
/// Runs the activity-demand preparation, then rewrites the generated input file in place. It stamps
/// a provenance note and marks every facility as synthetic; the null-forgiving accesses throw if
/// the file has no facilities array.
/// </summary>
internal static async Task<ActivityDemandScenario> PrepareAbmAsync(string path,string networkRoot)
{
 var result=await ActivityDemandWorkflow.PrepareAsync(path,networkRoot,new(36,8,0));
 var input=System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(result.InputPath))!.AsObject();
 input["provenance"]="Gorizia OSM road extract with synthetic demonstration population, opportunities and households; not observed travel demand.";
 foreach(var facility in input["facilities"]!.AsArray())facility!["source"]="Synthetic example opportunity";
 await File.WriteAllTextAsync(result.InputPath,input.ToJsonString());
 return result;
}
/// <summary>
/// Web defaults give camelCase property names, so anonymous objects such as new{module,
/// recipeVersion} serialize with those exact lower-camel keys.
/// </summary>
internal static JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value,new JsonSerializerOptions(JsonSerializerDefaults.Web));internal static string Recipe(string name)=>System.IO.Path.Combine(Library,name);
/// <summary>
/// The module lives in a "pedestrian" subfolder, while its registry file example-modules.json sits
/// at the example root. The created manifest is passed straight to the runtime to open the study.
/// </summary>
internal static async Task<PedestrianStudioRuntime.Focus> OpenPedestrianAsync(string root)
{
 var directory=Path.Combine(root,"pedestrian");
 var store=new ModuleProjectStore(directory,Path.Combine(root,"example-modules.json"));
 var manifest=await store.CreateAsync(directory,"pedestrian_microsimulation","ESEMPIO · Pescara terminal bus",false);
 return await PedestrianStudioRuntime.OpenModuleAsync(directory,manifest);
}
/// <summary>
/// Call this before navigating, because the script only runs on documents created afterwards. The
/// project path is JSON-serialized so quotes and backslashes stay valid JavaScript. Input returns
/// the example-input.json contents only when EXAMPLE.json names this module, and "null" otherwise.
/// brasaRixExampleEdited starts false and becomes true on the first user-made input event outside
/// the pedestrian studies panel. The new script is added before the old one is removed, so only the
/// latest injection stays registered.
/// </summary>
internal static async Task InitializeAsync(WebView2 browser,string project,string module)
{
 await StudioLocalization.AttachBrowserAsync(browser);
 var state=Browsers.GetOrCreateValue(browser);
 var script=await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>document.documentElement.dataset.nativeModuleHeader='true');window.brasaRixMapProjectPath = "+JsonSerializer.Serialize(Path.GetFullPath(project))+";window.brasaRixExample = "+(Input(project,module)?.GetRawText()??"null")+";window.brasaRixExampleEdited=false;document.addEventListener('input',e=>{if(e.isTrusted&&!e.target.closest('[data-pedestrian-studies]'))window.brasaRixExampleEdited=true;},true);");
 if(state.Script!=null)browser.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(state.Script);
 state.Script=script;
}
/// <summary>
/// Returns true when the page can be replaced without asking. ExecuteScriptAsync returns JSON text,
/// so busy must be exactly "true" or "false"; anything else, such as "null" from a page that has
/// not set its flag, is treated as not ready. A busy page throws through RequireIdle, and a dirty
/// page asks the user, with Yes allowing the replacement.
/// </summary>
internal static async Task<bool> CanReplaceBrowserAsync(Window owner,WebView2 browser,string busyExpression,string dirtyExpression="window.brasaRixExampleEdited === true")
{if(browser.CoreWebView2==null)throw new InvalidOperationException("Attendi che la finestra sia pronta.");var busy=await browser.ExecuteScriptAsync(busyExpression);if(busy is not ("true"or"false"))throw new InvalidOperationException("Attendi che la finestra sia pronta.");RequireIdle(busy=="true");if(await browser.ExecuteScriptAsync(dirtyExpression)!="true")return true;return MessageBox.Show(LabWindow.DialogHost(owner),"Caricare la demo in questa finestra e abbandonare le modifiche non salvate?","Carica esempio",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;}
/// <summary>
/// The handler is attached before Navigate so a fast completion is not missed, and it is detached
/// in finally even on timeout or failure. WaitAsync throws TimeoutException after 45 seconds, and
/// the navigation itself is left running.
/// </summary>
internal static async Task NavigateAsync(WebView2 browser,System.Uri address)
{
 var completion=new TaskCompletionSource<bool>();
 browser.CoreWebView2.NavigationCompleted+=Complete;
 try
 {
  browser.CoreWebView2.Navigate(address.AbsoluteUri);
  await completion.Task.WaitAsync(TimeSpan.FromSeconds(45));
 }
 finally{browser.CoreWebView2.NavigationCompleted-=Complete;}
 // TrySet is used because the task can only be settled once, and another completion could arrive
 // before the handler is detached.
 void Complete(object?sender,CoreWebView2NavigationCompletedEventArgs e)
 {
  if(e.IsSuccess)completion.TrySetResult(true);
  else completion.TrySetException(new IOException("La demo non è stata visualizzata: "+e.WebErrorStatus));
 }
}
/// <summary>
/// Only the module header is attached; displayModule, when given, replaces the module name shown in
/// it.
/// </summary>
internal static void Attach(Window owner,string module,Func<string,Task>load,Func<Task<bool>>canLoad,string?projectPath=null,string?displayModule=null){ModuleHeader.Attach(owner,displayModule??module,null,projectPath);}
/// <summary>
/// Returns the path of a new example project folder.
/// </summary>
internal static async Task<string> CreateAsync(string module,string? workingRoot=null)
{
 var recipeJson=await File.ReadAllBytesAsync(Recipe("catalog.json"));
 using var catalog=JsonDocument.Parse(recipeJson);
 var root=catalog.RootElement;
 // Only catalog version 1 is accepted, and the module must appear in its modules list; otherwise
 // nothing is created.
 if(root.GetProperty("version").GetInt32()!=1||!root.GetProperty("modules").EnumerateArray().Any(x=>x.GetString()==module))throw new InvalidDataException("Unsupported example recipe.");
 // The folder name is the module, the local timestamp and eight hex digits of a GUID, for example
 // luti-yyyyMMdd-HHmmss-1a2b3c4d. This keeps two examples created in the same second apart.
 var destination=Path.Combine(Path.GetFullPath(workingRoot??WorkingRoot),$"{module}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
 // Signal and parking return early from their own builders, so none of the marker, provenance or
 // input files below are written for them.
 if(module=="signal")return await SignalLabExample.CreateAsync(destination);
 if(module=="parking")return await ParkingLabExample.CreateAsync(destination);
 var model=module is "terrain" or "externalities"?ModuleEnvironmentExample.Model():BuildTown();
 var project=await BrasaRixProjectStore.CreateAsync(destination,"example-"+Guid.NewGuid().ToString("N"),"ESEMPIO · "+(module is "terrain" or "externalities"?"Quartiere urbano":"Gorizia"),model);
 // The exact catalog bytes are copied, and the SHA-256 in EXAMPLE.json is computed from those same
 // bytes, so the copy can be checked against the hash.
 await File.WriteAllBytesAsync(Path.Combine(destination,"example-recipe.json"),recipeJson);
 var source=await File.ReadAllTextAsync(Recipe(module is "terrain" or "externalities"?"environment-demo.json":"urban-demo.json"));
 using(var document=JsonDocument.Parse(source))await File.WriteAllTextAsync(Path.Combine(destination,"example-provenance.json"),document.RootElement.GetProperty("provenance").GetRawText());
 // EXAMPLE.json is the marker that Input looks for; its module field must match before any example
 // input is exposed to the page.
 await File.WriteAllTextAsync(Path.Combine(destination,"EXAMPLE.json"),Json(new{module,recipeVersion=1,provenance=root.GetProperty("evidence").GetString(),recipeSha256=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(recipeJson)),preparedUtc=DateTime.UtcNow,projectId=project.ProjectId}).GetRawText());
 // Modules without a dedicated input get an empty JSON object, which is still passed to
 // LabDemoPreparation.
 JsonElement input=module switch{"freight"=>Freight(model),"luti"=>Luti(model),"transit-design"=>TransitPlan(),_=>Json(new{})};
 if(module is "freight" or "luti" or "transit-design")await File.WriteAllTextAsync(Path.Combine(destination,"example-input.json"),input.GetRawText());
 if(module is "matrix" or "results" or "externalities")
 {
  var identity=await BrasaRixProjectStore.InspectAsync(destination);
  // Externalities uses a fixed total of 8000 trips; matrix and results take dailyCarPersonTrips
  // from the catalog's town section.
  var run=await Matrices(identity,model,module=="externalities"?8000:root.GetProperty("town").GetProperty("dailyCarPersonTrips").GetDouble());
  // The project is inspected again because Matrices saves the model, and the assignment must be
  // given the revision that save produced.
  var saved=await BrasaRixProjectStore.InspectAsync(destination);
  if(module is "results" or "externalities")await AssignmentNativeCommands.DispatchAsync("run_peak_assignment",Json(new{project=destination,expectedProjectId=saved.ProjectId,expectedRevision=saved.Revision,odm=run,periods=new[]{"car-day"},alpha=.18,beta=1.2,passes=2,durationMinutes=60}));
 }
 if(module=="transit-simulation")await TransitSimulationService_GPT.Import_GPT(destination,Recipe("transit-simulation.json"));
 if(module=="choice")await CreateChoice(destination);
 if(module is "terrain" or "externalities")await ModuleEnvironmentExample.PrepareAsync(destination,module);
 await LabDemoPreparation.PrepareAsync(destination,module,input);
 return destination;
}internal static JsonElement? Input(string project,string module){var root=File.Exists(project)?Path.GetDirectoryName(Path.GetFullPath(project))!:Path.GetFullPath(project);var path=Path.Combine(root,"EXAMPLE.json");if(!File.Exists(path))return null;using var marker=JsonDocument.Parse(File.ReadAllText(path));if(marker.RootElement.GetProperty("module").GetString()!=module)return null;var inputPath=Path.Combine(root,"example-input.json");if(!File.Exists(inputPath))return null;using var input=JsonDocument.Parse(File.ReadAllText(inputPath));return input.RootElement.Clone();}
/// <summary>
/// Clone is needed because the JsonDocument is disposed when the method returns.
/// </summary>
internal static JsonElement BuildTown(){using var d=JsonDocument.Parse(File.ReadAllText(Recipe("urban-demo.json")));return d.RootElement.GetProperty("model").Clone();}
/// <summary>
/// Each zone becomes a freight zone with the same constant parameters, except that zones at index 0
/// and 12 get 1 in one field instead of 0. Twelve establishments retail-0 to retail-11 sit in zones
/// z1, z4 … z34 (i*3+1), with 15+5i employees, so retail-11 has 70 in z34.
/// </summary>
static JsonElement DemoSkims(string recipeName="urban-demo.json"){using var d=JsonDocument.Parse(File.ReadAllText(Recipe(recipeName)));return d.RootElement.GetProperty("skimMinutes").Clone();}static JsonElement Freight(JsonElement model){var zones=model.GetProperty("zones").EnumerateArray().ToArray();var fz=zones.Select((zone,i)=>new FreightZone(zone.GetProperty("properties").GetProperty("id").GetString()!,zone.GetProperty("properties").GetProperty("network_node").GetString()!,.5,.5,.05,1,.2,i is 0 or 12?1:0,"Synthetic small-town retail distribution; assumptions, not observed deliveries.")).ToArray();var est=Enumerable.Range(0,12).Select(i=>new FreightTransport_GPT.Establishment_GPT($"retail-{i}","z"+(i*3+1),"shop",15+i*5D,"employees","Synthetic small-town retail distribution; assumptions, not observed deliveries.")).ToArray();return Json(new FreightScenario("Gorizia · distribuzione urbana dimostrativa","retail","08:00–12:00",4,est,new[]{new FreightTransport_GPT.MovementRate_GPT("shop","retail","08:00–12:00","employees",.2,"Synthetic small-town retail distribution; assumptions, not observed deliveries.")},new System.Collections.Generic.Dictionary<string,string?>{["shop"]=null},fz,new FreightVehicle("light_goods",1.5,3.5,2,2.5,2.1,6,60),"M2",2,new[]{0D,1},.05,10,"Synthetic small-town retail distribution; assumptions, not observed deliveries."));}
/// <summary>
/// Households are habitants_total / 2.3, so 230 inhabitants give 100 households. Each market's
/// first array is the occupied value times 1.25, here 125. Zone x and y come from the first two
/// geometry coordinates, and skims keep nulls as nullable doubles.
/// </summary>
static JsonElement Luti(JsonElement model){var z=model.GetProperty("zones").EnumerateArray().ToArray();var zones=z.Select(v=>new LandUseTransport_GPT.Zone_GPT(v.GetProperty("properties").GetProperty("id").GetString()!,v.GetProperty("properties").GetProperty("name").GetString()!,v.GetProperty("geometry").GetProperty("coordinates")[0].GetDouble(),v.GetProperty("geometry").GetProperty("coordinates")[1].GetDouble())).ToArray();double[] people=z.Select(v=>v.GetProperty("properties").GetProperty("habitants_total").GetDouble()/2.3).ToArray();double[] jobs=z.Select(v=>v.GetProperty("properties").GetProperty("employees_total").GetDouble()).ToArray();var skims=JsonSerializer.Deserialize<double?[][]>(DemoSkims())!;LandUseTransport_GPT.Market_GPT Market(string id,string unit,double[] occupied)=>new(id,unit,occupied.Select(v=>v*1.25).ToArray(),occupied,Enumerable.Repeat<double?>(null,zones.Length).ToArray(),Enumerable.Repeat<double?>(null,zones.Length).ToArray(),.5,1,.1,.3);return Json(new {scenario=new LandUseTransport_GPT.Scenario_GPT("Gorizia · abitazioni e occupazione",2026,5,zones,new[]{Market("residential","households",people),Market("workplace","jobs",jobs)},new[]{new LandUseTransport_GPT.TransportPeriod_GPT(2026,skims,"Free-flow times on the OSM demo road network; no observed prices.")},.05),validation=new{uncertainty="Synthetic educational scenario; no calibrated forecast."}});}
static JsonElement TransitPlan(){using var d=JsonDocument.Parse(File.ReadAllText(Recipe("urban-demo.json")));return d.RootElement.GetProperty("transitPlan").Clone();}
/// <summary>
/// Distributes total trips over every origin–destination pair, stores them as a completed matrix
/// run, and links the run into the model.
/// </summary>
static async Task<string> Matrices(BrasaRixProjectIdentity p,JsonElement model,double total)
{
 var period=Json(new[]{new{speed_id="car-day",label="daily_person_trips",value=total}});
 var run=await MatrixStore.BeginAsync(p.ProjectDirectory,p.Revision,model.GetProperty("zones"),period);
 var zones=model.GetProperty("zones").EnumerateArray().ToArray();
 // A 36-zone model is taken to be the urban town and uses its skims; any other count uses the
 // environment recipe.
 var skims=DemoSkims(zones.Length==36?"urban-demo.json":"environment-demo.json");
// The weight is origin inhabitants times destination jobs over (1 + skim minutes). Without a skim
// array, travel time defaults to 0 on the diagonal and 2 elsewhere.
var weights=Enumerable.Range(0,zones.Length).SelectMany(a=>Enumerable.Range(0,zones.Length),(a,b)=>(a,b,w:zones[a].GetProperty("properties").GetProperty("habitants_total").GetDouble()*zones[b].GetProperty("properties").GetProperty("employees_total").GetDouble()/(1+(skims.ValueKind==JsonValueKind.Array?skims[a][b].GetDouble():a==b?0:2)))).ToArray();
 double sum=weights.Sum(x=>x.w);
 var cells=new List<object>();
 // Each cell is the total times its share of all weights: with weights 3 and 1 and a total of
 // 8000, the cells get 6000 and 2000.
 foreach(var w in weights)cells.Add(new{speed_id="car-day",origin=w.a,destination=w.b,value=total*w.w/sum});
 // One marker per row with column -1 and value "complete" follows the cells before the run is
 // completed.
 for(int i=0;i<zones.Length;i++)cells.Add(new{speed_id="car-day",row=i,column=-1,value="complete"});
 await MatrixStore.AppendAsync(p.ProjectDirectory,run,Json(cells));
 await MatrixStore.CompleteAsync(p.ProjectDirectory,run);
 var updated=System.Text.Json.Nodes.JsonNode.Parse(model.GetRawText())!.AsObject();
 updated["odmxs"]=JsonSerializer.SerializeToNode(new System.Collections.Generic.Dictionary<string,object>{["car-day"]=new{name="ESEMPIO · persone auto/giorno",mode="car",matrix=new{run_id=run,speed_id="car-day",size=zones.Length}}});
 // The saved model references the run under odmxs and is written against the revision read before
 // the matrix was built.
 await MatrixNativeCommands.DispatchAsync("matrix_save_model",Json(new{projectPath=p.ProjectDirectory,expectedRevision=p.Revision,model=updated}));
 return run;
}
/// <summary>
/// Creates a choice study in a "choice" subfolder and imports the commuter CSV. A wide-layout form
/// maps each alternative's time and cost columns, with car as the reference. The inspected row
/// count excludes the CSV header line, and every listed column is recorded with zero missing
/// values. The study is saved with the import's relative path and hash.
/// </summary>
static async Task CreateChoice(string root){var area=Path.Combine(root,"choice");var study=ChoiceStudyStore.Create(area);var imported=ChoiceStudyStore.Import(area,Recipe("commuter-choice.csv"));var form=new ChoiceForm{Name="Gorizia · scelte modali sintetiche",Site="Gorizia · campione dimostrativo",Year="2026",Period="Feriale",Layout="wide",Chosen="chosen",Occasion="id",Reference="car",AssumeAvailable=true,UnitWeights=true,IndependentRows=true,Forest=true,Boosting=false,Alternatives=new(){new(){Code="car",Label="Auto",SourceValue="car"},new(){Code="bus",Label="Bus",SourceValue="bus"},new(){Code="bike",Label="Bici",SourceValue="bike"}},Attributes=new(){new(){Name="time",Unit="min",Scale=1,Direction="negative"},new(){Name="cost",Unit="EUR",Scale=1,Direction="negative"}},Columns=new(){new(){Alternative="car",Attribute="time",Column="car_time"},new(){Alternative="car",Attribute="cost",Column="car_cost"},new(){Alternative="bus",Attribute="time",Column="bus_time"},new(){Alternative="bus",Attribute="cost",Column="bus_cost"},new(){Alternative="bike",Attribute="time",Column="bike_time"},new(){Alternative="bike",Attribute="cost",Column="bike_cost"}}};form.Inspection=new(new[]{(System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject{["name"]="",["rows"]=File.ReadAllLines(Recipe("commuter-choice.csv")).Length-1,["columns"]=new System.Text.Json.Nodes.JsonArray(new[]{"id","chosen","car_time","car_cost","bus_time","bus_cost","bike_time","bike_cost"}.Select(name=>(System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject{["name"]=name,["missing"]=0}).ToArray())}});ChoiceStudyStore.Save(area,study with{Name=form.Name,SourceRelativePath=imported.Relative,SourceSha256=imported.Hash,Form=System.Text.Json.JsonSerializer.SerializeToNode(form)!.AsObject()});await Task.CompletedTask;}}

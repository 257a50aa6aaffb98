/*
 * Hosts a WebView2 page whose files come from embedded resources, and acts as the native side of a
 * request/reply message protocol with that page. Initialize runs once on Loaded. It creates the
 * browser core, serves a fixed set of asset names, cancels other navigations and popups, and then
 * loads the index page. Each page message carries an id and an operation. The handler runs a
 * folder or file dialog, imports or exports a validated study on a worker thread, or forwards the
 * request to ParkingLabService.DispatchAsync together with the project path. It then posts back
 * either {id,result} or {id,error}. ModulePath, dirty and busy are shared state: the page updates
 * the flags through "ui-state" messages, and Closing reads them.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ParkingDesign_GPT;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
namespace BrasaRix.Desktop;
/// <summary>WebView2 host with local assets and deny-by-default navigation.</summary>
internal sealed class ParkingLabWindow : LabWindow
{
  /// <summary>
  /// Project folder the page works on; it is replaced when an example is loaded or a study folder
  /// is chosen, and it is written into every forwarded request.
  /// </summary>
  internal string ModulePath { get; private set; }
  /// <summary>
  /// Becomes true only after every setup step has finished and Source is set; it stays false if
  /// setup throws.
  /// </summary>
  internal bool Ready { get; private set; }
  internal readonly WebView2 Browser = new();
  private readonly CoreWebView2Environment environment;
  /// <summary>
  /// Copies of the page's unsaved and busy flags, reported by "ui-state" messages; they are cleared
  /// after an example switch or a new or opened study.
  /// </summary>
  private bool dirty, busy;
  internal ParkingLabWindow(string path, CoreWebView2Environment environment)
  {
    ModulePath = path; this.environment = environment;
    StudioTheme.Apply(this); Width = 1440; Height = 920; MinWidth = 1000; MinHeight = 680; Content = Browser;
    // The example switch sets ModulePath before navigating so the reloaded page sees the new path,
    // and it restores the old path if navigation fails. The second callback passes page
    // expressions that decide whether the browser may be replaced: it counts as busy if the page's
    // busy variable is undefined or true, or if requests are pending.
    ModuleExamples.Attach(this, "parking", async next => {
      string previous = ModulePath;
      try { ModulePath = next; await ModuleExamples.NavigateAsync(Browser, new Uri("https://parking.brasarix.local/index.html")); dirty = false; }
      catch { ModulePath = previous; throw; } }, () => ModuleExamples.CanReplaceBrowserAsync(this, Browser, "typeof busy === 'undefined' || busy || pending.size > 0", "typeof dirty !== 'undefined' && (dirty || dayDirty || cityDirty || inventoryDraftDirty || citySearchDirty)"));
    ModuleHeader.SetProject(this, "parking", System.IO.Path.GetFileName(path));
    Loaded += Initialize;
    // The browser is disposed only after the window has closed.
    Closed += (_, _) => Browser.Dispose();
    // While busy, closing is cancelled with no prompt; when dirty, only an explicit Yes closes the
    // window, because No is the default answer.
    Closing += (_, e) => { if(busy||dirty&&MessageBox.Show(DialogOwner,"Ci sono modifiche non salvate. Chiudere senza salvarle?","Parking",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)e.Cancel=true; };
  }
  private async void Initialize(object? sender, RoutedEventArgs e)
  {
    // Any setup failure is shown in a message box and leaves Ready false.
    try {
      // Unhooked first so that later Loaded events do not run setup again.
      Loaded -= Initialize;
      // Must complete before CoreWebView2 is touched; it uses the environment supplied by the
      // caller.
      await Browser.EnsureCoreWebView2Async(environment);
      await StudioHoverHelp.AttachBrowserAsync(Browser);
      Browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
      Browser.CoreWebView2.WebResourceRequested += (_,args)=>{
        // Requests for other hosts get no Response, so WebView2 handles them itself.
        var url=new Uri(args.Request.Uri); if(url.Host!="parking.brasarix.local")return;
        var name=url.AbsolutePath.TrimStart('/');
        // Only these eight names are served; any other path under the host gets an empty 404. For
        // example, "/index.html" becomes "index.html" and is served, while "/img/a.png" gets a
        // 404.
        if(name is not ("index.html"or"parking.js"or"project.js"or"parking.css"or"features.js"or"day.js"or"city.js"or"inventory.js")){args.Response=environment.CreateWebResourceResponse(Stream.Null,404,"Not found","");return;}
        // The resource name is the namespace prefix plus the file name; the null-forgiving
        // operator assumes every allowed name is embedded.
        using var source=typeof(ParkingLabWindow).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Parking."+name)!;
        // Copied into memory because the resource stream is disposed when the handler returns;
        // Position is reset so WebView2 reads from the start.
        var response=new MemoryStream(); source.CopyTo(response); response.Position=0;
        // The content type is chosen by file extension; the policy header keeps scripts to the
        // same origin and blocks network connections from the page.
        args.Response=environment.CreateWebResourceResponse(response,200,"OK",
          "Content-Type: "+(name.EndsWith(".js")?"text/javascript":name.EndsWith(".css")?"text/css":"text/html")+"; charset=utf-8\r\n"+
          "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self'; connect-src 'none'");
      };
      // Without this filter, WebResourceRequested would not fire for this host.
      Browser.CoreWebView2.AddWebResourceRequestedFilter("https://parking.brasarix.local/*",CoreWebView2WebResourceContext.All);
      // This is an exact string match, so even the index page with a query string or fragment is
      // cancelled.
      Browser.CoreWebView2.NavigationStarting += (_,args)=>{if(args.Uri!="https://parking.brasarix.local/index.html")args.Cancel=true;};
      // Marked handled without supplying a window, so popups never open.
      Browser.CoreWebView2.NewWindowRequested += (_,args)=>args.Handled=true;
      Browser.CoreWebView2.WebMessageReceived += async (_,args)=>{
        using(StudioActivityStatus.EnterScope(this)){
        // Shared shell messages are handled before the source check.
        if(LabShellBrowser.Handle(Browser,args))return;
        if(args.Source!="https://parking.brasarix.local/index.html")return;
        // Declared outside the try so the error reply can echo the id; if parsing fails before the
        // id is read, the error goes out with a null id.
        string? id=null;
        try{
          using var json=JsonDocument.Parse(args.WebMessageAsJson);
          var msg=json.RootElement; id=msg.GetProperty("id").GetString();
          // The size check comes after the id is read, so the rejection still matches its request.
          if(args.WebMessageAsJson.Length>4_000_000)throw new InvalidDataException("Study request exceeds the editor limit; select a smaller study.");
          string op=msg.GetProperty("operation").GetString()!;
          // "ui-state" only updates the flags and sends no reply.
          if(op=="ui-state"){dirty=msg.GetProperty("dirty").GetBoolean();busy=msg.GetProperty("busy").GetBoolean();return;}
          object? result;
          // Opens the survey app in the default browser through the shell and reports its address
          // back.
          if(op=="open-survey-app"){Process.Start(new ProcessStartInfo("https://parking-survey.example/parking-lab/app/"){UseShellExecute=true});result=new { opened=true, address="https://parking-survey.example/parking-lab/app/" };}
          else if(op=="new-study"||op=="open-study"){
            var dialog=new Microsoft.Win32.OpenFolderDialog{
              Title=op=="new-study"?"Nuova cartella dello studio":"Apri studio della sosta",Multiselect=false};
            // Cancelling a dialog is returned as a normal result, not as an error.
            if(dialog.ShowDialog(DialogOwner)!=true)result=new {canceled=true};
            else{
              var store=ModuleProjectStore.ForCurrentUser();
              // A new study creates a "parking_design" project named after its folder; opening a
              // folder whose manifest has another module type throws. ModulePath changes only
              // after either call succeeds.
              if(op=="new-study")await store.CreateAsync(dialog.FolderName,"parking_design",Path.GetFileName(dialog.FolderName),false);
              else if((await store.OpenAsync(dialog.FolderName)).Manifest.ModuleType!="parking_design")throw new InvalidDataException("Select a Parking study.");
              ModulePath=Path.GetFullPath(dialog.FolderName); ModuleHeader.SetProject(this,"parking",Path.GetFileName(ModulePath)); dirty=false;
              result=new {selected=true};
            }
          }
          else if(op=="choose-source-project"){
            var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Progetto urbano di origine",Multiselect=false};
            // Replies with the catalog ParkingProjectSource builds for the chosen folder.
            result=dialog.ShowDialog(DialogOwner)==true?await ParkingProjectSource.CatalogAsync(dialog.FolderName):new {canceled=true};
          }
          else if(op=="city-import"){
            var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Curb design study (*.json)|*.json",CheckFileExists=true};
            if(dialog.ShowDialog(DialogOwner)!=true)result=new {canceled=true};
            else{
            string file=dialog.FileName,modulePath=ModulePath;
            // The length check, reading, parsing and validation all run on a worker thread; a
            // validation exception becomes an error reply.
            result=await Task.Run<object>(()=>{ if(new FileInfo(file).Length>4_000_000)throw new InvalidDataException("Study file exceeds the editor limit.");
              var study=JsonSerializer.Deserialize<CurbPlan_GPT>(File.ReadAllText(file),ParkingLabService.JsonOptions)!;
              CurbContract_GPT.Validate_GPT(study); return new{study}; });
            }
          }
          else if(op=="city-export"){
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Curb design study (*.json)|*.json",FileName="parking-city.json"};
            if(dialog.ShowDialog(DialogOwner)!=true)result=new {canceled=true};
            else{
            string file=dialog.FileName;
            // msg stays usable inside the worker because its JsonDocument is disposed only when
            // the try block ends, after this await.
            result=await Task.Run<object>(()=>{ var study=JsonSerializer.Deserialize<CurbPlan_GPT>(msg.GetProperty("study"),ParkingLabService.JsonOptions)!;
              // Validation runs before writing, so an invalid study never reaches the target file.
              CurbContract_GPT.Validate_GPT(study); File.WriteAllText(file,JsonSerializer.Serialize(study,ParkingLabService.JsonOptions)); return new{exported=true}; });
            }
          }
          else if(op=="day-import"){
            var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Within-day study (*.json)|*.json",CheckFileExists=true};
            if(dialog.ShowDialog(DialogOwner)!=true)result=new {canceled=true};
            else{
            string file=dialog.FileName,modulePath=ModulePath;
            result=await Task.Run<object>(()=>{ if(new FileInfo(file).Length>4_000_000)throw new InvalidDataException("Study file exceeds the editor limit.");
              var day=JsonSerializer.Deserialize<WithinDayStudy_GPT>(File.ReadAllText(file),ParkingLabService.JsonOptions)!;
              // Import and export validate day studies with the same DayControls_GPT settings.
              WithinDayContract_GPT.Validate_GPT(day, new DayControls_GPT(2_000_000)); return new{study=day}; });
            }
          }
          else if(op=="day-export"){
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Within-day study (*.json)|*.json",FileName="parking-day.json"};
            if(dialog.ShowDialog(DialogOwner)!=true)result=new {canceled=true};
            else{
            string file=dialog.FileName;
            result=await Task.Run<object>(()=>{ var day=JsonSerializer.Deserialize<WithinDayStudy_GPT>(msg.GetProperty("study"),ParkingLabService.JsonOptions)!;
              WithinDayContract_GPT.Validate_GPT(day, new DayControls_GPT(2_000_000)); File.WriteAllText(file,JsonSerializer.Serialize(day,ParkingLabService.JsonOptions)); return new{exported=true}; });
            }
          }
          else if(op=="import")
          {
            var dialog=new Microsoft.Win32.OpenFileDialog{ Filter="Parking study (*.json)|*.json",CheckFileExists=true };
            if(dialog.ShowDialog(DialogOwner)!=true)result=new{canceled=true};
            else{
            string file=dialog.FileName,modulePath=ModulePath;
            result=await Task.Run<object>(()=>
            {
              if(new FileInfo(file).Length>4_000_000)throw new InvalidDataException("Study file exceeds the editor limit.");
              // Accepts either a bare study or a wrapper with "study" and an optional "source".
              using var document=JsonDocument.Parse(File.ReadAllText(file));
              var root=document.RootElement;
              var study=JsonSerializer.Deserialize<Study_GPT>(root.TryGetProperty("study",out var embedded)?embedded:root,ParkingLabService.JsonOptions)!;
              // The source is kept only when it is a JSON object; Clone lets it outlive the
              // disposed document.
              JsonElement? source=root.TryGetProperty("source",out var provenance)&&provenance.ValueKind==JsonValueKind.Object?provenance.Clone():null;
              // The provenance must name the same study id as the study it is imported with.
              if(source is{} values&&values.GetProperty("studyId").GetString()!=study.Id)throw new InvalidDataException("Imported provenance belongs to another study.");
              // If the project already has parking-study.json, the imported provenance must hash
              // the same as the stored provenance for that id; otherwise the import throws.
              if(File.Exists(Path.Combine(modulePath,"parking-study.json"))&&
                 ParkingProjectSource.Digest(source)!=ParkingProjectSource.Digest(ParkingLabService.ReadSource(modulePath,study.Id)))
                throw new InvalidDataException("Use a new study to import different source provenance.");
              // Validation runs only after the provenance checks pass.
              Contract_GPT.Validate_GPT(study,new Controls_GPT(2000,1e-7));
              return new{study,source};
            });
            }
          }
          else if(op=="export")
          {
            var dialog=new Microsoft.Win32.SaveFileDialog{ Filter="Parking study (*.json)|*.json",FileName="parking-study.json" };
            if(dialog.ShowDialog(DialogOwner)!=true)result=new{canceled=true};
            else{
            string file=dialog.FileName,modulePath=ModulePath;
            result=await Task.Run<object>(()=>
            {
              var study=JsonSerializer.Deserialize<Study_GPT>(msg.GetProperty("study"),ParkingLabService.JsonOptions)!;
              Contract_GPT.Validate_GPT(study,new Controls_GPT(2000,1e-7));
              // A source object sent by the page wins; otherwise the stored source is used. A null
              // source writes a bare study, and otherwise the wrapper shape that import accepts.
              JsonElement? source=msg.TryGetProperty("source",out var changed)&&changed.ValueKind==JsonValueKind.Object?changed:ParkingLabService.ReadSource(modulePath,study.Id);
              File.WriteAllText(file,JsonSerializer.Serialize(source is null?(object)study:new{study,source},ParkingLabService.JsonOptions));
              return new{exported=true};
            });
            }
          }
          else if(op=="report"){Browser.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);result=new{printed=true};}
          else
          {
            // Any other operation is copied into a mutable object; moduleProjectPath then
            // overwrites any path the page sent.
            JsonObject request=JsonNode.Parse(msg.GetRawText())!.AsObject();
            request["moduleProjectPath"]=ModulePath;
            result=await ParkingLabService.DispatchAsync(JsonSerializer.SerializeToElement(request));
          }
          // Serialized on a worker; the reply is posted only if CoreWebView2 still exists.
          string response=await Task.Run(()=>JsonSerializer.Serialize(new{id,result},ParkingLabService.JsonOptions));
          Browser.CoreWebView2?.PostWebMessageAsJson(response);
        }
        catch(Exception ex){Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new{id,error=ex.Message}));}
        }
      };
      await StudioLocalization.AttachBrowserAsync(Browser);
      // Setting Source raises NavigationStarting, which allows only this exact address.
      Browser.Source=new("https://parking.brasarix.local/index.html");
      Ready=true;
    }catch(Exception ex){MessageBox.Show(DialogOwner,ex.Message,"Parking");}
  }
}

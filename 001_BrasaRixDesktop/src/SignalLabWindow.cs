/*
 * Hosts the Signal lab page in a WebView2 browser and connects it to the desktop side. When the
 * window loads, Initialize serves the page's three files from embedded resources on a private
 * host, blocks other navigation and new windows, and answers JSON messages from the page. Each
 * message carries an id and an operation: dirty sets the unsaved-changes flag, import and export
 * use file dialogs and validate the study, report opens printing, and anything else goes to
 * SignalLabService with ModulePath added. The dirty flag is shared by the page, the close prompt
 * and the example swap.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal sealed class SignalLabWindow : LabWindow{
    private readonly CoreWebView2Environment environment;
    private bool ready, dirty;
    internal string ModulePath{get;private set;}
    internal readonly WebView2 Browser=new();
    /// <summary>
    /// The swap callback sets ModulePath before navigating so the reloaded page uses the new path,
    /// and restores the previous path if navigation throws. The replace check passes a page
    /// expression that is true while no study is loaded or requests or a job are pending, plus the
    /// current dirty state.
    /// </summary>
    internal SignalLabWindow(string path,CoreWebView2Environment environment){ModulePath=path;this.environment=environment;StudioTheme.Apply(this);Width=1450;Height=920;MinWidth=950;MinHeight=680;Content=Browser;ModuleExamples.Attach(this,"signal",async next=>{var previous=ModulePath;try{ModulePath=next;await ModuleExamples.NavigateAsync(Browser,new Uri("https://signal.brasarix.local/index.html"));dirty=false;}catch{ModulePath=previous;throw;}},()=>ModuleExamples.CanReplaceBrowserAsync(this,Browser,"typeof study === 'undefined' || !study || pending.size > 0 || job !== null",dirty?"true":"false"));ModuleHeader.SetProject(this,"signal",Path.GetFileName(path));
Loaded+=Initialize;
// With unsaved changes, closing is cancelled unless the user picks Yes; the dialog defaults to No.
Closed+=(_,_)=>Browser.Dispose();Closing+=(_,e)=>{if(dirty&&MessageBox.Show(DialogOwner,"Ci sono modifiche non salvate. Chiudere senza salvarle?","Signal",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)e.Cancel=true;};}
    private async void Initialize(object sender,System.Windows.RoutedEventArgs e){
        // Detached at once so browser setup runs only on the first Loaded event.
        Loaded-=Initialize;
        try{await Browser.EnsureCoreWebView2Async(environment);await StudioHoverHelp.AttachBrowserAsync(Browser);Browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
            Browser.CoreWebView2.WebResourceRequested+=(_,args)=>{var uri=new Uri(args.Request.Uri);if(uri.Host!="signal.brasarix.local")return;var file=uri.AbsolutePath.TrimStart('/');if(file is not("index.html"or"signal.js"or"signal.css")){args.Response=Browser.CoreWebView2.Environment.CreateWebResourceResponse(Stream.Null,404,"Not found","");return;}
            // The resource is copied into a MemoryStream so the manifest stream can be disposed
            // before WebView2 reads the response; the policy header allows only same-origin
            // scripts and styles and no network connections.
            var stream=typeof(SignalLabWindow).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Signal."+file);try{var copy=new MemoryStream();stream.CopyTo(copy);copy.Position=0;args.Response=environment.CreateWebResourceResponse(copy,200,"OK","Content-Type: "+(file.EndsWith(".js")?"text/javascript":file.EndsWith(".css")?"text/css":"text/html")+"; charset=utf-8\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self'; connect-src 'none'");}finally{stream?.Dispose();}};
            Browser.CoreWebView2.AddWebResourceRequestedFilter("https://signal.brasarix.local/*",CoreWebView2WebResourceContext.All);
            Browser.CoreWebView2.NavigationStarting+=(_,args)=>{if(args.Uri!="https://signal.brasarix.local/index.html")args.Cancel=true;};
            Browser.CoreWebView2.NewWindowRequested+=(_,args)=>args.Handled=true;
            // Messages handled by the shell helper stop here; others must come from the page URL
            // and be at most 2,000,000 characters.
            Browser.CoreWebView2.WebMessageReceived+=async(_,args)=>{using var _activity=StudioActivityStatus.EnterScope(this);if(LabShellBrowser.Handle(Browser,args))return;if(args.Source!="https://signal.brasarix.local/index.html"||args.WebMessageAsJson.Length>2_000_000)return;string?id=null;
                try{using var doc=JsonDocument.Parse(args.WebMessageAsJson);var msg=doc.RootElement;id=msg.GetProperty("id").GetString();var op=msg.GetProperty("operation").GetString();object? outcome;
                    // A dirty report only updates the flag and sends no reply.
                    if(op=="dirty"){dirty=msg.GetProperty("value").GetBoolean();return;}
                    else if(op=="import"){var dialog=new OpenFileDialog{Filter="Signal study (*.json)|*.json",CheckFileExists=true};if(dialog.ShowDialog(DialogOwner)!=true)outcome=new{cancelled=true};else{var file=dialog.FileName;outcome=await System.Threading.Tasks.Task.Run<object>(()=>{if(new FileInfo(file).Length>2_000_000L)throw new InvalidDataException("Study file is too large.");var study=JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(File.ReadAllText(file),SignalLabService.JsonOptions);SignalDesign_GPT.Engine_GPT.RequireValid_GPT(study!);return new{study};});}}
                    else if(op=="export"){var dialog=new SaveFileDialog{Filter="Signal study (*.json)|*.json",FileName="signal-study.json"};if(dialog.ShowDialog(DialogOwner)!=true)outcome=new{cancelled=true};else{var file=dialog.FileName;outcome=await System.Threading.Tasks.Task.Run<object>(()=>{var study=JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(msg.GetProperty("study"),SignalLabService.JsonOptions);SignalDesign_GPT.Engine_GPT.RequireValid_GPT(study!);File.WriteAllText(file,JsonSerializer.Serialize(study,SignalLabService.JsonOptions));return new{saved=true};});}}
                    else if(op=="report"){await Browser.CoreWebView2.ShowPrintUIAsyncForSignal();outcome=new{printed=true};}
                    else{var request=JsonNode.Parse(msg.GetRawText())!.AsObject();request["moduleProjectPath"]=ModulePath;outcome=await SignalLabService.DispatchAsync(JsonSerializer.SerializeToElement(request));if(op=="save")dirty=false;}
                    // Errors are sent back with the request id, or null if parsing failed before
                    // it was read, so the page can match the failure.
                    var response=await System.Threading.Tasks.Task.Run(()=>JsonSerializer.Serialize(new{id,result=outcome},SignalLabService.JsonOptions));if(Browser.CoreWebView2!=null)Browser.CoreWebView2.PostWebMessageAsJson(response);}catch(Exception ex){Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new{id,error=ex.Message}));}};
            // ready becomes true only after every handler is attached; any failure above is shown
            // in a message box and leaves it false.
            await StudioLocalization.AttachBrowserAsync(Browser);Browser.Source=new Uri("https://signal.brasarix.local/index.html");ready=true;
        }catch(Exception ex){MessageBox.Show(DialogOwner,ex.Message,"Signal");}
}internal bool Ready=>ready;}
/// <summary>
/// ShowPrintUI is synchronous, so the returned task is already complete and does not wait for
/// printing to finish.
/// </summary>
internal static class SignalPrintExtension{internal static Task ShowPrintUIAsyncForSignal(this CoreWebView2 core){core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);return Task.CompletedTask;}}

/*
 * Hosts a lab web application in a WebView2 control and connects it to desktop buttons. The page
 * reports its state through web messages (ready, busy, saved, error); these enable or disable the
 * buttons and update the status line. The page can also ask for a button to be pressed by its
 * index. Each button runs an action inside the page through ActionAsync, which waits for a reply
 * tagged with a fresh id. Closing the window is refused while the page reports busy.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using System.Windows;
using System.Windows.Controls;
namespace BrasaRix.Desktop;
/// <summary>EvteRia operational window hosting the lab application in a browser control.</summary>
internal sealed class EvteRiaLabWindow : LabWindow
{
 internal readonly WebView2 Browser=new();
 private readonly EvteRiaLabSession session;
 private readonly CoreWebView2Environment environment;
 private readonly Uri address;
 private readonly TextBlock status=new(){Margin=new Thickness(12,8,12,8),TextWrapping=TextWrapping.Wrap};
 private readonly StackPanel actions=new(){Orientation=Orientation.Horizontal,Margin=new Thickness(8)};
 /// <summary>
 /// closed stops Initialize after its awaits. busy mirrors the page's last busy message and blocks
 /// both closing and page-requested button presses.
 /// </summary>
 private bool closed,busy;
 /// <summary>
 /// The order of the AddAction calls sets the index the page uses in desktop-action messages: 0
 /// opens data, 1 saves, 2 imports the project model or links remote data.
 /// </summary>
 private readonly List<Button> desktopActions=new();
 internal bool Ready{get;private set;}
 internal EvteRiaLabWindow(EvteRiaLabSession session,Uri baseAddress,CoreWebView2Environment environment)
 {
  this.session=session;this.environment=environment;
  // The session token in the path makes the address unique to this session. This exact absolute
  // URI is the only navigation target and the only message source accepted.
  address=new Uri(baseAddress,"evteria-labs/"+session.Token+"/index.html");
  StudioTheme.Apply(this);
  Title=session.Lab.Name+" · BrasaRix";Width=1400;Height=900;MinWidth=850;MinHeight=650;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;
  AddAction("Apri dati EvteRia",async()=>
  {
   var d=new OpenFileDialog{Title="Apri "+session.Lab.Name,Filter=session.Lab.Id=="bikes"?"Dati Bikes (*.zip;*.sqlite;*.db)|*.zip;*.sqlite;*.db":"Progetto EvteRia (*.zip)|*.zip",CheckFileExists=true};
   if(d.ShowDialog(DialogOwner)!=true)return;
   // ImportPath is set only while the import action runs. The finally block clears it even when
   // the action fails or times out.
   session.ImportPath=d.FileName;
   try{await ActionAsync("import",Path.GetExtension(d.FileName).ToLowerInvariant());}finally{session.ImportPath=null;}
  });
  AddAction("Salva nel progetto",()=>ActionAsync("save"));
  if(session.Lab.Id!="bikes")AddAction("Importa modello del progetto",()=>ActionAsync("project"));else AddAction("Collega dati theBIKEnet",()=>ActionAsync("remote"));
  var root=new DockPanel();
  DockPanel.SetDock(actions,Dock.Top);root.Children.Add(actions);
  DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);root.Children.Add(Browser);Content=root;
  // The buttons stay disabled until the page sends ready. The header commands follow this state
  // through the binding set below.
  actions.IsEnabled=false;
  ModuleHeader.Attach(this,session.Lab.Id);
  ModuleHeader.SetProject(this,session.Lab.Id,session.Project.Name);
  actions.Visibility=Visibility.Collapsed;
  LabWorkspace.Get(this).MenuFrame.Visibility=Visibility.Collapsed;
  LabCommandMenus.SetAvailability(this,()=>(Ready,Ready));
  ModuleHeader.AddCommands(this,actions.Children.OfType<Button>().ToArray());
  // Binding the header commands' IsEnabled to the hidden action bar lets one assignment to
  // actions.IsEnabled switch both.
  ModuleHeader.Get(this).Commands.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("IsEnabled"){Source=actions});
  status.Text="Apertura applicazione EvteRia…";
  Loaded+=Initialize;
  Closing+=(_,e)=>{if(busy){e.Cancel=true;status.Text="Attendi il completamento dell’operazione in corso.";}};
  Closed+=(_,_)=>{closed=true;EvteRiaLabs.Close(session);Browser.Dispose();};
 }
 private void AddAction(string label,Func<Task> action)
 {
  var button=new Button{Content=label,Margin=new Thickness(4),Padding=new Thickness(12,6,12,6)};
  // The async Click handler shows any exception in the status line instead of letting it escape,
  // including an error reported back by the page.
  button.Click+=async(_,_)=>{try{await action();}catch(Exception exception){status.Text=exception.Message;}};
  actions.Children.Add(button);
  desktopActions.Add(button);
 }
 private async void Initialize(object sender,RoutedEventArgs e)
 {
  // Unsubscribing first makes setup run only once, even if Loaded fires again.
  Loaded-=Initialize;
  try
  {
   await Browser.EnsureCoreWebView2Async(environment);
   await LabShellBrowser.AttachStartupAsync(Browser,session.Lab.Id);
   await StudioLocalization.AttachBrowserAsync(Browser);
   await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("localStorage.setItem('app_language',"+JsonSerializer.Serialize(StudioLocalization.Language)+");");
   // The window may have closed during the awaits, and its browser would then be disposed, so
   // setup stops here.
   if(closed)return;
   Browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
   // Any navigation whose URI differs from the exact session address is cancelled.
   Browser.CoreWebView2.NavigationStarting+=(_,args)=>{if(args.Uri!=address.AbsoluteUri)args.Cancel=true;};
   Browser.CoreWebView2.NewWindowRequested+=(_,args)=>args.Handled=true;
   Browser.CoreWebView2.WebMessageReceived+=(_,args)=>
   {
    // Messages from any other source, or longer than 16384 characters, are dropped without being
    // parsed.
    if(args.Source!=address.AbsoluteUri||args.WebMessageAsJson.Length>16384)return;
    try
    {
     using var document=JsonDocument.Parse(args.WebMessageAsJson);
     var root=document.RootElement;
     // Replies to ActionAsync carry actionId but no type, so they stop here. Only that method's
     // own listener handles them.
     if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("type",out var type))return;
     var kind=type.GetString();
     if(kind=="desktop-action")
     {
      // A page request presses a button only when a user click would also work: the window is
      // ready, not busy, and the button is enabled. It goes through Click, so errors still reach
      // the status line.
      if(root.TryGetProperty("index",out var value)&&value.TryGetInt32(out var index)&&
         index>=0&&index<desktopActions.Count&&Ready&&!busy&&desktopActions[index].IsEnabled)
       desktopActions[index].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      return;
     }
     // Here message holds a boolean. While busy, the buttons are disabled; they come back only
     // once ready has also arrived.
     if(kind=="busy"){busy=root.GetProperty("message").GetBoolean();actions.IsEnabled=!busy&&Ready;}
     else if(kind=="ready"){Ready=true;actions.IsEnabled=true;status.Text=session.Artifact==null?"Collegato al progetto. Apri i dati EvteRia o importa il modello.":"Dati dello strumento riaperti dal progetto.";}
     else if(kind=="saved")status.Text="Salvato nel progetto · "+root.GetProperty("message").GetString();
     else if(kind=="error")status.Text=root.GetProperty("message").GetString()!;
     // This is sent after every parsed message with a type except desktop-action, so the page
     // keeps learning whether its buttons may be used.
     Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{type="lab-desktop-state",enabled=Ready&&!busy}));
    }catch(JsonException){}
   };
   // Navigation starts only after every handler is attached, so the ready message cannot arrive
   // unheard.
   Browser.Source=address;
  }catch(Exception exception){status.Text=exception.Message;}
 }
 internal async Task ActionAsync(string action,string? argument=null)
 {
  if(!Ready)throw new InvalidOperationException("Lo strumento non è ancora pronto.");
  // A fresh 32-hex-digit id pairs this call with its reply. The id contains no quotes, so it can
  // be placed inside the script string directly.
  var id=Guid.NewGuid().ToString("N");
  var completion=new TaskCompletionSource<string?>();
  // The listener is attached before the script runs so that a fast reply is not lost. It completes
  // with the page's error text, or with null on success.
  EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler=(_,e)=>
  {
   if(e.Source!=address.AbsoluteUri)return;
   try{using var document=JsonDocument.Parse(e.WebMessageAsJson);var root=document.RootElement;if(root.TryGetProperty("actionId",out var value)&&value.GetString()==id)completion.TrySetResult(root.TryGetProperty("error",out var error)?error.GetString():null);}catch(JsonException){}
  };Browser.CoreWebView2.WebMessageReceived+=handler;
  try
  {
   // Action and argument are JSON-encoded so they become valid script literals; a null argument
   // becomes null.
   await Browser.ExecuteScriptAsync("brasaRixLabAction("+JsonSerializer.Serialize(action)+","+JsonSerializer.Serialize(argument)+").then(()=>chrome.webview.postMessage({actionId:'"+id+"'}),e=>chrome.webview.postMessage({actionId:'"+id+"',error:e.message}))");
   // WaitAsync throws TimeoutException after 15 minutes. The listener is still removed in the
   // finally block.
   var error=await completion.Task.WaitAsync(TimeSpan.FromMinutes(15));
   if(error!=null)throw new InvalidDataException(error);
  }finally{Browser.CoreWebView2.WebMessageReceived-=handler;}
 }
}

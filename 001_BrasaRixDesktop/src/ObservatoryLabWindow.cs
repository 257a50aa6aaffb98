/*
 * Hosts a local campaign web page in a WebView2 desktop window and provides an off-screen
 * self-test of that window. The window loads a saved binding of an installation manifest and a
 * campaign manifest from its module folder. It connects to, or starts, the local service that
 * binding describes and points the browser at the service URL. The test first checks that bindings
 * persist and that a mismatched campaign manifest is rejected. It then polls the page each second
 * until the expected controls exist, checks layout and control rules with injected scripts, and
 * writes result.json plus a screenshot, or error.txt, to the output folder.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace BrasaRix.Desktop;
internal static class ObservatoryLabTests {
 /// <summary>
 /// Returns the Application exit code: 0 when the timer handler calls Shutdown() after every check
 /// passes, and 1 when any check throws. OnExplicitShutdown keeps the app running after windows
 /// close, so only those calls end it.
 /// </summary>
 internal static int Run(string installation, string output) {
  Directory.CreateDirectory(output); var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
  var module=Path.Combine(output,"module"); Directory.CreateDirectory(module);
  using var data=ObservatoryLabRuntime.Read(installation);
  var binding=new ObservatoryLabBinding(installation,data.RootElement.GetProperty("campaign_manifest").GetString()!);
  ObservatoryLabRuntime.Save(module,binding);
  // Load must return a value equal, by the type's != operator, to what Validate produces for the
  // binding just saved.
  if(ObservatoryLabRuntime.Load(module)!=ObservatoryLabRuntime.Validate(binding))throw new Exception("Binding round trip failed.");
  // The campaign manifest written here names paths unrelated to the installation. Validate must
  // reject it with InvalidDataException. If Validate accepts it, the explicit failure is thrown,
  // and any other exception type leaves Run uncaught.
  var wrong=Path.Combine(output,"invalid.json"); File.WriteAllText(wrong,"{\"archive\":\"C:/wrong/archive\",\"python\":\"C:/wrong/python.exe\",\"runtime\":\"C:/wrong/runtime\"}");
  try { ObservatoryLabRuntime.Validate(new(installation,wrong)); throw new Exception("Mismatched archive was accepted."); } catch(InvalidDataException){}
  // Uses a browser data folder under the output directory, so the test profile stays apart from
  // the per-user folder that Initialize uses. The environment is awaited synchronously before the
  // dispatcher starts.
  var environment=CoreWebView2Environment.CreateAsync(null,Path.Combine(output,"webview2")).GetAwaiter().GetResult();
  // Placed far off-screen and never activated, so the test runs without taking focus.
  var window=new ObservatoryLabWindow(module,environment){Left=-20000,Top=-20000,ShowActivated=false,ShowInTaskbar=false};
  var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
  // ticks counts timer ticks. probing blocks re-entry, because awaited script calls can outlast
  // the one-second interval; later ticks return at once until finally clears the flag.
  int ticks=0; bool probing=false;
  timer.Tick+=async(_,_)=>{ if(probing)return; probing=true; try {
    // After 90 ticks, about 90 seconds, it gathers diagnostics and throws so the catch records
    // them. These are the browser source, the header status text, and a JSON snapshot of which
    // page parts exist plus any entries in window.brasaRixLabErrors.
    if(++ticks>90){var source=window.Browser.Source?.ToString()??"(none)";var status=ModuleHeader.Get(window)?.Status.Text??"(none)";var page=window.Browser.CoreWebView2==null?"(browser unavailable)":await window.Browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify({url:location.href,desktop:document.body?.dataset.desktopLab,checks:{map:!!document.querySelector('#map[data-component=central-maplibre]'),toolbar:!!document.querySelector('[data-component=central-map-toolbar]'),campaign:!!document.querySelector('.observatory-commands [data-lab-menu=campaign]'),settings:!!document.querySelector('.observatory-commands [data-lab-menu=settings]'),legend:!!document.querySelector('.legend-panel .observatory-native-legend'),selection:!!document.querySelector('.lab-sidebar #observatory-selection-summary'),analysis:!!document.querySelector('.lab-sidebar #period-controls')},errors:window.brasaRixLabErrors||[]})");throw new Exception($"Observatory UI did not become ready. Source: {source}; status: {status}; page: {page}");}
    // The browser is not initialized yet, or no connection has set a Source; wait for the next
    // tick.
    if(window.Browser.CoreWebView2==null||window.Browser.Source==null)return;
    // ExecuteScriptAsync returns JSON text, so a true result arrives as the string "true". Any
    // other result means the page is not built yet, and the tick retries until the 90-tick limit.
    if(await window.Browser.CoreWebView2.ExecuteScriptAsync("Boolean(document.body?.dataset.desktopLab==='observatory' && document.querySelector('#view-vehicles') && document.querySelector('#view-analysis') && document.querySelector('#fleet-route') && document.querySelector('#map[data-component=central-maplibre]') && document.querySelector('[data-component=central-map-toolbar]') && document.querySelector('.observatory-commands [data-lab-menu=campaign]') && document.querySelector('.observatory-commands [data-lab-menu=settings]') && document.querySelector('.legend-panel .observatory-native-legend') && document.querySelector('.lab-sidebar #observatory-selection-summary') && document.querySelector('.lab-sidebar #period-controls'))")!="true")return;
    // The document title comes back JSON-encoded, hence the embedded quotes in the expected value.
    if(window.Title!="Transit Manager · BrasaRix"||ModuleHeader.Name("observatory")!="Transit Manager"||await window.Browser.CoreWebView2.ExecuteScriptAsync("document.title")!="\"Transit Manager\"")throw new Exception("Transit Manager identity mismatch.");
    // All four menu buttons must exist, and the set of their fontSize|fontWeight pairs must hold
    // exactly one entry.
    if(await window.Browser.CoreWebView2.ExecuteScriptAsync("(()=>{const labels=['Monitoraggio','Analisi','Campagna','Impostazioni'];const buttons=labels.map(label=>[...document.querySelectorAll('.lab-menu-bar button')].find(button=>button.textContent.trim()===label));return buttons.every(Boolean)&&new Set(buttons.map(button=>{const style=getComputedStyle(button);return style.fontSize+'|'+style.fontWeight;})).size===1;})()")!="true")throw new Exception("Lab menu labels do not share the same typography.");
    // Clicks scope network, then line, then stop, then network again, and checks which diagram
    // buttons are disabled in each scope. It then switches to analysis and back to vehicles,
    // checking which sidebar section is displayed. The page is left in network scope and the
    // monitoring view.
    if(await window.Browser.CoreWebView2.ExecuteScriptAsync("(()=>{const q=s=>document.querySelector(s),shown=n=>n&&getComputedStyle(n).display!=='none';const direct=q('.lab-sidebar>#observatory-selection')&&q('.lab-sidebar>#period-controls')&&!q('.lab-sidebar .lab-page-button')&&!q('.lab-workspace').classList.contains('lab-page-open');const network=q('#observatory-scope [data-scope=network]');network.click();const networkRules=q('#diagram-schematic').disabled&&q('#diagram-timetable').disabled&&q('#diagram-board').disabled&&!q('#diagram-map').disabled;q('#observatory-scope [data-scope=line]').click();const lineRules=q('#diagram-board').disabled;q('#observatory-scope [data-scope=stop]').click();const stopRules=q('#diagram-board').disabled;network.click();q('#view-analysis').click();const analysis=shown(q('#period-controls'))&&!shown(q('#observatory-selection'));q('#view-vehicles').click();const monitoring=shown(q('#observatory-selection'))&&!shown(q('#period-controls'));return Boolean(direct&&networkRules&&lineRules&&stopRules&&analysis&&monitoring);})()")!="true")throw new Exception("Direct Observatory controls or observation/view rules failed.");
    if(await window.Browser.CoreWebView2.ExecuteScriptAsync("Boolean(document.querySelector('#observatory-scope [data-scope=network]')?.textContent.trim()==='Tutta la rete' && document.querySelector('#observatory-selection-summary')?.textContent.includes('Tutta la rete'))")!="true")throw new Exception("Whole-network observation label is inconsistent.");
    // The header must belong to this module, with its status visible and its command buttons
    // collapsed.
    var chrome=ModuleHeader.Get(window);if(chrome is not {Module:"observatory"} || chrome.Status is not {Visibility:Visibility.Visible} || chrome.Commands.Visibility!=Visibility.Collapsed)throw new Exception("Desktop Lab chrome or campaign status is missing.");
    // The status TextBlock must have no parent, and the window's DockPanel content must hold
    // exactly one Border.
    if(chrome.Status.Parent!=null||((DockPanel)window.Content).Children.OfType<Border>().Count()!=1)throw new Exception("Observatory Lab has more than one visible status bar.");
    // ConnectAsync yields null when no service passes identity verification; that case fails the
    // test here.
    var firstConnection=await ObservatoryLabRuntime.ConnectAsync(binding) ?? throw new Exception("Service identity verification failed.");
    var connection=await ObservatoryLabRuntime.StartAsync(binding!);
    // With the service already running, StartAsync must return a connection equal to the one
    // ConnectAsync found rather than a new service.
    if(firstConnection!=connection)throw new Exception("Start did not adopt the existing service.");
    await using(var png=File.Create(Path.Combine(output,"desktop-lab.png"))) await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,png);
    // Records the service instance and process id along with the names of the checks that passed.
    File.WriteAllText(Path.Combine(output,"result.json"),JsonSerializer.Serialize(new{ok=true,instance=firstConnection.Instance,process=firstConnection.ProcessId,checks=new[]{"binding round trip","reject mismatched archive","verified loopback identity","adopt existing service","direct monitoring and analysis controls in the shared sidebar","network, line and stop selection with view restrictions","monitor, analysis, campaign and settings menus","central GIS map, toolbar and legend"}}));
    timer.Stop();window.Close();app.Shutdown();return;
  } catch(Exception exception){File.WriteAllText(Path.Combine(output,"error.txt"),exception.ToString());timer.Stop();window.Close();app.Shutdown(1);return;} finally {probing=false;}
 }; window.Show();timer.Start();return app.Run(); } }
/// <summary>
/// Desktop window that shows the local campaign service page and manages which campaign it is bound
/// to.
/// </summary>
internal sealed class ObservatoryLabWindow : LabWindow {
 /// <summary>
 /// Browser is internal so the self-test can script it. A null environment makes Initialize create
 /// a per-user one.
 /// </summary>
 internal readonly Microsoft.Web.WebView2.Wpf.WebView2 Browser=new(); private readonly string modulePath; private readonly CoreWebView2Environment? environment; private readonly TextBlock status;
 /// <summary>
 /// activityPrefix is unique to each window instance, so this window's activity entries can be
 /// cleared without touching other windows. lifetime cancels pending connects on close. busy
 /// serializes attach work, and closed stops UI updates once the window has closed.
 /// </summary>
 private readonly Button open=new(){Content="Apri campagna"},connect=new(){Content="Avvia / ricollega servizio"},theme=new(){Content="Tema e aspetto"}; private readonly string activityPrefix="browser:observatory:"+Guid.NewGuid().ToString("N")+":"; private readonly CancellationTokenSource lifetime=new(); private ObservatoryLabBinding? binding; private ObservatoryLabConnection? connection; private bool busy,closed;
 /// <summary>
 /// The availability callback reports whether a binding and a connection exist at the moment it is
 /// called. On close the token is cancelled before the browser and the token source are disposed.
 /// </summary>
 internal ObservatoryLabWindow(string path,CoreWebView2Environment? environment=null){modulePath=path;this.environment=environment;Title="Transit Manager · BrasaRix";Width=1440;Height=920;MinWidth=1000;MinHeight=680;StudioTheme.Apply(this);Content=Browser;status=ModuleHeader.Attach(this,"observatory",null,path,false);status.Visibility=Visibility.Visible;LabCommandMenus.SetAvailability(this,()=>(binding!=null,connection!=null));ModuleHeader.AddCommands(this,open,connect,theme);open.Click+=async(_,_)=>await ChooseAsync();connect.Click+=async(_,_)=>await AttachAsync(start:true);theme.Click+=(_,_)=>ApplicationThemeSettings.Show(this);Loaded+=Initialize;Closed+=(_,_)=>{closed=true;lifetime.Cancel();StudioActivityStatus.ClearPrefix(activityPrefix);Browser.Dispose();lifetime.Dispose();};}
 /// <summary>
 /// Unsubscribes itself so setup runs only once. It is async void, so every failure is caught and
 /// shown in the status text. NavigationStarting cancels navigation unless a connection exists and
 /// the target matches its scheme, host and port with path exactly /transit-observatory/, so
 /// nothing loads before a connection. New windows are suppressed and permission requests denied.
 /// Web messages are answered with theme, activity and localization snapshots. The document script
 /// tags the body and hides the page header.
 /// </summary>
 private async void Initialize(object sender,RoutedEventArgs e){Loaded-=Initialize;try{await Browser.EnsureCoreWebView2Async(environment??await CoreWebView2Environment.CreateAsync(null,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Moving Projects","BrasaRix","ObservatoryWebView2")));Browser.CoreWebView2.Settings.IsStatusBarEnabled=false;Browser.CoreWebView2.Settings.AreHostObjectsAllowed=false;Browser.CoreWebView2.NavigationStarting+=(_,args)=>{if(connection is null||!Uri.TryCreate(args.Uri,UriKind.Absolute,out var target)||target.GetLeftPart(UriPartial.Authority)!=connection.Url.GetLeftPart(UriPartial.Authority)||target.AbsolutePath!="/transit-observatory/")args.Cancel=true;};Browser.CoreWebView2.NewWindowRequested+=(_,args)=>args.Handled=true;Browser.CoreWebView2.PermissionRequested+=(_,args)=>args.State=CoreWebView2PermissionState.Deny;Browser.CoreWebView2.WebMessageReceived+=async(_,args)=>await StudioLocalization.HandleBrowserMessageAsync(Browser,args.WebMessageAsJson,async()=>{await ApplicationThemeSettings.SendSnapshotAsync(Browser);await StudioActivityStatus.UpdatePrefixAsync(Browser,activityPrefix);await StudioLocalization.SendSnapshotAsync(Browser);},MessageHandling.ReportAsync);await StudioLocalization.AttachBrowserAsync(Browser);await ApplicationThemeSettings.AttachBrowserAsync(Browser);await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>{\r\n  document.body.dataset.desktopLab='observatory';\r\n  document.title='Transit Manager';\r\n  const style=document.createElement('style');\r\n  style.textContent='body>header{display:none!important}body{font-family:Segoe UI,Arial,sans-serif}.lab-sidebar .intro{padding:12px 16px}.lab-sidebar .intro h1{font-size:20px}.lab-menu-bar{flex:none}';\r\n  document.head.append(style);\r\n},{once:true});");
 // The binding is loaded only after browser setup, so the first attach finds the navigation filter
 // and message handlers already installed.
 binding=ObservatoryLabRuntime.Load(modulePath);await AttachAsync(start:false);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Both dialogs must be confirmed, and cancelling either one leaves the current binding untouched.
 /// The installation manifest's campaign_manifest value prefills the second dialog. The pair is
 /// validated before it is saved. The old connection is then dropped and the browser hidden until
 /// the new attach succeeds.
 /// </summary>
 private async Task ChooseAsync(){if(busy)return;var file=new Microsoft.Win32.OpenFileDialog{Title="Transit Manager installation manifest",Filter="Installation manifest (*.json)|*.json",CheckFileExists=true};if(file.ShowDialog(DialogOwner)!=true)return;try{using var data=ObservatoryLabRuntime.Read(file.FileName);var campaign=new Microsoft.Win32.OpenFileDialog{Title="Transit Manager campaign manifest",Filter="Campaign manifest (*.json)|*.json",CheckFileExists=true};if(data.RootElement.TryGetProperty("campaign_manifest",out var candidate))campaign.FileName=candidate.GetString()!;if(campaign.ShowDialog(DialogOwner)!=true)return;var selected=ObservatoryLabRuntime.Validate(new(file.FileName,campaign.FileName));ObservatoryLabRuntime.Save(modulePath,selected);binding=selected;connection=null;Browser.Visibility=Visibility.Hidden;await AttachAsync(start:false);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// With start=false it tries ConnectAsync up to three times, 500 ms apart. With start=true it
 /// calls StartAsync once. Closing cancels lifetime, so a pending delay throws, and the catch then
 /// leaves the status alone. On success it saves the binding, shows the campaign name, and clears
 /// this window's activity entries. connection is set before Source, so the NavigationStarting
 /// filter allows the load. The buttons stay disabled throughout and are re-enabled only while the
 /// window is open.
 /// </summary>
 private async Task AttachAsync(bool start){if(busy||closed)return;busy=true;open.IsEnabled=connect.IsEnabled=false;try{if(binding is null){status.Text="Open an installed campaign to begin. Collection continues independently of this window.";return;}status.Text="Connecting to local campaign…";connection=start?await ObservatoryLabRuntime.StartAsync(binding,lifetime.Token):await ObservatoryLabRuntime.ConnectAsync(binding,lifetime.Token);for(int attempt=0;!start&&connection is null&&attempt<2&&!lifetime.IsCancellationRequested;attempt++){await Task.Delay(500,lifetime.Token);connection=await ObservatoryLabRuntime.ConnectAsync(binding,lifetime.Token);}if(closed)return;if(connection is null){Browser.Visibility=Visibility.Hidden;status.Text="Servizio non attivo. Avvia / ricollega servizio riprende la campagna esistente rispettando STOP e scadenza.";return;}ObservatoryLabRuntime.Save(modulePath,binding);using var data=ObservatoryLabRuntime.Read(binding.CampaignManifest);ModuleHeader.SetProject(this,"observatory",data.RootElement.GetProperty("name").GetString());StudioActivityStatus.ClearPrefix(activityPrefix);Browser.Visibility=Visibility.Visible;Browser.Source=connection.Url;status.Text="Local campaign · collection and archive shared with the service · closing Transit Manager does not stop collection";}catch(Exception exception){if(!closed)status.Text=exception.Message;}finally{busy=false;if(!closed)open.IsEnabled=connect.IsEnabled=true;}}
 /// <summary>
 /// The session-local named mutex makes a second launch return 0 at once. The default project's
 /// Item1 folder serves as the module path. An installation argument is saved as the binding before
 /// the window opens, taking its campaign path from that manifest. OnMainWindowClose ends the app
 /// when the window closes.
 /// </summary>
 internal static int RunStandalone(string? installation=null){using var session=BrasaRix.Runtime.StandaloneDesktopSession.Register();using var mutex=new Mutex(true,@"Local\BrasaRix.TransitObservatoryLab",out bool firstInstance);if(!firstInstance)return 0;var project=ModuleProjectStore.ForCurrentUser().GetOrCreateDefaultAsync("transit_observatory").GetAwaiter().GetResult();if(!string.IsNullOrWhiteSpace(installation)){using var data=ObservatoryLabRuntime.Read(installation);ObservatoryLabRuntime.Save(project.Item1,new(installation,data.RootElement.GetProperty("campaign_manifest").GetString()!));}new Application{ShutdownMode=ShutdownMode.OnMainWindowClose}.Run(new ObservatoryLabWindow(project.Item1));return 0;}
}

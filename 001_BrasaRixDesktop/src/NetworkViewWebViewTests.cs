/*
 * Runs an end-to-end regression of the desktop map view against a saved fixture project and
 * returns a process exit code. Run first checks the project store directly and the activity status
 * bar's handling of overlapping operations. It then starts a local content host, an offscreen WPF
 * window and a WebView2 browser. The injected page script drives the home screen, project open,
 * toolbar, layers, time slider and view toggle, then posts one result message. Meanwhile the host
 * answers the page's requests over web messages, then writes a screenshot and result.json; `code`,
 * set in the Loaded handler, is read after app.Run returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class NetworkViewWebViewTests
{
    /// <summary>
    /// Page script, added at document creation so its error listeners see startup failures. It
    /// polls up to 600 times at 100 ms (about a minute) for the home screen, then asserts and opens
    /// the fixture. Each failed check throws, and the catch posts ok=false with the stack. The time
    /// slider must map seconds to an unwrapped clock, e.g. 3661 to 01:01:01 and 90000 to 25:00:00,
    /// with exactly one render each. alert and renderLayers are swapped only inside that try and
    /// restored in finally. Success posts one savedOpenRegression message with diagnostics.
    /// </summary>
    private const string Script = """
const fixtureStartupErrors=[];
window.addEventListener('error',e=>fixtureStartupErrors.push(e.message||('Resource: '+(e.target?.src||e.target?.href))),true);
window.addEventListener('unhandledrejection',e=>fixtureStartupErrors.push(String(e.reason?.stack||e.reason)));
window.addEventListener('load', async()=>{
  const started=performance.now();
  try {
    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++) {
      if(i>600) throw new Error('Home did not load: '+JSON.stringify(fixtureStartupErrors));
      await new Promise(r=>setTimeout(r,100));
    }
    const build=window.brasaRixBuildInfo,badge=document.querySelector('#brasarix-build-version');
    if(!build||!/^0\.1\.\d+$/.test(build.version)||!/^\d{8}-\d{6}$/.test(build.buildUtc)||!badge?.textContent.includes(build.version)||!badge.textContent.includes(build.buildUtc)||!badge.title.includes(build.commit))throw Error('Missing installed build identity');
    if(getComputedStyle(badge).color!=='rgb(255, 255, 255)')throw Error('Version contrast is not readable');
    const home=app.temp.brasaRixHome.home;
    await new Promise(r=>setTimeout(r,400));
    home.setProjectProgress({title:'Test importazione',detail:'Preparazione mappa'});
    if(getComputedStyle(home.projectProgress).display!=='none')throw Error('Duplicate project bar is visible');
    if(typeof ensureGlobalDataSourceProgress==='function') {
      ensureGlobalDataSourceProgress();
      const shared=document.getElementById('global-data-source-progress');
      if(shared&&getComputedStyle(shared).display!=='none')throw Error('Duplicate shared status bar is visible');
    }
    home.hideProjectProgress();
    const workspace=await enterBrasaRixWorkspace(app.temp.brasaRixHome.home,{openLocalProject:true,localProject:{nativeStore:true,location:window.savedFixtureProject}});
    const map=workspace?.map, native=map?.brasaRixNativeProject, counts=native?.renderingProjection?.collectionCounts;
    if(native?.revision!==3||counts?.nodes!==8882||counts?.links!==16327||counts?.zones!==267||!map.brasaRixTiles)
      throw new Error('Cold browser open lost counts, revision or prepared tiles: '+JSON.stringify(counts));
    if(map.brasaRixNetworkView!=='functional'||!map.layers.nodes.visible)throw Error('Functional mode must be the default');
    function assertToolbarAlignment(target) {
      const buttons=[...target.toolbar.querySelectorAll('button')].filter(b=>b.getBoundingClientRect().width>0&&!b.hidden);
      const centers=buttons.map(b=>{const r=b.getBoundingClientRect();if(Math.abs(r.height-30)>.5)throw Error('Map button height is inconsistent');return r.y+r.height/2;});
      if(centers.length<3||Math.max(...centers)-Math.min(...centers)>.5)throw Error('Map buttons do not share one horizontal centerline: '+JSON.stringify(centers));
      if(getComputedStyle(target.toolbar.form).display!=='flex')throw Error('Map toolbar content must be a flex row');
    }
    assertToolbarAlignment(map);
    const button=map.brasaRixNetworkViewButton;
    if(!map.toolbar.contains(button))throw Error('View toggle is not in the shared map toolbar');
    const commands=Object.values(map.overlay_page.navbar.collapse.nav.items);
    if(commands.length<2||commands.some(b=>!map.toolbar.contains(b)))throw Error('Map analysis commands did not join the shared toolbar');
    if(getComputedStyle(map.overlay_page.navbar).display!=='none')throw Error('Duplicate toolbar visible');
    if(!button.classList.contains('ms-network-functional')||button.textContent.trim())throw Error('Functional view requires the network icon');
    for(const b of [button,...commands])if(getComputedStyle(b).backgroundColor!==getComputedStyle(map.toolbar.querySelector('#map-screenshot')??button).backgroundColor)throw Error('Inconsistent command style');
    for(const b of [button,...commands])if(b.getBoundingClientRect().width!==30||b.getBoundingClientRect().height!==30)throw Error('Map command dimensions differ');
    for(const id of ['links_road','links_collector','links_walk'])map.layers[id].visible=true;
    // Group state follows actual children, including saved and rebuilt catalogs.
    const groups=map.page.sortable.groups;
    const groupId=Object.keys(groups).find(id=>groups[id].list.items.buildings);
    if(!groupId)throw Error('Building layer group missing');
    const childIds=Object.keys(groups[groupId].list.items).filter(id=>map.layers[id]?.deck);
    if(childIds.length<2)throw Error('Layer group fixture is not mixed-capable');
    const originalVisibility=childIds.map(id=>map.layers[id].visible);
    const state=(checked,mixed)=>{
      const input=map.page.sortable.groups[groupId].item.checkbox.input;
      if(input.checked!==checked||input.indeterminate!==mixed||input.getAttribute('aria-checked')!==(mixed?'mixed':String(checked)))throw Error('Incorrect layer group check state');
      return input;
    };
    childIds.forEach((id,index)=>map.layers[id].visible=index===0);syncLayerVisibilityControls(map);
    state(false,true).click();state(true,false);
    if(childIds.some(id=>!map.layers[id].visible))throw Error('Mixed group click must show all children');
    state(true,false).click();state(false,false);
    if(childIds.some(id=>map.layers[id].visible))throw Error('Full group click must hide all children');
    map.page.sortable.items[childIds[0]].checkbox.input.click();state(false,true);
    updateGis(map,false,false,false);state(false,true);
    childIds.forEach((id,index)=>map.layers[id].visible=originalVisibility[index]);syncLayerVisibilityControls(map);
    const timePage=app.pages[map.page.id+'$time_filter'];
    if(!timePage)throw Error('Time filter page missing');
    loadPage(timePage);
    const timeSlider=timePage.menu.last_form?.blocks?.time_slider;
    if(!timeSlider)throw Error('Time slider form missing');
    const oldAlert=window.alert,oldRender=map.renderLayers;let timeRenders=0;
    window.alert=text=>{throw Error('Unexpected time slider alert: '+text);};
    map.renderLayers=()=>{timeRenders++;};
    try {
      for(const [seconds,label] of [[0,'00:00:00'],[25200,'07:00:00'],[3661,'01:01:01'],[90000,'25:00:00']]) {
        timeRenders=0;timeSlider.setInput(seconds);
        if(map.currentTime!==seconds||timeSlider.group.label.textContent!==label||timeRenders!==1)throw Error('Time slider did not update time/label exactly once: '+JSON.stringify({seconds,label,actualTime:map.currentTime,actualLabel:timeSlider.group.label.textContent,timeRenders}));
      }
    } finally {window.alert=oldAlert;map.renderLayers=oldRender;}
    const original=JSON.stringify(map.file.links);
    button.click();if(!button.classList.contains('ms-network-physical'))throw Error('Physical view icon not updated');if(map.brasaRixNetworkView!=='physical'||map.layers.nodes.visible)throw Error('Physical mode must hide nodes');
    if(composeDeckLayerDefinition(map.layers.links_major).lineDirectionArrows)throw Error('Physical view must hide arrows');
    button.click();if(map.brasaRixNetworkView!=='functional'||!map.layers.nodes.visible)throw Error('Functional mode did not restore');
    if(original!==JSON.stringify(map.file.links))throw Error('View toggle changed canonical model data');
    map.setMapBounds({longitude:12.859,latitude:42.404,zoom:16});
    await new Promise(r=>setTimeout(r,3500));
    const projection=native.renderingProjection;
    const first=await requestBrasaRixTable(projection,{collection:'links',start:0,length:10,draw:1,columns:[],orderColumn:'index'});
    if(!first.data?.[0]?.__brasaRixRowKey)throw Error('Missing anonymous table row identity');
    const bounds=button.getBoundingClientRect();
    if(!document.elementsFromPoint(bounds.x+bounds.width/2,bounds.y+bounds.height/2).some(e=>e===button||button.contains(e)))throw Error('Map toolbar covered by canvas');
    const dockBounds=map.toolbar.getBoundingClientRect(),mapBounds=map.div.getBoundingClientRect();
    if(dockBounds.left<mapBounds.left||dockBounds.right>mapBounds.right||Math.abs((dockBounds.left+dockBounds.right-mapBounds.left-mapBounds.right)/2)>1)throw Error('Toolbar escapes map area');
    if(bounds.width<30||bounds.height<20||getComputedStyle(button).visibility==='hidden'||getComputedStyle(button).display==='none')throw Error('View button is not visible');
    setBrasaRixNetworkView(map,'physical');
    const camera=JSON.stringify({center:map.obj.getCenter(),zoom:map.obj.getZoom(),hash:location.hash});
    const shape=[[12.856,42.403],[12.858,42.404],[12.86,42.404],[12.862,42.405]];
    const candidates=[{type:'Feature',properties:{__brasaRixRowKey:'@ordinal:41',tail:710,head:820},geometry:{type:'LineString',coordinates:shape}},
      {type:'Feature',properties:{__brasaRixRowKey:'@ordinal:42',tail:820,head:710},geometry:{type:'LineString',coordinates:[...shape].reverse()}}];
    const candidateSnapshot=JSON.stringify(candidates),directionChecks=[];
    for(const expected of [0,1,0]) {
      const selected=await chooseBrasaRixPhysicalDirection(map,candidates);
      if(selected!==candidates[expected]||document.querySelector('.brasarix-direction-picker'))throw Error('Repeated click must cycle direction without a dialog');
      directionChecks.push({row:getBrasaRixTableRowKey(selected.properties)});
    }
    if(camera!==JSON.stringify({center:map.obj.getCenter(),zoom:map.obj.getZoom(),hash:location.hash})||JSON.stringify(candidates)!==candidateSnapshot)throw Error('Direction cycling changed camera or source geometry');
    chrome.webview.postMessage({savedOpenRegression:true,ok:true,directionChecks,seconds:(performance.now()-started)/1000,revision:native.revision,counts,build,buttonText:button.textContent,buttonCss:getComputedStyle(button).cssText,buttonParents:[button,button.parentElement,button.parentElement.parentElement,map.overlay_page.navbar].map(e=>({tag:e.tagName,cls:e.className,rect:e.getBoundingClientRect().toJSON(),display:getComputedStyle(e).display,visibility:getComputedStyle(e).visibility,opacity:getComputedStyle(e).opacity,z:getComputedStyle(e).zIndex,overflow:getComputedStyle(e).overflow})),hit:document.elementsFromPoint(bounds.x+bounds.width/2,bounds.y+bounds.height/2).map(e=>e.tagName+'.'+e.className),buttonBounds:{x:bounds.x,y:bounds.y,width:bounds.width,height:bounds.height},tilesInstalled:true,heap:performance.memory?.usedJSHeapSize});
  } catch(error) {chrome.webview.postMessage({savedOpenRegression:true,ok:false,error:error.stack||String(error)});}
});
""";

    /// <summary>
    /// root is what the content host serves, project is the fixture project path, and output
    /// receives the browser profile, screenshot and result.json; returns 0 only when the page
    /// reports ok.
    /// </summary>
    internal static int Run(string root, string project, string output)
    {
        // Must exist before the WebView2 profile folder, the PNG and result.json are created
        // beneath it; an existing folder is left as is.
        Directory.CreateDirectory(output);
        // Query over the links collection ordered by the index column; the same query object is
        // reused for the locate call so both use one ordering.
        var query = new BrasaRixTableQuery("links",0,8,null,Array.Empty<BrasaRixTableColumnQuery>(),"index",false);
        // Store-level check that runs before any UI exists, blocking on each async call; every
        // returned row's key must round-trip through the locator and the entity reader.
        foreach (var row in BrasaRixProjectStore.QueryTableAsync(project,query,1,3).GetAwaiter().GetResult().Data.EnumerateArray()) {
            var key=row.GetProperty("__brasaRixRowKey").ToString();
            // Row position found by key must equal the row's own index column value, or the run
            // aborts before the browser starts.
            var row3=BrasaRixProjectStore.LocateTableRowAsync(project,query,key,3).GetAwaiter().GetResult();
            if(row3!=row.GetProperty("index").GetInt32())throw new Exception("Anonymous arc table locator failed.");
            // A null entity for a key the table just returned means geometry lookup by anonymous
            // key failed.
            if(BrasaRixProjectStore.ReadEntityAsync(project,"links",key,3).GetAwaiter().GetResult()==null)throw new Exception("Anonymous arc geometry lookup failed.");
        }
        // Started before the window so its BaseAddress and rendering endpoints are ready when the
        // page navigates; disposed after app.Run at the end.
        var host = EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps the dispatcher running until the Loaded handler calls
        // app.Shutdown, whatever happens to the window.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var browser = new WebView2();
        // Placed far offscreen, unactivated and out of the taskbar so the run stays unobtrusive,
        // while 1200x800 still gives the page real layout sizes for its pixel checks.
        var window = new Window { Content = browser, Width = 1200, Height = 800, Left=-20000, Top=-20000, ShowInTaskbar=false, ShowActivated=false };
        // Walks the bar's visual tree to its single status TextBlock; a cast or Single() throws if
        // the bar's layout changes, failing the run early.
        var status = ((DockPanel)((Decorator)StudioActivityStatus.CreateBar(window)).Child!).Children.OfType<DockPanel>().Single().Children.OfType<TextBlock>().Single();
        // Two overlapping operations are reported so finishing one can be checked against the
        // other still running.
        StudioActivityStatus.Report("test:first","Importazione","Lettura",false);
        StudioActivityStatus.Report("test:second","Simulazione","Calcolo",false);
        StudioActivityStatus.Finish("test:first","Conclusa",false,true);
        // After the first finishes, the text must still read as busy and show the second
        // operation's detail.
        if(!status.Text.StartsWith("In corso")||!status.Text.Contains("Calcolo"))throw new Exception("Finishing one operation cleared another active operation.");
        StudioActivityStatus.Finish("test:second","Completata",false,true);
        // Once both are finished the bar must leave the busy state.
        if(status.Text.StartsWith("In corso"))throw new Exception("Completed work remains busy.");
        // Starts as failure; only a parsed ok=true result switches it to 0, so timeouts and
        // exceptions all yield 1.
        int code = 1;
        // Browser setup needs a loaded window, so it runs inside app.Run's dispatcher loop.
        window.Loaded += async (_,_) => {
            // Completed by the page's result message or failed by a browser process crash; both
            // use TrySet so only the first outcome counts.
            var done = new TaskCompletionSource<string>();
            try {
                // Profile folder inside output keeps each run's browser state separate; null
                // selects the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(output,"webview"));
                await browser.EnsureCoreWebView2Async(env);
                // A crashed browser process fails the wait at once instead of leaving it to the
                // five-minute timeout.
                browser.CoreWebView2.ProcessFailed += (_,e) => done.TrySetException(new Exception($"WebView process failed: {e.ProcessFailedKind}"));
                // Handles three message shapes: string requests for the vault and for projects,
                // fixtureClick objects, and the final savedOpenRegression result.
                browser.CoreWebView2.WebMessageReceived += async (_,e) => {
                    // WebMessageAsJson wraps string messages as a JSON string literal, hence the
                    // ValueKind check before reading the text.
                    using var json = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                    if(json.RootElement.ValueKind==System.Text.Json.JsonValueKind.String){
                        var message=json.RootElement.GetString()!;
                        if(message.StartsWith("desktop-auth-vault-request:")){
                            // The payload after the prefix is itself JSON carrying the requestId
                            // to echo.
                            using var vaultRequest=System.Text.Json.JsonDocument.Parse(message["desktop-auth-vault-request:".Length..]);
                            // Every vault request is answered as successful with its own requestId
                            // so the page can continue.
                            browser.CoreWebView2.PostWebMessageAsString("desktop-auth-vault-response:"+System.Text.Json.JsonSerializer.Serialize(new{requestId=vaultRequest.RootElement.GetProperty("requestId").GetString(),ok=true,error=(string?)null}));
                            return;
                        }
                        // Other string messages get no reply.
                        if(!message.StartsWith("desktop-project-request:"))return;
                        using var request = System.Text.Json.JsonDocument.Parse(message["desktop-project-request:".Length..]);
                        var id = request.RootElement.GetProperty("requestId").GetString()!;
                        var command = request.RootElement.GetProperty("command").GetString()!;
                        object result;
                        try {
                            var args = request.RootElement.GetProperty("arguments");
                            // Only opening the fixture path is accepted; anything else becomes an
                            // ok=false reply rather than a crash of the handler.
                            if(command!="open_project_path"||args.GetProperty("projectPath").GetString()!=project)throw new InvalidDataException("Unexpected read-only fixture command: "+command);
                            // The opened model's revision is what the host registers endpoints
                            // under, so open must come first.
                            var model = await ProjectRenderingLifecycle.OpenAsync(project);
                            var endpoints = host.RegisterRenderingProject(project,model.Revision);
                            // Reply mirrors the opened model plus the rendering endpoints the page
                            // fetches tiles and tables from; extent is null when the projection
                            // has none.
                            result = new {ok=true,modelPath=project,databasePath=model.DatabasePath,projectId=model.ProjectId,name=model.Name,revision=model.Revision,model=model.Model,
                                rendering=new{ready=true,collectionCounts=model.Projection.CollectionCounts,spatialCollections=model.Projection.SpatialCollections,
                                    extent=model.Projection.Extent is null?null:new{west=model.Projection.Extent.West,south=model.Projection.Extent.South,east=model.Projection.Extent.East,north=model.Projection.Extent.North},
                                    maximumFeaturesPerRequest=model.Projection.MaximumFeaturesPerRequest,viewportUrl=endpoints.Viewport,tableUrl=endpoints.Table,linkCounts=endpoints.LinkCounts,tilesUrl=endpoints.Tiles}};
                        } catch(Exception error){ result = new{ok=false,error=new{message=error.Message}}; }
                        // Sent on success and failure alike with the request's id, so the page's
                        // pending request always settles.
                        browser.CoreWebView2.PostWebMessageAsString("desktop-project-response:" + System.Text.Json.JsonSerializer.Serialize(new{requestId=id,result}));
                    } else if(json.RootElement.TryGetProperty("fixtureClick",out var fixtureClick)) {
                        // Coordinates are page pixels, passed unchanged to the DevTools input
                        // call.
                        var x=fixtureClick.GetProperty("x").GetDouble(); var y=fixtureClick.GetProperty("y").GetDouble();
                        // Move, press, release in that order reproduce a real left click at the
                        // point; the move carries no button.
                        foreach(var type in new[]{"mouseMoved","mousePressed","mouseReleased"})
                            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",System.Text.Json.JsonSerializer.Serialize(new{type,x,y,button=type=="mouseMoved"?"none":"left",clickCount=1}));
                    } else if(json.RootElement.TryGetProperty("savedOpenRegression",out JsonElement _)) done.TrySetResult(e.WebMessageAsJson);
                };
                // Registered before navigation so it runs on the first document; the path is
                // JSON-serialized so quotes and backslashes stay a valid script string.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.savedFixtureProject="+System.Text.Json.JsonSerializer.Serialize(project)+";"+Script);
                // Navigation starts the page; the handlers above are already in place.
                browser.Source = host.BaseAddress;
                // A WaitAsync timeout throws TimeoutException into the catch below, recording
                // ok=false.
                var result = await done.Task.WaitAsync(TimeSpan.FromMinutes(5));
                // Screenshot is taken whether the page reported pass or fail, as long as a result
                // arrived.
                using (var capture = File.Create(Path.Combine(output,"functional-map.png"))) await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,capture);
                // The page's raw JSON is saved unchanged, diagnostics included.
                File.WriteAllText(Path.Combine(output, "result.json"), result);
                using var document = System.Text.Json.JsonDocument.Parse(result);
                // The exit code follows the page's own ok flag.
                code = document.RootElement.GetProperty("ok").GetBoolean() ? 0 : 1;
            } catch (Exception error) {
                // Setup errors, browser crashes and timeouts are recorded in the same file shape
                // with ok=false; code stays 1.
                File.WriteAllText(Path.Combine(output,"result.json"),System.Text.Json.JsonSerializer.Serialize(new{ok=false,error=error.ToString()}));
            } finally { browser.Dispose(); app.Shutdown(); }
        };
        // Blocks until the Loaded handler shuts the application down; the content host is disposed
        // even if Run throws.
        try { app.Run(window); } finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        // Read only after app.Run returns, when the handler has finished setting it.
        return code;
    }
}

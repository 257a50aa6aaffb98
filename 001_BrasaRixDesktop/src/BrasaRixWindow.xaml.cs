/*
 * Runs a headless regression check that opens a saved project in an off-screen WPF window with a
 * WebView2 browser and writes the outcome to result.json. Run starts a content host for root and
 * shows the window. The window's Loaded handler injects a script that waits for the home page,
 * opens the saved project through the workspace and posts a result message. The handler answers
 * the page's prefixed project requests by opening the project through ProjectRenderingLifecycle
 * and registering rendering endpoints on the host. It then waits for the result message and shuts
 * the application down. The host is disposed once the message loop ends.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class OsmSavedWebViewTests
{
    /// <summary>
    /// The script polls every 100 ms and gives up after more than 600 tries, until
    /// app.temp.brasaRixHome.home exists. It then opens window.savedFixtureProject as a native
    /// local project and requires revision 2, fixed node, link and zone counts, and installed
    /// tiles. Success and failure are both posted with savedOpenRegression set, so the host can
    /// tell them apart from project requests.
    /// </summary>
    private const string Script = """
window.addEventListener('load', async()=>{
  const started=performance.now();
  try {
    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++) {
      if(i>600) throw new Error('Home did not load');
      await new Promise(r=>setTimeout(r,100));
    }
    const workspace=await enterBrasaRixWorkspace(app.temp.brasaRixHome.home,{openLocalProject:true,localProject:{nativeStore:true,location:window.savedFixtureProject}});
    const map=workspace?.map, native=map?.brasaRixNativeProject, counts=native?.renderingProjection?.collectionCounts;
    if(native?.revision!==2||counts?.nodes!==178247||counts?.links!==323555||counts?.zones!==1000||!map.brasaRixTiles)
      throw new Error('Cold browser open lost counts, revision or prepared tiles: '+JSON.stringify(counts));
    chrome.webview.postMessage({savedOpenRegression:true,ok:true,seconds:(performance.now()-started)/1000,revision:native.revision,counts,tilesInstalled:true,heap:performance.memory?.usedJSHeapSize});
  } catch(error) {chrome.webview.postMessage({savedOpenRegression:true,ok:false,error:error.stack||String(error)});}
});
""";
    internal static int Run(string root, string project, string output)
    {
        Directory.CreateDirectory(output);
        // Blocks synchronously because Run is not async; the host must be running before the
        // browser navigates to its BaseAddress.
        var host=EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps the message loop alive until the Loaded handler's finally block
        // calls Shutdown.
        var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};
        var browser=new Microsoft.Web.WebView2.Wpf.WebView2();
        var window=new System.Windows.Window{Content=browser,Width=1200,Height=800,Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false};
        // Stays 1 unless the page reports ok true; any exception in the handler leaves it at 1.
        var code=1;
        window.Loaded+=async (_,_)=>
        {
            var done=new TaskCompletionSource<string>();
            try
            {
                // The browser's user data folder is placed under output, so its profile files stay
                // beside result.json.
                var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,Path.Combine(output,"webview"));
                await browser.EnsureCoreWebView2Async(environment);
                // TrySetException and TrySetResult let the first outcome win; a later result or
                // process failure does not throw on the already completed source.
                browser.CoreWebView2.ProcessFailed+=(_,e)=>done.TrySetException(new Exception("WebView process failed: "+e.ProcessFailedKind));
                browser.CoreWebView2.WebMessageReceived+=async (_,e)=>
                {
                    using var json=JsonDocument.Parse(e.WebMessageAsJson);
                    if(json.RootElement.ValueKind==JsonValueKind.String)
                    {
                        var text=json.RootElement.GetString();
                        // Only string messages carrying the request prefix are handled here; other
                        // strings are ignored.
                        if(!text.StartsWith("desktop-project-request:")) return;
                        using var request=JsonDocument.Parse(text["desktop-project-request:".Length..]);
                        var id=request.RootElement.GetProperty("requestId").GetString();
                        var command=request.RootElement.GetProperty("command").GetString();
                        object response;
                        try
                        {
                            var arguments=request.RootElement.GetProperty("arguments");
                            // Only open_project_path for exactly the configured project path is
                            // answered. Anything else is turned into an ok=false response instead
                            // of escaping the handler.
                            if(command!="open_project_path"||arguments.GetProperty("projectPath").GetString()!=project)
                                throw new InvalidDataException("Unexpected read-only fixture command: "+command);
                            var snapshot=await ProjectRenderingLifecycle.OpenAsync(project);
                            // The endpoints are registered at the snapshot's revision, and
                            // Viewport, Table, LinkCounts and Tiles are passed back inside
                            // projection.
                            var endpoints=host.RegisterRenderingProject(project,snapshot.Revision);
                            response=new {ok=true,project,databasePath=snapshot.DatabasePath,projectId=snapshot.ProjectId,name=snapshot.Name,
                                revision=snapshot.Revision,model=snapshot.Model,
                                projection=new{countsReliable=true,
                                    collectionCounts=snapshot.Projection.CollectionCounts,
                                    spatialCollections=snapshot.Projection.SpatialCollections,
                                    extent=snapshot.Projection.Extent is null?null:new{snapshot.Projection.Extent.West,
                                        snapshot.Projection.Extent.South,snapshot.Projection.Extent.East,snapshot.Projection.Extent.North},
                                    maximumFeaturesPerRequest=snapshot.Projection.MaximumFeaturesPerRequest,endpoints.Viewport,endpoints.Table,endpoints.LinkCounts,endpoints.Tiles}};
                        }
                        catch(Exception exception){response=new{ok=false,error=new{exception.Message}};}
                        // The requestId is echoed so the page can match the reply to its pending
                        // request.
                        browser.CoreWebView2.PostWebMessageAsString("desktop-project-response:"+JsonSerializer.Serialize(new{requestId=id,payload=response}));
                        return;
                    }
                    // Object messages carrying savedOpenRegression complete the wait, and the raw
                    // JSON is kept verbatim for result.json.
                    if(json.RootElement.TryGetProperty("savedOpenRegression",out JsonElement _)) done.TrySetResult(e.WebMessageAsJson);
                };
                // Serializing the path yields a valid JavaScript string literal even with quotes
                // or backslashes. Because it runs on document creation, the load listener is
                // registered before the page's load event.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.savedFixtureProject="+JsonSerializer.Serialize(project)+";"+Script);
                browser.Source=host.BaseAddress;
                // WaitAsync throws TimeoutException after five minutes, and the catch then writes
                // an ok=false result.
                var result=await done.Task.WaitAsync(TimeSpan.FromMinutes(5));
                File.WriteAllText(Path.Combine(output,"result.json"),result);
                using var success=JsonDocument.Parse(result);
                code=success.RootElement.GetProperty("ok").GetBoolean()?0:1;
            }
            catch(Exception exception){File.WriteAllText(Path.Combine(output,"result.json"),JsonSerializer.Serialize(new{ok=false,error=exception.ToString()}));}
            finally{browser.Dispose();app.Shutdown();}
        };
        // app.Run blocks until the Loaded handler calls Shutdown; the host is disposed even if Run
        // throws.
        try { app.Run(window); } finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        return code;
    }
}

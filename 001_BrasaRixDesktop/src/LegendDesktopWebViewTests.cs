/*
 * Runs an off-screen WPF regression check and returns an exit code. It first checks that the
 * activity status bar handles two overlapping operations. It then hosts a WebView2 on a local
 * content host and injects a script that opens a saved fixture project and inspects the map
 * legend. While that runs, the desktop side answers the page's auth-vault and project requests. A
 * web message carrying savedOpenRegression completes the wait, after which a PNG and result.json
 * are written to the output folder and the reported ok flag becomes the exit code.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace BrasaRix.Desktop;

internal static class LegendDesktopWebViewTests
{
    /// <summary>
    /// The script polls every 100 ms for the home object and gives up after about 600 iterations
    /// (roughly 60 s). It needs window.savedFixtureProject, which is defined earlier in the same
    /// injected string. It passes only when there is at least one legend row with a layerId and the
    /// number of legend SVG symbols equals the number of those rows. Anything other than exactly
    /// one zoom label, or a scale background other than the expected 65% white, throws, and the
    /// catch reports ok false.
    /// </summary>
    private const string Script = @"window.addEventListener('load',async()=>{
  try {
    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++){
      if(i>600)throw Error('Home timed out');await new Promise(r=>setTimeout(r,100));
    }
    const workspace=await enterBrasaRixWorkspace(app.temp.brasaRixHome.home,{openLocalProject:true,localProject:{nativeStore:true,location:window.savedFixtureProject}});
    const map=workspace.map;
    map.setMapBounds({longitude:12.859,latitude:42.404,zoom:16.7});
    for(const id of ['buildings','links_major','links_secondary','links_road','nodes','zones_centroids'])map.layers[id].visible=true;
    updateGis(map,false,false,false);
    await new Promise(r=>setTimeout(r,5000));
    refreshAutomaticMapLegend(map);showLegendPanel(map);
    await new Promise(r=>setTimeout(r,500));
    const content=map.legendPanel.form.blocks.legend_content;
    const symbols=[...content.querySelectorAll('svg.brasarix-legend-symbol')];
    const rows=map.legendItems.filter(i=>i.layerId);
    const style=getComputedStyle(map.legendPanel);
    const zoomLabels=[...map.container.querySelectorAll("".cm-map-zoom-level,.brasarix-zoom-value"")];
    const scaleGroup=map.container.querySelector("".cm-map-scale-zoom,.brasarix-scale-zoom"");
    if(zoomLabels.length!==1||getComputedStyle(scaleGroup).backgroundColor!==""rgba(255, 255, 255, 0.65)"")throw Error(""Duplicate zoom or opaque scale background"");
    chrome.webview.postMessage({savedOpenRegression:true,ok:symbols.length===rows.length&&rows.length>0,zoomLabels:zoomLabels.map(n=>n.textContent),scaleBackground:getComputedStyle(scaleGroup).backgroundColor,rows:rows.length,symbols:symbols.length,html:content.innerHTML,purify:window.DOMPurify?.version,background:style.backgroundColor,legend:map.legendPanel.getBoundingClientRect().toJSON(),toolbar:map.toolbar.getBoundingClientRect().toJSON(),mount:typeof brasaRixMountLegendSymbols});
  }catch(e){chrome.webview.postMessage({savedOpenRegression:true,ok:false,error:e.stack});}
});";

    /// <summary>
    /// Returns 0 only when the page reports ok true, and 1 for timeouts, WebView failures or a
    /// failed legend check. A failed status-bar check throws out of Run before the application
    /// starts.
    /// </summary>
    internal static int Run(string root, string project, string output)
    {
        Directory.CreateDirectory(output);
        var host=EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
        // With explicit shutdown, the message loop keeps running until the Loaded handler's
        // finally block calls Shutdown.
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        var browser=new WebView2();
        // Placing the window far off-screen, with no taskbar entry and no activation, hides it
        // while still giving WebView2 a real 1200x800 surface to capture.
        var window=new Window{Content=browser,Width=1200,Height=800,Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false};
        // Single throws unless the bar's Child is a DockPanel holding exactly one DockPanel, which
        // in turn holds exactly one TextBlock.
        var status=((StudioActivityStatus.CreateBar(window,null,null).Child as DockPanel)!.Children.OfType<DockPanel>().Single().Children.OfType<TextBlock>().Single());
        StudioActivityStatus.Report("test:first","Importazione","Lettura",false);
        StudioActivityStatus.Report("test:second","Simulazione","Calcolo",false);
        // Finishing only the first operation must leave the bar busy ("In corso") and showing the
        // second operation's detail, "Calcolo".
        StudioActivityStatus.Finish("test:first","Conclusa",false);
        if(!status.Text.StartsWith("In corso")||!status.Text.Contains("Calcolo"))
            throw new Exception("Finishing one operation cleared another active operation.");
        StudioActivityStatus.Finish("test:second","Completata",false);
        if(status.Text.StartsWith("In corso"))throw new Exception("Completed work remains busy.");
        // The default of 1 stays in place on every path that never reaches the ok check.
        int returnCode=1;
        window.Loaded+=async(_,_)=>
        {
            var finished=new TaskCompletionSource<string>();
            try
            {
                // The browser profile is kept under the output folder.
                var environment=await CoreWebView2Environment.CreateAsync(userDataFolder:Path.Combine(output,"webview"));
                await browser.EnsureCoreWebView2Async(environment);
                await StudioLocalization.AttachBrowserAsync(browser);
                // Scripts registered this way run on each new document, so the language is set
                // before the page code reads it.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("localStorage.setItem('app_language','it');");
                // TrySetException does nothing if the result has already arrived.
                browser.CoreWebView2.ProcessFailed+=(_,e)=>finished.TrySetException(new Exception("WebView process failed: "+e.ProcessFailedKind));
                browser.CoreWebView2.WebMessageReceived+=async(_,args)=>
                {
                    // A string payload carries the prefixed request protocol, and an object
                    // payload carries the fixture click or the final result.
                    using var json=JsonDocument.Parse(args.WebMessageAsJson);
                    if(json.RootElement.ValueKind==JsonValueKind.String)
                    {
                        var message=json.RootElement.GetString();
                        if(message!.StartsWith("desktop-auth-vault-request:"))
                        {
                            using var vaultRequest=JsonDocument.Parse(message["desktop-auth-vault-request:".Length..]);
                            // Every vault request is answered with ok true and a null error,
                            // echoing its requestId.
                            browser.CoreWebView2.PostWebMessageAsString("desktop-auth-vault-response:"+JsonSerializer.Serialize(new{requestId=vaultRequest.RootElement.GetProperty("requestId").GetString(),ok=true,error=(string?)null}));
                            return;
                        }
                        if(!message!.StartsWith("desktop-project-request:"))return;
                        using var request=JsonDocument.Parse(message["desktop-project-request:".Length..]);
                        var id=request.RootElement.GetProperty("requestId").GetString();
                        var command=request.RootElement.GetProperty("command").GetString();
                        object response;
                        try
                        {
                            var arguments=request.RootElement.GetProperty("arguments");
                            // Only open_project_path for the exact fixture path is accepted. Any
                            // other request becomes an ok false response rather than an unhandled
                            // exception.
                            if(command!="open_project_path"||arguments.GetProperty("projectPath").GetString()!=project)throw new InvalidDataException("Unexpected read-only fixture command: "+command);
                            var opened=await ProjectRenderingLifecycle.OpenAsync(project);
                            // Registers the opened revision with the host, which returns the
                            // viewport, table, link-count and tile URLs handed to the page.
                            var endpoints=host.RegisterRenderingProject(project,opened.Revision);
                            response=new{ok=true,response=new
                            {
                                path=project,databasePath=opened.DatabasePath,projectId=opened.ProjectId,name=opened.Name,revision=opened.Revision,model=opened.Model,
                                projection=new
                                {
                                    ready=true,collections=opened.Projection.CollectionCounts,spatialCollections=opened.Projection.SpatialCollections,
                                    extent=opened.Projection.Extent is null?null:new{minX=opened.Projection.Extent.West,minY=opened.Projection.Extent.South,maxX=opened.Projection.Extent.East,maxY=opened.Projection.Extent.North},
                                    maximumFeaturesPerRequest=opened.Projection.MaximumFeaturesPerRequest,viewportUrl=endpoints.Viewport,tableUrl=endpoints.Table,linkCounts=endpoints.LinkCounts,tilesUrlTemplate=endpoints.Tiles
                                }
                            }};
                        }
                        catch(Exception exception)
                        {
                            response=new{ok=false,error=new{message=exception.Message}};
                        }
                        // Echoing requestId lets the page match this response to its pending
                        // request.
                        browser.CoreWebView2.PostWebMessageAsString("desktop-project-response:"+JsonSerializer.Serialize(new{requestId=id,payload=response}));
                        return;
                    }
                    if(json.RootElement.TryGetProperty("fixtureClick",out var click))
                    {
                        var x=click.GetProperty("x").GetDouble();var y=click.GetProperty("y").GetDouble();
                        // Each click is sent as a DevTools move, press and release at the same
                        // page coordinates. The move uses button "none".
                        foreach(var type in new[]{"mouseMoved","mousePressed","mouseReleased"})
                            await browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",JsonSerializer.Serialize(new{type,x,y,button=type=="mouseMoved"?"none":"left",buttons=1}));
                        return;
                    }
                    // The first message carrying savedOpenRegression wins, and later ones are
                    // ignored by TrySetResult.
                    if(json.RootElement.TryGetProperty("savedOpenRegression",out JsonElement _))finished.TrySetResult(args.WebMessageAsJson);
                };
                // The fixture path is serialized into a JavaScript string literal and placed
                // before Script so the script can read it on load.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.savedFixtureProject="+JsonSerializer.Serialize(project)+";"+Script);
                // Navigation starts only after every handler and injected script is in place, so
                // no early message is missed.
                browser.Source=host.BaseAddress;
                // If no result arrives within five minutes, WaitAsync throws a TimeoutException,
                // which the catch below records.
                var result=await finished.Task.WaitAsync(TimeSpan.FromMinutes(5));
                // The screenshot is taken whether the page reported success or failure.
                using(var png=File.Create(Path.Combine(output,"legend-map.png")))await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,png);
                File.WriteAllText(Path.Combine(output,"result.json"),result);
                using var document=JsonDocument.Parse(result);
                returnCode=document.RootElement.GetProperty("ok").GetBoolean()?0:1;
            }
            catch(Exception exception)
            {
                // On any exception, result.json holds the exception text and returnCode stays 1.
                File.WriteAllText(Path.Combine(output,"result.json"),JsonSerializer.Serialize(new{ok=false,error=exception.ToString()}));
            }
            finally
            {
                // Disposing the browser and calling Shutdown here ends app.Run on every path.
                browser.Dispose();
                app.Shutdown();
            }
        };
        // The content host is disposed after the message loop ends, even if app.Run throws.
        try{app.Run(window);}
        finally{host.DisposeAsync().AsTask().GetAwaiter().GetResult();}
        return returnCode;
    }
}

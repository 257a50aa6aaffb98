/*
 * Runs a hydraulic acceptance test and a native studio UI check. RunAsync creates a scratch
 * project, writes a small two-pipe network, then imports, runs and reads it through
 * HydraulicService.DispatchAsync. It also checks that stale revisions, path-like model ids and
 * out-of-range frames are rejected, and writes the project path to a text file under root.
 * WindowTest opens that project in an off-screen ResultsStudioWindow and drives its embedded page
 * by script. It returns 0 only if every step passes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class HydraulicTests
{
    internal static async Task RunAsync(string root)
    {
        var path = Path.Combine(root, "hydraulic-" + Guid.NewGuid().ToString("N"));
        await BrasaRixProjectStore.CreateAsync(path,"hydraulic-test","Synthetic hydraulic acceptance", HydraulicService.Json(new{layers=Array.Empty<object>(),scenarios=Array.Empty<object>()}));
        var project=await BrasaRixProjectStore.InspectAsync(path);
        var source=Path.Combine(path,"synthetic.inp");
        await File.WriteAllTextAsync(source,"""
[TITLE]
Synthetic hydraulic acceptance - not observed infrastructure
[JUNCTIONS]
J-A 100 1 HOURLY
J-B 95 1 HOURLY
[RESERVOIRS]
SOURCE 140
[PIPES]
MAIN SOURCE J-A 1000 150 100 0 Open
BRANCH J-A J-B 500 100 100 0 Open
[PATTERNS]
HOURLY 1 2 1
[OPTIONS]
UNITS LPS
HEADLOSS H-W
[TIMES]
DURATION 2:00
HYDRAULIC TIMESTEP 1:00
PATTERN TIMESTEP 1:00
[COORDINATES]
SOURCE 12.490 41.900
J-A 12.500 41.900
J-B 12.510 41.905
[END]
""");
        // Every request goes through Payload, so each carries the project id and revision captured
        // by the InspectAsync call above.
        var import=await HydraulicService.DispatchAsync(path,"hydraulic_import",Payload(new{sourcePath=source,name="Synthetic distribution network",sourceCrs="EPSG:4326"}));
        var id=import.GetProperty("modelId").GetString()!;
        await HydraulicService.DispatchAsync(path,"hydraulic_run",Payload(new{modelId=id}));
        var read=await HydraulicService.DispatchAsync(path,"hydraulic_read",Payload(new{modelId=id,frame=1}));
        // Two hourly steps over a two-hour duration give frames 0, 1 and 2. At frame 1 the pattern
        // multiplier is 2, so each junction draws 1×2 and all 4 LPS must pass through MAIN.
        if(read.GetProperty("frames").GetInt32()!=3 || Math.Abs(read.GetProperty("frame").GetProperty("links").GetProperty("MAIN").GetProperty("flow").GetDouble()-4)>0.00001) throw new Exception("Hourly demand was not simulated.");
        // The three nodes are SOURCE, J-A and J-B.
        if(read.GetProperty("network").GetProperty("nodes").GetArrayLength()!=3)throw new Exception("Typed network not preserved.");
        // Copies a valid payload and sets the revision one past the inspected one, so the read
        // should be refused as stale.
        var changed=JsonNode.Parse(Payload(new{modelId=id}).GetRawText())!.AsObject();
        changed["expectedRevision"]=project.Revision+1;
        await Expect(()=>HydraulicService.DispatchAsync(path,"hydraulic_read",HydraulicService.Json(changed)));
        await Expect(()=>HydraulicService.DispatchAsync(path,"hydraulic_read",Payload(new{modelId="../escape"})));
        await Expect(()=>HydraulicService.DispatchAsync(path,"hydraulic_read",Payload(new{modelId=id,frame=99})));
        await File.WriteAllTextAsync(Path.Combine(root,"hydraulic-test-project.txt"),path);
        Console.WriteLine("Hydraulic acceptance passed: typed import, hourly EPANET, persistence, stale revision and traversal rejection. "+path);

        // Captures project from the enclosing method and stamps its identity and revision onto any
        // anonymous object before handing it to HydraulicService.Json.
        JsonElement Payload(object value)
        {
            var node=JsonSerializer.SerializeToNode(value)!.AsObject();
            node["expectedProjectId"]=project.ProjectId;
            node["expectedRevision"]=project.Revision;
            return HydraulicService.Json(node);
        }
    }

    internal static int WindowTest(string project, string browserRoot)
    {
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps the application alive when the window closes, so only the
        // finally block ends it. The code stays 1 unless the last step is reached.
        var app=new System.Windows.Application{ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown};int code=1;
        app.Startup+=async(_,_)=>{ResultsStudioWindow? window=null;
            try{StudioLocalization.SetLanguage("it",false);var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,Path.Combine(Path.GetTempPath(),"BrasaRixHydraulicUI",Guid.NewGuid().ToString("N")));
                // A large negative position and the taskbar flags keep the window off screen and
                // unfocused.
                window=new ResultsStudioWindow(project,host.BaseAddress,environment,_ => {},null,false,false,false,true,false,"static"){Left=-20000,Top=-20000,WindowStartupLocation=System.Windows.WindowStartupLocation.Manual,ShowInTaskbar=false,ShowActivated=false};
                // Reads the window's private browser field by reflection so the page can be
                // scripted directly.
                var browser=(Microsoft.Web.WebView2.Wpf.WebView2)typeof(ResultsStudioWindow).GetField("browser",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                var embedded=new Embedded{browser=browser};
                window.Show();await embedded.Wait("document.querySelector('#hydraulic-elements')?.options.length===5 && document.querySelector('#hydraulic-runs')?.options.length>0");
                if(window.Title!="Hydraulic")throw new InvalidOperationException("Hydraulic identity was not applied.");
                await embedded.Wait("document.title==='Hydraulic' && document.querySelector('#hydraulic-open-flood')!==null");
                // ExecuteScriptAsync returns JSON, so a number comes back as its digits and
                // int.Parse can read it.
                var runCount=await browser.ExecuteScriptAsync("document.querySelector('#hydraulic-runs').options.length");
                await browser.ExecuteScriptAsync("document.querySelector('#hydraulic-calculate').click()");
                await embedded.Wait("document.querySelector('#hydraulic-runs').options.length==="+(int.Parse(runCount)+1));
                // Assigning value from script does not fire change, so the event is dispatched by
                // hand.
                await browser.ExecuteScriptAsync("document.querySelector('#hydraulic-time').value='1';document.querySelector('#hydraulic-time').dispatchEvent(new Event('change'));");
                await embedded.Wait("document.querySelector('#hydraulic-module').textContent.includes('1.00 h')");
                await browser.ExecuteScriptAsync("document.querySelector('#hydraulic-elements').value='nodes:J-A';document.querySelector('#hydraulic-elements').dispatchEvent(new Event('change'));");
                // Expects the Italian label because the language was set to it.
                await embedded.Wait("document.querySelector('#hydraulic-detail').textContent.includes('Pressione')");
                using var image=File.Create(Path.Combine(project,"hydraulic-native.png"));
                await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,image);
                code=0;Console.WriteLine("Native Hydraulic Studio: saved model, shared map, time selection and computed node inspection passed.");
            }catch(Exception exception){Console.Error.WriteLine(exception);}
            finally{window?.Close();app.Shutdown();}
        };
        // Run blocks until app.Shutdown in the finally block; the content host is disposed only
        // after that.
        app.Run();host.DisposeAsync().AsTask().GetAwaiter().GetResult();return code;
    }

    private sealed class Embedded
    {
        public required Microsoft.Web.WebView2.Wpf.WebView2 browser;
        /// <summary>
        /// Polls every 100 ms for up to 35 seconds until the expression evaluates to JSON true. On
        /// timeout the exception carries the page text, or a note if the browser core never loaded.
        /// </summary>
        public async Task Wait(string expression)
        {
            var end=DateTime.UtcNow.AddSeconds(35);
            while(browser.CoreWebView2==null || await browser.ExecuteScriptAsync(expression)!="true")
            {
                if(DateTime.UtcNow>end)throw new TimeoutException(browser.CoreWebView2==null?"Browser unavailable":await browser.ExecuteScriptAsync("document.body.innerText"));
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Succeeds only when run throws InvalidOperationException or InvalidDataException. Other
    /// exceptions propagate, and normal completion counts as a failure.
    /// </summary>
    internal static async Task Expect(Func<Task> run)
    {
        try{await run();}catch(Exception exception) when(exception is InvalidOperationException or InvalidDataException){return;}
        throw new Exception("Invalid hydraulic operation accepted.");
    }
}

/*
 * Runs the page's OSM importer end to end in an offscreen WPF WebView2 window against a cached
 * extract fixture, and writes timings, memory samples and results into a fresh output directory.
 * Run hashes selected scripts and starts the local content host. When the window loads, it creates
 * a WebView2 environment, injects configuration globals and Script, and navigates to the host. The
 * injected script reports progress with postMessage, and the first flagged message carrying an ok
 * field completes the run. With an area file, prefixed string messages are routed to native
 * command handlers limited to an isolated project. A zoning result file also enables demand
 * computation and checks on the saved project.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// The exit code is 0 only when the page reports ok true, any saved-project check passes and native
/// cleanup succeeds.
/// </summary>
internal static class OsmWebViewRegressionTests
{
    /// <summary>
    /// On page load this polls up to 600 times at 100 ms for the importer functions, then fetches
    /// the settings and the fixture. It wraps the road and demand builders so heap samples bracket
    /// them. It imports into an empty map and throws unless the node, link, demand feature and
    /// building counts and the single quarantined relation match fixed values. Zoning input is
    /// staged only when osmRegressionProject is set, and the regression_input_staged error is
    /// swallowed. Any failure is caught and emitted as ok:false with its stack.
    /// </summary>
    private const string Script = """
window.addEventListener('load', async () => {
  const started = performance.now();
  const emit = value => chrome.webview.postMessage({osmWebViewRegression:true,seconds:(performance.now()-started)/1000,...value});
  const sample = phase => emit({phase,heap:performance.memory ? {used:performance.memory.usedJSHeapSize,total:performance.memory.totalJSHeapSize,limit:performance.memory.jsHeapSizeLimit}:null});
  try {
    for(let attempt=0;typeof prepareRegionalOsmImport!=='function'||typeof importTransportNetworkData!=='function';attempt++) {
      if(attempt>=600)throw new Error('Production OSM importer did not load');
      await new Promise(resolve=>setTimeout(resolve,100));
    }
    const settings=await(await fetch('/TransportModel/Configuration/settings.json')).json();
    sample('before-read');
    // Keep this caller-owned reference alive through the complete import.
    const response=await fetch(window.osmRegressionFixtureUrl,{cache:'no-store'});
    if(!response.ok)throw new Error('Native cached extract route failed: '+response.status);
    const inputData=await response.json();
    const rawCounts={nodes:inputData.nodes.length,ways:inputData.ways.length,relations:inputData.relations.length};
    sample('parsed');
    const prepared=await prepareRegionalOsmImport(inputData);
    sample('converted');
    emit({phase:'conversion-stats',conversionStats:prepared.conversionStats||null});
    const originalRoad=window.buildOSMRoadNetwork;
    window.buildOSMRoadNetwork=async(...args)=>{sample('roads-start');const result=await originalRoad(...args);sample('roads-complete');return result;};
    const originalDemand=window.getDemandFromOSM;
    window.getDemandFromOSM=(...args)=>{sample('demand-start');const result=originalDemand(...args);sample('demand-complete');return result;};
    const map={file:{nodes:[],links:[],zones:[],ltyps:{},infos:{params:{import_network:{road_types:settings.procedure_parameters.import_network.road_types},
      osm_demand:{...getSelectedOsmDemandSettings(),zoning_target_zones:1000,zoning_coarse_zones:250}}}}};
    const success=await importTransportNetworkData(map,false,{options:{},checks:{road:true,demand:true},prepared,persist:false,deferRefresh:true});
    if(!success)throw new Error('Production import returned false');
    const model=map.file;
    const counts={nodes:model.nodes.length,links:model.links.length,demandFeatures:model.osm_demand_features.length,buildings:model.buildings.length};
    if(counts.nodes!==177247||counts.links!==323555||counts.demandFeatures!==234917||counts.buildings!==191373)
      throw new Error('Unexpected Firenze output: '+JSON.stringify(counts));
    const quarantine=model.infos.osm_geometry_diagnostics;
    if(quarantine?.quarantinedFeatures!==1||quarantine.quarantined[0].id!=='relation/4875182')throw new Error('Quarantine changed');
    if(window.osmRegressionProject) {
      const area=await(await fetch('/__regression_area.json')).json();
      if(area.municipalities.features.length!==41)throw new Error('Expected all 41 Firenze municipalities');
      map.brasaRixNativeProject={projectPath:window.osmRegressionProject,revision:1};
      map.brasaRixProject={id:'webview-zoning-input'};
      const run={throwIfCancelled(){},record(message){emit({phase:'zoning-progress',message});},controller:new AbortController()};
      const originalSubmission=window.submitSelectedOsmZoningInput;
      let submittedCounts;
      window.submitSelectedOsmZoningInput=(projectPath,runId,input,...args)=>{
        submittedCounts={municipalities:input.municipalities.features.length,buildings:input.buildings.length,cells:input.cells.features.length,
          separators:input.separators.features.length,nodes:input.nodes.length,links:input.links.length};
        sample('zoning-input-ready');emit({phase:'zoning-input-counts',...submittedCounts});
        return originalSubmission(projectPath,runId,input,...args);
      };
      sample('zoning-prepare-start');
      try { await buildSelectedOsmZoning(map,{poly:area.boundary},area.municipalities,prepared.zoningSeparators,
          {...getSelectedOsmDemandSettings(),zoning_target_zones:1000,zoning_coarse_zones:250},run);
        if(!window.osmRegressionFullDemand)throw new Error('Regression unexpectedly ran full zoning worker');
      } catch(error) { if(!String(error.message).includes('regression_input_staged'))throw error; }
      if(!submittedCounts)throw new Error('No actual zoning input submitted');
      emit({phase:'zoning-input-staged',...submittedCounts});
      if(window.osmRegressionFullDemand) {
        if(model.zones.length!==1000)throw new Error('Saved zoning result did not produce 1000 zones');
        getPopupProcedureExecution().active=run;
        // View-only refresh is omitted; all model/demand/worker/persistence logic stays production.
        window.updateGisFile=()=>sample('model-view-refresh');
        installBrasaRixNativeMatrices(map,{rememberProject(){}});
        sample('demand-models-start');
        const demanded=await runOsmFirstDemandModels(map,model.infos.params.osm_demand,{persist:false,useCurrentModel:true});
        if(!demanded)throw new Error('Full production demand computation failed');
        sample('demand-models-complete');
        const saved=await saveBrasaRixNativeProjectInChunks(map.brasaRixNativeProject,model);
        if(saved.revision!==2)throw new Error('Full model was not durably saved at revision2');
        emit({phase:'full-model-saved',revision:saved.revision,nodes:model.nodes.length,links:model.links.length,zones:model.zones.length,matrixLayers:Object.keys(model.odmxs||{}).length});
        getPopupProcedureExecution().active=null;
      }
    }
    sample('complete');
    emit({ok:true,rawCounts,...counts,quarantine,responseBodyUsed:response.bodyUsed,callerRawArraysRetained:Object.hasOwn(inputData,'nodes'),preparedRawRetained:Object.hasOwn(prepared,'inputData')});
  }catch(error){emit({ok:false,error:String(error.stack||error)});}
});
""";

    /// <summary>
    /// Blocks in app.Run until the test shuts the application down, so it must be called on an STA
    /// thread with no other WPF Application running. A non-null area enables zoning staging, and a
    /// non-null zoningResult also enables full demand, native commands and persistence.
    /// </summary>
    internal static int Run(string root, string fixture, string output,
                            string? area = null, string? zoningResult = null)
    {
        // Full paths make the later string comparisons hold: the fixture layout check and the
        // projectPath equality test on each bridge request.
        root = Path.GetFullPath(root);
        fixture = Path.GetFullPath(fixture);
        output = Path.GetFullPath(output);
        if (!File.Exists(fixture)) throw new FileNotFoundException("Cached OSM fixture missing", fixture);
        // An existing non-empty directory is refused because several logs are appended line by
        // line and would otherwise mix with an earlier run.
        if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any())
            throw new IOException("Regression output must be a fresh directory: " + output);
        Directory.CreateDirectory(output);
        var testProject = Path.Combine(output, "isolated-project");
        if (area is not null)
        {
            // The isolated project has an empty item list, and every bridge request naming a
            // projectPath must name exactly this path.
            BrasaRixProjectStore.CreateAsync(testProject, "webview-zoning-input",
                "Isolated zoning input regression", JsonSerializer.SerializeToElement(new{items=Array.Empty<object>()})).GetAwaiter().GetResult();
        }
        var started = Stopwatch.StartNew();
        // The full demand and save path gets 1800 seconds instead of 600.
        int timeoutSeconds = zoningResult is null ? 600 : 1800;
        // Maps each script's relative path to the hex SHA-256 of its contents, so inputs.json
        // identifies the code that was exercised; a missing file throws before any browser starts.
        var repositoryFiles = new Dictionary<string, string>();
        foreach (string relative in new[]{"TransportModel/ImportOSM.js",
            "TransportModel/BrasaRix/BrasaRixStart.js",
            "GIS/DataSources/OSM.js",
            "Utilities/Workers/ProcedureWorker.js" })
        {
            using var stream = File.OpenRead(Path.Combine(root, relative));
            repositoryFiles[relative] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        // Written before the browser starts, so the inputs are on disk even if the run later fails
        // or times out.
        File.WriteAllText(Path.Combine(output, "inputs.json"),
            JsonSerializer.Serialize(new{repository=root,fixture,fixtureBytes=new FileInfo(fixture).Length,
                repositoryFiles,didCreateWebView2=true,timeoutSeconds,processId=Environment.ProcessId}, new JsonSerializerOptions{WriteIndented=true}));
        // The host is disposed in the finally after app.Run, whether the window handler succeeded
        // or not.
        var host = EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
        var app = new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        var browser = new WebView2();
        // Placed far off screen and kept out of the taskbar; app.Run still shows it, which raises
        // Loaded and starts the test.
        var window = new Window{Width=900,Height=650,ShowInTaskbar=false,ShowActivated=false,Left=-20000,Top=-20000,Content=browser};
        int exitCode = 1;
        // The whole test runs in this async handler, and app.Shutdown in its finally is what makes
        // app.Run return.
        window.Loaded += async (_, _) =>
        {
          var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
          var completion=new TaskCompletionSource<string>();
          var projectPersistence=new OsmWebViewProjectPersistence(testProject,output);
          // Per command it holds the request count, the largest request in UTF-8 bytes, the total
          // milliseconds and the slowest milliseconds.
          var commandStats=new Dictionary<string,(long Count,long Bytes,double Total,double Max)>();
          // Streams handed to the browser for the area file are collected here and disposed only
          // after the browser itself.
          var areaStreams=new List<Stream>();
          long maxMessageBytes=0;
          int stagingMessages=0;
          // Appends one JSON object per line to the named file under output.
          void Record(string name,object value)=>File.AppendAllText(Path.Combine(output,name),JsonSerializer.Serialize(value)+"\n");
          void SaveCommandStats()=>File.WriteAllText(Path.Combine(output,"bridge-command-stats.json"),
            JsonSerializer.Serialize(commandStats.ToDictionary(p=>p.Key,p=>new{count=p.Value.Count,maxBytes=p.Value.Bytes,totalMs=p.Value.Total,maxMs=p.Value.Max})));
          try
          {
            // A profile folder inside output keeps cache and storage from other runs out of the
            // test.
            var environment=await CoreWebView2Environment.CreateAsync(userDataFolder:Path.Combine(output,"webview"));
            await browser.EnsureCoreWebView2Async(environment);
            NativeBaseModelNumericsService.ConfigureBrowserVersion(environment.BrowserVersionString);
            Record("events.jsonl",new{phase="browser-ready",seconds=started.Elapsed.TotalSeconds,browserVersion=environment.BrowserVersionString});
            // A crashed browser process completes the run as a failure; TrySetResult lets
            // whichever outcome arrives first win.
            browser.CoreWebView2.ProcessFailed+=(_,e)=>{var result=new{osmWebViewRegression=true,ok=false,error="process-failed",kind=e.ProcessFailedKind.ToString(),reason=e.Reason.ToString(),exitCode=e.ExitCode,seconds=started.Elapsed.TotalSeconds};Record("events.jsonl",result);completion.TrySetResult(JsonSerializer.Serialize(result));};
            // String messages are bridge requests from the page, and object messages are reports
            // from Script.
            browser.CoreWebView2.WebMessageReceived+=async(_,e)=>{using var message=JsonDocument.Parse(e.WebMessageAsJson);
              if(message.RootElement.ValueKind==JsonValueKind.String)
              {
                  string raw=message.RootElement.GetString()!;
                  // Without an area, bridge requests get no response at all.
                  if(area is null||!raw.StartsWith("desktop-project-request:",StringComparison.Ordinal))return;
                  string? requestId=null;
                  string? measuredCommand=null;
                  var dispatchWatch=Stopwatch.StartNew();
                  object result;
                  try
                  {
                      // Both counters cover every bridge request, not just staging commands, and
                      // feed the staging summary and the 250-message stats snapshots.
                      maxMessageBytes=Math.Max(maxMessageBytes,System.Text.Encoding.UTF8.GetByteCount(raw));
                      stagingMessages++;
                      using var request=JsonDocument.Parse(raw["desktop-project-request:".Length..]);
                      requestId=request.RootElement.GetProperty("requestId").GetString();
                      string command=request.RootElement.GetProperty("command").GetString()!;
                      measuredCommand=command;
                      var args=request.RootElement.GetProperty("arguments");
                      // Requests without a projectPath argument pass this check; any other path is
                      // rejected as an error response.
                      if(args.TryGetProperty("projectPath",out var p)&&p.GetString()!=testProject)
                          throw new InvalidDataException("Regression request escaped its isolated project.");
                      var measured=commandStats.GetValueOrDefault(command);
                      // Count and size are updated before dispatch and timing after it. For
                      // example, requests of 5000 then 3000 bytes leave Count 2 and Bytes 5000.
                      commandStats[command]=(measured.Count+1,Math.Max(measured.Bytes,System.Text.Encoding.UTF8.GetByteCount(raw)),measured.Total,measured.Max);
                      if(command is "build_automatic_zoning")
                      {
                          string runId=args.GetProperty("runId").GetString()!;
                          // Zoning input must arrive through the token-based staging commands and
                          // be consumed into reports/zoning-input.json.
                          if(args.TryGetProperty("input",out JsonElement _))
                              throw new InvalidDataException("Regression sent a monolithic zoning input.");
                          string target=Path.Combine(testProject,"reports","zoning-input.json");
                          await AutomaticZoningInputStaging.ConsumeAsync(testProject,runId,
                              args.GetProperty("inputToken").GetString(),target);
                          // Without a zoning result file, the worker call fails with
                          // regression_input_staged, which Script expects and swallows once the
                          // input is staged.
                          if(zoningResult is null)
                              result=new{ok=false,errors=new{message="regression_input_staged"}};
                          else
                          {
                              using var zoning=JsonDocument.Parse(await File.ReadAllTextAsync(zoningResult));
                              // Clone keeps the result usable after the JsonDocument is disposed
                              // at the end of this block.
                              result=zoning.RootElement.Clone();
                          }
                          Record("staging-summary.jsonl",new{maxMessageBytes,messages=stagingMessages,path=target,bytes=new FileInfo(target).Length});
                      }
                      else if(AutomaticZoningInputStaging.Handles(command))
                      {
                          result=await AutomaticZoningInputStaging.DispatchAsync(command,args);
                          if(command is "complete_automatic_zoning_input")
                              Record("staging-completion.jsonl",result);
                      }
                      else if(zoningResult is not null&&NativeBaseModelNumericsService.Handles(command))
                          result=await NativeBaseModelNumericsService.DispatchAsync(command,args);
                      else if(zoningResult is not null&&MatrixNativeCommands.Handles(command))
                          result=await Task.Run(()=>MatrixNativeCommands.DispatchAsync(command,args));
                      else if(zoningResult is not null&&projectPersistence.Handles(command))
                          result=await projectPersistence.DispatchAsync(command,args);
                      else throw new InvalidDataException("Unexpected test bridge command: "+command);
                  }
                  catch(Exception exception)
                  {
                      // Every failure still produces a response, so the page's pending request
                      // settles instead of waiting until the timeout.
                      result=new{ok=false,errors=new{message=exception.Message}};
                  }
                  // Requests that fail before their command is counted, such as malformed JSON or
                  // an escaped projectPath, add no timing.
                  if(measuredCommand is not null&&commandStats.TryGetValue(measuredCommand,out var stats))
                  {
                      double elapsed=dispatchWatch.Elapsed.TotalMilliseconds;
                      commandStats[measuredCommand]=(stats.Count,stats.Bytes,stats.Total+elapsed,Math.Max(stats.Max,elapsed));
                      // Snapshots are written when the running request count reaches a multiple of
                      // 250, so long runs leave partial stats behind a crash.
                      if(stagingMessages%250==0)SaveCommandStats();
                  }
                  // The result is nested under ok next to the echoed requestId, which is null if
                  // parsing failed before the id was read.
                  browser.CoreWebView2.PostWebMessageAsString("desktop-project-response:"+JsonSerializer.Serialize(new{requestId,ok=result}));
                  return;
              }
              if(!message.RootElement.TryGetProperty("osmWebViewRegression",out JsonElement _))return;
              File.AppendAllText(Path.Combine(output,"events.jsonl"),e.WebMessageAsJson+"\n");
              // Progress messages are only logged; a message with an ok field ends the run, and
              // later ones are still logged but ignored by TrySetResult.
              if(message.RootElement.TryGetProperty("ok",out JsonElement _))completion.TrySetResult(e.WebMessageAsJson); };
            browser.CoreWebView2.WebResourceResponseReceived+=(_,e)=>{if(e.Response.StatusCode>=400)Record("events.jsonl",new{phase="http-error",uri=e.Request.Uri,status=e.Response.StatusCode});};
            string script=Script;
            // The project root is two folders above the fixture's folder, so
            // P/cache/regional-pbf/study-area-osm.json gives P, and the check rejects any fixture
            // not at exactly that place.
            string extractRoot=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fixture)!,"..",".."));
            if(Path.GetFullPath(Path.Combine(extractRoot,"cache","regional-pbf","study-area-osm.json"))!=fixture)
              throw new InvalidDataException("Use a project's cached regional-pbf/study-area-osm.json fixture.");
            // The extract is fetched through the host's route with the project path in the query,
            // so the native route is exercised as well.
            string extractUrl="/brasarix/regional-pbf-extract?projectPath="+Uri.EscapeDataString(extractRoot);
            // Scripts added this way run at document creation, before page scripts, so these
            // globals exist when Script's load handler reads them.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.osmRegressionFixtureUrl="+JsonSerializer.Serialize(extractUrl)+";");
            if(area is not null)
            {
                // Requests for this exact URL are answered from the area file, opened fresh for
                // each request.
                string areaUrl=new Uri(host.BaseAddress,"__regression_area.json").AbsoluteUri;
                browser.CoreWebView2.AddWebResourceRequestedFilter(areaUrl,CoreWebView2WebResourceContext.All);
                browser.CoreWebView2.WebResourceRequested+=(_,e)=>{
                    if(e.Request.Uri!=areaUrl)return;
                    var stream=File.OpenRead(area);
                    areaStreams.Add(stream);
                    e.Response=environment.CreateWebResourceResponse(stream,200,"OK","Content-Type: application/json\r\nCache-Control: no-store");
                };
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.osmRegressionProject="+JsonSerializer.Serialize(testProject)+";");
                if(zoningResult is not null)
                    await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.osmRegressionFullDemand=true;");
            }
            // Each second it records private memory and working set for every WebView2 process.
            // Processes that exit between listing and lookup are dropped, and any other failure is
            // logged as sample-error.
            timer.Tick+=(_,_)=>{try{var infos=environment.GetProcessInfos().Select(info=>{try{using var process=Process.GetProcessById(info.ProcessId);return new{info.ProcessId,Kind=info.Kind.ToString(),process.PrivateMemorySize64,process.WorkingSet64};}catch{return null;}}).Where(info=>info is not null).ToArray();Record("process-memory.jsonl",new{seconds=started.Elapsed.TotalSeconds,processes=infos});}catch(Exception exception){Record("events.jsonl",new{phase="sample-error",error=exception.Message});}};
            timer.Start();
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            // Navigation starts only after every handler and script is registered, so no early
            // message or request is missed.
            browser.Source=host.BaseAddress;
            // WaitAsync throws TimeoutException on expiry, which the catch below turns into a
            // failed result.json.
            string result=await completion.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds));
            File.WriteAllText(Path.Combine(output,"result.json"),result);
            Console.WriteLine(result);
            using var document=JsonDocument.Parse(result);
            exitCode=document.RootElement.GetProperty("ok").GetBoolean() ? 0 : 1;
            // If this verification throws, the catch overwrites result.json with the failure and
            // the exit code stays 1.
            if(zoningResult is not null&&exitCode==0)
                await projectPersistence.VerifySavedAsync();
          }
          catch(Exception exception)
          {
            exitCode=1;
            string result=JsonSerializer.Serialize(new{osmWebViewRegression=true,ok=false,error=exception.ToString(),seconds=started.Elapsed.TotalSeconds});
            File.WriteAllText(Path.Combine(output,"result.json"),result);
            Console.Error.WriteLine(result);
          }
          finally
          {
            // Stats are saved and native work aborted even after failures; a cleanup error turns
            // an otherwise passing run into exit code 1.
            SaveCommandStats();
            try { await NativeBaseModelNumericsService.AbortAllAsync(); }
            catch(Exception exception) { exitCode=1;Record("native-cleanup-error.jsonl",new{error=exception.ToString()}); }
            await projectPersistence.DisposeAsync();timer.Stop();browser.Dispose();foreach(var stream in areaStreams)stream.Dispose();app.Shutdown();
          }
        };
        // If Run throws, the host is still disposed and the exception propagates instead of
        // returning a code.
        try { app.Run(window); }
        finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        return exitCode;
    }
}

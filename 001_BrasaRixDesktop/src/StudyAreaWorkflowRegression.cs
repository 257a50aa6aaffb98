/*
 * Runs an end-to-end regression of the guided study-area workflow in an off-screen WPF window
 * hosting WebView2, then proves the saved project survives reopening. Run validates a JSON request
 * and records identity evidence. It then runs FullScript in a browser whose desktop-project
 * requests are served by one Bridge, optionally polls automatic assignments, and spawns a separate
 * process whose evidence has the fields VerifyColdAsync writes. Last, it reopens the project in a
 * fresh browser profile with FreshScript. Each later phase compares a CaptureSavedModelAsync
 * snapshot with the reference taken after the job, so any change to the saved model fails the run.
 * Evidence accumulates in an output directory that must start empty.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// All members are static. The per-run state is the Bridge instance created inside Run's Loaded
/// handler and the evidence files in the output directory.
/// </summary>
internal static class StudyAreaWorkflowRegression
{
    /// <summary>
    /// Registered to run on every document creation, so it attaches a load listener before the
    /// production page's own scripts run. It polls every 100 ms, 1201 times or about 120 seconds,
    /// until the Home view and executeBrasaRixAgentCommand exist. It then starts the guided job
    /// with the request's guidedRequest and polls the job every 2 seconds, posting each state. Only
    /// the final message carries an ok property, and ok is true only when status is completed and
    /// persisted is exactly true. BrowserPhase resolves on that ok-bearing message.
    /// </summary>
    private const string FullScript =
        "window.addEventListener('load', async()=>{\r\n" +
        "  const emit=value=>chrome.webview.postMessage({studyAreaRegression:true,...value});\r\n" +
        "  try {\r\n" +
        "    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home||typeof executeBrasaRixAgentCommand!=='function';i++) {\r\n" +
        "      if(i>1200)throw new Error('Production Home/agent runtime did not load');\r\n" +
        "      await new Promise(r=>setTimeout(r,100));\r\n" +
        "    }\r\n" +
        "    const started=await executeBrasaRixAgentCommand('start_study_area_model',studyAreaRegressionParameters.guided);\r\n" +
        "    if(!started?.ok||!started.job?.id)throw new Error(JSON.stringify(started));\r\n" +
        "    emit({phase:'job-started',nativeJobResult:started});\r\n" +
        "    while(true) {\r\n" +
        "      const state=await executeBrasaRixAgentCommand('get_study_area_job',{jobId:started.job.id});\r\n" +
        "      emit({phase:'job-progress',nativeJobResult:state});\r\n" +
        "      if(!state?.ok)throw new Error(JSON.stringify(state));\r\n" +
        "      if(state.job.status!=='running') {\r\n" +
        "        emit({ok:state.job.status==='completed'&&state.job.persisted===true,nativeJobResult:state,\r\n" +
        "          heap:performance.memory?.usedJSHeapSize});break;\r\n" +
        "      }\r\n" +
        "      await new Promise(r=>setTimeout(r,2000));\r\n" +
        "    }\r\n" +
        "  } catch(error) {emit({ok:false,error:error.stack||String(error)});}\r\n" +
        "});";

    /// <summary>
    /// Opens the saved project in the production Home and checks it against natively captured
    /// expectations. Alert and console errors are collected for diagnostics. It checks revision and
    /// tiles, shows the Network page until the map has a size (100 tries of 100 ms), then waits up
    /// to 60 s for every selected tile to load with content and requires link geometry. Road layers
    /// are summed per link type, and road plus reference totals must equal the link count. Each
    /// matrix layer gets a window min(2, zoneCount) wide, for example 2×2 = 4 cells, and every cell
    /// is checked for coordinates, duplicates and value rules.
    /// </summary>
    private const string FreshScript =
        "window.addEventListener('load', async()=>{\r\n" +
        "  const emit=value=>chrome.webview.postMessage({studyAreaRegression:true,...value});\r\n" +
        "  try {\r\n" +
        "    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++) {\r\n" +
        "      if(i>1200)throw new Error('Production Home did not load');\r\n" +
        "      await new Promise(r=>setTimeout(r,100));\r\n" +
        "    }\r\n" +
        "    const expected=studyAreaRegressionParameters;\r\n" +
        "    const openingErrors=[];\r\n" +
        "    const alertError=showAlertError;\r\n" +
        "    showAlertError=(...args)=>{openingErrors.push(args.map(value=>String(value)));return alertError(...args);};\r\n" +
        "    const consoleError=console.error;\r\n" +
        "    console.error=(...args)=>{openingErrors.push(args.map(value=>value?.stack??String(value)));return consoleError.apply(console,args);};\r\n" +
        "    const workspace=await enterBrasaRixWorkspace(app.temp.brasaRixHome.home,{openLocalProject:true,\r\n" +
        "      localProject:{nativeStore:true,location:expected.projectPath}});\r\n" +
        "    const map=workspace?.map,native=map?.brasaRixNativeProject,counts=native?.renderingProjection?.collectionCounts;\r\n" +
        "    if(native?.revision!==expected.revision||!map.brasaRixTiles)\r\n" +
        "      throw new Error('Cold browser lacks revision or prepared tiles: '+JSON.stringify({openingErrors,revision:native?.revision,expected:expected.revision,workspace:!!workspace}));\r\n" +
        "    await brasaRixProjectLab.ready;\r\n" +
        "    brasaRixWorkspacePages.show('network');\r\n" +
        "    await new Promise(requestAnimationFrame);\r\n" +
        "    for(let i=0;!map.obj?.getContainer?.()?.clientWidth||!map.obj?.getContainer?.()?.clientHeight;i++) {\r\n" +
        "      if(i>=100)throw new Error('The normal Network page did not become visible');\r\n" +
        "      if(i%10===0)brasaRixWorkspacePages.show('network');\r\n" +
        "      await new Promise(r=>setTimeout(r,100));\r\n" +
        "    }\r\n" +
        "    for(const [name,count]of Object.entries(expected.counts))if(counts?.[name]!==count)throw new Error('Cold browser count mismatch: '+name);\r\n" +
        "    const tiles=map.brasaRixTiles;\r\n" +
        "    // deck.gl may clone/finalize the initially constructed layer. Use its\r\n" +
        "    // production viewport callback and selected tile inventory, not that\r\n" +
        "    // original layer instance's isLoaded flag.\r\n" +
        "    const firstPresentation=await tiles.firstPresentation;\r\n" +
        "    if(!firstPresentation.ok)throw new Error('Prepared tile presentation failed');\r\n" +
        "    const viewportReady=()=>tiles.selectedTiles.length>0&&tiles.selectedTiles.every(tile=>tile.isLoaded&&!tile.error&&tile.content);\r\n" +
        "    const tileState=()=>{\r\n" +
        "      const selected=tiles.selectedTiles??[];\r\n" +
        "      const zoom=getBrasaRixMapZoom(map);\r\n" +
        "      const rows=selected.slice(0,128).map(tile=>({id:tile.id,index:tile.index,\r\n" +
        "        loaded:tile.isLoaded,loading:tile.isLoading,selected:tile.isSelected,visible:tile.isVisible,\r\n" +
        "        hasContent:!!tile.content,contentBytes:tile.content?.byteLength,\r\n" +
        "        error:tile.error?String(tile.error):null}));\r\n" +
        "      return {viewportReady:viewportReady(),zoom,\r\n" +
        "        bounds:map.obj?.getBounds?.()?.toArray?.(),center:map.obj?.getCenter?.(),\r\n" +
        "        mapLoaded:map.obj?.loaded?.(),mapMoving:map.obj?.isMoving?.(),\r\n" +
        "        mapSize:{width:map.obj?.getContainer?.()?.clientWidth,height:map.obj?.getContainer?.()?.clientHeight},\r\n" +
        "        overviewLoaded:tiles.overview.size,overviewExpected:tiles.manifest.overviewTiles.length,\r\n" +
        "        overviewZoom:tiles.manifest.overviewZoom,maximumZoom:tiles.manifest.maximumZoom,\r\n" +
        "        selectedCount:selected.length,selectedZooms:[...new Set(selected.map(tile=>tile.index.z))],\r\n" +
        "        pendingCount:selected.filter(tile=>!tile.isLoaded||!tile.content).length,selected:rows,\r\n" +
        "        selectedTruncated:selected.length>rows.length,loadedCount:tiles.loadedTiles.size,\r\n" +
        "        deckLayerLoaded:tiles.networkLayer?.isLoaded,disposed:tiles.disposed,lastTiming:tiles.lastTiming,\r\n" +
        "        recentRequests:tiles.timings.slice(-24),heap:performance.memory?.usedJSHeapSize};\r\n" +
        "    };\r\n" +
        "    for(let i=0;!viewportReady();i++) {\r\n" +
        "      if(i%100===0)emit({phase:'prepared-tile-wait',elapsedSeconds:i/10,tileState:tileState()});\r\n" +
        "      if(i>=600){emit({phase:'prepared-tile-timeout',tileState:tileState()});throw new Error('Prepared tile viewport did not settle');}\r\n" +
        "      await new Promise(r=>setTimeout(r,100));\r\n" +
        "    }\r\n" +
        "    emit({phase:'prepared-tile-ready',tileState:tileState()});\r\n" +
        "    if(!tiles.selectedTiles.some(tile=>tile.content?.groups?.some(group=>group.collection==='links' &&\r\n" +
        "      group.data.pathSets?.some(set=>set.data.length>0&&set.data.attributes.getPath.value.length>0))))\r\n" +
        "      throw new Error('The settled map contains no prepared road geometry.');\r\n" +
        "    const status=await executeBrasaRixAgentCommand('get_status',{});\r\n" +
        "    let inventory=await executeBrasaRixAgentCommand('list_layers',{});\r\n" +
        "    emit({phase:'initial-layer-inventory',semanticStatus:status,semanticLayers:inventory});\r\n" +
        "    if(expected.diagnosticEnableZones===true) {\r\n" +
        "      const changed=await executeBrasaRixAgentCommand('set_layer_visibility',{layerId:'zones_shapes',visible:true});\r\n" +
        "      emit({phase:'diagnostic-zone-visibility',diagnosticOnly:true,visibilityResult:changed});\r\n" +
        "      if(!changed.ok||changed.warnings?.length)throw new Error('Diagnostic zone visibility/refresh failed');\r\n" +
        "      inventory=await executeBrasaRixAgentCommand('list_layers',{});\r\n" +
        "    }\r\n" +
        "    if(!status.ok||status.projectState!=='workspace'||status.rendering?.mode!=='prepared-tiles'||!inventory.ok)\r\n" +
        "      throw new Error('Semantic workspace/layer status is incomplete');\r\n" +
        "    const truncated=map.brasaRixViewportProjection?.truncatedCollections??[];\r\n" +
        "    if(truncated.length)throw new Error('Cold rendering projection is truncated: '+truncated.join(','));\r\n" +
        "    const requireLayer=(id,total)=>{\r\n" +
        "      const layer=inventory.layers.find(x=>x.id===id);\r\n" +
        "      const visible=expected.visibility?.[id]??true;\r\n" +
        "      if(!layer||layer.visible!==visible||layer.featureCount!==total)throw new Error('Missing/incomplete layer or changed saved visibility: '+id);\r\n" +
        "    };\r\n" +
        "    requireLayer('nodes',expected.counts.nodes);\r\n" +
        "    requireLayer('zones_shapes',expected.counts.zones);\r\n" +
        "      const referenceTypes=new Set(['automatic_rail_reference','automatic_rail_reference_metro',\r\n" +
        "        'automatic_rail_reference_tram','automatic_bus_road_reference']);\r\n" +
        "      const allLinkLayers=Object.values(map.layers).filter(layer=>layer.tableDataProvider?.collection==='links');\r\n" +
        "    for(const layer of allLinkLayers.filter(layer=>layer.id==null)) {\r\n" +
        "      const filter=layer.tableDataProvider.fixedFilter;\r\n" +
        "        if(filter?.column!=='ltyp'||!filter.values?.length||filter.values.some(id=>!referenceTypes.has(id)))\r\n" +
        "        throw new Error('An ordinary link layer has no visible identity');\r\n" +
        "    }\r\n" +
        "    const linkLayers=allLinkLayers.filter(layer=>layer.id!=null);\r\n" +
        "    const typedLinks=linkLayers.filter(layer=>layer.tableDataProvider?.fixedFilter?.column==='ltyp');\r\n" +
        "    const relevantLinks=typedLinks.length?typedLinks:linkLayers;\r\n" +
        "    if(!relevantLinks.length)throw new Error('No native road layers');\r\n" +
        "    let roadCount=0;\r\n" +
        "    for(const layer of relevantLinks) {\r\n" +
        "      const filter=layer.tableDataProvider.fixedFilter;\r\n" +
        "      const total=filter?.column==='ltyp'?filter.values.reduce((n,id)=>n+(native.linkTypeCounts?.[id]??0),0):expected.counts.links;\r\n" +
        "      requireLayer(layer.id,total);roadCount+=total;\r\n" +
        "    }\r\n" +
        "      const referenceCount=typedLinks.length?[...referenceTypes].reduce((n,id)=>n+(native.linkTypeCounts?.[id]??0),0):0;\r\n" +
        "      if(relevantLinks.some(layer=>layer.tableDataProvider?.fixedFilter?.values?.some(id=>referenceTypes.has(id))))\r\n" +
        "      throw new Error('Routing-only railway reference became a visible road layer');\r\n" +
        "    if(roadCount+referenceCount!==expected.counts.links)throw new Error('Road and reference inventories do not cover all links');\r\n" +
        "    const response=await requestBrasaRixDesktopProject('matrix_catalog',{projectPath:expected.projectPath});\r\n" +
        "    const runs=response.catalog.runs;\r\n" +
        "    const ids=runs.flatMap(run=>run.layers.map(layer=>layer.id)).sort();\r\n" +
        "    if(JSON.stringify(ids)!==JSON.stringify(expected.matrixLayers))throw new Error('Cold browser matrix catalogue differs');\r\n" +
        "    const windows=[];\r\n" +
        "    for(const run of runs)for(const layer of run.layers) {\r\n" +
        "      const size=Math.min(2,run.zoneCount);\r\n" +
        "      const matrix=await requestBrasaRixDesktopProject('matrix_window',{projectPath:expected.projectPath,\r\n" +
        "        runId:run.runId,layerId:layer.id,rowStart:0,rowCount:size,colStart:0,colCount:size});\r\n" +
        "      const w=matrix.window;\r\n" +
        "      // Matrix axes were admitted natively against the actual demand zones.\r\n" +
        "      // Inactive symbolic cordons can legitimately add model-only zones.\r\n" +
        "      if(!matrix.ok||w?.zoneCount!==run.zoneCount||w.layerId!==layer.id||w.rows.length!==size||w.columns.length!==size||w.cells.length!==size*size)\r\n" +
        "        throw new Error('Bounded matrix dimensional mismatch: '+layer.id);\r\n" +
        "      const positions=new Set();\r\n" +
        "      for(const cell of w.cells) {\r\n" +
        "        if(!w.rows.some(row=>row.ordinal===cell.origin)||!w.columns.some(col=>col.ordinal===cell.destination))throw new Error('Invalid matrix cell coordinates');\r\n" +
        "        const key=cell.origin+':'+cell.destination;if(positions.has(key))throw new Error('Duplicate matrix cell');positions.add(key);\r\n" +
        "        if(cell.status==='value'||cell.status==='zero') {\r\n" +
        "          if(!Number.isFinite(cell.value)||cell.value<0||(cell.status==='zero'&&cell.value!==0))throw new Error('Invalid finite matrix value');\r\n" +
        "        }else if(!['missing','unavailable'].includes(cell.status)||cell.value!==null)throw new Error('Invalid matrix availability marker');\r\n" +
        "      }\r\n" +
        "      windows.push(w);\r\n" +
        "    }\r\n" +
        "    emit({ok:true,revision:native.revision,counts,tilesInstalled:true,matrixLayerIds:ids,boundedMatrices:windows,\r\n" +
        "      semanticStatus:status,semanticLayers:inventory,truncatedCollections:truncated,roadLayerTotal:roadCount,\r\n" +
        "      viewportReady:viewportReady(),overviewTileCount:tiles.overview.size,\r\n" +
        "      renderedViewport:{width:map.obj.getContainer().clientWidth,height:map.obj.getContainer().clientHeight},\r\n" +
        "      heap:performance.memory?.usedJSHeapSize});\r\n" +
        "  }catch(error){emit({ok:false,error:error.stack||String(error)});}\r\n" +
        "});";

    /// <summary>
    /// Turns the request JSON into a Request and throws InvalidDataException on the first rule it
    /// finds broken. The caller's output argument is normalised and returned as Request.Output.
    /// Properties read through GetProperty throw KeyNotFoundException when absent, not
    /// InvalidDataException, so only Required's keys get the named message.
    /// </summary>
    internal static Request Parse(
        JsonElement value, string output)
    {
        // Accepts only a present, string-valued, non-whitespace property. A number, JSON null,
        // empty string or absent key throws with the key's name.
        string Required(string key)
        {
            if (!value.TryGetProperty(key, out JsonElement item) ||
                item.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(item.GetString()))
                throw new InvalidDataException(key + " is required.");
            return item.GetString()!;
        }
        string browser = Path.GetFullPath(Required("browserRoot"));
        // Cloned so the element stays valid after the caller disposes the JsonDocument; Request
        // keeps it for the whole run, including the fresh-browser phase.
        JsonElement guided = value.GetProperty("guidedRequest").Clone();
        string project = Path.GetFullPath(
            guided.GetProperty("projectPath").GetString()!);
        // Normalised before the containment test so that a relative or trailing-separator output
        // compares the same way as the returned Request.Output.
        output = Path.GetFullPath(output);
        // The raw projectPath must be absolute and must lie strictly below output. A separator is
        // appended before the case-insensitive prefix test, so with output C:\out, C:\out\p
        // passes, while C:\out itself and C:\outer\p both fail.
        if (!(Path.IsPathFullyQualified(guided.GetProperty("projectPath").GetString()!) &&
              project.StartsWith(Path.TrimEndingDirectorySeparator(output) +
                                 Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "The fresh project must be strictly inside the isolated output directory.");
        // Both keys must exist and hold JSON null, so the guided job starts from Home with no
        // existing project or revision.
        if (guided.GetProperty("expectedProjectId").ValueKind != JsonValueKind.Null ||
            guided.GetProperty("expectedRevision").ValueKind != JsonValueKind.Null)
            throw new InvalidDataException(
                "Guided execution must start at Home with explicit null preconditions.");
        // GetString returns null for a JSON null, which fails both tests; a non-string value such
        // as a number throws from GetString instead.
        if (guided.GetProperty("osmAcquisition").GetString() !=
                "regional_pbf" ||
            guided.GetProperty("pbfSourcePolicy").GetString() is not
                ("reuse" or "update"))
            throw new InvalidDataException(
                "An explicit unattended regional-PBF acquisition policy is required.");
        JsonElement areaSelection = guided.GetProperty("studyArea");
        // A non-string country or region throws InvalidOperationException from GetString rather
        // than the message below.
        foreach (string field in new[] { "country", "region" })
        {
            if (!areaSelection.TryGetProperty(field, out JsonElement selected) ||
                string.IsNullOrWhiteSpace(selected.GetString()))
                throw new InvalidDataException(
                    "Administrative country and region are required.");
        }
        // Sorted with the default string comparer, which is the same ordering Run uses when it
        // matches saved runs against this array and builds savedMatrixLayers. A null entry
        // survives Order() and is rejected by the blank check below.
        string[] layers = value.GetProperty("expectedMatrixLayerIds")
            .EnumerateArray().Select(x => x.GetString()).Order().ToArray()!;
        // Rejects an empty list, blank ids and duplicates. For example, ["a","b","a"] has 2
        // distinct ids out of 3 and fails.
        if (layers.Length == 0 ||
            layers.Any(string.IsNullOrWhiteSpace) ||
            layers.Distinct().Count() != layers.Length)
            throw new InvalidDataException(
                "Unique expected matrix layers are required before execution.");

        // Defaults to 3600 seconds when absent; a value that is not an integer throws from
        // GetInt32.
        int timeout = value.TryGetProperty(
            "timeoutSeconds", out JsonElement timeoutElement)
            ? timeoutElement.GetInt32() : 3600;
        // The inclusive range is 60 to 14400. The value bounds the full-pipeline browser phase
        // and, separately, the automatic assignment polling loop, which gets its own budget.
        if (timeout is < 60 or > 14400)
            throw new InvalidDataException(
                "Timeout must be between 60 seconds and four hours.");

        // RunAutomaticSimulations is true only for a literal JSON true. A string "true", false or
        // an absent key leaves simulations off.
        return new(
            browser,
            project,
            output,
            guided,
            layers,
            timeout,
            Required("runId"),
            Required("binding"),
            Required("sourceDigest"),
            Required("expectedNativeSha256"),
            value.TryGetProperty(
                "runAutomaticSimulations", out JsonElement automatic) &&
            automatic.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Returns 0 only when every phase passed. The Loaded handler sets exit, and app.Run blocks
    /// until that handler calls Shutdown in its finally. Rule failures before the window starts
    /// throw straight to the caller and write no result.json; later failures are recorded in
    /// result.json with ok false. The phases must run in this order, because each builds on
    /// evidence from the last: full pipeline, optional assignments, command coverage, reference
    /// capture, cold process, catalogue checks, fresh browser.
    /// </summary>
    internal static int Run(string requestPath, string output)
    {
        int exit = 1;
        using JsonDocument document = JsonDocument.Parse(
            File.ReadAllText(requestPath));
        Request request = Parse(document.RootElement, output);
        // Any existing entry counts as used output, even an empty subfolder, so evidence from an
        // earlier run is never mixed in.
        if (Directory.Exists(request.Output) &&
            Directory.EnumerateFileSystemEntries(request.Output).Any())
            throw new InvalidDataException(
                "Output must be fresh; evidence and projects are never overwritten.");
        if (Directory.Exists(request.ProjectPath) ||
            File.Exists(request.ProjectPath))
            throw new InvalidDataException(
                "A completely new project is required.");
        // The running assembly file is hashed with SHA-256. Hash returns upper-case hex, so the
        // comparison ignores case and the request may hold either case.
        string nativeAssembly = typeof(StudyAreaWorkflowRegression).Assembly.Location;
        string nativeHash = Hash(nativeAssembly);
        if (!nativeHash.Equals(request.ExpectedNativeSha256,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Test host differs from the frozen native candidate.");
        // Created only after every precondition has passed, so a rejected request leaves nothing
        // on disk.
        Directory.CreateDirectory(request.Output);
        // The request file is copied as it was read, keeping the exact input beside the evidence.
        File.Copy(requestPath,
            Path.Combine(request.Output, "request.json"));
        // Written before any browser work, so the run's identity is on disk even when a later
        // phase fails.
        Write(request.Output, "execution-identity.json", new
        {
            request.RunId,
            request.Binding,
            request.SourceDigest,
            NativeAssembly = nativeAssembly,
            NativeSha256 = nativeHash,
            request.BrowserRoot,
            request.ProjectPath,
            StartedUtc = DateTimeOffset.UtcNow,
            ProcessId = Environment.ProcessId,
            RealServices = true,
            FreshProject = true,
            Repeatable = false
        });
        // The application ends only through the Shutdown call in the Loaded handler's finally, so
        // swapping the window content between phases cannot end app.Run early.
        var app = new Application{ShutdownMode = ShutdownMode.OnExplicitShutdown};
        // Placed far off-screen and kept out of the taskbar and focus, yet still shown and loaded.
        // WebView2 therefore gets a real 1200×800 surface, which FreshScript needs when it waits
        // for a non-zero map container size.
        var window = new Window
        {
            Width = 1200,
            Height = 800,
            Left = -20000,
            Top = -20000,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        // Every phase runs in sequence inside this handler. Any exception ends the run with
        // result.json ok false, and the finally always cancels zoning and shuts the application
        // down.
        window.Loaded += async (_, _) =>
        {
            // Total elapsed time, reported in result.json on both success and failure.
            var clock = Stopwatch.StartNew();
            try
            {
                // Both disposables are declared inside the try, so the bridge and then the host
                // are disposed before the catch or finally runs. The bridge's disposal cancels
                // outstanding work and writes bridge-summary.json.
                await using EvteRiaContentHost host = await EvteRiaContentHost.StartAsync(
                    request.BrowserRoot);
                // One bridge serves both browser phases. Its success counts and per-command
                // statistics therefore span the whole run, while the phase name decides whether it
                // is read-only.
                await using var bridge = new Bridge(request, host);
                // The anonymous parameters become window.studyAreaRegressionParameters, which is
                // why FullScript reads studyAreaRegressionParameters.guided.
                JsonElement full = await BrowserPhase(
                    window, request, host, bridge, "full-pipeline",
                    FullScript, new
                    {
                        guided = request.Guided
                    }, request.TimeoutSeconds);
                // BrowserPhase already threw if the outer ok was false. This also checks the
                // nested native result, the completed status and the persisted flag in C#.
                ValidateJob(full);
                if (request.RunAutomaticSimulations)
                {
                    // This start receipt is written only when the Bridge handled
                    // automatic_assignment_start with simulations enabled during the guided job.
                    // Read throws if the file is absent.
                    JsonElement started = Read(request.Output,
                        "automatic-assignment-start.json");
                    // Timed separately from the browser phase, so the polling loop gets its own
                    // full TimeoutSeconds budget.
                    var suiteClock = Stopwatch.StartNew();
                    while (true)
                    {
                        // Each poll overwrites automatic-assignment-status.json, so after the loop
                        // the file holds the last observed state.
                        JsonElement status =
                            await AutomaticAssignmentJobs_GPT.Dispatch_GPT(
                                "automatic_assignment_status",
                                JsonSerializer.SerializeToElement(new
                                {
                                    projectPath = request.ProjectPath,
                                    jobId = started.GetProperty("jobId").GetString()!
                                }));
                        Write(request.Output,
                            "automatic-assignment-status.json", status);
                        // Any state other than running ends polling, a failed state included;
                        // ValidateAutomaticAssignments decides afterwards whether the stages
                        // succeeded.
                        if (status.GetProperty("job").GetProperty("state")
                            .GetString() != "running")
                            break;
                        // Checked after the status is written, so the last state is on disk before
                        // the timeout is thrown; polls are 2 seconds apart.
                        if (suiteClock.Elapsed.TotalSeconds > request.TimeoutSeconds)
                            throw new TimeoutException(
                                "Automatic assignment acceptance timed out.");
                        await Task.Delay(2000);
                    }
                    // Read back from the file because the in-loop status variable is scoped to the
                    // loop body.
                    JsonElement finalSuite = Read(request.Output,
                        "automatic-assignment-status.json");
                    // A guided request with roadOnly set to true needs only the luce stage;
                    // otherwise transit_frequency must also be saved.
                    ValidateAutomaticAssignments(finalSuite,
                        request.Guided.TryGetProperty(
                            "roadOnly", out JsonElement roadOnly) &&
                        roadOnly.ValueKind == JsonValueKind.True);
                }
                // Checked after the job, because the counts fill in as the guided model dispatches
                // its sub-commands. Each of the six listed commands needs at least one ok result.
                bridge.RequireFullExecution();
                Write(request.Output, "native-job.json",
                    full.GetProperty("nativeJobResult"));
                // Captured after the job persisted. Every later phase must reproduce this snapshot
                // exactly.
                JsonElement finalModel = await CaptureSavedModelAsync(
                    request.ProjectPath);
                // Reuses the timestamps BrowserPhase wrote, so both evidence files report the same
                // phase window.
                JsonElement times = Read(request.Output,
                    "full-pipeline-browser-evidence.json");
                // Artifact reads and hashes each file, so every listed file must exist by now.
                // ZoningResultPath is set whenever build_automatic_zoning succeeded, which
                // RequireFullExecution has already required.
                Write(request.Output, "full-pipeline.json", new
                {
                    ok = true,
                    phase = "full-pipeline",
                    request.RunId,
                    request.Binding,
                    request.ProjectPath,
                    startedUtc = times.GetProperty("startedUtc"),
                    finishedUtc = times.GetProperty("finishedUtc"),
                    renderer = "WebView2",
                    nativeRequired = true,
                    operationKind = "native-semantic",
                    finalModel,
                    actualGuidedModel = true,
                    realServices = true,
                    freshProject = true,
                    eventDrivenNativeProgress = true,
                    persistedModel = true,
                    progressSource = "worker",
                    nativeJobResult = full.GetProperty("nativeJobResult"),
                    geographicSelection = request.Guided.GetProperty("studyArea"),
                    guidedRequest = request.Guided,
                    nativeArtifacts = new
                    {
                        regionalPbf = Artifact(Path.Combine(
                            request.ProjectPath, "cache", "regional-pbf",
                            "study-area-osm.json")),
                        authoritativeArea = Artifact(Path.Combine(
                            request.Output, "authoritative-area.json")),
                        automaticZoning = Artifact(bridge.ZoningResultPath)
                    },
                    browserArtifacts = new[]
                    {
                        Artifact(Path.Combine(
                            request.Output,
                            "full-pipeline-browser-evidence.json")),
                        Artifact(Path.Combine(request.Output,
                            "native-job.json"))
                    }
                });
                // The cold phase window covers writing the reference model, the child process and
                // the catalogue checks.
                DateTimeOffset coldStarted = DateTimeOffset.UtcNow;
                // The child process compares its own reopen against this file, so the file must
                // exist before RunColdProcessAsync starts it.
                Write(request.Output, "expected-saved-model.json", finalModel);
                await RunColdProcessAsync(request);
                // Catalogued after the child process has exited, so it reflects the project as the
                // cold open left it.
                MatrixStoreCatalog catalog = await MatrixStore.CatalogAsync(
                    request.ProjectPath);
                // Counts are copied into a name-keyed dictionary for the checks below and for the
                // fresh-browser parameters.
                var counts = finalModel.GetProperty("counts").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.GetInt64());
                long revision = finalModel.GetProperty("revision").GetInt64();
                // A revision of 1 or less fails, and the saved revision must equal the revision
                // the completed job reported.
                if (revision <= 1 ||
                    full.GetProperty("nativeJobResult").GetProperty("job")
                        .GetProperty("project")
                        .GetProperty("revision").GetInt64() != revision)
                    throw new InvalidDataException(
                        "Saved revision differs from the completed native job.");
                // Each of nodes, links and zones needs a positive saved count equal to the job's
                // count. GetValueOrDefault turns an absent collection into 0, so it fails here
                // rather than throwing, and counts[collection] is reached only when the key
                // exists.
                foreach (string collection in new[] { "nodes", "links", "zones" })
                {
                    if (counts.GetValueOrDefault(collection) <= 0 ||
                        full.GetProperty("nativeJobResult")
                            .GetProperty("job")
                            .GetProperty("project")
                            .GetProperty(collection).GetInt64() !=
                            counts[collection])
                        throw new InvalidDataException(
                            "Cold-open count differs from the final model: " +
                            collection);
                }
                // Awaited for its effect only; no return value is inspected here.
                await ValidateSavedMatrixAxesAsync(request.ProjectPath);
                // Runs whose sorted layer ids equal the expected list exactly. Exactly one such
                // run is required below.
                MatrixStoreRun[] actual = catalog.Runs
                    .Where(run => run.Layers.Select(x => x.Id).Order()
                        .SequenceEqual(request.MatrixLayers)).ToArray();
                string[] savedMatrixLayers = catalog.Runs
                    .SelectMany(run => run.Layers.Select(layer => layer.Id))
                    .Order().ToArray();
                // Saved layers beyond the expected list. Except also removes duplicate ids among
                // them.
                string[] automaticMatrixLayers = savedMatrixLayers
                    .Except(request.MatrixLayers).ToArray();
                // With simulations, the project must hold exactly two runs and four extra layers,
                // all with the road_ prefix; without them, it must hold one run and no extras. For
                // example, expected [a,b] plus a second run of four road_ layers passes only when
                // simulations ran.
                if (actual.Length != 1 ||
                    catalog.Runs.Count !=
                        (request.RunAutomaticSimulations ? 2 : 1) ||
                    automaticMatrixLayers.Length !=
                        (request.RunAutomaticSimulations ? 4 : 0) ||
                    automaticMatrixLayers.Any(
                        id => !id.StartsWith("road_", StringComparison.Ordinal)))
                    throw new InvalidDataException(
                        "Saved matrices are incomplete or have incompatible zone axes.");
                // Captured again after the cold process and catalogue reads. Capture orders keys
                // and rows deterministically, so the raw JSON must match finalModel character for
                // character.
                JsonElement postCatalogModel =
                    await CaptureSavedModelAsync(request.ProjectPath);
                if (finalModel.GetRawText() != postCatalogModel.GetRawText())
                    throw new InvalidDataException(
                        "Cold native open changed the saved model.");
                // Records the unchanged model with the child's evidence file as the native
                // artifact of this phase.
                Write(request.Output, "native-cold.json", new
                {
                    ok = true,
                    phase = "native-cold",
                    request.RunId,
                    request.Binding,
                    request.ProjectPath,
                    startedUtc = coldStarted,
                    finishedUtc = DateTimeOffset.UtcNow,
                    model = postCatalogModel,
                    matrixCatalog = true,
                    nativeArtifacts = new[]
                    {
                        Artifact(Path.Combine(
                            request.Output, "native-cold-evidence.json"))
                    }
                });
                // savedMatrixLayers includes any automatic road_ layers, so the browser's
                // catalogue comparison covers every saved run, not only the expected one. This
                // phase always gets 600 seconds, whatever the request timeout.
                JsonElement fresh = await BrowserPhase(
                    window, request, host, bridge, "fresh-browser",
                    FreshScript, new
                    {
                        projectPath = request.ProjectPath,
                        revision,
                        counts,
                        matrixLayers = savedMatrixLayers,
                        visibility = finalModel.GetProperty("visibility")
                    }, 600);
                // Repeats in C# the ok check that BrowserPhase already applies to the returned
                // element.
                if (!fresh.GetProperty("ok").GetBoolean())
                    throw new InvalidDataException(
                        "Fresh browser did not reopen the saved model.");
                JsonElement freshTimes = Read(request.Output,
                    "fresh-browser-browser-evidence.json");
                // The fresh browser ran with the bridge in read-only mode; this snapshot confirms
                // on disk that the model is unchanged.
                JsonElement postFreshModel =
                    await CaptureSavedModelAsync(request.ProjectPath);
                if (finalModel.GetRawText() != postFreshModel.GetRawText())
                    throw new InvalidDataException(
                        "Fresh browser changed the saved model.");
                // Lists the expected matrix layer ids and the post-browser model as evidence of
                // the reopen.
                Write(request.Output, "fresh-browser.json", new
                {
                    ok = true,
                    phase = "fresh-browser",
                    request.RunId,
                    request.Binding,
                    request.ProjectPath,
                    startedUtc = freshTimes.GetProperty("startedUtc"),
                    finishedUtc = freshTimes.GetProperty("finishedUtc"),
                    renderer = "WebView2",
                    nativeRequired = true,
                    operationKind = "native-semantic",
                    viewportReady = true,
                    modelCounts = true,
                    collectionInventory = true,
                    matrixCatalog = true,
                    matrixLayerIds = request.MatrixLayers,
                    finalModel = postFreshModel,
                    browserArtifacts = new[]
                    {
                        Artifact(Path.Combine(
                            request.Output,
                            "fresh-browser-browser-evidence.json"))
                    }
                });
                // The final summary, written only after every phase has passed.
                Write(request.Output, "result.json", new
                {
                    ok = true,
                    request.RunId,
                    request.Binding,
                    request.SourceDigest,
                    request.ProjectPath,
                    elapsedSeconds = clock.Elapsed.TotalSeconds,
                    revision,
                    counts,
                    matrixLayerIds = request.MatrixLayers,
                    tilesInstalled = true,
                    realSqliteProjection = true,
                    realWebAtlas = true,
                    coldProcess = true
                });
                // Set last, so any exception above leaves the exit code at 1.
                exit = 0;
            }
            catch (Exception ex)
            {
                // Overwrites result.json with the failure. The output directory already exists
                // here, because it is created before the window starts.
                Write(request.Output, "result.json", new
                {
                    ok = false,
                    request.RunId,
                    request.Binding,
                    request.SourceDigest,
                    request.ProjectPath,
                    elapsedSeconds = clock.Elapsed.TotalSeconds,
                    error = ex.ToString()
                });
                // The full exception also goes to standard error for the console caller.
                Console.Error.WriteLine(ex);
            }
            finally
            {
                // Cancels zoning work that may still be running after a failure, then ends app.Run
                // whether or not the phases succeeded.
                AutomaticZoningService.CancelAll();
                app.Shutdown();
            }
        };
        app.Run(window);
        return exit;
    }

    /// <summary>
    /// Reopens an existing project in a fresh browser without building anything, writing
    /// diagnostic-result.json. Parse gets the project's parent folder as output, so the
    /// strictly-inside rule passes for any absolute project path, and then Output is replaced with
    /// the real diagnostic directory. Unlike Run, it applies no hash check and no new-project rule,
    /// but it does require the saved model to be unchanged by the browser run.
    /// </summary>
    internal static int RunFreshDiagnostic(string requestPath,
        string output)
    {
        using JsonDocument document = JsonDocument.Parse(
            File.ReadAllText(requestPath));
        string project = document.RootElement.GetProperty("guidedRequest")
            .GetProperty("projectPath").GetString()!;
        Request request = Parse(document.RootElement,
            Path.GetDirectoryName(project)!) with { Output = Path.GetFullPath(output) };
        if (Directory.Exists(request.Output) &&
            Directory.EnumerateFileSystemEntries(request.Output).Any())
            throw new InvalidDataException("Diagnostic output must be fresh.");
        Directory.CreateDirectory(request.Output);
        var app = new Application{ShutdownMode = ShutdownMode.OnExplicitShutdown};
        var window = new Window
        {
            Width = 1200, Height = 800, Left = -20000, Top = -20000,
            ShowInTaskbar = false, ShowActivated = false
        };
        // Set to 0 only by the success path of the Loaded handler, and returned after app.Run
        // ends.
        int exit = 1;
        window.Loaded += async (_, _) =>
        {
            try
            {
                // Captured before the host starts. Its revision, counts and visibility become
                // FreshScript's expectations.
                JsonElement before = await CaptureSavedModelAsync(request.ProjectPath);
                await using EvteRiaContentHost host = await EvteRiaContentHost.StartAsync(
                    request.BrowserRoot);
                await using var bridge = new Bridge(request, host);
                // matrixLayers here is the request's expected list, not the saved catalogue, so a
                // project with extra saved layers fails FreshScript's catalogue comparison.
                // diagnosticEnableZones false skips the zone visibility toggle.
                JsonElement result = await BrowserPhase(
                    window, request, host, bridge, "fresh-browser",
                    FreshScript, new
                    {
                        projectPath = request.ProjectPath,
                        revision = before.GetProperty("revision").GetInt64(),
                        counts = before.GetProperty("counts"),
                        matrixLayers = request.MatrixLayers,
                        visibility = before.GetProperty("visibility"),
                        diagnosticEnableZones = false
                    }, 600);
                // Any change to the saved model during the diagnostic fails it, even when the
                // browser reported ok.
                JsonElement after = await CaptureSavedModelAsync(request.ProjectPath);
                if (before.GetRawText() != after.GetRawText())
                    throw new InvalidDataException("Diagnostic changed saved model.");
                Write(request.Output, "diagnostic-result.json", new
                {
                    ok = true,
                    renderedImage = true,
                    diagnosticEnableZones = false,
                    nativeSha256 = Hash(typeof(StudyAreaWorkflowRegression).Assembly.Location),
                    browser = result,
                    restarted = true
                });
                exit = 0;
            }
            catch (Exception ex)
            {
                // Failure evidence keeps the same flags but holds the exception text instead of
                // the browser result; nothing is written to standard error here.
                Write(request.Output, "diagnostic-result.json", new
                {
                    ok = false,
                    renderedImage = true,
                    diagnosticEnableZones = false,
                    error = ex.ToString()
                });
            }
            finally { app.Shutdown(); }
        };
        app.Run(window);
        return exit;
    }

    /// <summary>
    /// Requires the browser message, the native command result and the job to report success
    /// together. Absent properties throw KeyNotFoundException from GetProperty, and a non-boolean
    /// ok throws from GetBoolean.
    /// </summary>
    internal static void ValidateJob(JsonElement full)
    {
        JsonElement result = full.GetProperty("nativeJobResult");
        JsonElement job = result.GetProperty("job");
        if (!full.GetProperty("ok").GetBoolean() ||
            !result.GetProperty("ok").GetBoolean() ||
            job.GetProperty("status").GetString() != "completed" ||
            !job.GetProperty("persisted").GetBoolean())
            throw new InvalidDataException(
                "The actual guided job did not complete and persist successfully.");
    }

    /// <summary>
    /// Reopens the project through the rendering lifecycle, captures the model and compares it with
    /// the expected file. Raw text is compared first, then structurally with JsonNode.DeepEquals,
    /// because the expected file is written indented while the capture is compact, so only a real
    /// content difference fails. The revision and every projection count must also match, and the
    /// prepared cache for that revision must exist.
    /// </summary>
    internal static async Task VerifyColdAsync(
        string project, string expectedPath, string output)
    {
        // Read takes a directory and a file name, so the expected path is split into both.
        JsonElement expected = Read(Path.GetDirectoryName(expectedPath)!,
            Path.GetFileName(expectedPath));
        // Opened with no progress reporter, before the capture, so the capture sees the project
        // after this open.
        BrasaRixRenderingSnapshot snapshot =
            await ProjectRenderingLifecycle.OpenAsync(project, null);
        JsonElement cold = await CaptureSavedModelAsync(project);
        if (expected.GetRawText() != cold.GetRawText() &&
            !System.Text.Json.Nodes.JsonNode.DeepEquals(
                System.Text.Json.Nodes.JsonNode.Parse(expected.GetRawText()),
                System.Text.Json.Nodes.JsonNode.Parse(cold.GetRawText())))
            throw new InvalidDataException(
                "New-process cold open differs from the final saved model.");
        // The reopened snapshot must report the revision stored in project_state.
        if (snapshot.Revision != cold.GetProperty("revision").GetInt64())
            throw new InvalidDataException("Cold revision mismatch.");
        // Every collection in the projection must have an equal captured count. A projection key
        // absent from the captured counts throws KeyNotFoundException.
        foreach (var pair in snapshot.Projection.CollectionCounts)
        {
            if (cold.GetProperty("counts").GetProperty(pair.Key).GetInt64() != pair.Value)
                throw new InvalidDataException("Cold projection count mismatch.");
        }
        // The prepared cache path is derived from the project and the snapshot revision, and that
        // file must already exist.
        string cache = BrasaRixRenderCache.CachePath(
            project, snapshot.Revision);
        if (!File.Exists(cache))
            throw new InvalidDataException("Cold prepared cache missing.");
        // processId and nativeSha256 let the parent prove the evidence came from a separate
        // process running the same assembly.
        File.WriteAllText(output, JsonSerializer.Serialize(new
        {
            ok = true,
            closedProcess = true,
            processId = Environment.ProcessId,
            nativeSha256 = Hash(typeof(StudyAreaWorkflowRegression).Assembly.Location),
            revision = snapshot.Revision,
            counts = snapshot.Projection.CollectionCounts,
            model = cold,
            cachePath = cache
        }));
    }

    /// <summary>
    /// Launches BrasaRix.exe from the application folder with the cold self-test switch, project
    /// path, expected model path and evidence path, hidden and with both streams redirected. It
    /// waits up to 10 minutes, killing the whole process tree on timeout or any wait failure. It
    /// then saves both logs and requires exit code 0 and evidence showing ok, a different process
    /// id and the expected assembly hash.
    /// </summary>
    private static async Task RunColdProcessAsync(Request request)
    {
        var start = new ProcessStartInfo(Path.Combine(
            AppContext.BaseDirectory, "BrasaRix.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (string argument in new[]
        {
            "--self-test-study-area-cold", request.ProjectPath,
            Path.Combine(request.Output, "expected-saved-model.json"),
            Path.Combine(request.Output, "native-cold-evidence.json")
        })
            start.ArgumentList.Add(argument);
        Process process = Process.Start(start) ??
            throw new InvalidOperationException("Could not start isolated cold verifier.");
        try
        {
            // Both streams are drained from the start, so a child that fills one pipe cannot block
            // while the parent waits for it to exit.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            try
            {
                // WaitAsync throws TimeoutException after 10 minutes without stopping the child,
                // which is why the catch kills it before rethrowing.
                await process.WaitForExitAsync()
                    .WaitAsync(TimeSpan.FromMinutes(10));
            }
            catch
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                throw;
            }
            File.WriteAllText(Path.Combine(
                request.Output, "native-cold.stdout.log"), await stdout);
            File.WriteAllText(Path.Combine(
                request.Output, "native-cold.stderr.log"), await stderr);
            if (process.ExitCode != 0)
            {
                // Awaiting the finished task again returns the same text already written to the
                // log.
                string error = await stderr;
                throw new InvalidDataException(
                    "New-process native cold verifier failed: " + error);
            }
            JsonElement evidence = Read(request.Output, "native-cold-evidence.json");
            // An equal process id would mean the evidence was written by this process, not by the
            // child.
            if (!evidence.GetProperty("ok").GetBoolean() ||
                evidence.GetProperty("processId").GetInt32() == Environment.ProcessId ||
                !evidence.GetProperty("nativeSha256").GetString()!
                    .Equals(request.ExpectedNativeSha256,
                        StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Cold verifier process/assembly identity mismatch.");
        }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Creates a new WebView2 with its own profile folder named after the phase, so the
    /// fresh-browser phase starts with no cache or storage left by the full pipeline. Parameters
    /// and script are injected for every document, then the page is loaded from the content host.
    /// The phase ends on the first ok-bearing regression message, a startup error, a renderer
    /// failure or the timeout. Evidence is written, ok false throws, and the control is always
    /// disposed and removed from the window.
    /// </summary>
    private static async Task<JsonElement> BrowserPhase(
        Window window, Request request, EvteRiaContentHost host,
        Bridge bridge, string phase, string script, object parameters,
        int timeout)
    {
        DateTimeOffset started = DateTimeOffset.UtcNow;
        var browser = new WebView2();
        window.Content = browser;
        // Several sources race to finish the phase through TrySet calls; only the first outcome
        // counts and later ones are ignored.
        var done = new TaskCompletionSource<JsonElement>();
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(request.Output, phase + "-profile"));
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            // Passes the actual runtime browser version to the numerics service before the page is
            // loaded.
            NativeBaseModelNumericsService.ConfigureBrowserVersion(
                environment.BrowserVersionString);
            // A crashed browser process fails the phase at once instead of waiting for the
            // timeout.
            browser.CoreWebView2.ProcessFailed += (_, e) =>
                done.TrySetException(new InvalidOperationException(
                    "WebView process failure: " + e.ProcessFailedKind + "/" + e.Reason));
            // An async event handler, so every exception is routed into done instead of escaping
            // the handler.
            browser.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                try
                {
                    using JsonDocument incoming = JsonDocument.Parse(e.WebMessageAsJson);
                    if (incoming.RootElement.ValueKind == JsonValueKind.String)
                    {
                        string text = incoming.RootElement.GetString()!;
                        // Desktop requests are answered by the bridge; in the fresh-browser phase
                        // it runs read-only and refuses mutating commands.
                        if (text.StartsWith("desktop-project-request:",
                            StringComparison.Ordinal))
                        {
                            await bridge.HandleAsync(browser,
                                text["desktop-project-request:".Length..],
                                phase == "fresh-browser");
                            return;
                        }
                        // A startup error string fails the phase; any other string message is
                        // ignored.
                        if (text.StartsWith("desktop-startup:error:",
                            StringComparison.Ordinal))
                            done.TrySetException(new InvalidDataException(text));
                        return;
                    }
                    // Object messages without the studyAreaRegression marker come from the page
                    // itself and are dropped.
                    if (!incoming.RootElement.TryGetProperty(
                        "studyAreaRegression", out JsonElement _))
                        return;
                    // Every regression message, progress included, is appended to a per-phase
                    // events log in arrival order.
                    File.AppendAllText(Path.Combine(
                        request.Output, phase + "-events.jsonl"),
                        e.WebMessageAsJson + "\n");
                    // Progress messages carry a phase but no ok property; only the final message
                    // has ok and completes the phase.
                    if (incoming.RootElement.TryGetProperty("ok", out JsonElement _))
                        done.TrySetResult(incoming.RootElement.Clone());
                }
                catch (Exception ex)
                {
                    done.TrySetException(ex);
                }
            };
            // The parameters are serialised ahead of the script in the same injected text, so they
            // exist before the load listener runs. The script is registered before Source is set,
            // so it applies to the first document.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.studyAreaRegressionParameters=" +
                JsonSerializer.Serialize(parameters) + ";" + script);
            browser.Source = host.BaseAddress;
            // Throws TimeoutException after the phase's seconds; the finally still disposes the
            // browser.
            JsonElement result = await done.Task.WaitAsync(
                TimeSpan.FromSeconds(timeout));
            Write(request.Output, phase + "-browser-evidence.json", new
            {
                phase,
                request.RunId,
                request.Binding,
                startedUtc = started,
                finishedUtc = DateTimeOffset.UtcNow,
                renderer = "WebView2",
                browserVersion = environment.BrowserVersionString,
                nativeRequired = true,
                realServices = true,
                result
            });
            // Evidence is written first, so a failed phase still leaves its browser result on disk
            // before this throws.
            if (!result.GetProperty("ok").GetBoolean())
                throw new InvalidDataException(result.GetRawText());
            return result;
        }
        finally
        {
            // Disposing the control ends this phase's WebView2 before the next phase creates
            // another.
            browser.Dispose();
            window.Content = null;
        }
    }

    /// <summary>
    /// Returns the upper-case hexadecimal SHA-256 of the file's bytes; callers either compare
    /// ignoring case or lower-case it.
    /// </summary>
    private static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Describes an existing file by full path, byte length and lower-case SHA-256. FileInfo.Length
    /// and File.OpenRead throw if the file is absent.
    /// </summary>
    private static object Artifact(string path) => new
    {
        path = Path.GetFullPath(path),
        bytes = new FileInfo(path).Length,
        sha256 = Hash(path).ToLowerInvariant()
    };

    /// <summary>
    /// Clone detaches the root element from the document, which is disposed when the method
    /// returns.
    /// </summary>
    private static JsonElement Read(string output, string name)
    {
        using JsonDocument document = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(output, name)));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Overwrites the named file with indented JSON. Several phase files are later parsed back
    /// through Read.
    /// </summary>
    private static void Write(string output, string name, object value) =>
        File.WriteAllText(Path.Combine(output, name),
            JsonSerializer.Serialize(value,
                new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Serves desktop-project-request messages from the page, routing each command to a native
    /// service and holding all work to the request's single project. It counts ok results for
    /// RequireFullExecution, keeps per-command call count, largest request size and total seconds,
    /// and forwards progress to the page. Disposal cancels outstanding work and writes the final
    /// summary.
    /// </summary>
    private sealed class Bridge : IAsyncDisposable
    {
        private Request request;
        private EvteRiaContentHost host;
        private readonly OsmWebViewProjectPersistence persistence;
        /// <summary>
        /// Keyed by subcommand, including the ones GuidedModelProcess dispatches through
        /// DispatchAsync, so build_desktop_guided_model itself is never counted. It is incremented
        /// only after the result's ok is true.
        /// </summary>
        private readonly Dictionary<string, long> successes = [];
        /// <summary>
        /// Keyed by the top-level command of each browser request, whether it succeeded or failed.
        /// </summary>
        private readonly Dictionary<string, (long Count, int MaximumBytes, double Seconds)> stats = [];
        /// <summary>
        /// Passed to the regional import and the guided process, and cancelled by DisposeAsync.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// Serialises the progress callback's timing updates, since that callback is not assumed to
        /// run on the UI thread.
        /// </summary>
        private readonly object timingLock = new();
        /// <summary>
        /// Last phase seen per request id. A timings line is written only when the phase changes,
        /// so repeated reports of one phase are logged once.
        /// </summary>
        private readonly Dictionary<string, string> lastProgressPhase = [];
        private readonly Stopwatch phaseClock = Stopwatch.StartNew();
        /// <summary>
        /// Set after build_automatic_zoning returns, from that command's runId. Run lists it as the
        /// automatic zoning artifact.
        /// </summary>
        internal string ZoningResultPath { get; private set; }

        /// <summary>
        /// Each of the six commands must have at least one ok result in successes, or the run
        /// fails.
        /// </summary>
        internal void RequireFullExecution()
        {
            foreach (string command in new[]
            {
                "resolve_administrative_area", "create_project",
                "prepare_regional_pbf_study_area",
                "build_automatic_zoning",
                "matrix_complete",
                "complete_project_replace"
            })
            {
                if (successes.GetValueOrDefault(command) == 0)
                    throw new InvalidDataException(
                        "Required real command was not completed: " + command);
            }
        }

        public Bridge(Request request, EvteRiaContentHost host)
        {
            this.request = request;
            this.host = host;
            persistence = new OsmWebViewProjectPersistence(
                request.ProjectPath, request.Output);
        }

        /// <summary>
        /// Parses one request holding requestId, command and arguments and dispatches it. It always
        /// posts a desktop-project-response with the same id, carrying either the command's value
        /// or an ok-false error. A projectPath argument must resolve to the regression project, and
        /// in read-only mode only seven commands are allowed.
        /// </summary>
        internal async Task HandleAsync(WebView2 browser,
            string json, bool readOnly)
        {
            using JsonDocument parsed = JsonDocument.Parse(json);
            JsonElement message = parsed.RootElement;
            string id = message.GetProperty("requestId").GetString()!;
            string command = message.GetProperty("command").GetString()!;
            // True only for build_desktop_guided_model; persistence.DispatchAsync receives it for
            // every sub-command dispatched under that request.
            bool deferRendering =
                command == "build_desktop_guided_model";
            JsonElement args = message.GetProperty("arguments");
            var watch = Stopwatch.StartNew();
            object result;
            try
            {
                // Compares normalised full paths ignoring case. A command without a projectPath
                // argument passes this check.
                if (args.TryGetProperty("projectPath", out JsonElement requestedProject) &&
                    !Path.GetFullPath(requestedProject.GetString()!)
                        .Equals(request.ProjectPath,
                            StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "A regression command escaped the isolated project.");
                // Only the seven listed commands pass in read-only mode; every other command is
                // refused before any service is called.
                if (readOnly && command is not ("open_project_path" or
                        "matrix_catalog" or "matrix_window" or
                        "automatic_zoning_capability" or
                        "automatic_assignment_status" or
                        "query_project_viewport" or "project_overview"))
                    throw new InvalidDataException(
                        "Cold browser attempted a mutation: " + command);
                // Created per request, so its id and command tag every timing line and
                // notification.
                var progress = new RegressionProgress<BrasaRixProjectWriteProgress>(
                    p =>
                {
                    lock (timingLock)
                    {
                        // Logs only a change of phase for this request id; repeated reports of the
                        // same phase skip the file.
                        if (lastProgressPhase.GetValueOrDefault(id) != p.Phase)
                        {
                            lastProgressPhase[id] = p.Phase;
                            File.AppendAllText(Path.Combine(
                                request.Output, "phase-timings.jsonl"),
                                JsonSerializer.Serialize(new
                                {
                                    observedUtc = DateTimeOffset.UtcNow,
                                    RelativeSeconds = phaseClock.Elapsed.TotalSeconds,
                                    RequestId = id,
                                    Command = command,
                                    p.Phase,
                                    p.Message,
                                    p.Completed,
                                    p.Total,
                                    p.ElapsedSeconds
                                }) + "\n");
                        }
                    }
                    // Every report is forwarded to the page, including those within one phase; the
                    // prefix separates it from responses.
                    string notification = "desktop-project-progress:" + JsonSerializer.Serialize(new
                        {
                            requestId = id,
                            progress = new
                            {
                                p.Phase,
                                p.Message,
                                p.Completed,
                                p.Total,
                                p.ElapsedSeconds
                            }
                        });
                    // BeginInvoke marshals to the browser's thread without blocking the reporter.
                    // CoreWebView2 is checked inside because the control may be disposed by the
                    // time the action runs.
                    browser.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (browser.CoreWebView2 is not null)
                            browser.CoreWebView2.PostWebMessageAsString(notification);
                    }));
                });

                // Picks the first matching branch. The order matters: the service Handles checks
                // come before the named cases, so a command a service claims never reaches a later
                // branch. The result is serialised and must carry ok true or the method throws;
                // only then is the success counted.
                async Task<object> DispatchAsync(string subcommand, JsonElement subargs)
                {
                    object value;
                    if (subcommand == "cancel_desktop_guided_model")
                        value = GuidedModelProcess.Cancel(subargs);
                    else if (AutomaticZoningService.Handles(subcommand))
                    {
                        value = await AutomaticZoningService.DispatchAsync(
                            subcommand, subargs, request.BrowserRoot, progress);
                        // Saves the authoritative area response as evidence, which Run later lists
                        // as an artifact.
                        if (subcommand == "resolve_administrative_area")
                            Write(request.Output, "authoritative-area.json", value);
                        // Built from the zoning runId in the arguments as
                        // ProjectPath/reports/automatic-zoning/runId/result.json.
                        if (subcommand == "build_automatic_zoning")
                            ZoningResultPath = Path.Combine(
                                request.ProjectPath, "reports",
                                "automatic-zoning",
                                subargs.GetProperty("runId").GetString()!,
                                "result.json");
                    }
                    else if (BaseModelTransitService.Handles(subcommand))
                        value = await BaseModelTransitService.DispatchAsync(
                            subcommand, subargs, progress);
                    else if (NativeBaseModelNumericsService.Handles(subcommand))
                        value = await NativeBaseModelNumericsService.DispatchAsync(
                            subcommand, subargs);
                    else if (subcommand == "project_overview")
                        value = ProjectOverview.Read(
                            request.ProjectPath,
                            subargs.GetProperty("expectedProjectId").GetString()!);
                    else if (subcommand == "automatic_assignment_status")
                        value = await AutomaticAssignmentJobs_GPT.Dispatch_GPT(
                            subcommand, subargs);
                    else if (subcommand == "automatic_assignment_start" &&
                             request.RunAutomaticSimulations)
                    {
                        // With simulations enabled, the start receipt is saved for Run's polling
                        // loop to read.
                        value = await AutomaticAssignmentJobs_GPT.Dispatch_GPT(
                            subcommand, subargs);
                        Write(request.Output, "automatic-assignment-start.json", value);
                    }
                    else if (subcommand == "automatic_assignment_start")
                    {
                        // Without simulations, only a call marked guided true is accepted.
                        if (!subargs.TryGetProperty("guided", out JsonElement guided) ||
                            guided.ValueKind != JsonValueKind.True)
                            throw new InvalidDataException(
                                "Only the guided post-save hook belongs to this base-model benchmark.");
                        // The project id and revision are read at this moment, so the settings
                        // save targets the current revision.
                        BrasaRixProjectIdentity identity =
                            await BrasaRixProjectStore.InspectAsync(request.ProjectPath);
                        AutomaticAssignmentJobs_GPT.Settings_GPT settings = new(
                            false, 0.15, 1.2, 1000, 8, 1e-8, 180.0, 100, 1500.0, null, 100,
                            300.0, 14400.0, 900, 1800, 300.0, 0.0001, 1000, 10.0, 60.0,
                            null, null, 900, "region", false, 1.0, false);
                        JsonElement settingsResult =
                            await AutomaticAssignmentJobs_GPT.Dispatch_GPT(
                                "automatic_assignment_save_settings",
                                JsonSerializer.SerializeToElement(new
                                {
                                    projectPath = request.ProjectPath,
                                    projectId = identity.ProjectId,
                                    revision = identity.Revision,
                                    settings
                                }));
                        // The fixed settings must be saved successfully before the start call.
                        if (!settingsResult.GetProperty("ok").GetBoolean())
                            throw new InvalidDataException(
                                "Base-model benchmark could not persist its simulation scope.");
                        value = await AutomaticAssignmentJobs_GPT.Dispatch_GPT(
                            subcommand, subargs);
                        JsonElement scope = JsonSerializer.SerializeToElement(value);
                        // The start must report both ok and skipped; a start that actually
                        // launched simulations fails the command.
                        if (!scope.GetProperty("ok").GetBoolean() ||
                            !scope.GetProperty("skipped").GetBoolean())
                            throw new InvalidDataException(
                                "Base-model benchmark unexpectedly started downstream simulations.");
                        // The scope result is kept as evidence for the base-model run.
                        Write(request.Output, "automatic-assignment-scope.json", new
                        {
                            phase = "base-model-construction",
                            runLuce = false,
                            runTransitFrequency = true,
                            result = scope,
                            downstreamStarted = false
                        });
                    }
                    else if (persistence.Handles(subcommand))
                        value = await persistence.DispatchAsync(
                            subcommand, subargs, progress, deferRendering);
                    else if (MatrixNativeCommands.Handles(subcommand))
                        value = await Task.Run(() =>
                            MatrixNativeCommands.DispatchAsync(subcommand, subargs));
                    else if (subcommand == "create_project")
                    {
                        // A non-empty folder at the project path is refused; an empty existing
                        // folder is accepted.
                        if (Directory.Exists(request.ProjectPath) &&
                            Directory.EnumerateFileSystemEntries(request.ProjectPath).Any())
                            throw new InvalidDataException("Regression project is not new.");
                        // Only an explicit location inside the isolated output is allowed, so a
                        // literal true for automaticLocation is refused.
                        if (subargs.TryGetProperty(
                                "automaticLocation", out JsonElement automaticLocation) &&
                            automaticLocation.ValueKind == JsonValueKind.True)
                            throw new InvalidDataException(
                                "Automatic project locations are forbidden in the isolated host.");
                        value = await MainWindow.CreateProjectAsync(subargs, progress);
                    }
                    else if (subcommand == "prepare_regional_pbf_study_area")
                    {
                        // sourcePolicy must be reuse or update; update is passed as true and reuse
                        // as false.
                        string policy = subargs.GetProperty("sourcePolicy").GetString()!;
                        if (policy is not ("reuse" or "update"))
                            throw new InvalidDataException(
                                "Interactive PBF selection is not permitted.");
                        // Progress steps are wrapped in BrasaRixProjectWriteProgress with 0
                        // elapsed seconds. A string localSourcePath is passed through and any
                        // other kind becomes null. The bridge's token lets disposal stop the
                        // import.
                        value = await BrasaRixProjectStore.ImportRegionalPbfAsync(
                            request.ProjectPath, subargs.GetProperty("region").GetString()!,
                            subargs.GetProperty("geometry"),
                            step => progress.Report(new(step.Phase, step.Message, step.Completed, step.Total, 0)),
                            policy == "update", cancellation.Token,
                            subargs.TryGetProperty("localSourcePath", out JsonElement local) &&
                            local.ValueKind == JsonValueKind.String
                                ? local.GetString() : null);
                        // The import result is kept as acquisition evidence.
                        Write(request.Output, "pbf-acquisition.json", value);
                    }
                    else if (subcommand == "open_project_path")
                    {
                        // The project is opened with progress, and RenderingResult registers its
                        // revision with the content host.
                        BrasaRixRenderingSnapshot snapshot =
                            await ProjectRenderingLifecycle.OpenAsync(
                                request.ProjectPath, progress);
                        value = RenderingResult(snapshot);
                    }
                    else if (subcommand == "query_project_viewport")
                    {
                        // maximumFeatures defaults to 10000 when absent. Each collection name must
                        // be a non-null string.
                        BrasaRixViewportResult viewport =
                            await BrasaRixProjectStore.QueryViewportAsync(
                                request.ProjectPath,
                                new BrasaRixViewportQuery(
                                    subargs.GetProperty("west").GetDouble(),
                                    subargs.GetProperty("south").GetDouble(),
                                    subargs.GetProperty("east").GetDouble(),
                                    subargs.GetProperty("north").GetDouble(),
                                    subargs.GetProperty("collections").EnumerateArray()
                                        .Select(x => x.GetString()!).ToArray(),
                                    subargs.TryGetProperty(
                                        "maximumFeatures", out JsonElement maximum)
                                        ? maximum.GetInt32() : 10000));
                        value = new
                        {
                            ok = true,
                            revision = viewport.Revision,
                            collections = viewport.Collections,
                            truncatedCollections = viewport.TruncatedCollections,
                            featureCount = viewport.FeatureCount
                        };
                    }
                    else if (subcommand == "fetch_european_lau_items")
                        value = new
                        {
                            ok = true,
                            result = await EuropeanLauReader.ReadAsync(subargs)
                        };
                    else
                        throw new InvalidDataException(
                            "Unsupported isolated workflow command: " + subcommand);
                    // Values of any shape are normalised to JSON, so every branch is checked the
                    // same way for a literal true ok.
                    JsonElement check = JsonSerializer.SerializeToElement(value);
                    if (!check.TryGetProperty("ok", out JsonElement ok) ||
                        ok.ValueKind != JsonValueKind.True)
                        throw new InvalidDataException(
                            "Native command returned a failure: " + subcommand + ": " +
                            check.GetRawText());
                    // A missing key reads as 0, so the first success stores 1.
                    successes[subcommand] = successes.GetValueOrDefault(subcommand) + 1;
                    return value;
                }

                // build_desktop_guided_model runs through GuidedModelProcess, which receives
                // DispatchAsync to run its sub-steps under the same checks; any other command is
                // dispatched directly.
                result = command == "build_desktop_guided_model"
                    ? await GuidedModelProcess.RunAsync(
                        args, host.BaseAddress, request.BrowserRoot,
                        DispatchAsync, progress, cancellation.Token)
                    : await DispatchAsync(command, args);
            }
            catch (Exception ex)
            {
                // The full exception goes to bridge-errors.jsonl, one JSON line per failed
                // request.
                File.AppendAllText(Path.Combine(
                    request.Output, "bridge-errors.jsonl"),
                    JsonSerializer.Serialize(new
                    {
                        command,
                        error = ex.ToString()
                    }) + "\n");
                // Only the message goes back to the page, which sees ok false instead of an
                // exception.
                result = new
                {
                    ok = false,
                    error = new
                    {
                        message = ex.Message
                    }
                };
            }
            // A new command starts from the default tuple (0, 0, 0). For example, a first call of
            // 0.5 s with 200 bytes followed by a second of 1.5 s with 300 bytes gives (2, 300,
            // 2.0).
            var previous = stats.GetValueOrDefault(command);
            stats[command] = (
                previous.Count + 1,
                Math.Max(previous.MaximumBytes,
                    System.Text.Encoding.UTF8.GetByteCount(json)),
                previous.Seconds + watch.Elapsed.TotalSeconds);
            // The summary is rewritten whenever the total call count reaches a multiple of 100,
            // and after each of the three listed commands.
            if (stats.Values.Sum(x => x.Count) % 100 == 0 ||
                command is "complete_project_replace" or
                    "build_automatic_zoning" or "matrix_complete")
                WriteStats();
            // If the control has already been disposed, no response is posted.
            if (browser.CoreWebView2 is not null)
                browser.CoreWebView2.PostWebMessageAsString(
                    "desktop-project-response:" + JsonSerializer.Serialize(new
                    {
                        requestId = id,
                        result
                    }));
        }

        /// <summary>
        /// Registers the snapshot's revision with the content host to get rendering endpoints. It
        /// returns the project's identity, model and projection together with those endpoints;
        /// Extent is null when the projection has none.
        /// </summary>
        private object RenderingResult(BrasaRixRenderingSnapshot snapshot)
        {
            BrasaRixRenderingEndpoints endpoints =
                host.RegisterRenderingProject(
                    request.ProjectPath, snapshot.Revision);
            return new
            {
                ok = true,
                projectPath = request.ProjectPath,
                databasePath = snapshot.DatabasePath,
                projectId = snapshot.ProjectId,
                name = snapshot.Name,
                revision = snapshot.Revision,
                model = snapshot.Model,
                rendering = new
                {
                    prepared = true,
                    snapshot.Projection.CollectionCounts,
                    snapshot.Projection.SpatialCollections,
                    Extent = snapshot.Projection.Extent is null ? null : new
                    {
                        snapshot.Projection.Extent.West,
                        snapshot.Projection.Extent.South,
                        snapshot.Projection.Extent.East,
                        snapshot.Projection.Extent.North
                    },
                    snapshot.Projection.MaximumFeaturesPerRequest,
                    endpoints.Viewport,
                    endpoints.Table,
                    endpoints.LinkCounts,
                    endpoints.Tiles
                }
            };
        }

        /// <summary>
        /// Cancels the token and zoning, then aborts numerics work. The finally disposes
        /// persistence and the token source and writes the final summary even if aborting throws.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            cancellation.Cancel();
            AutomaticZoningService.CancelAll();
            try { await NativeBaseModelNumericsService.AbortAllAsync(); }
            finally
            {
                await persistence.DisposeAsync();
                cancellation.Dispose();
                WriteStats();
            }
        }

        /// <summary>
        /// Rewrites bridge-summary.json with the current success counts and per-command statistics.
        /// </summary>
        private void WriteStats() =>
            Write(request.Output, "bridge-summary.json", new
            {
                successes,
                commands = stats.ToDictionary(p => p.Key, p => new
                {
                    p.Value.Count,
                    p.Value.MaximumBytes,
                    p.Value.Seconds
                })
            });
    }

    /// <summary>
    /// Calls the action synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to the synchronization context it captured.
    /// </summary>
    private sealed class RegressionProgress<T>(Action<T> report) : IProgress<T>
    {
        private readonly Action<T> reporter = report;
        public void Report(T value) => reporter(value);
    }

    /// <summary>
    /// Inspects the project, reads its automatic transit source snapshot and passes the saved model
    /// to NativeMatrixModelAdmission.ValidateAsync.
    /// </summary>
    private static async Task ValidateSavedMatrixAxesAsync(string project)
    {
        BrasaRixProjectSnapshot snapshot =
            await BrasaRixProjectStore.ReadAutomaticTransitSourceAsync(
                await BrasaRixProjectStore.InspectAsync(project),
                CancellationToken.None);
        await NativeMatrixModelAdmission.ValidateAsync(project, snapshot.Model);
    }

    /// <summary>
    /// Opens project.sqlite read-only and builds a deterministic JSON fingerprint. It holds
    /// identity and revision, per-collection row counts in ordinal order, saved layer visibility,
    /// sorted spatial element ids, and matrix runs with layers sorted ordinally. Two captures with
    /// equal raw text therefore agree on everything read here. It throws when the project row is
    /// missing or a matrix run is still in staging.
    /// </summary>
    private static async Task<JsonElement> CaptureSavedModelAsync(string project)
    {
        await using var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(project, "project.sqlite"),
                Mode = SqliteOpenMode.ReadOnly
            }.ToString());
        await connection.OpenAsync();
        await using SqliteCommand identity = connection.CreateCommand();
        // The singleton row holds the id and revision; no row throws.
        identity.CommandText =
            "SELECT project_id,revision FROM project_state WHERE singleton=1";
        string id;
        long revision;
        await using (SqliteDataReader reader = await identity.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync())
                throw new InvalidDataException("Missing project identity.");
            id = reader.GetString(0);
            revision = reader.GetInt64(1);
        }
        var collections = new List<string>();
        var spatial = new List<string>();
        await using SqliteCommand catalog = connection.CreateCommand();
        // Sorted in SQL, and the SortedDictionary below sorts again ordinally, so the key order is
        // fixed either way.
        catalog.CommandText = "SELECT name FROM collection_catalog ORDER BY name";
        await using (SqliteDataReader reader = await catalog.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                collections.Add(reader.GetString(0));
        var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (string collection in collections)
        {
            // Each name is quoted as an identifier with embedded double quotes doubled; for
            // example, a"b becomes "a""b".
            catalog.CommandText =
                $"SELECT COUNT(*) FROM \"{collection.Replace("\"", "\"\"")}\"";
            counts[collection] = Convert.ToInt64(await catalog.ExecuteScalarAsync());
        }
        // Element ids are sorted, so the list compares equal whenever the same ids are saved.
        catalog.CommandText =
            "SELECT element_id FROM odmxs WHERE element_id IS NOT NULL ORDER BY element_id";
        await using (SqliteDataReader reader = await catalog.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                spatial.Add(reader.GetString(0));
        // A staging run is an unfinished write, and the capture refuses to fingerprint the project
        // while one remains.
        catalog.CommandText =
            "SELECT COUNT(*) FROM ms_matrix_runs WHERE state='staging'";
        if (Convert.ToInt64(await catalog.ExecuteScalarAsync()) != 0)
            throw new InvalidDataException("Unfinished matrix run remains.");
        catalog.CommandText =
            "SELECT json FROM project_fields WHERE name='infos'";
        // With no infos row, an empty object is parsed, so visibility falls back to a default
        // BrasaRixLayerVisibility.
        string infos = (string?)await catalog.ExecuteScalarAsync() ?? "{}";
        using JsonDocument infoDocument = JsonDocument.Parse(infos);
        JsonElement visibility =
            infoDocument.RootElement.TryGetProperty("visible", out JsonElement value)
                ? value.Clone()
                : JsonSerializer.SerializeToElement(new BrasaRixLayerVisibility());
        MatrixStoreCatalog matrix =
            await MatrixStore.CatalogAsync(project);
        // Runs are ordered by id and their layers by id, so equal projects serialise to identical
        // text.
        return JsonSerializer.SerializeToElement(new
        {
            projectId = id,
            revision,
            counts,
            visibility,
            spatial,
            runs = matrix.Runs
                .OrderBy(x => x.RunId, StringComparer.Ordinal)
                .Select(run => new
                {
                    id = run.RunId,
                    zones = run.ZoneCount,
                    layers = run.Layers.OrderBy(x => x.Id, StringComparer.Ordinal)
                        .Select(layer => new
                        {
                            id = layer.Id,
                            cells = layer.StoredCells,
                            total = layer.Total
                        })
                })
        });
    }

    /// <summary>
    /// Each required method must appear exactly once among the stages, in state saved. A
    /// duplicated, absent or failed stage throws, quoting that stage's error when exactly one match
    /// carries one. For example, a saved luce stage and a failed transit_frequency stage throw with
    /// transit_frequency's error.
    /// </summary>
    internal static void ValidateAutomaticAssignments(
        JsonElement response, bool roadOnly = false)
    {
        if (!response.TryGetProperty("job", out JsonElement job) ||
            !job.TryGetProperty("stages", out JsonElement stages))
            throw new InvalidDataException(
                "Automatic assignment acceptance requires the saved stage receipts.");
        string[] required = roadOnly ? ["luce"] :
            ["luce", "transit_frequency"];
        for (int index = 0; index < required.Length; index++)
        {
            string method = required[index];
            JsonElement[] matches = stages.EnumerateArray()
                .Where(stage => stage.GetProperty("method").GetString() == method)
                .ToArray();
            if (matches.Length != 1 ||
                matches[0].GetProperty("state").GetString() != "saved")
                throw new InvalidDataException(
                    "Required automatic assignment " + method + " failed: " +
                    (matches.Length == 1 && matches[0].TryGetProperty(
                        "error", out JsonElement error)
                        ? error.GetString() : "no saved result"));
        }
    }

    /// <summary>
    /// Built only by Parse. RunFreshDiagnostic uses with to replace Output while keeping every
    /// other field.
    /// </summary>
    internal sealed record Request(
        string BrowserRoot,
        string ProjectPath,
        string Output,
        JsonElement Guided,
        string[] MatrixLayers,
        int TimeoutSeconds,
        string RunId,
        string Binding,
        string SourceDigest,
        string ExpectedNativeSha256,
        bool RunAutomaticSimulations);
}

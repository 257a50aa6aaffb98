/*
 * Runs an end-to-end check of the desktop Home screen and of project opening, inside an off-screen
 * WPF window that hosts WebView2. Run prepares a fresh output folder, checks asset-root precedence
 * against fixture trees, starts the content host and hands control to the WPF application. When
 * the window loads, OnLoaded seeds the example projects, configures the browser and injects
 * Script, which drives the page and reports back through web messages. MessageHandler answers the
 * page's desktop requests with fixture data, saves screenshots on demand and settles the shared
 * Completion when the script sends its final report. OnLoaded then writes result.json and a last
 * screenshot, sets the exit code and shuts the application down, which lets Run return.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>
/// The entry point is Run; the nested classes carry state between the synchronous caller and the
/// asynchronous WPF and WebView2 callbacks.
/// </summary>
internal static class ReferenceHomeWindowTests {
  /// <summary>
  /// The injected page script starts on the page's load event. It polls every 100 ms for the Home
  /// object and gives up after about 600 tries, roughly one minute. It then checks layout,
  /// localization and catalogue behaviour, and opens the recent project through the normal opener
  /// while wrapping the presentation and opener functions to record phase labels. At three points
  /// it posts a referenceHomeTest message (recent, home, loading) and waits for the matching
  /// reference-…-captured reply, so the host's screenshot shows that exact state. It finishes by
  /// posting a complete message, either ok true with evidence or ok false with the error stack.
  /// </summary>
  private const string Script = """
    window.addEventListener('load', async () => {
      try {
        for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++) {
          if(i>600)throw Error('Home did not load');
          await new Promise(r=>setTimeout(r,100));
        }
        const home=app.temp.brasaRixHome.home;
        await home.projectsReady;
        await home.refreshProjects();
        await document.fonts.ready;
        await Promise.all([...document.images].map(image=>image.decode().catch(()=>{})));
        await new Promise(resolve=>setTimeout(resolve,600));
        await new Promise(requestAnimationFrame);
        await new Promise(requestAnimationFrame);
        if(app.temp.brasaRixWorkspace?.map||brasaRixEmptyStartup?.state!=='ready'||home.busy)
          throw Error('Startup must stay ready in Workspace without opening saved history');
        if(brasaRixProjectLab.state.section!=='files')throw Error('Startup must show Workspace');
        const recentList=home.projectCollections.firstElementChild.querySelector('.brasarix-project-scroll');
        const recentButton=recentList.querySelector('.brasarix-project-card');
        if(!recentButton)throw Error('Saved recent project is missing');
        for(const width of ['320px','']){
          recentList.style.width=width;
          await new Promise(requestAnimationFrame);
          const bounds=recentButton.getBoundingClientRect(),meta=recentButton.querySelector('.brasarix-project-card-meta'),name=recentButton.querySelector('.ms-recent-project-name');
          if(!name||bounds.height>60||name.getBoundingClientRect().height>21||meta.getBoundingClientRect().height>19||!name.title||!meta.title)
            throw Error('Recent project must use two compact lines with full-text tooltips at '+(width||'full width'));
        }
        const recentCaptured=new Promise(resolve=>chrome.webview.addEventListener('message',e=>{if(e.data==='reference-recent-captured')resolve();}));
        chrome.webview.postMessage({referenceHomeTest:'recent'});await recentCaptured;
        for(const [id,source] of [['brasarix_guided_model','By study area'],['brasarix_new_project','Empty']]) {
          const expected=brasaRixLocalization.text(source);
          if(brasaRixLocalization.language!=='en'&&expected===source)throw Error('Untranslated Home action: '+source);
          if(document.getElementById(id)?.textContent.trim()!==expected)throw Error('Home action language mismatch: '+source);
        }
        if(brasaRixLocalization.language!=='en'&&home.textContent.includes('Remote collaboration has not been connected for this installation.'))
          throw Error('Untranslated Home collaboration status');
        document.querySelector('[data-project-collection=local]').click();
        await home.refreshLocalProjects();
        const firstRefresh=home.refreshLocalProjects(),secondRefresh=home.refreshLocalProjects();
        if(firstRefresh!==secondRefresh)throw Error('Background catalogue reads must coalesce');
        await firstRefresh;
        const catalogue=await requestBrasaRixDesktopProject('local_projects',{});
        const defaultRoot=catalogue.folders.find(folder=>folder.default)?.path;
        if([...home.querySelectorAll('.ms-local-folder-row>.ms-local-project-path')].some(node=>node.textContent===defaultRoot))throw Error('Default folder must not occupy an extra list row');
        if([...home.querySelectorAll('.ms-local-folder-controls button')].some(button=>button.textContent.trim()===brasaRixLocalization.text('Refresh')))throw Error('Local projects refresh automatically');
        for(const name of home.querySelectorAll('.ms-recent-project-name'))if(Number(getComputedStyle(name).fontWeight)<600)throw Error('Recent project names must be bold');
        const row=home.querySelector('.ms-local-project-row'),metadata=row?.querySelector('.ms-local-project-metadata');
        if(!metadata||row.getBoundingClientRect().height>64)throw Error('Local project row must be compact');
        const path=metadata.querySelector('.ms-local-project-path').getBoundingClientRect(),opened=metadata.querySelector('.ms-project-last-opened').getBoundingClientRect();
        if(Math.abs(path.top-opened.top)>1||opened.left<path.right-1)throw Error('Last opened belongs to the right of the path');
        if(home.querySelector('.ms-local-projects .ms-project-status').textContent.includes(brasaRixLocalization.text('Loading…')))throw Error('Background refresh must not retain a Loading status');
        const button=home.querySelector('.ms-local-project-row button');
        if(!button||button.textContent.trim()!==brasaRixLocalization.text('Open'))throw Error('Ordinary example-folder Open action missing or untranslated');
        if(document.querySelector('[data-project-collection=examples]'))throw Error('Examples must use the ordinary working-folder list');
        if(button.getBoundingClientRect().width<=0)throw Error('Home action is hidden');
        const captured=new Promise(resolve=>chrome.webview.addEventListener('message',e=>{if(e.data==='reference-home-captured')resolve();}));
        chrome.webview.postMessage({referenceHomeTest:'home'}); await captured;
        const openingLabels=[],begin=beginBrasaRixWorkspacePresentation;
        let loadingCaptured=false;
        beginBrasaRixWorkspacePresentation=(...args)=>{
          const presentation=begin(...args),run=presentation.run.bind(presentation);
          presentation.run=(phase,action,cleanup)=>run(phase,async()=>{
            const label=home.projectProgressDetail?.textContent;
            if(label!==brasaRixLocalization.text(phase.replace(/^#/,'')))
              throw Error('Opening phase did not use the selected language: '+phase);
            openingLabels.push(label);
            if(phase==='#Loading project layers'&&!loadingCaptured) {
              loadingCaptured=true;
              if(getComputedStyle(home).display!=='none'||document.querySelector('.brasarix-opening-cover'))
                throw Error('Home or a cover obscures the map during project loading');
              await waitForBrasaRixVisibleFrame();
              const captured=new Promise(resolve=>chrome.webview.addEventListener('message',e=>{if(e.data==='reference-loading-captured')resolve();}));
              chrome.webview.postMessage({referenceHomeTest:'loading'}); await captured;
            }
            return action();
          },cleanup);return presentation;
        };
        let openingError=null;const originalAlert=showAlertError;
        globalThis.showAlertError=message=>{openingError=String(message);return originalAlert(message);};
        const workspace=await new Promise((resolve,reject)=>{
          const open=home.openExistingProject;
          home.openExistingProject=async(...args)=>{try{const value=await open.apply(home,args);resolve(value);return value;}catch(error){reject(error);throw error;}finally{home.openExistingProject=open;}};
          document.querySelector('[data-project-collection=recent]').click();
          recentButton.click();
        });
        beginBrasaRixWorkspacePresentation=begin;
        if (!workspace?.map) throw Error('Reference project failed before map presentation: '+(openingError??'No workspace was returned'));
        if(!workspace.classList.contains('brasarix-workspace-shell')||!workspace.brasaRixShell?.navigation?.isConnected
          ||workspace.querySelector('.cm-gis-command-bar'))
          throw Error('Product navigation regressed to the legacy GIS toolbar');
        const editorDraft=workspace.formContainer?.jsonEditor?.getDraftState?.();
        if(!editorDraft||typeof editorDraft.dirty!=='boolean'||!Number.isSafeInteger(editorDraft.pendingWrites))
          throw Error('The product editor cannot report a verifiable draft state');
        if(openingLabels.some(text=>!text||text.includes('#')||text.includes('Preparing workspace')))
          throw Error('Opening label is missing, untranslated or obsolete');
        if(!loadingCaptured||openingLabels.some(text=>text.startsWith('Tempo trascorso:')))
          throw Error('Opening must show the map without a centered elapsed-time counter: '+JSON.stringify({loadingCaptured,openingLabels,opening:app.temp.brasaRixWorkspaceOpening}));
        const native=workspace?.map?.brasaRixNativeProject;
        const projectId=workspace?.map?.brasaRixProject?.id;
        if(!projectId?.startsWith('reference-'))throw Error('The ordinary saved-project opener did not open the new copy'+(openingError?': '+openingError:''));
        const counts=native.renderingProjection.collectionCounts;
        for(const id of ['nodes','links','zones'])if(!(counts[id]>0))throw Error('Empty reference collection: '+id);
        await brasaRixProjectLab.ready;
        if(!brasaRixProjectLab.visible)throw Error('Saved project did not open in the unified Project Lab');
        brasaRixWorkspacePages.show('network');
        await new Promise(requestAnimationFrame);
        const map=workspace.map, toggle=map.brasaRixNetworkViewButton;
        if(brasaRixLocalization.language!=='en') {
          for(const source of ['Transit','Elements']) {
            if(brasaRixLocalization.text(source)===source)throw Error('Untranslated model group: '+source);
            if([...document.querySelectorAll('button,label,summary')].some(element=>element.textContent.trim()===source))
              throw Error('Model group language mismatch: '+source);
          }
        }
        if(!toggle||!map.toolbar.contains(toggle)||toggle.getBoundingClientRect().width<=0)
          throw Error('Network view selector missing from the visible shared toolbar');
        const modeItems=map.overlay_page.navbar.collapse.nav.items;
        for(const suffix of ['$editing','$shortest_path','$time_filter']) {
          const mode=modeItems[map.page.id+suffix];
          if(!mode||!(mode.compareDocumentPosition(toggle)&Node.DOCUMENT_POSITION_FOLLOWING))
            throw Error('Network view must follow the three map modes: '+suffix);
        }
        if(map.brasaRixNetworkView!=='functional'||!map.layers.nodes.visible)
          throw Error('Functional network must open with nodes');
        toggle.click();
        if(map.brasaRixNetworkView!=='physical'||map.layers.nodes.visible
          ||composeDeckLayerDefinition(map.layers.links_major).lineDirectionArrows)
          throw Error('Physical network did not hide nodes and arrows');
        toggle.click();
        if(map.brasaRixNetworkView!=='functional'||!map.layers.nodes.visible)
          throw Error('Functional network did not restore nodes');
        if(!map.legendOverlayOptions.draggable)throw Error('Workspace legend drag was lost');
        const extent=native.renderingProjection.extent;
        if(!extent||![extent.west,extent.east,extent.south,extent.north].every(Number.isFinite))
          throw Error('The reference project has no finite map extent');
        const originalExtent=JSON.stringify(extent);
        const initialView=map.getMapBounds();
        const studyExtent=getBrasaRixStudyAreaExtent(map.file.infos.study_area?.geometry);
        const expectedView=getBrasaRixInitialProjectionView(map.file.infos,extent);
        if(!initialView||![initialView.longitude,initialView.latitude,initialView.zoom].every(Number.isFinite))
          throw Error('The reference project has no finite initial view');
        if(studyExtent&&(initialView.longitude<studyExtent.west||initialView.longitude>studyExtent.east
          ||initialView.latitude<studyExtent.south||initialView.latitude>studyExtent.north))
          throw Error('Initial reference view is outside its study area');
        if(Math.abs(initialView.longitude-expectedView.longitude)>1e-7
          ||Math.abs(initialView.latitude-expectedView.latitude)>1e-7
          ||Math.abs(initialView.zoom-expectedView.zoom)>1e-7)
          throw Error('The standard project opener did not apply its initial study-area view');
        await new Promise(resolve=>setTimeout(resolve,2500));
        const boundaryGeometry=map.file.infos.study_area?.geometry;
        const boundaryLayer=map.brasaRixFeatureTiles.source().find(layer=>layer.id==='brasarix-study-boundary');
        if(map.file.infos.study_area?.osm_extract && (!boundaryLayer||boundaryLayer.props.data.geometry!==boundaryGeometry||
            boundaryLayer.props.pickable||boundaryLayer.props.filled))throw Error('The original study outline is missing or covers the map');
        const networkSelection=await (async()=>{
          const projection=native.renderingProjection;
          const {longitude,latitude}=initialView;
          const nearby=await requestBrasaRixViewport(native,projection,{collections:['links'],maximumFeatures:1500,
            west:longitude-.004,east:longitude+.004,south:latitude-.004,north:latitude+.004});
          const links=(nearby.collections?.links??[]).filter(feature=>feature.geometry.type==='LineString');
          const start=links.find(feature=>brasaRixReverseLink(feature,links) && getBrasaRixTileLayer(map,{collection:'links',type:feature.properties.ltyp}));
          if(!start)throw Error('Reference project has no paired road near the initial view');
          const reverse=brasaRixReverseLink(start,links);
          const [a,b]=start.geometry.coordinates;
          const viewport=new deck.WebMercatorViewport({id:map.page.id,width:800,height:600,zoom:17,
            longitude:(a[0]+b[0])/2,latitude:(a[1]+b[1])/2});
          const layer=getBrasaRixTileLayer(map,{collection:'links',type:start.properties.ltyp});
          const props={brasaRixTile:true,cityLayerId:layer.id,brasaRixCollection:'links',brasaRixType:start.properties.ltyp};
          const event=()=>({leftButton:true,srcEvent:{}});
          const pick={viewport,layer:{props},x:400,y:300};
          const selected=()=>map.brasaRixViewportProjection.selectionFeatures[0];
          const key=feature=>String(getBrasaRixTableRowKey(feature?.properties));
          const mode=map.brasaRixNetworkView;
          const checks=[];
          try {
            for(const view of ['functional','physical']){
              setBrasaRixNetworkView(map,view);
              if(!await map.selectBrasaRixTileFeature(pick,event()))throw Error('Road pick failed in '+view);
              const first=key(selected());
              if(![key(start),key(reverse)].includes(first))throw Error('Unexpected road selected in '+view);
              mapOnClick({...pick,layer:null,x:50,y:50},event());
              if(key(selected())!==first)throw Error('Background click cleared the selected road');
              if(!await map.selectBrasaRixTileFeature(pick,event()) || key(selected())!== (first===key(start)?key(reverse):key(start)))
                throw Error('Repeated pick did not reverse the selected road in '+view);
              const overlays=createBrasaRixDirectedModelSelection(map.brasaRixViewportProjection);
              const [outline,fill,arrow]=overlays.map(item=>item.props);
              if(boundaryLayer && [outline,fill,arrow].some(item=>item.maskId!=='brasarix-native-study-mask'))
                throw Error('Selected strokes escape the study boundary');
              const entry=outline.data[0],offset=item=>item.getOffset(entry)*(typeof item.getWidth==='function'?item.getWidth(entry):item.getWidth);
              if(Math.abs(offset(outline)-offset(fill))>1e-8||Math.abs(offset(arrow)-offset(fill))>1e-8||outline.getWidth(entry)-fill.getWidth(entry)!==4)
                throw Error('Selected road outline and arrow drift from the same centreline');
              checks.push({view,first,second:key(selected())});
            }
          }finally{
            setBrasaRixSelectionFeature(layer,null);
            map.deselectAll();
            setBrasaRixNetworkView(map,mode);
          }
          return checks;
        })();
        let cordonEvidence=null;
        const cordon=map.file.infos.public_transport?.display_cordon;
        if(cordon?.method==='transit_display_cordon_v1') {
          const projection=native.renderingProjection;
          const full={west:-180,south:-85,east:180,north:85};
          const readCollection=async collection=>{
            if(counts[collection]>25000)throw Error('Cordon fixture exceeds its bounded collection check: '+collection);
            const result=await requestBrasaRixViewport(native,projection,{...full,collections:[collection],maximumFeatures:25000});
            if(result.revision!==native.revision||result.truncatedCollections?.length)
              throw Error('Incomplete cordon fixture collection: '+collection);
            const features=result.collections[collection]??[];
            if(features.length!==counts[collection])throw Error('Full-world source collection count mismatch: '+collection);
            return features;
          };
          const zones=await readCollection('zones');
          const centroids=zones.filter(feature=>feature.properties?.transit_cordon_zone===true);
          if(centroids.length!==cordon.published_centroids||centroids.length===0)
            throw Error('Published external centroid zones are missing from the project');
          for(const centroid of centroids) {
            const original=cordon.centroids.find(feature=>feature.properties.id===centroid.properties.id);
            if(!original||JSON.stringify(original.geometry)!==JSON.stringify(centroid.geometry))
              throw Error('Published centroid geometry differs from its qualified source');
          }
          if(getBrasaRixTransitDisplayProjection(map,'zones',centroids)!==null)
            throw Error('External centroid zones were incorrectly clipped');
          const stops=await readCollection('stops'), routes=await readCollection('transit_routes');
          const sourceSnapshot=JSON.stringify({stops,routes});
          const displayedStops=getBrasaRixTransitDisplayProjection(map,'stops',stops).data;
          const displayedRoutes=getBrasaRixTransitDisplayProjection(map,'transit_routes',routes).data;
          if(displayedRoutes.length!==routes.length)
            throw Error('Selected source transit routes have no geometry inside the study area');
          const boundary=turf.feature(map.file.infos.study_area.geometry);
          const externalStops=stops.filter(stop=>!turf.booleanPointInPolygon(stop,boundary));
          if(displayedStops.length+externalStops.length!==stops.length)
            throw Error('Cordon display did not remove exactly the external stops');
          for(const stop of displayedStops)if(!turf.booleanPointInPolygon(stop,boundary))
            throw Error('A displayed stop lies outside the study polygon');
          const territory=new TransitTerritory(map.file.infos.study_area.geometry);
          for(const route of displayedRoutes) {
            const source=routes.find(item=>item.properties.id===route.properties.id);
            const paths=source.geometry.type==='LineString'?[source.geometry.coordinates]:source.geometry.coordinates;
            const expected=brasaRixTrimTransitPaths(paths,territory);
            const actual=route.geometry.type==='LineString'?[route.geometry.coordinates]:route.geometry.coordinates;
            if(JSON.stringify(actual)!==JSON.stringify(expected))
              throw Error('Transit display differs from the first-entry/last-exit reference');
            if(!territory.contains(actual[0][0])||!territory.contains(actual.at(-1).at(-1)))
              throw Error('Transit display retains an exterior terminal tail');
          }
          if(sourceSnapshot!==JSON.stringify({stops,routes}))throw Error('Cordon display mutated source schedules or geometry');
          const previousActive=map.activeLayer;
          const stopLayer=Object.values(map.layers).find(layer=>layer.tableDataProvider?.collection==='stops');
          if(externalStops.length&&stopLayer) {
            map.activeLayer=stopLayer;
            const beforeSelection=JSON.stringify(map.getMapBounds());
            if(!await selectBrasaRixTableEntity(stopLayer,native,projection,{id:externalStops[0].properties.id}))
              throw Error('External stop source details could not be selected');
            if(map.brasaRixViewportProjection.selectionFeatures.length
              ||beforeSelection!==JSON.stringify(map.getMapBounds()))
              throw Error('External stop selection escaped the study cordon');
            await selectBrasaRixTableEntity(stopLayer,native,projection,null);
          }
          const routeLayer=Object.values(map.layers).find(layer=>layer.tableDataProvider?.collection==='transit_routes');
          if(displayedRoutes.length&&routeLayer) {
            map.activeLayer=routeLayer;
            if(!await selectBrasaRixTableEntity(routeLayer,native,projection,{id:displayedRoutes[0].properties.id}))
              throw Error('Transit route source details could not be selected');
            const selected=map.brasaRixViewportProjection.selectionFeatures;
            if(!selected.length)throw Error('Municipal transit route selection is empty');
            const box=turf.bbox(turf.featureCollection(selected)),expectedBox=turf.bbox(displayedRoutes[0]);
            if(box.some((value,index)=>Math.abs(value-expectedBox[index])>1e-8))
              throw Error('Transit route highlight differs from the first-entry/last-exit display');
            await selectBrasaRixTableEntity(routeLayer,native,projection,null);
            map.setMapBounds({longitude:initialView.longitude,latitude:initialView.latitude,zoom:initialView.zoom});
          }
          map.activeLayer=previousActive;
          cordonEvidence={publishedCentroids:centroids.length,sourceStops:stops.length,
            displayedStops:displayedStops.length,externalStops:externalStops.length,
            sourceRoutes:routes.length,displayedRoutes:displayedRoutes.length,sourcePreserved:true};
        }
        if(originalExtent!==JSON.stringify(native.renderingProjection.extent))
          throw Error('Initial focus changed the full projection extent');
        if(document.contains(home))throw Error('Home did not hand over to the project');
        chrome.webview.postMessage({referenceHomeTest:'complete',ok:true,projectPath:native.projectPath,
          projectId,counts,extent,studyExtent,initialView,cordonEvidence,opening:app.temp.brasaRixWorkspaceOpening,
          language:brasaRixLocalization.language,openingLabels,networkSelection,
          standardOpener:true,manualRecentOpening:true,emptyWorkspaceStartup:true,recentTextUnclipped:true,recentCardsTwoLines:true,
          homeActionVisible:true,networkViewToggle:true,productNavigation:true,editorDraftTracking:true});
      }catch(error){chrome.webview.postMessage({referenceHomeTest:'complete',ok:false,error:error.stack||error.message});}
    });
    """;
  /// <summary>
  /// Returns 0 only when the page reported ok and the loading status was retired; every other path
  /// leaves the initial value of 1. This blocks the caller, because app.Run does not return until
  /// OnLoaded calls Shutdown.
  /// </summary>
  internal static int Run(string root, string library, string output) {
    // All later callbacks share this one object, so the fields set here are what OnLoaded and
    // MessageHandler see.
    var state=new RunState();
    state.output = output;
    state.library = library;
    // Requires a path that does not exist yet, so screenshots, result.json, folders.json and
    // seeded projects from an earlier run can never mix with this one.
    if (Path.Exists(state.output)) throw new InvalidOperationException(
      "Use a fresh test output.");
    Directory.CreateDirectory(state.output);
    // Runs before any host or window is created, so an asset-precedence failure throws out of Run
    // without starting WebView2.
    VerifyInstalledAssetSelection(state.output);
    // Started synchronously because Run is not async; the finally below disposes the host even if
    // the application run throws.
    state.host=EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
    // OnExplicitShutdown keeps the application alive when windows close; only the Shutdown call in
    // OnLoaded ends app.Run.
    state.app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
    state.browser=new WebView2();
    // Placed at -20000,-20000 with no taskbar entry and no activation, so the page renders at a
    // real 1200×800 size without appearing on screen; its Loaded event drives the whole test.
    var window=new Window {
      Content=state.browser, Width=1200, Height=800,
      WindowStartupLocation=WindowStartupLocation.Manual, Left=-20000, Top=-20000,
      ShowInTaskbar=false, ShowActivated=false
    };
    // Starts as failure; OnLoaded overwrites it with 0 only after a successful ok message.
    state.code=1;
    // Stays null until OnLoaded records the seeded example's location; the project commands in
    // MessageHandler read it and may set it.
    state.created=null;
    window.Loaded+=state.OnLoaded;
    // app.Run shows the window and pumps messages until Shutdown; the host is torn down afterwards
    // whether or not the run threw.
    try { state.app.Run(window); }
    finally { state.host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    return state.code;
  }
  // The caller may pass an inherited developer checkout that is not a complete
  // desktop asset distribution.  The installed media must therefore outrank
  // the caller's environment, while the historic source-tree paths remain.
  private static void VerifyInstalledAssetSelection(string output) {
    // In this fixture layout, installed/EvteRiaRoot plays the bundled media and
    // workspace/EvteRia/EvteRiaRoot plays a source-tree copy.
    var root=Path.Combine(output,"asset-selection");
    var installed=Path.Combine(root,"installed");
    var workspace=Path.Combine(root,"workspace");
    var bundled=Path.Combine(installed,"EvteRiaRoot");
    var local=Path.Combine(workspace,"EvteRia","EvteRiaRoot");
    // Both candidates get the same two marker files, index.html and
    // Configurations/CONFIGURATION_BRASARIX.js, so any choice between them turns on precedence
    // alone and not on one tree being incomplete.
    foreach (var candidate in new[]{bundled,local}) {
      Directory.CreateDirectory(Path.Combine(candidate,"Configurations"));
      File.WriteAllText(Path.Combine(candidate,"index.html"),"fixture");
      File.WriteAllText(Path.Combine(
        candidate,"Configurations","CONFIGURATION_BRASARIX.js"),"fixture");
    }
    // With no explicit root, the installed bundle must be returned ahead of the workspace copy.
    if (EvteRiaRootLocator.Find(null,installed,workspace)!=bundled)
      throw new InvalidOperationException("Installed assets lost precedence to a caller's checkout.");
    // An explicit root passed as the first argument must be returned even though an installed
    // bundle exists.
    if (EvteRiaRootLocator.Find(local,installed,workspace)!=local)
      throw new InvalidOperationException("Explicit developer asset override was ignored.");
    // The installed directory here points at a folder that was never created, so the lookup is
    // required to fall back to the workspace copy.
    if (EvteRiaRootLocator.Find(null,Path.Combine(root,"unbundled"),workspace)!=local)
      throw new InvalidOperationException("Unbundled development lookup no longer works.");
  }
  /// <summary>
  /// Holds everything Run builds and OnLoaded needs; MessageHandler reaches it through
  /// Completion.run to post replies, find the output folder and record the created project.
  /// </summary>
  private sealed class RunState {
    /// <summary>
    /// output is the fresh test folder. library is the reference library path passed to
    /// ReferenceProjectLibrary, and its directory also seeds the example folders. created is the
    /// single project directory the fixture will open.
    /// </summary>
    public string output, library, created;
    public WebView2 browser;
    public EvteRiaContentHost host;
    public int code;
    public Application app;
    /// <summary>
    /// Set lazily by OnLoaded with ??=, so a value assigned before Loaded fires would be kept
    /// instead of output/projects.
    /// </summary>
    public Func<string> projectsRoot;
    /// <summary>
    /// This handler is async void, so every failure has to be caught here. The catch records the
    /// failure in result.json, and the finally always disposes the browser and shuts the
    /// application down, which ends app.Run in Run.
    /// </summary>
    internal async void OnLoaded(object sender,RoutedEventArgs args) {
      var completion=new Completion();
      completion.run = this;
      // MessageHandler completes this with the script's final JSON. It is faulted instead by a
      // renderer process failure or by a missing loading-status retirement.
      completion.done = new System.Threading.Tasks.TaskCompletionSource<string>();
      try {
        var handler=new MessageHandler();
        handler.completion = completion;
        // Example projects are seeded under output/projects/Examples, inside the same projects
        // root that receives created reference copies.
        handler.exampleRoot = Path.Combine(output,"projects","Examples");
        // Folder settings are stored in output/folders.json. The projects root is passed as a
        // function and the example root as a method group, so both are read when needed rather
        // than copied now.
        handler.folders=new(Path.Combine(output,"folders.json"),
          projectsRoot??=(()=>Path.Combine(output,"projects")),handler.ExampleRoot,Path.GetDirectoryName(library)!);
        // Runs on the thread pool to keep the WPF dispatcher free; the list reads below are moved
        // off the dispatcher the same way.
        await Task.Run(handler.folders.EnsureInitialExamplesAsync);
        var list = await Task.Run(handler.folders.List);
        // Single throws unless seeding produced exactly one project. Its location becomes created,
        // so later list and open requests from the page refer to the seeded example.
        created = list.Projects.Single().Location;
        // A second seeding call must add nothing; if it added another copy, the count check below
        // fails the run.
        await Task.Run(handler.folders.EnsureInitialExamplesAsync);
        if((await Task.Run(handler.folders.List)).Projects.Length!=1)
          throw new InvalidOperationException("The example was seeded twice.");
        // The browser profile lives under output/webview, so storage starts empty on every run.
        var environment=await CoreWebView2Environment.CreateAsync(
          null,Path.Combine(output,"webview"),
          OffscreenBrowserTestRuntime.Options());
        await browser.EnsureCoreWebView2Async(environment);
        // Awaited before any script is added and before navigation starts.
        await ApplicationThemeSettings.AttachBrowserAsync(browser);
        // Runs before page scripts on every document: it requests the empty-startup path and
        // stores the studio language in localStorage. JsonSerializer.Serialize turns the language
        // into a quoted JavaScript string literal.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
          $"globalThis.brasaRixEmptyStartupRequested=true;localStorage.setItem('app_language',{JsonSerializer.Serialize(StudioLocalization.Language)});");
        // Added after the language script, so it is registered to run after it on each new
        // document.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
          StudioLocalization.BrowserScript);
        // A browser process failure faults the completion, so the wait below ends with an error
        // instead of running to its timeout.
        browser.CoreWebView2.ProcessFailed+=completion.OnProcessFailed;
        // Reset before the message handler is attached, so only status messages from this
        // navigation count toward the final check.
        handler.loadingStatusStarted = false;
        handler.loadingStatusRetired = false;
        // Attached before the script is added and before navigation, so no request or capture
        // message from the page can arrive while nothing is listening.
        browser.CoreWebView2.WebMessageReceived+=handler.OnWebMessage;
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Script);
        // Navigating to the host's base address starts the page; the injected scripts run on
        // document creation, and Script's own work waits for the load event.
        browser.Source=host.BaseAddress;
        // Allows four minutes. On timeout WaitAsync throws TimeoutException, the catch writes a
        // failure result and the exit code stays 1.
        var result = await completion.done.Task.WaitAsync(TimeSpan.FromMinutes(4));
        // This final screenshot is taken after the script has reported, with the opened project in
        // view.
        await using (var capture = File.Create(Path.Combine(output,"project.png")))
          await browser.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png,capture);
        // The page's complete message is saved unchanged, including its evidence fields or its
        // error stack.
        File.WriteAllText(Path.Combine(output,"result.json"),result);
        using var json = JsonDocument.Parse(result);
        // Only an ok value of true gives exit code 0; a result without ok throws here, and the
        // catch then overwrites result.json with the error.
        code=json.RootElement.GetProperty("ok").GetBoolean()?0:1;
      } catch (Exception error) {
        // Any failure, including a faulted completion, replaces result.json with ok false and the
        // exception text, so the file always shows the final outcome.
        File.WriteAllText(Path.Combine(output,"result.json"),
          JsonSerializer.Serialize(new{ok=false,error=error.ToString()}));
      } finally { browser.Dispose(); app.Shutdown(); }
    }
  }
  /// <summary>
  /// Shared between OnLoaded and MessageHandler: done is the single result slot, and run links back
  /// to the RunState.
  /// </summary>
  private sealed class Completion {
    public System.Threading.Tasks.TaskCompletionSource<string> done;
    public ReferenceHomeWindowTests.RunState run;
    /// <summary>
    /// TrySetException is used because the process may fail after the script has already settled
    /// the result; a second attempt is ignored instead of throwing.
    /// </summary>
    internal void OnProcessFailed(object _,CoreWebView2ProcessFailedEventArgs e)=>
      done.TrySetException(new Exception("WebView failed: "+e.ProcessFailedKind));
  }
  /// <summary>
  /// Acts as the desktop side of the page's bridge. It answers prefixed string requests with
  /// fixture data, tracks the project-progress activity status, and handles the script's capture
  /// and completion messages.
  /// </summary>
  private sealed class MessageHandler {
    public string exampleRoot;
    /// <summary>
    /// These flags track the project_progress activity. Started means a running state arrived;
    /// retired means the latest completed state asked not to retain its completion.
    /// </summary>
    public bool loadingStatusStarted, loadingStatusRetired;
    public LocalProjectFolders folders;
    public ReferenceHomeWindowTests.Completion completion;
    /// <summary>
    /// Passed to LocalProjectFolders as a method group, so the example root is looked up each time
    /// it is needed.
    /// </summary>
    internal string ExampleRoot()=>exampleRoot;
    /// <summary>
    /// While this handler awaits file writes or project creation, other messages can be handled on
    /// the dispatcher in the meantime.
    /// </summary>
    internal async void OnWebMessage(object sender,
      CoreWebView2WebMessageReceivedEventArgs e) {
      // WebMessageAsJson gives a JSON string value for messages the page posted as strings and a
      // JSON object for posted objects; the two branches below split on that difference.
      using var json=JsonDocument.Parse(e.WebMessageAsJson);
      if (json.RootElement.ValueKind==JsonValueKind.String) {
        var text=json.RootElement.GetString();
        // A status message is the prefix followed by a JSON object, and slicing off the prefix by
        // its length leaves that object. For example,
        // desktop-activity-status:{"id":"project_progress","state":"running"} sets started and
        // clears retired.
        if (text.StartsWith("desktop-activity-status:",StringComparison.Ordinal)) {
          using var status=JsonDocument.Parse(
            text["desktop-activity-status:".Length..]);
          // Only the project_progress activity is tracked; statuses with any other id are ignored.
          if (status.RootElement.GetProperty("id").GetString()
            =="project_progress") {
            var state=status.RootElement.GetProperty("state").GetString();
            // A new running state clears any earlier retirement, so the final flags describe the
            // latest opening.
            if (state=="running") {
              loadingStatusStarted=true;
              loadingStatusRetired=false;
            } else if (state=="completed") {
              // Counts as retired only when retainCompletion is present and exactly false. A
              // completed state without that property, or with true, leaves the status not
              // retired.
              loadingStatusRetired=status.RootElement.TryGetProperty(
                "retainCompletion",out var retain) && retain.ValueKind==JsonValueKind.False;
            }
          }
        } else if (text.StartsWith("desktop-auth-vault-request:")) {
          // Vault requests are answered at once with ok and a null error, echoing the requestId so
          // the page can match the reply; no vault is read or written.
          using var request=JsonDocument.Parse(text["desktop-auth-vault-request:".Length..]);
          completion.run.browser.CoreWebView2.PostWebMessageAsString(
            "desktop-auth-vault-response:"+JsonSerializer.Serialize(new {
              requestId=request.RootElement.GetProperty("requestId").GetString(),ok=true,error=(string)null}));
        } else if (text.StartsWith("desktop-project-request:")) {
          // Every project request carries a requestId and a command, and the reply below echoes
          // the requestId whatever the outcome.
          using var request=JsonDocument.Parse(text["desktop-project-request:".Length..]);
          var requestId=request.RootElement.GetProperty("requestId").GetString();
          // Commands are dispatched by exact string; anything unlisted throws and is reported back
          // as ok false.
          var command=request.RootElement.GetProperty("command").GetString();
          object data;
          try {
            if (command=="create_reference_project") {
              // Rejected once created holds a directory, so at most one reference copy is made per
              // run; OnLoaded sets created from the seeded example before the page loads.
              if (completion.run.created!=null)
                throw new InvalidOperationException("Unexpected duplicate creation.");
              var created=await ReferenceProjectLibrary.CreateAsync(
                Path.Combine(completion.run.output,"projects"),null,completion.run.library);
              completion.run.created=created.ProjectDirectory;
              data=new{ok=true,projectDirectory=created.ProjectDirectory,projectId=created.ProjectId,
                name=created.Name,revision=created.Revision};
            } else if (command=="local_projects") {
              // The catalogue comes from the same LocalProjectFolders used for seeding, serialized
              // with the catalogue's own JSON options so the field names match what the page
              // reads.
              var catalog=await Task.Run(folders.List);
              data=JsonSerializer.SerializeToElement(new{ok=true,
                folders=catalog.Folders,projects=catalog.Projects},RecentProjectCatalog.JsonOptions);
            } else if (command is "list_projects" or "project_catalog") {
              // Creates a reference copy only if no project was recorded yet; otherwise the
              // recorded directory is reported as the single recent project.
              if (completion.run.created == null) {
                var created=await ReferenceProjectLibrary.CreateAsync(
                  Path.Combine(completion.run.output,"projects"),null,completion.run.library);
                completion.run.created=created.ProjectDirectory;
              }
              // Reads the stored id, directory and revision from the project on disk, so the page
              // is handed the real project's identity.
              var metadata=await BrasaRixProjectStore.InspectAsync(
                completion.run.created);
              data=new{ok=true,projects=new[] {new{
                // The name is long and ends in 90 W characters, which exercises the script's
                // two-line height limits and full-text tooltip checks on the recent card. dirty
                // true and current timestamps fill in the rest of the metadata.
                projectId=metadata.ProjectId,
                name="Recent project with a deliberately long name for the third line and complete readable metadata — "+new string('W',90),
                projectDirectory=metadata.ProjectDirectory,
                revision=metadata.Revision,
                dirty=true,
                missing=false,
                createdAt=DateTimeOffset.UtcNow,
                updatedAt=DateTimeOffset.UtcNow
              }}};
            } else if (command=="open_project_path"&&completion.run.created!=null&&
              request.RootElement.GetProperty("arguments").GetProperty("projectPath").GetString()==
              completion.run.created) {
              // Only the recorded project is opened here; a request for any other path falls
              // through to the unexpected-command error. The snapshot supplies the model and the
              // projection summary returned below.
              var snapshot=await ProjectRenderingLifecycle.OpenAsync(completion.run.created);
              // Registers the project with the content host at the snapshot's revision. The
              // returned viewport, table, link-count and tile endpoints are what the page later
              // uses to fetch map data.
              var endpoints=completion.run.host.RegisterRenderingProject(
                completion.run.created,snapshot.Revision);
              data=new{ok=true,projectDirectory=completion.run.created,
                databasePath=snapshot.DatabasePath,projectId=snapshot.ProjectId,
                name=snapshot.Name,revision=snapshot.Revision,model=snapshot.Model,
                projection=new{ok=true,collectionCounts=snapshot.Projection.CollectionCounts,
                  spatialCollections=snapshot.Projection.SpatialCollections,
                  extent=snapshot.Projection.Extent==null?null:new{
                    west=snapshot.Projection.Extent.West,
                    south=snapshot.Projection.Extent.South,
                    east=snapshot.Projection.Extent.East,
                    north=snapshot.Projection.Extent.North},
                  maximumFeaturesPerRequest=snapshot.Projection.MaximumFeaturesPerRequest,
                  viewport=endpoints.Viewport,table=endpoints.Table,
                  linkCounts=endpoints.LinkCounts,tiles=endpoints.Tiles}};
            } else throw new InvalidOperationException("Unexpected fixture command: "+command);
          } catch (Exception error) { data=new{ok=false,error=new{message=error.Message}}; }
          // Sent whether the command succeeded or failed. The catch above turns any error into ok
          // false with its message, so every page request gets an answer under its requestId.
          completion.run.browser.CoreWebView2.PostWebMessageAsString(
            "desktop-project-response:"+JsonSerializer.Serialize(new{requestId,data}));
        }
        // String messages end here, so only object messages reach the referenceHomeTest checks
        // below.
        return;
      }
      // Object messages without a referenceHomeTest property are ignored.
      if (json.RootElement.TryGetProperty("referenceHomeTest",out var kind)) {
        // The three capture points pause the script. The screenshot is saved as output/<kind>.png,
        // and the reply reference-<kind>-captured lets the script continue.
        if (kind.GetString() is "home" or "loading" or "recent") {
          var captureKind=kind.GetString();
          var capturePath=Path.Combine(completion.run.output,
            captureKind+".png");
          // The file stream is disposed at the end of this block, after the reply below has been
          // posted.
          await using var capture=File.Create(capturePath);
          await completion.run.browser.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png,capture);
          completion.run.browser.CoreWebView2.PostWebMessageAsString(
            "reference-"+captureKind+"-captured");
        } else {
          // Any other kind is treated as the final report; ok must be present, or GetProperty
          // throws.
          var ok=json.RootElement.GetProperty("ok").GetBoolean();
          // A successful page report still fails the run unless the opener's progress status both
          // started and was retired. Otherwise the whole message JSON becomes the result that
          // OnLoaded writes.
          if (ok && (!loadingStatusStarted || !loadingStatusRetired))
            completion.done.TrySetException(new Exception(
              "The real project opener did not retire its compact loading status."));
          else completion.done.TrySetResult(e.WebMessageAsJson);
        }
      }
    }
  }
}

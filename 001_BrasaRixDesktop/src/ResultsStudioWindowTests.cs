/*
 * Runs end-to-end UI checks of the results studio window, driving WPF windows and their WebView2
 * browsers from offscreen positions. Run picks one mode from environment variables: saved-project
 * playback, road-control tests, configuration screenshots, or the full static, dynamic and micro
 * check sequence. Each mode starts a content host and a WPF Application whose async Startup
 * handler does all the work. Closing windows does not end the Application; only the explicit
 * Shutdown in its finally block does. Browser state is read by polling ExecuteScriptAsync, whose
 * JSON-encoded result must equal the string "true". Run returns 0 only when a mode reaches its
 * success assignment, and 1 otherwise.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace BrasaRix.Desktop;

internal static class ResultsStudioWindowTests
{
    /// <summary>
    /// Blocks the calling thread inside app.Run until the Startup handler calls Shutdown, then
    /// disposes the host and returns the exit code. testParent receives fixtures and artifacts, and
    /// browserRoot is served by the content host.
    /// </summary>
    internal static int Run(string testParent, string browserRoot)
    {
        // A set road-control fixture means an externally prepared project is used. Only when it is
        // unset do the corridor microsimulation tests run first, before any window exists.
        var configuredProject = Environment.GetEnvironmentVariable("BRASARIX_ROAD_CONTROL_FIXTURE");
        if (configuredProject is null)
            CorridorMicrosimulationTests.Run(testParent);
        var playback = Environment.GetEnvironmentVariable("BRASARIX_PLAYBACK_PROJECT");
        // The Length pattern treats an empty string like an unset variable, so only a non-empty
        // playback path switches to RunPlayback.
        if (playback is { Length: > 0 })
            return RunPlayback(playback, testParent, browserRoot);
        if (configuredProject is not null)
        {
            var fullProject = Path.GetFullPath(configuredProject);
            // The fixture must resolve to a path strictly below testParent. The appended separator
            // stops sibling prefixes from matching: with testParent C:\t, a fixture at C:\t2\p
            // fails because it does not start with "C:\t\". The road-controls flag must also be
            // exactly "1".
            if (!fullProject.StartsWith(Path.GetFullPath(testParent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || Environment.GetEnvironmentVariable("BRASARIX_ROAD_CONTROLS_TEST") != "1")
                throw new InvalidOperationException("The control fixture must be an isolated project under the test output folder.");
        }
        // With no configured fixture, ResultsStoreTests builds a project and returns its path. It
        // runs synchronously, before the WPF dispatcher starts.
        var project = configuredProject ?? ResultsStoreTests.RunAsync(testParent).GetAwaiter().GetResult();
        // fixture.json must sit beside the project file. Its "analysis" element is cloned so the
        // value no longer depends on the parsed document's buffers, and the startup handler can
        // still use it later.
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(project)!, "fixture.json")));
        var analysis = document.RootElement.GetProperty("analysis").Clone();
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // A unique profile root per run; the "main" and "results" subfolders keep the two WebView2
        // user data folders apart.
        var profile = Path.Combine(Path.GetTempPath(), "BrasaRixResultsTest", Guid.NewGuid().ToString("N"));
        // OnExplicitShutdown keeps app.Run alive while windows open and close; the finally block's
        // Shutdown is what ends it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int exitCode = 1;
        // The handler is async void, so every failure is caught inside it and reported through
        // exitCode instead of escaping to the dispatcher.
        app.Startup += async (_, _) =>
        {
            ResultsStudioWindow? window = null;
            MainWindow? main = null;
            // Both WebView2 environment variables are captured here so the finally block can
            // restore them; a null value restores them to unset.
            var previousProfile = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            var previousFlags = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            try
            {
                // WebView2 reads these variables when the browser environment is created, so they
                // must be set before MainWindow builds its browser. Concatenating a null
                // previousFlags yields a leading space, which Trim removes.
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(profile, "main"));
                // Offscreen windows count as occluded, and this browser flag keeps them from being
                // throttled as background windows.
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", (previousFlags + " --disable-backgrounding-occluded-windows").Trim());
                // A fresh pipe name for each run keeps concurrent test runs from colliding.
                var options = DesktopOptions.Parse(new[] {
                    "--evteria-root", browserRoot, "--open-project", project,
                    "--agent-pipe", "results-test-" + Guid.NewGuid().ToString("N") });
                // Far negative coordinates, no activation and no taskbar entry keep the window
                // invisible. The road-control branch later asserts exactly these settings.
                main = new MainWindow(host, options)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false
                };
                main.Show();
                var mainBrowser = (Microsoft.Web.WebView2.Wpf.WebView2)main.FindName("Browser")!;
                // Waits up to 90 seconds. The || short-circuit runs no script while CoreWebView2
                // is still null. The page must report a map object carrying brasaRixNativeProject.
                var openingDeadline = DateTime.UtcNow.AddSeconds(90);
                while (mainBrowser.CoreWebView2 is null ||
                    await mainBrowser.ExecuteScriptAsync("typeof getBrasaRixMap==='function'&&!!getBrasaRixMap()?.brasaRixNativeProject") != "true")
                {
                    if (DateTime.UtcNow > openingDeadline)
                        throw new TimeoutException("Synthetic Main Map did not open.");
                    await Task.Delay(100);
                }
                // The results window gets its own environment with offscreen options and a
                // separate "results" user data folder, distinct from the main window's profile.
                var shared = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    options: OffscreenBrowserTestRuntime.Options(),
                    userDataFolder: Path.Combine(profile, "results"));
                // The selection callback sets this flag only for this project with a four-element
                // bounds array. Later the test fails if the flag was ever set.
                var located = false;
                // Every feature flag is off and transit runs in "static" mode. The analysis
                // provider always returns the cloned fixture analysis.
                window = new ResultsStudioWindow(project, host.BaseAddress, shared,
                    selection => located = selection.GetProperty("projectPath").GetString() == project
                        && selection.GetProperty("bounds").GetArrayLength() == 4,
                    () => Task.FromResult(analysis),
                    useSharedMapRuntime: false, resultsFeaturesAvailable: false, subnetworksEnabled: false,
                    microEmbeddedNetwork: false,
                    microExternalControls: false,
                    transitRuntimeMode: "static")
                {
                    Owner = main, WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false
                };
                // The default JsonElement is passed here; later the test expects the basemap name
                // to contain 'Positron' before any explicit basemap is set.
                window.SetBasemap(default);
                // Reads the private "browser" field by reflection. If the field is renamed,
                // GetField returns null and this line throws.
                var browser = (Microsoft.Web.WebView2.Wpf.WebView2)typeof(ResultsStudioWindow)
                    .GetField("browser", System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                // The handler is attached before Show so the first navigation cannot complete
                // unobserved. TrySetResult ignores any later navigations.
                var ready = new TaskCompletionSource<bool>();
                browser.NavigationCompleted += (_, e) => ready.TrySetResult(e.IsSuccess);
                window.Show();
                try
                {
                    // WaitAsync throws TimeoutException after 20 seconds. A false result means
                    // navigation finished but failed.
                    if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(20)))
                        throw new InvalidOperationException("Results document navigation failed.");
                }
                catch (TimeoutException exception)
                {
                    // If the window shows a TextBlock instead of the browser, its text explains
                    // the failure; otherwise the content type name is reported.
                    var state = window.Content is System.Windows.Controls.TextBlock text
                        ? text.Text : window.Content.GetType().Name;
                    throw new TimeoutException(
                        $"Results navigation did not complete. Window state: {state}; source: {browser.Source}", exception);
                }
                // Polls the predicate every 30 ms for up to 15 seconds. On timeout it reports lab
                // errors, the restore error, travel time, run id, the blocked flag and the page
                // text.
                async Task WaitAsync(string predicate)
                {
                    var deadline = DateTime.UtcNow.AddSeconds(15);
                    while (await browser.ExecuteScriptAsync(predicate) != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            var state = await browser.ExecuteScriptAsync("JSON.stringify({errors:window.brasaRixLabErrors,restoreError:window.fixtureRestoreError,travelTime:document.querySelector('#travel-time')?.textContent,run:window.brasaRixStaticResults?.runId,blocked:window.brasaRixStaticSetup?.blocksResults,body:document.body.innerText})");
                            throw new TimeoutException($"Native results UI did not satisfy {predicate}: {state}");
                        }
                        await Task.Delay(30);
                    }
                }
                // Clicks the legend overlay button of the shared map attached to the #map element.
                // Each call flips the legend panel's hidden state.
                async Task ToggleLegend()
                {
                    await browser.ExecuteScriptAsync("document.getElementById('map').brasaRixSharedMap.legendOverlayButton.click()");
                }
                // Opening a saved run while setup is unready or a road workflow is busy would race
                // with it.
                await WaitAsync("window.brasaRixStaticSetup?.ready && !window.brasaRixRoadWorkflowBusy");
                // The script does not wait for the promise, so its outcome is recorded in globals.
                // The next line polls for fixtureOpened.
                await browser.ExecuteScriptAsync("brasaRixStaticSetup.openSaved({kind:'static-run',id:'fixture'}).then(()=>globalThis.fixtureOpened=true).catch(e=>globalThis.fixtureOpenError=e.message)");
                // The status must mention the fixture network's '3 directed arcs', which confirms
                // the saved run was loaded.
                await WaitAsync("globalThis.fixtureOpened===true && document.querySelector('#status').textContent.includes('3 directed arcs')");
                if (Environment.GetEnvironmentVariable("BRASARIX_ROAD_CONTROLS_TEST") == "1")
                {
                    // Windows closer than -10000 or set to activate would be visible on screen, so
                    // the road-control run refuses to continue.
                    if (main.Left > -10000 || window.Left > -10000 || main.ShowActivated || window.ShowActivated)
                        throw new InvalidOperationException("Road control tests require isolated offscreen windows.");
                    // Switches to the static view and clicks the first visible visual-picker
                    // button in the secondary row before the road-control tests take over.
                    await browser.ExecuteScriptAsync("document.querySelector('[data-view=static]').click();document.querySelector('.lab-secondary-row .lab-visual-picker:not([hidden]) button').click()");
                    await RoadControlTests.RunAsync(browser, testParent);
                    // The return skips every later check; the finally block still closes windows
                    // and shuts down.
                    exitCode = 0;
                    return;
                }
                // Configuration mode visits three views, opens each one's panel, then saves a
                // state JSON and a PNG per view into testParent.
                if (Environment.GetEnvironmentVariable("BRASARIX_CONFIGURATION_TEST") == "1")
                {
                    foreach (var (view, panel) in new[] {
                        ("static", "static-setup"), ("dynamic", "within-day-selection"),
                        ("micro", "micro-corridor") })
                    {
                        await browser.ExecuteScriptAsync($"document.querySelector('[data-view={view}]').click();document.querySelector('.lab-secondary-row .lab-visual-picker:not([hidden]) button').click()");
                        if (view == "static")
                        {
                            // Only the static view needs a new simulation; its algorithm control
                            // sits inside a details element, which is opened so the control has
                            // height.
                            await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-list [data-new]').click()");
                            await WaitAsync("window.brasaRixStaticSetup.dirty&&!window.brasaRixRoadWorkflowBusy");
                            await browser.ExecuteScriptAsync("document.querySelector('#static-simulation-controls [name=algorithm]').closest('details').open=true");
                        }
                        // The panel must exist, must not carry lab-inactive, and must have
                        // non-zero rendered height.
                        await WaitAsync($"(()=>{{const p=document.getElementById('{panel}');return !!p&&!p.classList.contains('lab-inactive')&&p.getBoundingClientRect().height>0;}})()");
                        var visibleControl = view == "static" ? "#static-simulation-controls [name=algorithm]"
                            : view == "dynamic" ? "#within-day-name" : "#subnetwork-name";
                        await WaitAsync($"(()=>{{const p=document.querySelector('{visibleControl}');return !!p&&p.getBoundingClientRect().height>0;}})()");
                        // A 150 ms pause lets layout and painting settle before the state dump and
                        // the capture.
                        await Task.Delay(150);
                        // Files are named per view, for example static-state.json and
                        // static-configuration.png.
                        var statePath = Path.Combine(testParent, view + "-state.json");
                        var state = await browser.ExecuteScriptAsync("JSON.stringify({errors:window.brasaRixLabErrors,body:document.body.innerText})");
                        File.WriteAllText(statePath, state);
                        using var configurationCapture = File.Create(Path.Combine(testParent, view + "-configuration.png"));
                        await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, configurationCapture);
                    }
                    // The summary file is written only after all three views have passed.
                    File.WriteAllText(Path.Combine(testParent, "configuration.json"), "{\"passed\":true,\"pages\":[\"static\",\"dynamic\",\"micro\"]}");
                    exitCode = 0;
                    return;
                }
                // Selects the map visual of the static view by its data attribute or by a label
                // matching 'Mappa' or 'Map'. If no button matches, the optional chaining skips the
                // click.
                await browser.ExecuteScriptAsync("[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=\"view-static\"] button')].find(b=>b.dataset.labVisual==='map'||/Mappa|Map/.test(b.textContent))?.click()");
                if (await browser.ExecuteScriptAsync("(window.brasaRixLabErrors || []).length === 0 && typeof initializeBrasaRixSharedMapRuntime === 'function'") != "true")
                {
                    var errors = await browser.ExecuteScriptAsync("JSON.stringify({errors:window.brasaRixLabErrors,bootstrap:typeof initializeBrasaRixSharedMapRuntime})");
                    throw new InvalidOperationException("Results must initialize its packaged map runtime without script errors: " + errors);
                }
                // Calls the initializer twice and passes only if the second call leaves the same
                // runtime object in place.
                if (await browser.ExecuteScriptAsync("(() => { initializeBrasaRixSharedMapRuntime(); const runtime = globalThis.brasaRixSharedMapRuntime; initializeBrasaRixSharedMapRuntime(); return !!runtime && runtime === globalThis.brasaRixSharedMapRuntime; })()") != "true")
                    throw new InvalidOperationException("The shared map runtime must initialize only once per document.");
                await WaitAsync("window.brasaRixLabMenus?.groups.has('results')");
                await WaitAsync("document.querySelector('.lab-command-bar').parentElement === document.querySelector('.lab-menu-bar') && !document.querySelector('[data-lab-menu=options]')");
                // The results window must not show data, prepare or compute menus, and #runs,
                // #corridors and #refresh must live in the sidebar. #refresh must not be in a
                // command menu, and #transit-simulation must be absent.
                await WaitAsync("document.querySelectorAll('[data-lab-menu=data],[data-lab-menu=prepare],[data-lab-menu=compute]').length === 0 && !!document.querySelector('#runs').closest('.lab-sidebar') && !!document.querySelector('#corridors').closest('.lab-sidebar') && !!document.querySelector('#refresh').closest('.lab-sidebar') && !document.querySelector('#refresh').closest('.lab-command-menu') && !document.querySelector('#transit-simulation')");
                await WaitAsync("document.querySelectorAll('#static-convergence-chart path').length > 2");
                await WaitAsync("document.querySelector('#legend').textContent.includes('km/h')");
                // Setting the value alone fires no listener, so a change event is dispatched
                // explicitly; the same pattern is used for every control below.
                await browser.ExecuteScriptAsync("document.querySelector('#speed-theme').value='traffic';document.querySelector('#speed-theme').dispatchEvent(new Event('change'))");
                await WaitAsync("[...document.querySelectorAll('#legend .traffic-color-ticks span')].some(e=>e.textContent==='80') && !document.querySelector('#legend .traffic-color-ticks').textContent.includes('%')");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=dynamic]').click()");
                // Before results are injected, the dynamic convergence field shows '—'.
                await WaitAsync("window.brasaRixWithinDaySubnetworks && document.querySelector('#dynamic-convergence').textContent==='—'");
                // Injects within-day results whose summary is the fixture's dynamicAssignment. The
                // clock has four steps 300 seconds apart, from 0 to 900.
                await browser.ExecuteScriptAsync("brasaRixWithinDayResults.set({available:true,features:[],clock:[0,300,600,900],summary:"
                    + analysis.GetProperty("dynamicAssignment").GetRawText() + "})");
                // Expects the badge gone, 'Convergente' shown, both charts drawn, and at least
                // five validation items.
                await WaitAsync("!document.querySelector('#dynamic-badge') && document.querySelector('#dynamic-convergence').textContent.includes('Convergente') && document.querySelectorAll('#dynamic-flow-chart path').length > 2 && document.querySelectorAll('#dynamic-convergence-chart path').length > 2 && document.querySelectorAll('#dynamic-checks .validation-item').length >= 5");
                await browser.ExecuteScriptAsync("""
(()=>{
  document.querySelector('[data-view=static]').click();
  const select=document.querySelector('#corridors');
  select.selectedIndex=Array.from(select.options).findIndex(o=>o.text==='Fixture corridor');
  select.dispatchEvent(new Event('change'));
})()
""");
                // Selecting 'Fixture corridor' must show a travel time containing '320'.
                await WaitAsync("document.querySelector('#travel-time').textContent.includes('320')");
                await WaitAsync("document.querySelector('#basemap-name').textContent.includes('Positron')");
                await WaitAsync("!!document.querySelector('#map canvas') && !!window.brasaRixLabMapAdapters?.get('map')?.deckOverlay");
                await WaitAsync("!!document.querySelector('[data-component=central-map-toolbar]') && !!document.querySelector('#view-static .legend-panel')");
                await WaitAsync("!!document.querySelector('#legend').closest('.legend-panel') && !document.querySelector('#view-static .map-panel > #legend')");
                await WaitAsync("!!document.getElementById('map').brasaRixSharedMap?.legendOverlayButton?.isConnected && document.getElementById('map').brasaRixSharedMap.legendPanel.contains(document.getElementById('legend'))");
                // Forces the legend to hidden first, so the two toggles below check both
                // directions whatever the starting state.
                if (await browser.ExecuteScriptAsync("document.getElementById('map').brasaRixSharedMap.legendPanel.hidden") == "false")
                    await ToggleLegend();
                await WaitAsync("document.getElementById('map').brasaRixSharedMap.legendPanel.hidden");
                await ToggleLegend();
                await WaitAsync("!document.getElementById('map').brasaRixSharedMap.legendPanel.hidden");
                // The legend panel must be at most 361 px wide. Exactly five width samples must
                // sit on one row within 1 px and inside the panel's left and right edges. The
                // color bar must be at least 10 px tall.
                if (await browser.ExecuteScriptAsync("(() => {\r\n  const panel=document.querySelector('#view-static .legend-panel').getBoundingClientRect();\r\n  const samples=[...document.querySelectorAll('#legend .traffic-width-sample')];\r\n  const boxes=samples.map(e=>e.getBoundingClientRect());\r\n  return panel.width<=361 && samples.length===5 &&\r\n    boxes.every(r=>Math.abs(r.top-boxes[0].top)<1) &&\r\n    boxes.every(r=>r.left>=panel.left && r.right<=panel.right) &&\r\n    document.querySelector('#legend .traffic-color-bar').getBoundingClientRect().height>=10;\r\n})()") != "true")
                    throw new InvalidOperationException("Traffic legend scales must fit one compact panel, with five aligned width samples.");
                // Captures are saved beside the project file, not in testParent.
                using (var legendCapture = File.Create(Path.Combine(Path.GetDirectoryName(project)!, "results-legend.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, legendCapture);
                // Blue-red theme in English must relabel the legend 'Flow (veh/h)' and show three
                // color ticks.
                await browser.ExecuteScriptAsync("document.querySelector('#speed-theme').value='blue-red';document.querySelector('#speed-theme').dispatchEvent(new Event('change'));brasaRixLocalization.set('en')");
                await WaitAsync("document.querySelector('#legend').textContent.includes('Flow (veh/h)') && document.querySelectorAll('#legend .traffic-color-ticks span').length===3");
                await browser.ExecuteScriptAsync("document.querySelector('#thickness').value='4';document.querySelector('#thickness').dispatchEvent(new Event('input'))");
                // With thickness 4, the fifth width swatch must be exactly 20px tall.
                await WaitAsync("document.querySelectorAll('#legend .traffic-width-symbol .swatch')[4].style.height==='20px'");
                // The original width is saved, the window narrowed to 820 to test the compact
                // layout, then restored afterwards.
                var wideWidth = window.Width;
                window.Width = 820;
                await Task.Delay(150);
                // At compact width, the panel must still be at most 361 px wide and sit below the
                // map toolbar, with the samples aligned and inside it.
                if (await browser.ExecuteScriptAsync("(() => {const p=document.querySelector('#view-static .legend-panel').getBoundingClientRect(), t=document.querySelector('#view-static [data-component=central-map-toolbar]').getBoundingClientRect(), r=[...document.querySelectorAll('#legend .traffic-width-sample')].map(e=>e.getBoundingClientRect());return p.width<=361 && p.top>=t.bottom && r.every(x=>Math.abs(x.top-r[0].top)<1 && x.left>=p.left && x.right<=p.right);})()") != "true")
                    throw new InvalidOperationException("Traffic legend must retain aligned width samples at a compact window size.");
                using (var legendCapture = File.Create(Path.Combine(Path.GetDirectoryName(project)!, "results-legend-compact.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, legendCapture);
                window.Width = wideWidth;
                // Switching back to Italian must change the legend label to 'Flusso (veicoli/h)'.
                await browser.ExecuteScriptAsync("brasaRixLocalization.set('it')");
                await WaitAsync("document.querySelector('#legend').textContent.includes('Flusso (veicoli/h)')");
                await browser.ExecuteScriptAsync("document.querySelector('#basemap-visible').click()");
                // After toggling basemap visibility, the map style must contain a layer with id
                // 'paper'.
                await WaitAsync("window.brasaRixLabMapAdapters.get('map').obj.getStyle().layers.some(layer=>layer.id==='paper')");
                // Sets the basemap from the host side; the page must then name CARTO and show the
                // basemap checkbox checked.
                window.SetBasemap(JsonSerializer.SerializeToElement(new
                    { providerId = "carto", variantId = "light" }));
                await WaitAsync("document.querySelector('#basemap-name').textContent.includes('CARTO') && document.querySelector('#basemap-visible').checked");
                await ToggleLegend();
                await WaitAsync("document.getElementById('map').brasaRixSharedMap.legendPanel.hidden");
                await ToggleLegend();
                await WaitAsync("!document.getElementById('map').brasaRixSharedMap.legendPanel.hidden");
                // Reselects the fixture corridor so travel time returns to 320 before the calendar
                // check.
                const string staticFixtureSelection = """
const select = document.querySelector('#corridors');
select.selectedIndex = Array.from(select.options).findIndex(o=>o.text==='Fixture corridor');
select.dispatchEvent(new Event('change'));
""";
                await browser.ExecuteScriptAsync(staticFixtureSelection);
                await WaitAsync("document.querySelector('#travel-time').textContent.includes('320')");
                // Clicks only when unchecked, so the checkbox ends up checked whatever its prior
                // state.
                await browser.ExecuteScriptAsync("(()=>{const checkbox=document.querySelector('#main-map');if(!checkbox.checked)checkbox.click();})()");
                await WaitAsync("document.querySelector('#main-map').checked");
                // Shows a calendar day with three arcs at 1000 seconds each. The travel-time
                // digits must then read 2000, and restore must bring back the static costs. The
                // completion flag is set last, so the next wait sees both the flag and the
                // restored 320. Errors land in fixtureRestoreError, which WaitAsync's timeout dump
                // reports.
                await browser.ExecuteScriptAsync(@"(async()=>{
  const catalog=movingCalendarResults.catalog();
  await movingCalendarResults.showDay({projectId:catalog.projectId,revision:catalog.revision,sourceRunId:'fixture',
    summary:{date:'2026-11-04',served:1,unserved:0,events:[]},arcs:[0,1,2].map(ordinal=>({ordinal,flow:1,timeSeconds:1000,timeFactor:1,capacityFactor:1}))});
  if(document.querySelector('#travel-time').textContent.replace(/\D/g,'')!=='2000')throw Error('Calendar fixture did not change corridor costs.');
  await movingCalendarResults.restore();
  const select=document.querySelector('#corridors');
  select.selectedIndex=Array.from(select.options).findIndex(o=>o.text==='Fixture corridor');
  select.dispatchEvent(new Event('change'));
  globalThis.fixtureStaticSelectionRequested=true;
})().catch(error=>globalThis.fixtureRestoreError=error.message);");
                await WaitAsync("globalThis.fixtureStaticSelectionRequested===true && document.querySelector('#travel-time').textContent.includes('320')");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=micro]').click()");
                // The micro view must have an available subnetwork source, a hidden corridor
                // editor and a configuration form.
                await WaitAsync("!!window.brasaRixSubnetworks?.source?.available && document.querySelector('#corridor-editor').hidden && !!document.querySelector('#micro-configuration-form')");
                // Saves a corridor through the page's request bridge with members 0 and 1. The
                // flag is set only if the response carries an id.
                await browser.ExecuteScriptAsync("brasaRixStaticResults.request('save_corridor',{name:'Native bridge corridor',members:[0,1]}).then(value=>globalThis.fixtureCorridorSaved=!!value.id).catch(e=>globalThis.fixtureCorridorError=e.message)");
                await WaitAsync("globalThis.fixtureCorridorSaved===true");
                // located stays false unless the selection callback fired with this project and
                // four bounds.
                if (located)
                    throw new InvalidOperationException("Map coordination invoked the retired navigation action.");
                if (await browser.ExecuteScriptAsync("document.querySelector('#main-map').checked") != "true")
                    throw new InvalidOperationException("Map coordination did not remain enabled.");
                // Reads the catalog straight from the results store for this project, checking
                // persistence independently of the UI.
                var resultCatalog = await ResultsStore.DispatchAsync(project, "catalog",
                    JsonSerializer.SerializeToElement(new { }));
                var native = resultCatalog.GetProperty("corridors");
                // Three corridors are expected once the one saved through the bridge is included.
                if (native.GetArrayLength() != 3) throw new InvalidOperationException("UI corridor was not persisted.");
                var snapshotCount = resultCatalog.GetProperty("analysisSnapshotCount");
                // The analysis provider was used throughout the session, yet exactly one analysis
                // snapshot must be stored.
                if (snapshotCount.GetInt64() != 1)
                    throw new InvalidOperationException("The UI analysis snapshot was not deduplicated and persisted.");
                var screenshot = Path.Combine(Path.GetDirectoryName(project)!, "results-studio-native.png");
                using (var capture = File.Create(screenshot))
                    await browser.CoreWebView2.CapturePreviewAsync(
                        Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, capture);
                Console.WriteLine("Results Studio native WebView2 checks passed. Screenshot: " + screenshot);
                exitCode = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally
            {
                window?.Close();
                main?.Close();
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", previousProfile);
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", previousFlags);
                // Shutdown is what makes app.Run return, since OnExplicitShutdown ignores closed
                // windows.
                app.Shutdown();
            }
        };
        app.Run();
        // The host is disposed only after the message loop ends, because the windows load content
        // from it until then.
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return exitCode;
    }

    /// <summary>
    /// Plays back a saved project and writes a profile folder, gltm.png, micro.png, state.json and,
    /// when particles are required, particle-input.json into output. The callbacks do nothing and
    /// the analysis is an empty object.
    /// </summary>
    private static int RunPlayback(string project, string output, string browserRoot)
    {
        Directory.CreateDirectory(output);
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int code = 1;
        app.Startup += async (_, _) =>
        {
            ResultsStudioWindow? window = null;
            try
            {
                // Uses default environment options with a "profile" folder under output; no owner
                // window is created in this mode.
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    userDataFolder: Path.Combine(output, "profile"));
                window = new ResultsStudioWindow(project, host.BaseAddress, environment,
                    _ => { }, () => Task.FromResult(JsonSerializer.SerializeToElement(new { })),
                    useSharedMapRuntime: false, resultsFeaturesAvailable: false, subnetworksEnabled: false,
                    microEmbeddedNetwork: false,
                    microExternalControls: false,
                    transitRuntimeMode: "static")
                {
                    Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false
                };
                var browser = (Microsoft.Web.WebView2.Wpf.WebView2)typeof(ResultsStudioWindow).GetField("browser",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .GetValue(window)!;
                // Same polling pattern as in Run, with a 45-second limit and a 50 ms interval.
                async Task WaitAsync(string expression)
                {
                    var deadline = DateTime.UtcNow.AddSeconds(45);
                    while (await browser.ExecuteScriptAsync(expression) != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            var state = await browser.ExecuteScriptAsync("JSON.stringify({errors:window.brasaRixLabErrors,body:document.body.innerText})");
                            throw new Exception("Playback not ready: " + expression + " " + state);
                        }
                        await Task.Delay(50);
                    }
                }
                window.Show();
                var startup = DateTime.UtcNow;
                var startupDeadline = startup.AddSeconds(30);
                // This mode waits for CoreWebView2 to exist rather than for a navigation event,
                // giving up after 30 seconds.
                while (browser.CoreWebView2 is null)
                {
                    if (DateTime.UtcNow > startupDeadline) throw new Exception("Playback browser did not initialize.");
                    await Task.Delay(50);
                }
                // Both flags must be set before any view is touched.
                await WaitAsync("window.brasaRixResultsReady===true && window.brasaRixPlaybackReady===true");
                if (Environment.GetEnvironmentVariable("BRASARIX_REQUIRE_PARTICLES") == "1")
                    await browser.ExecuteScriptAsync("window.originalParticleSampler=window.createDynamicParticleSampler;window.createDynamicParticleSampler=data=>{window.particleInput=data;return window.originalParticleSampler(data)}");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=dynamic]').click()");
                // The frame slider's max must differ from '0', meaning frames were loaded, and the
                // dynamic map must have a canvas.
                await WaitAsync("document.querySelector('#dynamic-frame').max !== '0' && !!document.querySelector('#dynamic-map canvas')");
                // Requires a style that has loaded and has more than one layer on the dynamic map.
                await WaitAsync("(() => {const m=document.querySelector('#dynamic-map').brasaRixSharedMap?.obj;return !!m && m.isStyleLoaded() && m.getStyle().layers.length>1;})()");
                // Seeks to frame value 3000 through an input event so the page reacts as if the
                // slider had been dragged.
                await browser.ExecuteScriptAsync("document.querySelector('#dynamic-frame').value='3000';document.querySelector('#dynamic-frame').dispatchEvent(new Event('input'))");
                if (Environment.GetEnvironmentVariable("BRASARIX_REQUIRE_PARTICLES") == "1")
                {
                    await WaitAsync("!document.querySelector('#dynamic-mode option[value=particles]').disabled");
                    await browser.ExecuteScriptAsync("document.querySelector('#dynamic-mode').value='particles';document.querySelector('#dynamic-mode').dispatchEvent(new Event('change'))");
                    // The recorded sampler input is written out before the wait for the vehicle
                    // layer.
                    var snapshot = Path.Combine(output, "particle-input.json");
                    var json = await browser.ExecuteScriptAsync("JSON.stringify(window.particleInput)");
                    File.WriteAllText(snapshot, json);
                    // Passes once the 'dynamic-virtual-vehicles' layer holds at least one data
                    // item.
                    await WaitAsync("brasaRixLabMapAdapters.get('dynamic-map').surface.layers.some(layer=>layer.id==='dynamic-virtual-vehicles' && layer.props.data.length>0)");
                }
                // A 300 ms pause lets the map redraw before the screenshot.
                await Task.Delay(300);
                using (var file = File.Create(Path.Combine(output, "gltm.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(
                        Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, file);
                var before = await browser.ExecuteScriptAsync("document.querySelector('#dynamic-frame').value");
                var beforeClock = await browser.ExecuteScriptAsync("document.querySelector('#dynamic-clock').textContent");
                // Sets the rate to 60 and starts playback. After 800 ms, the test fails only if
                // both the frame value and the clock text are unchanged.
                await browser.ExecuteScriptAsync("document.querySelector('#dynamic-rate').value='60';document.querySelector('#dynamic-rate').dispatchEvent(new Event('change'));document.querySelector('#dynamic-play').click()");
                await Task.Delay(800);
                if (before == await browser.ExecuteScriptAsync("document.querySelector('#dynamic-frame').value")
                    && beforeClock == await browser.ExecuteScriptAsync("document.querySelector('#dynamic-clock').textContent"))
                    throw new Exception("GLTM playback time did not advance.");

                await browser.ExecuteScriptAsync("document.querySelector('[data-view=micro]').click()");
                await WaitAsync("document.querySelector('#micro-frame').max !== '0' && !!document.querySelector('#micro-map canvas')");
                await browser.ExecuteScriptAsync("document.querySelector('#micro-frame').value='100';document.querySelector('#micro-frame').dispatchEvent(new Event('input'))");
                await Task.Delay(300);
                using (var file = File.Create(Path.Combine(output, "micro.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(
                        Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, file);
                // The micro check compares only the frame value, after 400 ms of playback.
                before = await browser.ExecuteScriptAsync("document.querySelector('#micro-frame').value");
                await browser.ExecuteScriptAsync("document.querySelector('#micro-rate').value='60';document.querySelector('#micro-play').click()");
                await Task.Delay(400);
                if (before == await browser.ExecuteScriptAsync("document.querySelector('#micro-frame').value"))
                    throw new Exception("Microscopic frame did not advance.");
                // A second click on play toggles playback; the wait below first requires the
                // button to read 'Riproduci' again.
                await browser.ExecuteScriptAsync("document.querySelector('#micro-rate').value='60';document.querySelector('#micro-play').click()");
                // A stage counter kept on window lets each poll advance one step. Stage 0 opens
                // the corridor composer, starts a build, fires map clicks at four fixed corners
                // and finishes the build. Stage 1 names and saves the area once the editor and
                // save button are enabled. The poll passes once the status text reports 'Corridor
                // saved'.
                await WaitAsync("(() => {\n  if(document.querySelector('#micro-play').textContent!=='Riproduci')return false;\n  if(!window.polygonAcceptanceStage){\n    window.polygonAcceptanceStage=1;\n    document.querySelector('[data-view=micro]').click();\n    [...document.querySelectorAll('.lab-secondary-row button')].find(b=>/Componi corridoio|Compose corridor/.test(b.textContent)).click();\n    document.querySelector('#build').click();\n    const map=window.brasaRixLabMapAdapters.get('map').obj;\n    for(const [lng,lat] of [[14.18698,42.42835],[14.18820,42.42835],[14.18820,42.42890],[14.18698,42.42890]])map.fire('click',{lngLat:{lng,lat}});\n    document.querySelector('#build').click();\n    return false;\n  }\n  if(window.polygonAcceptanceStage===1&&!document.querySelector('#corridor-editor').disabled&&!document.querySelector('#save').disabled){\n    window.polygonAcceptanceStage=2;document.querySelector('#name').value='Native polygon area';document.querySelector('#save').click();return false;\n  }\n  return window.polygonAcceptanceStage===2&&!document.querySelector('#corridor-editor').disabled&&document.querySelector('#status').textContent.includes('Corridor saved');\n})()\n");
                var statePath = Path.Combine(output, "state.json");
                // Records lab errors and both frame counts as the final playback state.
                var stateJson = await browser.ExecuteScriptAsync(
                    "JSON.stringify({errors:window.brasaRixLabErrors,dynamicFrames:document.querySelector('#dynamic-frame').max,microFrames:document.querySelector('#micro-frame').max})");
                File.WriteAllText(statePath, stateJson);
                Console.WriteLine("PASS saved GLTM and microscopic maps, frame selection and playback.");
                code = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally
            {
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        // Runs after the message loop has stopped, so no window still uses the host.
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return code;
    }
}

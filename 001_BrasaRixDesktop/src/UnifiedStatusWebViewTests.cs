/*
 * Runs a headless regression check of the desktop status bar and of cold-opening a saved project
 * in the embedded browser, returning 0 on success and 1 otherwise. The status bar is tested
 * synchronously first, and any failed expectation throws before the window is shown. A WPF
 * application then hosts an off-screen WebView2 that loads the content host's page with an
 * injected script, and answers the page's project-open requests by opening the project and
 * registering rendering endpoints. The script reports a single outcome message, which is written
 * to result.json and decides the exit code. The content host is disposed only after the
 * application loop ends.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

static class UnifiedStatusWebViewTests {
    /// <summary>
    /// Injected page script. It polls every 100 ms until the home object exists, giving up after
    /// 600 retries (about a minute). It checks that the page's own progress bars stay hidden while
    /// a project progress is set, then opens the fixture project through the workspace entry point.
    /// The result must carry revision 3, exactly the listed node, link and zone counts, and
    /// installed tiles. It posts back one object flagged savedOpenRegression, with ok true and
    /// timing, or ok false and the error stack.
    /// </summary>
    const string Script = "window.addEventListener('load', async()=>{\r\n  const started=performance.now();\r\n  try {\r\n    for(let i=0;typeof app==='undefined'||!app.temp?.brasaRixHome?.home;i++) {\r\n      if(i>600) throw new Error('Home did not load');\r\n      await new Promise(r=>setTimeout(r,100));\r\n    }\r\n    const home=app.temp.brasaRixHome.home;\r\n    await new Promise(r=>setTimeout(r,400));\r\n    home.setProjectProgress({title:'Test importazione',detail:'Preparazione mappa'});\r\n    if(getComputedStyle(home.projectProgress).display!=='none')throw Error('Duplicate project bar is visible');\r\n    if(typeof ensureGlobalDataSourceProgress==='function') {\r\n      ensureGlobalDataSourceProgress();\r\n      const shared=document.getElementById('global-data-source-progress');\r\n      if(shared&&getComputedStyle(shared).display!=='none')throw Error('Duplicate shared status bar is visible');\r\n    }\r\n    home.hideProjectProgress();\r\n    const workspace=await enterBrasaRixWorkspace(app.temp.brasaRixHome.home,{openLocalProject:true,localProject:{nativeStore:true,location:window.savedFixtureProject}});\r\n    const map=workspace?.map, native=map?.brasaRixNativeProject, counts=native?.renderingProjection?.collectionCounts;\r\n    if(native?.revision!==3||counts?.nodes!==8882||counts?.links!==16327||counts?.zones!==267||!map.brasaRixTiles)\r\n      throw new Error('Cold browser open lost counts, revision or prepared tiles: '+JSON.stringify(counts));\r\n    chrome.webview.postMessage({savedOpenRegression:true,ok:true,seconds:(performance.now()-started)/1000,revision:native.revision,counts,tilesInstalled:true,heap:performance.memory?.usedJSHeapSize});\r\n  } catch(error) {chrome.webview.postMessage({savedOpenRegression:true,ok:false,error:error.stack||String(error)});}\r\n});";

    /// <summary>
    /// The root is passed to the content host, the project path is the only one the request handler
    /// will open, and the output directory receives the browser profile and result.json.
    /// </summary>
    internal static int Run(string root, string project, string output) {
        Directory.CreateDirectory(output);
        // Blocks on the async start because the WPF application must be created and run on this
        // thread afterwards.
        EvteRiaContentHost host = EvteRiaContentHost.StartAsync(root, default).GetAwaiter().GetResult();
        // Explicit shutdown keeps the application alive until the Loaded handler's finally calls
        // Shutdown, whatever happens to the window.
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        WebView2 browser = new();
        // Placed far off-screen and kept out of the taskbar and activation, so the browser gets a
        // real window without being seen.
        Window window = new() {
            Content = browser, Width = 1200, Height = 800, Left = -20000, Top = -20000,
            ShowInTaskbar = false, ShowActivated = false
        };
        // The casts and each Single() act as assertions on the bar's layout: one summary panel
        // holding one text and one toggle, plus one popup. Any other shape throws here.
        DockPanel bar = (DockPanel)((Decorator)StudioActivityStatus.CreateBar(window, null, null)).Child;
        DockPanel summary = bar.Children.OfType<DockPanel>().Single();
        TextBlock status = summary.Children.OfType<TextBlock>().Single();
        ToggleButton details = summary.Children.OfType<ToggleButton>().Single();
        Popup ledger = bar.Children.OfType<Popup>().Single();
        Border ledgerBorder = (Border)ledger.Child;
        if (details.Content is not TextBlock label || label.Text != "▸ Dettagli" || details.BorderThickness != new Thickness(0) || ledger.IsOpen)
            throw new Exception("The compact status bar does not use a plain text details tab.");
        // Two overlapping operations with distinct keys are reported. Finishing only the first
        // must leave the status showing the second one's detail.
        StudioActivityStatus.Report("test:first", "Importazione", "Lettura", false);
        StudioActivityStatus.Report("test:second", "Simulazione", "Calcolo", false);
        StudioActivityStatus.Finish("test:first", "Conclusa", false, true);
        if (!status.Text.StartsWith("In corso") || !status.Text.Contains("Calcolo"))
            throw new Exception("Finishing one operation cleared another active operation.");
        StudioActivityStatus.Finish("test:second", "Completata", false, true);
        if (status.Text.StartsWith("In corso"))
            throw new Exception("Completed work remains busy.");
        // Checking the toggle must open the popup, and the ledger text must still list both
        // finished operations.
        details.IsChecked = true;
        TextBox ledgerText = ((StackPanel)ledgerBorder.Child).Children.OfType<TextBox>().Single();
        if (!ledger.IsOpen || !ledgerText.Text.Contains("Importazione") || !ledgerText.Text.Contains("Simulazione"))
            throw new Exception("The expanded status ledger does not show completed operations.");
        details.IsChecked = false;
        if (ledger.IsOpen)
            throw new Exception("The expanded status ledger did not collapse.");

        // Starts as failure and becomes 0 only when the page reports ok true, so a timeout, crash
        // or exception leaves 1.
        int code = 1;
        window.Loaded += async (_, _) => {
            // Completed by the first savedOpenRegression message or a browser process failure. The
            // Try* calls make later signals no-ops.
            TaskCompletionSource<string> done = new();
            try {
                // A per-run user data folder under the output directory keeps the browser profile
                // out of shared locations.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(output, "webview"), null);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.ProcessFailed += (_, e) =>
                    done.TrySetException(new Exception("WebView process failed: " + e.ProcessFailedKind));
                browser.CoreWebView2.WebMessageReceived += async (_, e) => {
                    using JsonDocument json = JsonDocument.Parse(e.WebMessageAsJson);
                    // Object messages come from the script's final postMessage. Only string
                    // messages can be project requests, and others are ignored.
                    if (json.RootElement.ValueKind != JsonValueKind.String) {
                        if (json.RootElement.TryGetProperty("savedOpenRegression", out JsonElement _))
                            done.TrySetResult(e.WebMessageAsJson);
                        return;
                    }
                    string message = json.RootElement.GetString()!;
                    if (!message.StartsWith("desktop-project-request:")) return;
                    using JsonDocument request = JsonDocument.Parse(message.Substring("desktop-project-request:".Length));
                    string? id = request.RootElement.GetProperty("requestId").GetString();
                    string? command = request.RootElement.GetProperty("command").GetString();
                    object response;
                    try {
                        JsonElement arguments = request.RootElement.GetProperty("arguments");
                        // Only an open_project_path request for the exact fixture path is served.
                        // Anything else turns into an ok false response instead of touching other
                        // files.
                        if (command != "open_project_path" || arguments.GetProperty("projectPath").GetString() != project)
                            throw new InvalidDataException("Unexpected read-only fixture command: " + command);
                        BrasaRixRenderingSnapshot snapshot = await ProjectRenderingLifecycle.OpenAsync(project, null, default);
                        // The endpoints registered for this revision are what the page uses for
                        // viewport, table, link-count and tile requests.
                        BrasaRixRenderingEndpoints endpoints = host.RegisterRenderingProject(project, snapshot.Revision);
                        response = new {
                            ok = true,
                            projectPath = project,
                            databasePath = snapshot.DatabasePath,
                            projectId = snapshot.ProjectId,
                            name = snapshot.Name,
                            revision = snapshot.Revision,
                            model = snapshot.Model,
                            renderingProjection = new {
                                ready = true,
                                collectionCounts = snapshot.Projection.CollectionCounts,
                                spatialCollections = snapshot.Projection.SpatialCollections,
                                extent = snapshot.Projection.Extent == null ? null : new {
                                    west = snapshot.Projection.Extent.West,
                                    south = snapshot.Projection.Extent.South,
                                    east = snapshot.Projection.Extent.East,
                                    north = snapshot.Projection.Extent.North
                                },
                                maximumFeaturesPerRequest = snapshot.Projection.MaximumFeaturesPerRequest,
                                viewport = endpoints.Viewport,
                                table = endpoints.Table,
                                linkCounts = endpoints.LinkCounts,
                                tiles = endpoints.Tiles
                            }
                        };
                    } catch (Exception error) {
                        // Only the exception message is sent back, so the page's pending request
                        // resolves with a failure instead of hanging.
                        response = new { ok = false, error = new { message = error.Message } };
                    }
                    browser.CoreWebView2.PostWebMessageAsString("desktop-project-response:" + JsonSerializer.Serialize(new { requestId = id, result = response }));
                };
                // The fixture path is set as a JSON string literal ahead of the script, on every
                // document creation, so it is defined before the load handler reads
                // window.savedFixtureProject.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.savedFixtureProject=" + JsonSerializer.Serialize(project) + ";" + Script);
                browser.Source = host.BaseAddress;
                // Times out after five minutes. The TimeoutException falls into the catch below
                // and is recorded as ok false.
                string result = await done.Task.WaitAsync(TimeSpan.FromMinutes(5));
                File.WriteAllText(Path.Combine(output, "result.json"), result);
                using JsonDocument outcome = JsonDocument.Parse(result);
                code = outcome.RootElement.GetProperty("ok").GetBoolean() ? 0 : 1;
            } catch (Exception error) {
                // Failures before or instead of a page result still produce a result.json with ok
                // false and the full exception text.
                File.WriteAllText(Path.Combine(output, "result.json"), JsonSerializer.Serialize(new { ok = false, error = error.ToString() }));
            } finally {
                // Disposing the browser and shutting the application down in finally ensures
                // app.Run returns in every outcome.
                browser.Dispose();
                app.Shutdown();
            }
        };
        try {
            app.Run(window);
        } finally {
            // Disposal waits until the message loop ends, so the host still serves requests for
            // the whole browser session.
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        return code;
    }
}

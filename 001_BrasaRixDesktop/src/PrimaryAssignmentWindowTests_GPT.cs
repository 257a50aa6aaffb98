/*
 * Runs an end-to-end UI acceptance test of the static assignment method picker and returns a
 * process exit code: 0 on pass, 1 otherwise. It first runs the operational checks. It then starts
 * the content host and a WPF application whose Startup handler opens an offscreen main window on
 * the project, waits until its map reports the native project, and opens a results window with its
 * own WebView environment. Each assertion is a script run in that window that must return the JSON
 * text true: Wait polls until it does, and Check tests once and counts the pass. Screenshots,
 * failure state and a summary go into the evidence folder, and the finally block restores the
 * environment and shuts the application down so Run returns.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class PrimaryAssignmentWindowTests_GPT
{
    internal static int Run_GPT(
        string project,
        string browserRoot,
        string evidence)
    {
        // Created first because every later step writes into it; an existing folder is left as is.
        Directory.CreateDirectory(evidence);
        try
        {
            // Blocks on the operational checks before any window exists. If they throw, the
            // exception is printed and 1 is returned before the host or the application starts.
            OperationalAssignmentChecks_GPT.RunAsync(project, evidence).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
        // This host serves the browser content for both windows and is disposed only after app.Run
        // returns.
        EvteRiaContentHost host = EvteRiaContentHost.StartAsync(browserRoot, CancellationToken.None).GetAwaiter().GetResult();
        // OnExplicitShutdown keeps Run going while windows open and close, so only the
        // app.Shutdown call in the finally block ends it.
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Stays 1 unless every step in the Startup handler completes; checks counts only
        // assertions that passed.
        int exit = 1;
        int checks = 0;
        // The async handler lets Run's message loop keep pumping while it awaits. Every exception
        // is caught inside it, so a failure still reaches Shutdown instead of leaving Run blocked.
        app.Startup += async (_, _) =>
        {
            ResultsStudioWindow? window = null;
            MainWindow? main = null;
            // Saved so the finally block can put both variables back, whether the run passes or
            // fails.
            string? previousProfile = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            string? previousFlags = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            try
            {
                // WebView2 reads these variables when it creates its default environment, so they
                // must be set before the main window is built and shown.
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                                                   Path.Combine(evidence, "main-webview"));
                // Appends the flag to any existing arguments. When previousFlags is null, the
                // concatenation yields a leading space, which Trim removes.
                Environment.SetEnvironmentVariable(
                    "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                    (previousFlags + " --disable-backgrounding-occluded-windows").Trim());
                // The Guid in "N" format is 32 hex digits, which gives each run its own agent pipe
                // name.
                main = new(host, DesktopOptions.Parse(new[]
                {
                    "--evteria-root", browserRoot,
                    "--open-project", project,
                    "--agent-pipe", "primary-test-" + Guid.NewGuid().ToString("N")
                })) { WindowStartupLocation = WindowStartupLocation.Manual,
                       Left = -20000, Top = -20000, ShowInTaskbar = false,
                       ShowActivated = false };
                main.Show();
                var mainBrowser = (WebView2)main.FindName("Browser")!;
                // Allows the main map up to 90 seconds to load the project.
                DateTime opened  =  DateTime.UtcNow, deadline  =  opened.AddSeconds(90);
                // ExecuteScriptAsync returns the result as JSON, so a boolean true arrives as the
                // string "true". The null test short-circuits, so no script runs before the
                // control has initialised.
                while (mainBrowser.CoreWebView2 is null ||
                       await mainBrowser.ExecuteScriptAsync(
                           "typeof getBrasaRixMap==='function'&&!!getBrasaRixMap()?.brasaRixNativeProject") != "true")
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("Private Main Map did not open the saved acceptance project.");
                    await Task.Delay(100);
                }
                Console.WriteLine("Preparing isolated WebView environment.");
                // A separate user data folder from "main-webview" keeps this environment apart
                // from the main window's. WaitAsync throws TimeoutException after 60 seconds.
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(
                        userDataFolder: Path.Combine(evidence, "webview"),
                        options: OffscreenBrowserTestRuntime.Options()).WaitAsync(TimeSpan.FromSeconds(60));
                window = new(project, host.BaseAddress, environment, _ => { },
                             canRunInteractionPack: false,
                             meetingPurpose: "static")
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20000, Top = -20000, Width = 1400, Height = 950,
                    ShowInTaskbar = false, ShowActivated = false, Owner = main
                };
                // Reads the window's private "browser" field by reflection. If that field is
                // renamed, GetField returns null and the null-forgiving access throws.
                WebView2 browser = (WebView2)typeof(ResultsStudioWindow).GetField(
                    "browser", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                // The handler is attached before Show so the first navigation result is not
                // missed. TrySetResult ignores any later navigations.
                TaskCompletionSource<bool> ready = new();
                browser.NavigationCompleted += (_, navigation) => ready.TrySetResult(navigation.IsSuccess);
                window.Show();
                Console.WriteLine("Opened isolated assignment window.");
                // Both a failed navigation and the 30-second WaitAsync timeout end the run.
                if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(30)))
                    throw new InvalidOperationException("Assignment window navigation failed.");
                Console.WriteLine("Assignment page navigation completed.");
                // Polls every 100 ms for up to 60 seconds, and caps each script call at 10
                // seconds. On expiry it writes the page's error list and body text to
                // failure-state.json, saves a PNG preview when the control exists, and throws with
                // that state in the message.
                async Task Wait(string expression)
                {
                    DateTime allowed  =  DateTime.UtcNow.AddSeconds(60);
                    while (browser.CoreWebView2 is null ||
                           await browser.ExecuteScriptAsync(expression).WaitAsync(TimeSpan.FromSeconds(10)) != "true")
                    {
                        if (DateTime.UtcNow > allowed)
                        {
                            string state = browser.CoreWebView2 is null
                                ? "No WebView" : await browser.ExecuteScriptAsync(
                                    "JSON.stringify({errors:window.brasaRixLabErrors,body:document.body.innerText})")
                                    .WaitAsync(TimeSpan.FromSeconds(10));
                            File.WriteAllText(Path.Combine(evidence, "failure-state.json"), state);
                            if (browser.CoreWebView2 is not null)
                            {
                                using FileStream shot = File.Create(Path.Combine(evidence, "failure.png"));
                                await browser.CoreWebView2.CapturePreviewAsync(
                                    CoreWebView2CapturePreviewImageFormat.Png, shot);
                            }
                            throw new TimeoutException("Primary UI: " + expression + "; " + state);
                        }
                        await Task.Delay(100);
                    }
                }
                // Evaluates once with no retry, so it must only follow a Wait or a synchronous
                // change. The counter rises only on success.
                async Task Check(string expression, string label)
                {
                    if (await browser.ExecuteScriptAsync(expression) != "true")
                        throw new InvalidOperationException(label);
                    checks++;
                }
                // Waits for exactly seven enabled methods, a selected definition whose algorithm
                // is vc_pbcd, and no busy road workflow.
                await Wait("[...(document.querySelector('#static-simulation-controls [name=algorithm]')" +
                           "?.options??[])].filter(o=>!o.disabled).length===7&&" +
                           "window.brasaRixStaticSetup?.selected&&" +
                           "brasaRixStaticSetup.settings.algorithm==='vc_pbcd'&&" +
                           "!window.brasaRixRoadWorkflowBusy");
                // Opens the static view and the first visible visual picker. It then clicks New
                // unless an unsaved, unselected draft already exists, so the next Wait always has
                // a dirty draft to find.
                await browser.ExecuteScriptAsync(
                    "document.querySelector('[data-view=static]').click();" +
                    "document.querySelector('.lab-secondary-row .lab-visual-picker:not([hidden]) button')?.click();" +
                    "if(!window.brasaRixStaticSetup?.dirty||brasaRixStaticSetup.selected)" +
                    "document.querySelector('#static-simulation-list [data-new]').click();");
                await Wait("window.brasaRixStaticSetup?.dirty&&!window.brasaRixRoadWorkflowBusy");
                // Defines a page-global helper that later scripts use to look up a control by
                // name.
                await browser.ExecuteScriptAsync("window.primaryField=name=>document.querySelector(" +
                    "'#static-simulation-controls [name='+name+']');");
                // The copied draft keeps vc_pbcd even though that option is disabled in the list.
                await Check("primaryField('algorithm').value==='vc_pbcd'&&" +
                            "primaryField('algorithm').selectedOptions[0].disabled",
                            "Copying a historical definition preserves its method");
                // Assigning value fires no events, so a bubbling change event is dispatched to
                // make the page's listeners react.
                await browser.ExecuteScriptAsync(
                    "primaryField('algorithm').value='luce';" +
                    "primaryField('algorithm').dispatchEvent(new Event('change',{bubbles:true}));");
                await Check("primaryField('algorithm').value==='luce'",
                            "An explicit method change selects LUCE");
                await Check("primaryField('iterations').value==='10000'",
                            "LUCE retains its sweep budget");
                await Check("primaryField('periodHours').value==='2'",
                            "Solver selection does not change the demand period");
                await Check("primaryField('workers').value==='8'",
                            "Primary default has eight workers");
                // Each of the seven methods is selected in turn. Serializing the name yields a
                // quoted JavaScript literal, for example luce becomes "luce".
                foreach (string method in new[]
                {
                    "rg_diagonal", "rg_bisection", "tapas", "algorithm_b",
                    "gradient_projection", "luce", "rigid_capacity"
                })
                {
                    string value = System.Text.Json.JsonSerializer.Serialize(method);
                    await browser.ExecuteScriptAsync(
                        "primaryField('algorithm').value=" + value +
                        ";primaryField('algorithm').dispatchEvent(new Event('change',{bubbles:true}));");
                    await Check("primaryField('algorithm').value===" + value,
                                "Available method: " + method);
                    // The ordinal "rg" prefix matches both rg_diagonal and rg_bisection.
                    if (method.StartsWith("rg", StringComparison.Ordinal))
                        await Check("primaryField('pathRepresentation').value==='explicit'",
                                    "RG uses explicit paths");
                    if (method == "luce")
                        await Check("primaryField('pathRepresentation').value==='implicit'",
                                    "LUCE uses implicit paths");
                }
                // The join compares the exact order of the enabled options, not just the set.
                await Check("[...primaryField('algorithm').options].filter(o=>!o.disabled).map(o=>o.value).join(',')===" +
                            "'rg_diagonal,rg_bisection,tapas,algorithm_b,gradient_projection,luce,rigid_capacity'",
                            "Only active assignment methods are offered");
                // Deletes the draft, confirms the dialog once it opens, and then waits until
                // nothing is busy and no unsaved edit remains.
                await browser.ExecuteScriptAsync(
                    "document.querySelector('#static-simulation-list [data-delete]').click();");
                await Wait("!!document.querySelector('dialog[open] footer .studio-action-button')");
                await browser.ExecuteScriptAsync(
                    "document.querySelector('dialog[open] footer .studio-action-button').click();");
                await Wait("!window.brasaRixRoadWorkflowBusy&&!window.brasaRixStaticSetup.dirty");
                await browser.ExecuteScriptAsync(
                    "document.querySelector('#static-simulation-list [data-studies]').value=" +
                    "window.brasaRixStaticSetup.selected.id;");
                // After the deletion, the selection is the historical vc_pbcd definition again.
                await Check("brasaRixStaticSetup.settings.algorithm==='vc_pbcd'&&" +
                            "primaryField('algorithm').selectedOptions[0].disabled",
                            "Historical VC retains its identity without becoming selectable");
                await Check("document.querySelector('#static-simulation-list [data-run]').disabled",
                            "Historical method cannot be rerun");
                // Changing the historical definition's method only marks it dirty; nothing is
                // saved by this step.
                await browser.ExecuteScriptAsync(
                    "primaryField('algorithm').value='rg_diagonal';" +
                    "primaryField('algorithm').dispatchEvent(new Event('change',{bubbles:true}));");
                await Check("brasaRixStaticSetup.settings.algorithm==='rg_diagonal'&&" +
                            "brasaRixStaticSetup.dirty",
                            "Changing the historical method requires an explicit saved edit");
                // Repeats the layout check and screenshot at 1400 and 900 pixels wide. Each width
                // is forced through the DevTools metrics override with a height of 1000.
                foreach (int width in new[] { 1400, 900 })
                {
                    await browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                        "Emulation.setDeviceMetricsOverride",
                        System.Text.Json.JsonSerializer.Serialize(
                            new { width, height = 1000, deviceScaleFactor = 1, mobile = false }));
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#static-simulation-controls [data-parameters]').open=true;");
                    // A fixed half-second pause gives the page time to lay out at the new size
                    // before it is measured.
                    await Task.Delay(500);
                    await Check(
                        "window.innerWidth==="+width+"&&" +
                        "document.querySelector('#static-simulation-controls').getBoundingClientRect().width>0",
                        "Primary configuration remains composed at the requested viewport");
                    // Page.captureScreenshot returns JSON whose "data" field holds base64 PNG
                    // bytes, saved for example as primary-900.png.
                    using var shotJson = System.Text.Json.JsonDocument.Parse(await browser.CoreWebView2
                        .CallDevToolsProtocolMethodAsync("Page.captureScreenshot",
                            "{\"format\":\"png\",\"captureBeyondViewport\":false}"));
                    File.WriteAllBytes(Path.Combine(evidence, $"primary-{width}.png"),
                        Convert.FromBase64String(shotJson.RootElement.GetProperty("data").GetString()!));
                }
                // Written only after every check passes; operationalTested is recorded as false.
                File.WriteAllText(Path.Combine(evidence, "acceptance.json"),
                    System.Text.Json.JsonSerializer.Serialize(new { passed = true, checks,
                        project,
                        operationalTested = false }));
                Console.WriteLine($"PASS {checks} native primary-method UI checks.");
                exit = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally
            {
                // The owned results window closes before its owner. Setting a variable to a null
                // previous value removes it again.
                window?.Close();
                main?.Close();
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", previousProfile);
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", previousFlags);
                app.Shutdown();
            }
        };
        // Blocks here until the Startup handler calls Shutdown.
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return exit;
    }
}

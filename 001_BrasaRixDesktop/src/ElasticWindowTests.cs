/*
 * Runs two offscreen acceptance checks of the studio's browser pages and returns 0 on pass and 1
 * otherwise, as a process exit code. Each method starts a local content host, builds a WPF
 * Application with explicit shutdown, and does the whole check inside the async Startup handler.
 * The calling thread blocks in application.Run until the handler's finally block calls Shutdown,
 * and only then is the host disposed. A local WaitForBrowser polls a JavaScript expression every
 * 100 ms until it yields "true" or a deadline passes. Any exception is written to standard error
 * and leaves the result at 1.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class ElasticWindowTests
{
    internal static int OpenMultimodal(string project, string browserRoot, string profile)
    {
        // The project identity is read before the app starts so that its ProjectId can be checked
        // against the catalog the page loads.
        BrasaRixProjectIdentity identity = BrasaRixProjectStore.InspectAsync(project).GetAwaiter().GetResult();
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        System.Windows.Application application = new() { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Failure is the default, and only the last step of the try sets 0, so a timeout or
        // exception anywhere leaves 1.
        int result = 1;
        application.Startup += async (_, _) =>
        {
            ElasticStudioWindow? window = null;
            Microsoft.Web.WebView2.Wpf.WebView2? browser = null;
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, OffscreenBrowserTestRuntime.Options());
                // Placing the window at -20000,-20000 without activation or a taskbar entry lets
                // it render without appearing on screen; messages from the page are dispatched on
                // a thread-pool task.
                window = new ElasticStudioWindow(project, host.BaseAddress, environment, (message, _) => Task.Run(() => ElasticPage.DispatchAsync(message))) { WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
                // The cast and Single() throw unless the window content is a Panel holding exactly
                // one WebView2, and that failure ends in the catch with result 1.
                browser = ((System.Windows.Controls.Panel)window.Content).Children.OfType<Microsoft.Web.WebView2.Wpf.WebView2>().Single();
                window.Show();
                // Serializing turns the id into a quoted JavaScript string literal, e.g. abc
                // becomes "abc", so it can be compared with === in the script.
                string projectId = JsonSerializer.Serialize(identity.ProjectId);
                // The optional chaining keeps the expression false, not throwing, until the page
                // has defined its demand object.
                await WaitForBrowser("globalThis.brasaRixMultimodalDemand?.catalog?.projectId === " + projectId + " && document.querySelector('[data-multimodal-chapter=static]').getAttribute('aria-pressed') === 'true'");
                await browser.ExecuteScriptAsync("document.querySelector('[data-multimodal-chapter=day]').click()");
                await WaitForBrowser("!document.querySelector('[data-elastic-panel=calendar]').hidden && !globalThis.brasaRixMultimodalBusy() && document.querySelector('[data-multimodal-chapter=day]').getAttribute('aria-pressed') === 'true'");
                // Exactly one diagram page may be visible after switching to the day chapter.
                await WaitForBrowser("Array.from(document.querySelectorAll('[data-elastic-page=diagram]')).filter(x=>!x.hidden).length === 1");
                Console.WriteLine($"PASS Multimodal native Window on {identity.Name} r{identity.Revision}; static and day chapters with shared Demand.");
                result = 0;
            }
            catch (Exception error) { Console.Error.WriteLine(error); }
            finally { window?.Close(); application.Shutdown(); }

            async Task WaitForBrowser(string script)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                // The browser may still be null or uninitialised while the window loads, so
                // polling waits for CoreWebView2. ExecuteScriptAsync returns the result
                // JSON-encoded, so a boolean true arrives as the text "true".
                while (browser?.CoreWebView2 is null || await browser.ExecuteScriptAsync(script) != "true")
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("Multimodal Lab did not open on the selected project.");
                    await Task.Delay(100);
                }
            }
        };
        // This blocks on the dispatcher until the Startup handler calls Shutdown.
        application.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return result;
    }
    internal static int Run(string project, string browserRoot)
    {
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        System.Windows.Application application = new() { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        int result = 1;
        application.Startup += async (_, _) =>
        {
            var browser = new WebView2();
            // Left = -3000 keeps the window off the primary screen while it still renders.
            System.Windows.Window window = new()
            {
                Title = "Elastic acceptance",
                Content = browser,
                Width = 1250,
                Height = 1000,
                ShowInTaskbar = false,
                Left = -3000
            };
            try
            {
                window.Show();
                // The WebView2 user data folder sits next to the project file, so the project path
                // must have a directory part.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetDirectoryName(project)!, "elastic-webview"));
                await browser.EnsureCoreWebView2Async(environment);
                // Each page message carries id, operation and arguments. The handler adds the
                // project path, dispatches the message and replies with {id, value}, or with {id,
                // error} holding the exception message.
                browser.CoreWebView2.WebMessageReceived += async (_, e) =>
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    string id = doc.RootElement.GetProperty("id").GetString()!;
                    try
                    {
                        var value = await ElasticPage.DispatchAsync(
                            JsonSerializer.SerializeToElement(new { projectPath = project, operation = doc.RootElement.GetProperty("operation").GetString(), arguments = doc.RootElement.GetProperty("arguments") }));
                        // Echoing the id lets the injected script find its pending promise. That
                        // script resolves with value, rejects with Error(error), and ignores ids
                        // it does not hold.
                        browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value }));
                    }
                    catch (Exception error) { browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, error = error.Message })); }
                };
                // Registered before Source is set, so brasaRixElasticRequest exists when
                // elastic.html first runs.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("const pending=new Map();chrome.webview.addEventListener('message',e=>{const p=pending.get(e.data.id);if(!p)return;pending.delete(e.data.id);e.data.error?p.reject(Error(e.data.error)):p.resolve(e.data.value);});globalThis.brasaRixElasticRequest=(source,operation,args)=>new Promise((resolve,reject)=>{const id=crypto.randomUUID();pending.set(id,{resolve,reject});chrome.webview.postMessage({id,operation,arguments:args});});");
                browser.Source = new Uri(host.BaseAddress, "results-studio/elastic.html");
                // Four .node elements mean the embedded graph has rendered.
                await WaitForBrowser("document.querySelectorAll('.node').length===4");
                await browser.ExecuteScriptAsync("document.querySelector('#prepare').click()");
                // Start is enabled only once preparation finishes, so the start click waits for
                // this.
                await WaitForBrowser("!document.querySelector('#start').disabled");
                await browser.ExecuteScriptAsync("document.querySelector('#start').click()");
                await WaitForBrowser("document.querySelector('#result')?.innerText.includes('Convergenza raggiunta')===true");
                // The PNG capture is written next to the project file, and File.Create overwrites
                // any earlier capture.
                using (var image = File.Create(Path.Combine(Path.GetDirectoryName(project)!, "elastic-native-ui.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                Console.WriteLine("PASS Elastic native WebView2: embedded graph, native preparation, original worker, converged history.");
                result = 0;
            }
            catch (Exception error) { Console.Error.WriteLine(error); }
            finally { window.Close(); application.Shutdown(); }

            async Task WaitForBrowser(string expression)
            {
                var until = DateTime.UtcNow.AddSeconds(45);
                while (await browser.ExecuteScriptAsync(expression) != "true")
                {
                    // On timeout, the page's body text, returned as a JSON string, becomes the
                    // exception message for diagnosis.
                    if (DateTime.UtcNow > until) throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText"));
                    await Task.Delay(100);
                }
            }
        };
        application.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return result;
    }
}

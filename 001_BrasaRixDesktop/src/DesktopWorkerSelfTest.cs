/*
 * Starts the content host and an off-screen WPF window hosting WebView2, then injects a page
 * script that builds a small road network with the page's buildOSMRoadNetwork. The result travels
 * back as a web message flagged workerSelfTest, which completes a TaskCompletionSource that the
 * Loaded handler awaits with a timeout. A wrapped window.Worker posts the same kind of message
 * when a worker script errors, so a broken worker ends the wait early. Run returns 0 only when
 * that message reports ok: true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class DesktopWorkerSelfTest
{
    internal static int Run(string root)
    {
        var host = EvteRiaContentHost.StartAsync(root).GetAwaiter().GetResult();
        // Explicit shutdown keeps the message loop running until the Loaded handler's finally
        // calls Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var browser = new WebView2();
        // Far off-screen, not activated and hidden from the taskbar, so the run neither shows nor
        // takes focus.
        var window = new Window
        {
            Width = 600, Height = 400, ShowInTaskbar = false, Left = -20_000, Top = -20_000,
            Content = browser, ShowActivated = false
        };
        // Stays 1 unless the reported message has ok: true; exceptions and timeouts leave it at 1.
        var exitCode = 1;
        window.Loaded += async (_, _) =>
        {
            try
            {
                // A new user-data folder for each run, so no browser state from an earlier run is
                // reused.
                var temp = Path.Combine(Path.GetTempPath(), "BrasaRixWorkerTest", Guid.NewGuid().ToString("N"));
                var environment = await CoreWebView2Environment.CreateAsync(null, temp);
                await browser.EnsureCoreWebView2Async(environment);
                Console.WriteLine($"WebView2: {environment.BrowserVersionString}");
                var result = new TaskCompletionSource<string>();
                browser.CoreWebView2.WebMessageReceived += (_, message) =>
                {
                    // Messages without the workerSelfTest marker are ignored; TrySetResult keeps
                    // only the first matching message, so a later one cannot overwrite it.
                    if (message.WebMessageAsJson.Contains("workerSelfTest", StringComparison.Ordinal))
                    {
                        result.TrySetResult(message.WebMessageAsJson);
                    }
                };
                browser.CoreWebView2.WebResourceResponseReceived += (_, response) =>
                {
                    // Requests answered with 400 or above are logged by path to help trace missing
                    // resources.
                    if (response.Response.StatusCode >= 400)
                    {
                        Console.WriteLine($"HTTP {response.Response.StatusCode}: {new Uri(response.Request.Uri).AbsolutePath}");
                    }
                };
                // Registered before navigation so it runs on the host's page. It polls every 100
                // ms for buildOSMRoadNetwork and gives up after about 30 seconds. It then requires
                // 2 nodes and 2 links from one three-node residential way.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("""
window.addEventListener('load', async () => {
  try {
    for (let attempt = 0; typeof buildOSMRoadNetwork !== 'function'; attempt++) {
      if (attempt > 300) throw new Error('OSM importer not loaded');
      await new Promise(resolve => setTimeout(resolve, 100));
    }
    const settings = await (await fetch('/TransportModel/Configuration/settings.json')).json();
    const model = {nodes: [], links: [], ltyps: {}};
    const NativeWorker = window.Worker;
    window.Worker = class extends NativeWorker {
      constructor(url, options) {
        super(url, options);
        console.log('Worker URL: ' + url);
        this.addEventListener('error', event => window.chrome.webview.postMessage({
          workerSelfTest: true, ok: false, url: String(url), error: event.message,
          filename: event.filename, line: event.lineno}));
      }
    };
    await buildOSMRoadNetwork({nodes: [{id: 1, lon: 9.18, lat: 45.46},
      {id: 2, lon: 9.181, lat: 45.461}, {id: 3, lon: 9.182, lat: 45.46}],
      ways: [{id: 10, nodes: [1, 2, 3], tags: {highway: 'residential'}}]},
      model, settings.procedure_parameters.import_network.road_types);
    if (model.nodes.length !== 2 || model.links.length !== 2) throw new Error('Unexpected network counts');
    window.chrome.webview.postMessage({workerSelfTest: true, ok: true, nodes: model.nodes.length, links: model.links.length});
  } catch (error) {
    window.chrome.webview.postMessage({workerSelfTest: true, ok: false, error: error.message});
  }
});
""");
                browser.Source = host.BaseAddress;
                // The 50-second cap covers the script's roughly 30-second wait for the importer
                // plus the build; on timeout WaitAsync throws and the exit code stays 1.
                var json = await result.Task.WaitAsync(TimeSpan.FromSeconds(50));
                Console.WriteLine(json);
                using var document = System.Text.Json.JsonDocument.Parse(json);
                exitCode = document.RootElement.GetProperty("ok").GetBoolean() ? 0 : 1;
            }
            catch (Exception failure)
            {
                Console.Error.WriteLine(failure);
            }
            finally
            {
                // Shutdown ends app.Run, which lets the outer finally dispose the host and Run
                // return the exit code.
                browser.Dispose();
                app.Shutdown();
            }
        };
        // Blocks on the WPF message loop; the host is disposed whether the loop ends normally or
        // throws.
        try { app.Run(window); }
        finally { host.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        return exitCode;
    }
}

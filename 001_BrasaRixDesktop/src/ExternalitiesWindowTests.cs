/*
 * Runs an acceptance check of the dedicated environmental results window against a JSON evidence
 * file. It reads the project path, run id and expected receptor count, starts a local content host
 * for the browser assets, and opens a ResultsStudioWindow off-screen inside a WPF application. The
 * Startup handler drives the page through scripted control changes and polls the map adapter until
 * each expected layer size appears. It then checks the locate callback and saves a PNG capture
 * beside the evidence file, returning 0 only if every step passes.
 */
using System.Reflection;
using System.Text.Json;
using BrasaRix.Desktop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class ExternalitiesWindowTests
{
    internal static int Run(string evidencePath, string browserRoot)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(evidencePath));
        string project = document.RootElement.GetProperty("projectPath").GetString()!;
        var result = document.RootElement.GetProperty("dispersionResult");
        bool coupled = result.GetProperty("method").GetString() ==
            "canyon_territorial_screening_reference";
        // A street-network result counts as territorial only when it carries
        // territorialReceptorCount. In that case network and territorial are both true, so the
        // first wait checks areas against that count and the building step below still runs.
        bool network = result.GetProperty("method").GetString() ==
                "street_network_planning_reference";
        bool territorialNetwork = network &&
            result.TryGetProperty("territorialReceptorCount", out _);
        bool territorial = coupled || territorialNetwork ||
            result.GetProperty("method").GetString() ==
            "aermod_rline_planning_reference";
        string runId = result.GetProperty("runId").GetString()!;
        // The canyon method and territorial street networks read territorialReceptorCount. The
        // aermod method and plain networks read receptorCount.
        int receptorCount = result.GetProperty(coupled || territorialNetwork
            ? "territorialReceptorCount"
            : "receptorCount").GetInt32();
        if (document.RootElement.GetProperty("geometry").GetProperty("projectId")
            .GetString() != "urban-test")
            throw new InvalidDataException("Use the synthetic externalities acceptance project.");
        // The host is started synchronously before the Application exists and is disposed only
        // after app.Run returns.
        EvteRiaContentHost host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();

        // OnExplicitShutdown keeps a closed window from ending the app early. app.Run blocks until
        // the finally block calls Shutdown.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // code stays 1 unless the handler reaches the final success line; any caught exception
        // leaves it at 1.
        int code = 1;
        app.Startup += async (_, _) =>
        {
            ResultsStudioWindow? window = null;
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Path.GetTempPath(), "BrasaRixEnvironmentalTest", Guid.NewGuid().ToString("N")));
                bool located = false;
                // The callback only sets located, which the wait after the locate click polls.
                window = new ResultsStudioWindow(
                    project, host.BaseAddress, environment, _ => located = true)
                {
                    Left = -20000, Top = -20000,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    ShowInTaskbar = false, ShowActivated = false
                };
                // Reflection reads the private browser field and throws if no such field exists.
                var browser = (WebView2)typeof(ResultsStudioWindow).GetField(
                    "browser", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
                window.Show();
                // Polls every 50 ms for up to 20 s. ExecuteScriptAsync returns a JSON-encoded
                // result, so only a predicate evaluating to true matches, and optional chaining
                // turns a missing adapter into false or null. The timeout message includes the
                // page text.
                async Task Await(string predicate)
                {
                    DateTime until = DateTime.UtcNow.AddSeconds(20);
                    while (browser.CoreWebView2 is null
                        || await browser.ExecuteScriptAsync(predicate) != "true")
                    {
                        if (DateTime.UtcNow > until)
                            throw new TimeoutException("Environmental window did not load: " +
                                (browser.CoreWebView2 is null ? "no browser"
                                    : await browser.ExecuteScriptAsync("document.body.innerText")));
                        await Task.Delay(50);
                    }
                }
                await Await("document.querySelector('#env-run')?.options.length > 0");
                // Serialize quotes and escapes the id as a JavaScript string. The change event is
                // dispatched because assigning value alone fires none.
                await browser.ExecuteScriptAsync(
                    "document.querySelector('#env-run').value=" +
                    JsonSerializer.Serialize(runId) + ";document.querySelector('#env-run')" +
                    ".dispatchEvent(new Event('change'))");
                // Territorial results expect receptorCount area features. Plain networks expect
                // one road feature, and all other methods expect four points.
                await Await(territorial
                    ? "window.brasaRixLabMapAdapters?.get('env-map')?.layers?.find(" +
                      "layer=>layer.id==='env-values-areas')?.props.data.length === " + receptorCount
                    : network
                        ? "window.brasaRixLabMapAdapters?.get('env-map')?.layers?.find(" +
                          "layer=>layer.id==='env-values-roads')?.props.data.length === 1"
                    : "window.brasaRixLabMapAdapters?.get('env-map')?.layers?.find(" +
                    "layer=>layer.id==='env-values-points')?.props.data.length === 4");
                if (network)
                {
                    // The building representation must replace the road layer with exactly two
                    // area features.
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#env-representation').value='building';" +
                        "document.querySelector('#env-representation').dispatchEvent(new Event('change'))");
                    await Await("window.brasaRixLabMapAdapters.get('env-map').layers" +
                        ".find(layer=>layer.id==='env-values-areas')?.props.data.length===2 && " +
                        "!window.brasaRixLabMapAdapters.get('env-map').layers" +
                        ".some(layer=>layer.id==='env-values-roads')");
                }
                if (coupled)
                {
                    // The facade representation must replace the area layer with exactly four
                    // point features.
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#env-representation').value='facade';" +
                        "document.querySelector('#env-representation').dispatchEvent(new Event('change'))");
                    await Await("window.brasaRixLabMapAdapters.get('env-map').layers" +
                        ".find(layer=>layer.id==='env-values-points')?.props.data.length===4 && " +
                        "!window.brasaRixLabMapAdapters.get('env-map').layers" +
                        ".some(layer=>layer.id==='env-values-areas')");
                }
                if (!window.Title.StartsWith("Emission Environment", StringComparison.Ordinal))
                    throw new InvalidDataException("Wrong dedicated window title.");
                // Uses the first wind case and throws if windCases is empty.
                string windCase = result.GetProperty("windCases")[0].GetProperty("id").GetString()!;
                await browser.ExecuteScriptAsync(
                    "document.querySelector('#env-case').value=" +
                    JsonSerializer.Serialize(windCase) + ";document.querySelector('#env-case')" +
                    ".dispatchEvent(new Event('change'))");
                await Await("document.querySelector('#env-status').textContent.includes('Giorno tipo:')");
                await browser.ExecuteScriptAsync(
                    "document.querySelector('#env-layer').value='emissions';" +
                    "document.querySelector('#env-layer').dispatchEvent(new Event('change'))");
                // With the emissions layer selected, every method expects a single road feature.
                await Await("window.brasaRixLabMapAdapters.get('env-map').layers.find(layer=>" +
                    "layer.id==='env-values-roads')?.props.data.length===1");
                await browser.ExecuteScriptAsync("document.querySelector('#env-locate').click()");
                // The locate callback gets 5 seconds, polled every 50 ms.
                var until = DateTime.UtcNow.AddSeconds(5);
                while (!located && DateTime.UtcNow < until) await Task.Delay(50);
                if (!located) throw new InvalidDataException("Main-map location callback was not invoked.");
                // File.Create overwrites any capture left by an earlier run.
                string native = Path.Combine(Path.GetDirectoryName(evidencePath)!,
                    "environmental-window-native.png");
                using (var output = File.Create(native))
                    await browser.CoreWebView2.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png, output);
                Console.WriteLine("Dedicated environmental native window checks passed.");
                code = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally
            {
                // Closing the window and shutting down here, even after a failure, lets app.Run
                // return so the host is disposed.
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return code;
    }
}

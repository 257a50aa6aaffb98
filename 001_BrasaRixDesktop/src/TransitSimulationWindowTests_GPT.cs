/*
 * Runs an end-to-end check of the transit simulation window inside a real WPF application with a
 * WebView2 browser, and returns 0 on success or 1 otherwise. A JSON fixture supplies the project,
 * run, worker and an optional transfer run. The window is opened off-screen and its private fields
 * are read by reflection. The test polls those fields and in-page scripts until each expected
 * state appears. It checks historical and transfer reports, saves a PNG, clicks start and waits
 * for a new report, then reopens the window to confirm history survives.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;
internal static class TransitSimulationWindowTests_GPT
{
    internal static int Run_GPT(string fixturePath)
    {
        var fixture = JsonNode.Parse(File.ReadAllText(fixturePath))!;
        var project = fixture["projectPath"]!.GetValue<string>();
        var run = fixture["runId"]!.GetValue<string>();
        // Set before any window exists, so the process environment already carries the worker
        // path.
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_HYPERPATH_WORKER", fixture["worker"]!.GetValue<string>());
        // Explicit shutdown keeps the application alive when the first window is closed mid-test;
        // only the finally block ends it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Stays 1 unless the handler reaches its last step before app.Run returns.
        int exit = 1;
        app.Startup += async (_, __) =>
        {
            TransitSimulationWindow_GPT? window = null;
            try
            {
                // A new GUID folder per run keeps browser profile data from leaking between runs.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "TransitSimulationWebView_GPT", Guid.NewGuid().ToString("N")));
                // The closure reads the current window variable, so after reopening it inspects
                // the new instance.
                T f<T>(string name) => (T)typeof(TransitSimulationWindow_GPT).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window!)!;
                async Task wait(Func<Task<bool>> ready, string message)
                {
                    // Polls every 100 ms for up to 30 seconds, and the timeout message includes
                    // the window's status text.
                    var until = DateTime.UtcNow.AddSeconds(30);
                    while (!await ready())
                    {
                        if (DateTime.UtcNow > until) throw new TimeoutException(message + ": " + f<TextBlock>("status").Text);
                        await Task.Delay(100);
                    }
                }
                async Task openWindow()
                {
                    window = new TransitSimulationWindow_GPT(project, environment) { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false, ShowActivated = false };
                    window.Show();
                    // Ready means not busy, browser core created and at least one scenario loaded.
                    await wait(() => Task.FromResult(!f<bool>("busy") && f<WebView2>("browser").CoreWebView2 != null && f<ComboBox>("scenarios").Items.Count > 0), "Window initialization");
                }
                await openWindow();
                if (fixture["transferRunId"] is { } transferRun)
                {
                    await window!.OpenReport_GPT(transferRun.GetValue<string>());
                    await wait(async () => await f<WebView2>("browser").ExecuteScriptAsync("document.querySelectorAll('#transferRules tbody tr').length===2") == "true", "Contextual transfer report and rule inspection");
                }
                await window!.OpenReport_GPT(run);
                var browser = f<WebView2>("browser");
                await wait(async () => await browser.ExecuteScriptAsync("document.querySelectorAll('svg .run').length===2 && document.querySelectorAll('#tableBody tr').length>0") == "true", "Historical timetable rendering");
                if (!f<TextBlock>("status").Text.StartsWith("Risultato storico"))
                    throw new Exception("Missing historical revision label");
                // Dispatching change lets the page's listeners react to the new metric value.
                await browser.ExecuteScriptAsync("document.getElementById('metric').value='load';document.getElementById('metric').dispatchEvent(new Event('change'))");
                using (var png = File.Create(Path.Combine(Path.GetDirectoryName(fixturePath)!, "native-timetable_GPT.png")))
                    await browser.CoreWebView2.CapturePreviewAsync(
                        Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,
                        png);
                var start = f<Button>("start");
                if (!start.IsEnabled) throw new Exception("Start button disabled for prepared scenario");
                // Raising ClickEvent runs the button's handlers without real input.
                start.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
                // A launch counts as published once the selected report differs from the
                // historical run and no run is active.
                await wait(() => { var selected = f<string?>("selectedReport"); return Task.FromResult(selected != null && selected != run && f<string?>("activeRun") == null); }, "Native launch and report publication");
                var latest = f<string>("selectedReport");
                await wait(async () => await browser.ExecuteScriptAsync("document.getElementById('certificate')?.textContent.includes('Equilibrio verificato')===true") == "true", "Converged native report");
                // Nulling the variable stops the finally block from closing this window again.
                window.Close(); window = null;
                await openWindow();
                if (f<ListBox>("history").Items.Count < 2) throw new Exception("History disappeared after window reopening");
                await window.OpenReport_GPT(latest);
                // Fetched again because the old browser belonged to the closed window.
                browser = f<WebView2>("browser");
                await wait(async () => await browser.ExecuteScriptAsync("document.querySelectorAll('svg .run').length===2") == "true", "Reopened native report");
                // The freshly produced report must not carry the historical label.
                if (f<TextBlock>("status").Text.Contains("storico")) throw new Exception("Current result incorrectly marked stale");
                Console.WriteLine("PASS: native WebView2 timetable, historical label, launch button, publication, saved history and report reopening.");
                exit = 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { window?.Close(); app.Shutdown(); }
        };
        app.Run();
        return exit;
    }
}

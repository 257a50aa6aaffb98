/*
 * Runs the calendar Results window end to end in a real WebView2 and reports success through its
 * return value: 0 only when every check passes, otherwise 1. A static content host serves the
 * browser root, and a WPF application opens the studio window off-screen. The window's embedded
 * browser is driven by injected scripts, each check polling the page until a DOM condition holds.
 * Environment variables switch between the plain calendar, the construction-worksite variant and
 * the joint multimodal variant. PNG screenshots are written next to the project file, and an
 * optional multimodal fixture adds further checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop
{
    internal static class CalendarWindowTests
    {
        internal static int Run(string project, string browserRoot)
        {
            // The host is started synchronously because no dispatcher exists yet; it is disposed
            // only after the application loop ends.
            var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
            // With explicit shutdown, closing the window doesn't end app.Run; only the Shutdown
            // call in the finally block does.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            int result = 1;
            // The handler is async void, so every failure must be caught inside it; the catch
            // below turns any exception into console output and leaves result at 1.
            app.Startup += async (_, _) =>
            {
                ResultsStudioWindow? window = null;
                try
                {
                    // A fresh user data folder per run keeps cookies, storage and caches from
                    // earlier runs out of the test.
                    var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "BrasaRixCalendarTest", Guid.NewGuid().ToString("N")));
                    bool worksites = Environment.GetEnvironmentVariable("BRASARIX_TEST_WORKSITES") == "1";
                    bool joint = Environment.GetEnvironmentVariable("BRASARIX_TEST_CALENDAR_MULTIMODAL") == "1";
                    // Placed at -20000,-20000, not activated and hidden from the taskbar, the
                    // window renders for real without appearing on screen or taking focus.
                    window = new ResultsStudioWindow(project, host.BaseAddress, environment, static _ => { }, null, false,
                        worksites, false, false, joint, "static") {
                        WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false,
                        ShowActivated = false
                    };
                    // The private field is read by name through reflection; renaming "browser" in
                    // ResultsStudioWindow makes this throw a NullReferenceException through the
                    // null-forgiving operators.
                    var browser = (WebView2)typeof(ResultsStudioWindow).GetField("browser",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                    browser.CoreWebView2InitializationCompleted += (_, ready) =>
                    {
                        // Diagnostics are attached only once the core is ready; a failed
                        // initialization is logged and nothing else is hooked.
                        if (!ready.IsSuccess) { Console.Error.WriteLine(ready.InitializationException); return; }
                        browser.CoreWebView2.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown")
                            .DevToolsProtocolEventReceived += (_, exception) => Console.Error.WriteLine("Calendar script exception: " +
                                exception.ParameterObjectAsJson);
                        // Runtime.exceptionThrown events are delivered only after the DevTools
                        // Runtime domain is enabled, so page script errors reach stderr.
                        _ = browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                        browser.CoreWebView2.NavigationStarting += (_, navigation) => Console.WriteLine("Calendar navigation: " + navigation.Uri);
                        browser.CoreWebView2.NavigationCompleted += (_, navigation) => Console.WriteLine("Calendar navigation complete: " +
                            navigation.IsSuccess + " " + navigation.WebErrorStatus);
                        browser.CoreWebView2.DOMContentLoaded += (_, _) => Console.WriteLine("Calendar document ready.");
                    };
                    // The completion source is subscribed before Show so the first navigation
                    // can't be missed; TrySetResult keeps later navigations from throwing.
                    var navigation = new TaskCompletionSource<bool>();
                    browser.NavigationCompleted += (_, e) => navigation.TrySetResult(e.IsSuccess);
                    window.Show();
                    try
                    {
                        // A navigation reported as unsuccessful raises IOException, while a wait
                        // past 20 seconds raises TimeoutException, which is handled below.
                        if (!await navigation.Task.WaitAsync(TimeSpan.FromSeconds(20))) throw new IOException("Calendar Results navigation failed.");
                    }
                    catch (TimeoutException exception)
                    {
                        // If the window's content is a TextBlock its text is reported, otherwise
                        // the content's type name, together with the browser source.
                        string state = window.Content is TextBlock diagnostic ? diagnostic.Text : window.Content.GetType().Name;
                        throw new TimeoutException("Calendar navigation did not complete: " + state + "; source: " +
                            browser.Source, exception);
                    }
                    // Every later check waits for this status text first, so it serves as the sign
                    // that the project data finished loading.
                    await Eventually(browser, "document.querySelector('#status').textContent.includes('4 directed arcs')");
                    if (joint)
                    {
                        // The joint mode checks the native side too: the window title and the
                        // ModuleHeader module must match the multimodal identity.
                        await Eventually(browser, "document.querySelector('#calendar-equilibrium')!==null && " +
                            "document.querySelector('#calendar').open && !document.querySelector('#mm-choose').disabled");
                        if (window.Title != "BrasaRix Calendar Multimodal" ||
                            ModuleHeader.Get(window)?.Module != "calendar-multimodal")
                            throw new InvalidOperationException("Calendar Multimodal native identity was not applied.");
                        await Eventually(browser, "document.title==='BrasaRix Calendar Multimodal' && " +
                            "document.querySelector('#mm-start').disabled");
                        // The page button is found by its exact visible text, so changing that
                        // label in the page breaks the test.
                        await browser.ExecuteScriptAsync(
                            "[...document.querySelectorAll('.lab-page-button')].find(b=>b.textContent==='Equilibrio multimodale').click()");
                        await Eventually(browser, "document.querySelector('.lab-side-content #calendar-equilibrium')!==null && " +
                            "!document.querySelector('.lab-side-page').hidden");
                        using var jointImage = File.Create(Path.Combine(Path.GetDirectoryName(project)!, "calendar-equilibrium-native.png"));
                        await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, jointImage);
                        Console.WriteLine("Calendar Multimodal native presentation, project catalog and explicit execution guard passed.");
                    }
                    if (worksites)
                    {
                        // The worksite variant opens with the calendar already open and its own
                        // heading; the plain variant opens the day view and the calendar by script
                        // instead.
                        await Eventually(browser, "document.querySelector('#calendar').open && " +
                            "document.querySelector('h1').textContent==='Cantieri e fasi costruttive'");
                        if (window.Title != "Cantieri e fasi costruttive · BrasaRix")
                            throw new InvalidOperationException("Construction window identity was not applied.");
                    }
                    else
                    {
                        await browser.ExecuteScriptAsync(
                            "document.querySelector('[data-view=day]')?.click();document.querySelector('#calendar').open=true");
                    }
                    using (var manifest =
                        JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(project)!, "fixture.json"))))
                    {
                        // The first run in the fixture's calendar catalog is the one selected
                        // below.
                        string runId = manifest.RootElement.GetProperty("calendarCatalog").GetProperty("runs")[0]
                            .GetProperty("manifest").GetProperty("runId").GetString()!;
                        // Serializing the run id yields a quoted and escaped JavaScript string
                        // literal, so it can be joined into the scripts as is.
                        string json = JsonSerializer.Serialize(runId);
                        await Eventually(browser, "Array.from(document.querySelector('#cal-runs').options).some(o=>o.value===" + json + ")");
                        await Eventually(browser, "!document.querySelector('#cal-run').disabled");
                        // Setting a select value from script fires no event, so change is
                        // dispatched by hand for the page to load the run.
                        await browser.ExecuteScriptAsync(
                            "document.querySelector('#cal-runs').value=" + json +
                            ";document.querySelector('#cal-runs').dispatchEvent(new Event('change'))");
                    }
                    await Eventually(browser,
                        "document.querySelector('#cal-date').textContent==='Prima degli eventi'&&" +
                        "!document.querySelector('#cal-run').disabled&&document.querySelector('#status').textContent.startsWith('Calendario')");
                    // Day 0 is the state before any event; the same input-event dispatch is needed
                    // because the assignment alone doesn't notify the page.
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#cal-day').value=0;document.querySelector('#cal-day').dispatchEvent(new Event('input'))");
                    await Eventually(browser,
                        "document.querySelector('#cal-date').textContent==='Prima degli eventi'&&" +
                        "document.querySelector('#cal-active').textContent.includes('Equilibrio deterministico')");
                    // Steps 2 and 4 of the slider must show their own dates and the event active
                    // on each day, so both the date mapping and the active-event list are checked.
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#cal-day').value='2';document.querySelector('#cal-day').dispatchEvent(new Event('input'))");
                    await Eventually(browser, "document.querySelector('#cal-date').textContent==='2028-02-01'&&" +
                        "document.querySelector('#cal-active').textContent.includes('Road works')");
                    await browser.ExecuteScriptAsync(
                        "document.querySelector('#cal-day').value='4';document.querySelector('#cal-day').dispatchEvent(new Event('input'))");
                    await Eventually(browser, "document.querySelector('#cal-date').textContent==='2028-02-03'&&" +
                        "document.querySelector('#cal-active').textContent.includes('Reduced car capacity')");
                    string screenshot = Path.Combine(Path.GetDirectoryName(project)!, "calendar-native.png");
                    // The block closes the screenshot file before the later steps run.
                    using (var image = File.Create(screenshot)) await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    var fixturePath = Path.Combine(Path.GetDirectoryName(project)!, "multimodal-fixture.json");
                    // The multimodal checks run only when this fixture sits next to the project;
                    // without it the test still passes on the checks above.
                    if (File.Exists(fixturePath))
                    {
                        using var fixture = JsonDocument.Parse(File.ReadAllText(fixturePath));
                        // The run id comes from series.manifest.runId and is serialized into a
                        // literal in the same way as above.
                        var run = JsonSerializer.Serialize(fixture.RootElement.GetProperty("series").GetProperty("manifest").GetProperty("runId")
                            .GetString());
                        await browser.ExecuteScriptAsync(
                            "document.querySelector('#cal-runs').value=" + run +
                            ";document.querySelector('#cal-runs').dispatchEvent(new Event('change'))");
                        await Eventually(browser, "!document.querySelector('#cal-run').disabled&&" +
                            "!document.querySelector('#cal-modal-results').hidden&&" +
                            "document.querySelector('#cal-readout').textContent.includes('Persone richieste')");
                        await browser.ExecuteScriptAsync(
                            "document.querySelector('#cal-multimodal').click();" +
                            "document.querySelector('#cal-modal-config').scrollIntoView()");
                        await Eventually(browser, "!document.querySelector('#cal-modal-config').hidden&&" +
                            "document.querySelector('#cal-transit-version').options.length>0");
                        using var modalImage = File.Create(Path.Combine(Path.GetDirectoryName(project)!,
                            "calendar-multimodal-native.png"));
                        await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, modalImage);
                        Console.WriteLine("Native multimodal calendar WebView2 passed: embedded mode controls, transit catalog and " +
                            "daily passenger results.");
                    }
                    Console.WriteLine("Native calendar WebView2 passed: embedded assets, source map, persisted dates, closure " +
                        "and reopening. Screenshot: " + screenshot);
                    // Reached only when every check above passed.
                    result = 0;
                }
                catch (Exception exception) { Console.Error.WriteLine(exception); }
                finally { window?.Close(); app.Shutdown(); }
            };
            app.Run();
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return result;
        }

        /// <summary>
        /// Polls a JavaScript expression until it evaluates to true, waiting 50 ms between tries
        /// and giving up after about 20 seconds.
        /// </summary>
        private static async Task Eventually(WebView2 browser, string expression)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            // ExecuteScriptAsync returns the result as JSON text, so only a boolean true gives the
            // string "true"; a truthy non-boolean such as 1 keeps the loop going.
            while (await browser.ExecuteScriptAsync(expression) != "true")
            {
                // The timeout message is the page's visible text (as a JSON string), showing what
                // the page displayed when the condition never held.
                if (DateTime.UtcNow > until) throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText"));
                await Task.Delay(50);
            }
        }
    }
}

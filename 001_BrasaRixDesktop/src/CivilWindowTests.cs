/*
 * Runs an off-screen, end-to-end check of the civil windows in Italian and returns 0 on success or
 * 1 on failure. It starts a local content host, creates a WPF application and does all the work in
 * its Startup handler. That handler creates one WebView2 environment, then opens a
 * ResultsStudioWindow for each specialization in turn. For each window it waits for navigation,
 * drives the page with scripts and polls DOM conditions until they hold. It then writes a PNG
 * capture next to the project file. The host is disposed only after the application loop has
 * ended.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class CivilWindowTests
{
    /// <summary>
    /// The directory of project is also where the screenshots are written.
    /// </summary>
    internal static int Run(string project, string browserRoot)
    {
        // Blocks until the host is listening, because each window is given its BaseAddress before
        // the WPF loop starts.
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // Explicit shutdown keeps the application alive when the first window closes, so the
        // second pass can run; the loop ends only through the Shutdown call in the finally block.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Starts as failure and is set to 0 only after every pass has completed.
        var result = 1;
        // This is an async void handler, so app.Run keeps pumping messages while the awaits below
        // resume on the UI thread.
        app.Startup += async (_, _) =>
        {
            try
            {
                // The button captions and titles compared below are the Italian texts, so the
                // language must be set before any window is built.
                StudioLocalization.SetLanguage("it");
                // A GUID-named folder under the temp path gives each run an empty browser profile,
                // and both windows share it.
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Path.GetTempPath(), "BrasaRixCivilUI", Guid.NewGuid().ToString("N")));
                // Setting this variable to "1" runs only the flood pass; otherwise the worksites
                // pass (false) runs before the flood pass (true).
                var flood = Environment.GetEnvironmentVariable("BRASARIX_TEST_HYDRAULIC_FLOOD") == "1";
                foreach (var floodSpecialization in flood ? new[] { true } : new[] { false, true })
                {
                // The window is placed at -20000,-20000, kept out of the taskbar and not
                // activated, so it renders without being seen and without taking focus.
                var window = new ResultsStudioWindow(project, host.BaseAddress, environment, _ => { }, null, false, !floodSpecialization,
                    FloodSpecialization: floodSpecialization, DrainageSpecialization: false, ResultsSpecialization: false)
                { Left = -20000, Top = -20000, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, ShowInTaskbar = false, ShowActivated = false };
                try
                {
                    // Reads the window's private "browser" field by reflection; if that field is
                    // absent, the null-forgiving dereference throws.
                    var browser = (WebView2)typeof(ResultsStudioWindow).GetField("browser", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
                    var navigation = new TaskCompletionSource<bool>();
                    // The handler is attached before Show so the first completion cannot be
                    // missed, and TrySetResult ignores any later navigations.
                    browser.NavigationCompleted += (_, event_) => navigation.TrySetResult(event_.IsSuccess);
                    window.Show();
                    // WaitAsync throws a TimeoutException after 20 s, and a navigation reported as
                    // unsuccessful raises an IOException.
                    if (!await navigation.Task.WaitAsync(TimeSpan.FromSeconds(20))) throw new IOException("Civil page navigation failed.");
                    // Polls a script expression every 50 ms for up to 20 s. ExecuteScriptAsync
                    // returns JSON, so a true result arrives as the text "true". The optional
                    // chaining in the expressions yields undefined while elements are missing, so
                    // polling simply continues. On timeout, the page's visible text becomes the
                    // exception message.
                    async Task Wait(string expression)
                    {
                        var deadline = DateTime.UtcNow.AddSeconds(20);
                        while (await browser.ExecuteScriptAsync(expression) != "true")
                        {
                            if (DateTime.UtcNow > deadline) throw new TimeoutException(await browser.ExecuteScriptAsync("document.body.innerText"));
                            await Task.Delay(50);
                        }
                    }
                    await Wait("document.querySelector('#civil-saved')?.options.length>0");
                    var civilAction = floodSpecialization ? "Apri studio salvato" : "Apri piano salvato";
                    // Serializing the caption produces a quoted JavaScript string literal; if no
                    // button matches, the click does not happen and the following Wait times out.
                    await browser.ExecuteScriptAsync($"[...document.querySelectorAll('#civil-module button')].find(b=>b.textContent==={JsonSerializer.Serialize(civilAction)}).click()");
                    // The flood pass needs two candidate inputs and one feature in the
                    // 'assignment-flood-areas' map layer; the worksites pass needs three
                    // phase-table rows.
                    await Wait(floodSpecialization ? "document.querySelectorAll('#flood-candidates input').length===2 && brasaRixLabMapAdapters.get('map')?.deckOverlay?._props?.layers?.some(l=>l.id==='assignment-flood-areas' && l.props.data.features.length===1)" : "document.querySelectorAll('.civil-phases tr').length===3");
                    if (floodSpecialization)
                    {
                        // The title is checked both on the WPF window here and on the page's
                        // document.title below.
                        if (window.Title != "Hydraulic · Allagamenti") throw new InvalidOperationException("Hydraulic flood identity was not applied.");
                        await Wait("document.title==='Hydraulic · Allagamenti' && document.querySelector('#flood-open-hydraulic')!==null");
                        // Opens the drainage section, ticks the review box and starts the rainfall
                        // and runoff calculation.
                        await browser.ExecuteScriptAsync("document.querySelector('#drainage-module').open=true;document.querySelector('#drainage-review').checked=true;[...document.querySelectorAll('#drainage-module button')].find(b=>b.textContent==='Calcola pioggia e deflusso').click()");
                        await Wait("document.querySelector('#drainage-module pre').textContent.includes('Runoff Quantity Continuity')");
                        // After the report text appears, an empty alert confirms that the
                        // calculation raised no error.
                        await Wait("document.querySelector('#drainage-module [role=alert]').textContent===''");
                        // Selects candidate "a" and fills the closure dates, evidence and calendar
                        // range before triggering the transfer.
                        await browser.ExecuteScriptAsync(@"document.querySelector('#flood-candidates input[value=""a""]').checked=true;
document.querySelector('#flood-start').value='2028-01-02';document.querySelector('#flood-end').value='2028-01-04';
document.querySelector('#flood-evidence').value='Native synthetic road-level review';
document.querySelector('#cal-start').value='2028-01-01';document.querySelector('#cal-end').value='2028-01-06';
document.querySelector('#flood-transfer').click();");
                        // Success means the status text starts with the prepared-closures message
                        // and exactly one calendar event exists.
                        await Wait("document.querySelector('#civil-status').textContent.startsWith('Chiusure preparate') && document.querySelectorAll('#cal-events .calendar-event').length===1");
                    }
                    else await Wait("document.querySelectorAll('.civil-gantt-bar').length===2");
                    // Both passes require the shared civil error area to be empty before the
                    // capture is taken.
                    await Wait("document.querySelector('#civil-error').textContent===''");
                    // File.Create overwrites any earlier capture; the stream stays open until the
                    // end of the try block, after the capture has been written.
                    using var output = File.Create(Path.Combine(Path.GetDirectoryName(project)!, floodSpecialization ? "civil-flood-native.png" : "civil-worksites-native.png"));
                    await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
                }
                finally { window.Close(); }
                }
                Console.WriteLine("Native civil windows passed: saved phases/Gantt, SWMM rainfall-runoff, flood overlay and reviewed closure handoff through production services.");
                result = 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            finally { app.Shutdown(); }
        };
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return result;
    }
}

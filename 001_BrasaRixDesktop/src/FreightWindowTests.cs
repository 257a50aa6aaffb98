/*
 * Runs an end-to-end check of the freight window against the deployed assets and returns a process
 * exit code. It starts the content host and a WPF Application whose Startup handler creates a
 * fresh WebView2 profile, opens the window off-screen and reaches its private browser by
 * reflection. The steps then run in a fixed order: wait for navigation and the page's ready flag,
 * check that no error is shown and that the zone catalog has three entries, pick the second saved
 * run and wait for its matrix, load the fixture scenario with background flows, prepare, run, and
 * wait for the result texts. Coordinator history must be visible before a screenshot is saved. The
 * code is 0 only when every step passes; otherwise it stays 1 with diagnostics on standard error.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace BrasaRix.Desktop
{
    /// <summary>
    /// Headless native WebView2 regression test that exercises the deployed freight assets.
    /// It verifies actual JavaScript rendering before reporting success.
    /// </summary>
    internal static class FreightWindowTests
    {
        internal static int Run(string projectPath, string browserRoot)
        {
            // The host starts synchronously; its BaseAddress becomes the window's base address.
            var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
            // Explicit shutdown keeps the application alive when the window closes; only the
            // Shutdown call in finally ends Run.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Stays 1 unless execution reaches the end of the try block.
            int exit = 1;
            application.Startup += async (_, _) =>
            {
                FreightStudioWindow window = null;
                try
                {
                    // A new GUID-named user-data folder per run, so no browser state carries over
                    // from earlier runs.
                    string userData = Path.Combine(Path.GetTempPath(),
                        "BrasaRixFreightTest", Guid.NewGuid().ToString("N"));
                    var environment = await CoreWebView2Environment.CreateAsync(
                        null, userData);
                    // Placed at -20000,-20000, kept out of the taskbar and not activated, so a
                    // real shown window does the work without appearing on screen.
                    window = new FreightStudioWindow(projectPath, host.BaseAddress, environment)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = -20000,
                        Top = -20000,
                        ShowInTaskbar = false,
                        ShowActivated = false
                    };
                    // Reads the private field named "browser" by reflection; renaming that field
                    // makes GetValue fail here.
                    var browser = (Microsoft.Web.WebView2.Wpf.WebView2)typeof(FreightStudioWindow)
                        .GetField("browser", System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic)
                        .GetValue(window);
                    var ready = new TaskCompletionSource<bool>();
                    // Subscribed before Show so the first navigation is caught. TrySetResult keeps
                    // only the first outcome if the event fires again.
                    browser.NavigationCompleted += (_, e) => ready.TrySetResult(e.IsSuccess);
                    window.Show();
                    // WaitAsync throws TimeoutException after 25 seconds; a failed navigation
                    // yields false and throws here.
                    if (!await ready.Task.WaitAsync(TimeSpan.FromSeconds(25)))
                        throw new InvalidOperationException("Freight editor navigation failed.");
                    DateTime deadline = DateTime.UtcNow.AddSeconds(25);
                    // ExecuteScriptAsync returns JSON text, so a boolean true comes back as the
                    // string "true". The loop polls every 100 ms for up to 25 seconds. On timeout
                    // the page's visible text becomes the exception message.
                    while (await browser.ExecuteScriptAsync(
                        "document.body.dataset.freightReady==='true'") != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                            throw new TimeoutException(await browser.ExecuteScriptAsync(
                                "document.body.innerText"));
                        await Task.Delay(100);
                    }
                    // The error element must still be hidden; otherwise its text is reported.
                    if (await browser.ExecuteScriptAsync(
                        "document.getElementById('error').hidden") != "true")
                        throw new InvalidOperationException(await browser.ExecuteScriptAsync(
                            "document.getElementById('error').textContent"));
                    // Exactly three zone options are expected from the native source catalog.
                    if (await browser.ExecuteScriptAsync(
                        "document.querySelectorAll('#zoneChoice option').length===3") != "true")
                        throw new InvalidOperationException("Native source catalog did not reach the editor.");
                    // Setting selectedIndex does not fire change by itself, so the event is
                    // dispatched by hand to load the second saved run. The next loop waits up to
                    // 15 seconds for its three matrix rows.
                    await browser.ExecuteScriptAsync("document.getElementById('runs').selectedIndex=1;" +
                        "document.getElementById('runs').dispatchEvent(new Event('change'))");
                    deadline = DateTime.UtcNow.AddSeconds(15);
                    while (await browser.ExecuteScriptAsync(
                        "document.querySelectorAll('#matrix tbody tr').length===3") != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                            throw new TimeoutException("Saved matrix did not reach UI");
                        await Task.Delay(100);
                    }
                    // fixture.json is read from the parent folder of projectPath, not from the
                    // project folder itself.
                    var fixturePath = Path.Combine(
                        Path.GetDirectoryName(projectPath), "fixture.json");
                    using (var fixture = JsonDocument.Parse(File.ReadAllText(fixturePath)))
                    {
                        // The scenario's raw JSON goes straight into a load(...) call. The script
                        // then fills the background-flow fields and clicks bind before prepare, in
                        // that order.
                        await browser.ExecuteScriptAsync("load(" +
                            fixture.RootElement.GetProperty("scenario").GetRawText() +
                            ");document.getElementById('useBackground').checked=true;" +
                            "document.getElementById('backgroundFlows').value='01:forward;1200';" +
                            "document.getElementById('backgroundEvidence').value='Synthetic UI test';" +
                            "document.getElementById('backgroundZeros').checked=true;" +
                            "document.getElementById('bindBackground').click();" +
                            "document.getElementById('prepare').click()");
                    }
                    // Preparation is done when the run button becomes enabled, within 20 seconds.
                    deadline = DateTime.UtcNow.AddSeconds(20);
                    while (await browser.ExecuteScriptAsync(
                        "document.getElementById('run').disabled===false") != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                            throw new TimeoutException(
                                await browser.ExecuteScriptAsync("document.body.innerText"));
                        await Task.Delay(100);
                    }
                    await browser.ExecuteScriptAsync(
                        "document.getElementById('run').click()");
                    // Both the status text and the result note must contain their phrases within
                    // 30 seconds.
                    deadline = DateTime.UtcNow.AddSeconds(30);
                    while (await browser.ExecuteScriptAsync(
                        "document.getElementById('status').textContent.includes('salvati nel progetto') && " +
                        "document.getElementById('resultNote').textContent.includes('flussi di fondo fissi')") != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                            throw new TimeoutException(
                                await browser.ExecuteScriptAsync("document.body.innerText"));
                        await Task.Delay(100);
                    }
                    // At least one history row and a visible details element are required.
                    if (await browser.ExecuteScriptAsync(
                            "document.querySelectorAll('#equilibriumHistory tbody tr').length>0 && " +
                            "!document.getElementById('equilibriumDetails').hidden") != "true")
                        throw new InvalidOperationException(
                            "Coordinator history did not reach the editor.");
                    // Opens the details and scrolls the summary to the top so the capture shows
                    // them.
                    await browser.ExecuteScriptAsync("document.getElementById('equilibriumDetails').open=true;" +
                        "document.getElementById('summary').scrollIntoView({block:'start'})");
                    // The PNG is written into the project folder as freight-ui.png.
                    using (var screenshot = File.Create(Path.Combine(projectPath, "freight-ui.png")))
                        await browser.CoreWebView2.CapturePreviewAsync(
                            CoreWebView2CapturePreviewImageFormat.Png, screenshot);
                    Console.WriteLine("Freight native WebView2 assets, project bridge and source catalog passed.");
                    exit = 0;
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                    // If initialization failed, the window shows a TextBlock whose text is
                    // printed; otherwise the content's type name is printed.
                    var page = window?.Content as System.Windows.Controls.TextBlock;
                    if (page is not null)
                        Console.Error.WriteLine("Editor initialization: " + page.Text);
                    else
                        Console.Error.WriteLine("Editor content: " +
                            window?.Content?.GetType().Name);
                }
                finally
                {
                    // Runs in every outcome, so application.Run returns.
                    window?.Close();
                    application.Shutdown();
                }
            };
            application.Run();
            // The host is disposed only after the message loop has ended.
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return exit;
        }
    }
}

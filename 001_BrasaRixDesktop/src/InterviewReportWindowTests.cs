/*
 * Runs an end-to-end check of the interview report window and returns a process exit code. It
 * builds a fixture folder, starts a local content host, and opens the window off-screen inside a
 * WPF application. It then drives the window's WebView with script predicates, exports PDF and
 * HTML reports, checks the HTML export and saves a PNG preview. The result is 0 only if every step
 * passes; any exception is written to standard error and the code stays 1. Because the application
 * uses explicit shutdown, Run blocks until the Startup handler's finally block calls Shutdown, and
 * only then is the host disposed.
 */
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Threading;
using WebView = Microsoft.Web.WebView2.Wpf.WebView2;

namespace BrasaRix.Desktop;

internal static class InterviewReportWindowTests
{
    internal static int Run(string parent, string browserRoot)
    {
        string folder = InterviewReportTests.RunAsync(parent).GetAwaiter().GetResult();
        var host = EvteRiaContentHost.StartAsync(browserRoot).GetAwaiter().GetResult();
        // With explicit shutdown the message loop keeps running until the finally block below
        // calls Shutdown, whatever happens to the window.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // Starts as failure; only the last line of the successful path sets it to 0.
        int code = 1;
        app.Startup += async (_, _) =>
        {
            InterviewReportWindow? window = null;
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(folder, "browser-profile"));
                // The window is placed far off-screen, kept out of the taskbar and shown without
                // activation, so the test never takes focus from the desktop.
                window = new InterviewReportWindow(Path.Combine(folder, "project"), host.BaseAddress, environment)
                {
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = -20_000,
                    Top = -20_000,
                    ShowInTaskbar = false,
                    ShowActivated = false
                };
                // Reads the window's private browser field by reflection. If that field is
                // missing, the null-forgiving calls lead to an exception, which the outer catch
                // reports.
                var browser = (WebView)typeof(InterviewReportWindow).GetField("browser", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
                var loaded = new TaskCompletionSource<bool>();
                // The handler is attached before Show so the first navigation cannot be missed.
                // TrySetResult keeps only the first outcome.
                browser.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                window.Show();
                try
                {
                    // WaitAsync throws TimeoutException after 25 seconds. A false result means the
                    // navigation completed unsuccessfully.
                    if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new IOException("Results view navigation failed.");
                }
                catch (TimeoutException)
                {
                    // If the window replaced its content with a TextBlock, that text is reported;
                    // otherwise the message gives the WebView's current address.
                    string failure = "Results view did not initialize: " + ((window.Content as System.Windows.Controls.TextBlock)?.Text ?? "WebView pending; address=" + browser.Source);
                    throw new IOException(failure);
                }
                if (ModuleHeader.Get(window)?.Module != "choice") throw new IOException("Demand reports must use the demand-model shell.");
                await Eventually("document.getElementById('reports')?.options.length === 2 && !document.getElementById('reports').disabled");
                // ExecuteScriptAsync returns the JSON form of the script result, so a JavaScript
                // true arrives as the string "true".
                if (await browser.ExecuteScriptAsync("!!document.querySelector('a[href=\"index.html\"]')") == "true")
                    throw new IOException("Demand reports must not navigate to simulation Results.");
                // Setting selectedIndex from script raises no change event, so one is dispatched
                // by hand for the page to load the second report.
                await browser.ExecuteScriptAsync("document.getElementById('reports').selectedIndex=1;document.getElementById('reports').dispatchEvent(new Event('change'))");
                await Eventually("document.body.dataset.reportReady === 'true'");
                if (await browser.ExecuteScriptAsync("document.querySelectorAll('#report svg').length >= 8") != "true")
                    throw new IOException("Expected charts missing.");
                // Every details element is expanded before both exports so they include the
                // collapsed sections.
                await browser.ExecuteScriptAsync("document.querySelectorAll('#report details').forEach(d=>d.open=true)");
                await window.WriteReportAsync(Path.Combine(folder, "interview-report-native.pdf"), pdf: true);
                await window.WriteReportAsync(Path.Combine(folder, "interview-report-native.html"), pdf: false);
                string html = await File.ReadAllTextAsync(Path.Combine(folder, "interview-report-native.html"));
                // The HTML export must not contain the fixture marker PRIVATE-ROW or any script
                // tag, and it must carry a default-src 'none' policy.
                if (html.Contains("PRIVATE-ROW") || html.Contains("<script") || !html.Contains("default-src 'none'"))
                    throw new IOException("Offline export privacy/CSP check failed.");
                await browser.ExecuteScriptAsync("document.querySelectorAll('#report details').forEach(d=>d.open=false)");
                using var preview = File.Create(Path.Combine(folder, "interview-report-native.png"));
                await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
                Console.WriteLine("Native interview report view and PDF/HTML exports passed: " + folder);
                code = 0;

                // Polls the predicate every 50 ms for up to 20 seconds. On timeout it throws with
                // the page's visible text. It is called outside the navigation try, so its
                // TimeoutException reaches the outer catch.
                async Task Eventually(string predicate)
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                    while (await browser.ExecuteScriptAsync(predicate) != "true")
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            string text = await browser.ExecuteScriptAsync("document.body.innerText");
                            throw new TimeoutException("Report acceptance timed out: " + text);
                        }
                        await Task.Delay(50);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                // The window is still null if the failure happened before it was constructed.
                window?.Close();
                app.Shutdown();
            }
        };
        app.Run();
        host.DisposeAsync().AsTask().GetAwaiter().GetResult();
        return code;
    }
}

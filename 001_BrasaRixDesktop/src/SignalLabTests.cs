/*
 * Acceptance tests for the signal module that throw on the first failed check. RunAsync drives
 * SignalLabService directly: it creates a module, saves an example, checks identity and stale-hash
 * rejection, saves a revision, counts the version files, runs an evaluation, and polls until the
 * job stops running. WindowTest reuses RunAsync's study in an offscreen WPF window hosting
 * WebView2. It scripts the page through JavaScript to edit, save, evaluate, optimize, adopt, print
 * a PDF, reload and replay a saved run, writing screenshots and diagnostics under root. WindowTest
 * turns the outcome into an exit code of 0 for success or 1 for failure.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static class SignalLabTests
{
    /// <summary>
    /// Returns the module path so WindowTest opens the same study; the path is also written to
    /// signal-test-study.txt.
    /// </summary>
    internal static async Task<string> RunAsync(string root)
    {
        Directory.CreateDirectory(root);
        // A fresh folder per run keeps reruns in the same root from colliding with earlier
        // studies.
        string path = Path.Combine(root, "study-" + Guid.NewGuid().ToString("N"));
        var store = new ModuleProjectStore(Path.Combine(root, "modules"), Path.Combine(root, "catalog.json"));
        await store.CreateAsync(path, "signal_design", "Signal acceptance", false);
        var study = SignalDesign_GPT.Design_GPT.Example_GPT();
        // Passes null because no study file exists yet, so the hash check expects none.
        SignalLabService.Save(path, study, null);
        var opened = SignalLabService.Json(SignalLabService.Read(path));
        string hash = opened.GetProperty("hash").GetString()!;
        if (JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(opened.GetProperty("study"), SignalLabService.JsonOptions)!.Id != study.Id)
            throw new Exception("Study identity not preserved.");
        bool stale = false;
        // "stale" is not a lower-case hex hash of the stored study, so Save must throw
        // InvalidDataException.
        try { SignalLabService.Save(path, study, "stale"); } catch (InvalidDataException) { stale = true; }
        if (!stale) throw new Exception("Stale save accepted.");
        var revised = study with { Name = "Revised acceptance" };
        // The hash from Read matches the stored study, so this save passes, and the new name adds
        // a second version file.
        SignalLabService.Save(path, revised, hash);
        if (Directory.GetFiles(Path.Combine(path, "signal-versions")).Length != 2) throw new Exception("Immutable history missing.");
        var queued = await SignalLabService.DispatchAsync(SignalLabService.Json(new { operation = "evaluate", moduleProjectPath = path, study = revised }));
        string id = queued.GetProperty("jobId").GetString()!;
        JsonElement job;
        // Polls every 50 ms with no time limit, so a job that never leaves "running" stalls the
        // test.
        do { await Task.Delay(50); job = await SignalLabService.DispatchAsync(SignalLabService.Json(new { operation = "job", moduleProjectPath = path, jobId = id })); }
        while (job.GetProperty("state").GetString() == "running");
        if (job.GetProperty("state").GetString() != "completed" || !File.Exists(Path.Combine(path, "signal-runs", id + ".json")))
            throw new Exception("Job was not durably completed.");
        double residual = job.GetProperty("result").GetProperty("conservationResidual").GetDouble();
        // The flow-conservation residual must be within 1e-6 of zero.
        if (Math.Abs(residual) > 1e-6) throw new Exception("Flow accounting failed.");
        if ((await store.OpenAsync(path)).Manifest.ModuleType != "signal_design") throw new Exception("Module routing failed.");
        File.WriteAllText(Path.Combine(root, "signal-test-study.txt"), path);
        Console.WriteLine("PASS BrasaRix Signal persistence, identity, stale revision, immutable versions, module reopening and saved evaluation.");
        return path;
    }

    /// <summary>
    /// Returns 0 on success and 1 otherwise. The examples environment variable is restored in the
    /// finally.
    /// </summary>
    internal static int WindowTest(string root, bool examples = false)
    {
        string? previousExamplesRoot = Environment.GetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY");
        if (examples) Environment.SetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY", Path.Combine(root, "examples"));
        Directory.CreateDirectory(root);
        // OnExplicitShutdown keeps the application alive until the finally block calls Shutdown
        // with the exit code.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        int exit = 1;
        // The work runs in Startup because the window and WebView2 need the dispatcher that
        // app.Run starts.
        app.Startup += async (_, _) =>
        {
            SignalLabWindow? window = null;
            try
            {
                string path = await RunAsync(root);
                // A fresh user-data folder per run keeps browser state from earlier runs out of
                // the test.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "webview-" + Guid.NewGuid().ToString("N")));
                // Placed far offscreen, unactivated and out of the taskbar, but still shown so the
                // page renders and captures work.
                window = new SignalLabWindow(path, environment) { Left = -20000, Top = -20000, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, ShowInTaskbar = false, ShowActivated = false };
                window.Show();
                WebView2 browser = window.Browser;
                // Polls the expression every 100 ms for up to 60 seconds. ExecuteScriptAsync
                // returns JSON text, so success is the string "true", and a timeout reports the
                // page text.
                async Task WaitFor(string expression)
                {
                    DateTime until = DateTime.UtcNow.AddSeconds(60);
                    while (browser.CoreWebView2 is null || await browser.ExecuteScriptAsync(expression) != "true")
                    {
                        if (DateTime.UtcNow > until) throw new TimeoutException(browser.CoreWebView2 is null ? "Browser unavailable" : await browser.ExecuteScriptAsync("document.body.innerText"));
                        await Task.Delay(100);
                    }
                }
                async Task Capture(string name)
                {
                    await using var file = File.Create(Path.Combine(root, name + ".png"));
                    await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                }
                // Waits for the page's study global and the four lanes of the example study.
                await WaitFor("typeof study!=='undefined' && !!study && document.querySelectorAll('[data-lane]').length===4");
                File.WriteAllText(Path.Combine(root, "signal-window-title.txt"), window.Title);
                // Sets the first demand field to 720 and fires change so the page updates its
                // study before saving. The reload check later expects lanes[0].demand to be 720.
                await browser.ExecuteScriptAsync("document.querySelector('[data-field=\"l.demand\"]').value='720';document.querySelector('[data-field=\"l.demand\"]').dispatchEvent(new Event('change'));document.querySelector('#save').click()");
                await WaitFor("document.querySelector('#status').textContent.includes('Versione salvata')");
                await browser.ExecuteScriptAsync("document.querySelector('#evaluate').click()");
                // job===null means the page has finished polling its evaluation.
                await WaitFor("typeof result!=='undefined'&&!!result&&job===null");
                await Capture("junction");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=timing]').click()");
                await WaitFor("document.querySelectorAll('[data-stage]').length===4");
                await Capture("timing");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=corridor]').click()");
                await WaitFor("document.querySelectorAll('[data-route]').length===2");
                await Capture("corridor-before");
                await browser.ExecuteScriptAsync("document.querySelector('#objective').value='bandwidth';document.querySelector('#optimize').click()");
                await WaitFor("!!comparison&&job===null");
                await browser.ExecuteScriptAsync("document.querySelector('#adopt').click();document.querySelector('#save').click()");
                await WaitFor("document.querySelector('#status').textContent.includes('Versione salvata')");
                await Capture("corridor");
                await browser.ExecuteScriptAsync("document.querySelector('[data-view=results]').click()");
                await Capture("results");
                string verification = await browser.ExecuteScriptAsync("JSON.stringify({errors:document.querySelectorAll('.error').length,overflow:document.querySelector('article').scrollHeight>document.querySelector('article').clientHeight+2,rows:document.querySelectorAll('#details tbody tr').length,conservation:result.conservationResidual})");
                // The stringified object comes back as a JSON string literal, so one
                // deserialization yields the object's text.
                File.WriteAllText(Path.Combine(root, "ui-verification.json"), JsonSerializer.Deserialize<string>(verification));
                if (await browser.ExecuteScriptAsync("document.querySelectorAll('#details tbody tr').length===16") != "true") throw new Exception("Results rows missing.");
                await browser.ExecuteScriptAsync("prepareReport()");
                if (await browser.ExecuteScriptAsync("document.querySelectorAll('#print-report svg').length===4&&document.querySelectorAll('#print-report table').length===2") != "true")
                    throw new Exception("Engineering report incomplete.");
                if (!await browser.CoreWebView2.PrintToPdfAsync(Path.Combine(root, "signal-report.pdf"))) throw new Exception("PDF generation failed.");
                browser.Reload();
                // Three saved runs are expected: RunAsync's evaluation, the UI evaluation and the
                // optimization. Reloading also proves the edited demand was persisted.
                await WaitFor("!!study&&study.lanes[0].demand===720&&document.querySelector('#saved-runs').options.length===3");
                await browser.ExecuteScriptAsync("document.querySelector('#reopen-run').click()");
                await WaitFor("(!!result||!!micro)&&document.querySelector('#status').textContent.includes('Piano del calcolo')");
                Console.WriteLine("PASS BrasaRix Signal native editor, field mutation, save, analysis, optimization, adoption, diagrams, saved run replay and engineering PDF.");
                // The window header must not expose an example action of its own.
                if (ModuleHeader.Get(window)?.Example is not null) throw new Exception("Signal must retain its study and use the common Home reference action.");
                exit = 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(root, "ui-error.txt"), ex.ToString()); Console.Error.WriteLine(ex); }
            finally
            {
                // Posts the page's dirty message with false before closing, and the short delay
                // gives the host time to handle it.
                if (window?.Browser.CoreWebView2 is not null) await window.Browser.ExecuteScriptAsync("chrome.webview.postMessage({id:'dirty',operation:'dirty',value:false})");
                await Task.Delay(50);
                window?.Close();
                Environment.SetEnvironmentVariable("BRASARIX_EXAMPLES_DIRECTORY", previousExamplesRoot);
                app.Shutdown(exit);
            }
        };
        // Blocks until Shutdown, and exit has been set inside the Startup handler by then.
        app.Run();
        return exit;
    }
}

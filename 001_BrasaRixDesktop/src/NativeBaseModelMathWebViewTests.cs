/*
 * Runs a JavaScript math reference script against a JSON fixture inside an isolated, offscreen
 * WebView2 page and records the outcome as evidence files. Input paths are confined to a fixed
 * evidence root and checked for reparse points. Sizes and fixture format are validated, and both
 * inputs are hashed before a fresh output directory is created. A hidden WPF window's Loaded
 * handler does the browser work under a 120-second limit, writes actual-math.json and result.json,
 * and then shuts the application down. Run blocks in app.Run until that shutdown, so exitCode is
 * final when it returns: 0 only when the report shows zero differences.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;

namespace BrasaRix.Desktop;

internal static class NativeBaseModelMathWebViewTests
{
    /// <summary>
    /// Runs synchronously and returns an already completed task, so the caller blocks for the whole
    /// browser run.
    /// </summary>
    internal static Task<int> RunAsync(string scriptPath, string fixturePath, string output) =>
        Task.FromResult(Run(scriptPath, fixturePath, output));

    private static int Run(string scriptPath, string fixturePath, string output)
    {
        // Appending the separator before the prefix test rejects the root itself and sibling
        // directories whose names merely start with the root's name.
        string Owned(string path)
        {
            path = Path.GetFullPath(path);
            var evidenceRoot = Path.GetFullPath(@"D:\BrasaRixData\Native-BaseModel-2026-10-08\reference");
            if (!path.StartsWith(evidenceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Numeric reference paths must remain inside their dedicated evidence root.");
            // Reject a reparse point at any existing component of the path.
            for (var item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse path rejected: " + item);
            return path;
        }
        scriptPath = Owned(scriptPath); fixturePath = Owned(fixturePath); output = Owned(output);
        // The output must not exist yet, so evidence from an earlier run is never mixed in or
        // overwritten.
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Fresh numeric WebView output required.");
        // Sizes are capped at 64 KiB for the script and 8 MiB for the fixture, checked before
        // either file is read.
        if (new FileInfo(scriptPath).Length > 65536 || new FileInfo(fixturePath).Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Bounded script/fixture sizes exceeded.");
        var scriptBytes = File.ReadAllBytes(scriptPath);
        var fixtureBytes = File.ReadAllBytes(fixturePath);
        var scriptHash = Sha256(scriptBytes); var fixtureHash = Sha256(fixtureBytes);
        // A leading byte-order mark is stripped because both texts are pasted directly into the
        // JavaScript expression below.
        var script = System.Text.Encoding.UTF8.GetString(scriptBytes).TrimStart('\uFEFF');
        var fixture = System.Text.Encoding.UTF8.GetString(fixtureBytes).TrimStart('\uFEFF');
        using (var document = JsonDocument.Parse(fixture))
        {
            // A missing property throws from GetProperty. Every failure here happens before the
            // output directory exists, so a rejected fixture leaves no output behind.
            if (document.RootElement.GetProperty("doubleEncoding").GetString() != "IEEE754BE" ||
                document.RootElement.GetProperty("calls").GetArrayLength() > 100000)
                throw new InvalidDataException("Bounded binary64 fixture required.");
        }
        Directory.CreateDirectory(output);
        var clock = Stopwatch.StartNew(); var startedUtc = DateTimeOffset.UtcNow;
        File.WriteAllText(Path.Combine(output, "inputs.json"), JsonSerializer.Serialize(new { scriptPath, scriptHash, fixturePath, fixtureHash,
            startedUtc, processId = Environment.ProcessId, sourceControlWriteEvidence = true, profile = Path.Combine(output, "profile"),
            timeoutSeconds = 120, scope = "Isolated numeric document. No app/project/user-profile/agent-pipe operation." }, new JsonSerializerOptions { WriteIndented = true }));
        // With explicit shutdown the application keeps running until the handler's finally block
        // calls Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var browser = new WebView2();
        var window = new Window { Width = 300, Height = 200, ShowInTaskbar = false, ShowActivated = false,
            Left = -20000, Top = -20000, Content = browser };
        // Starts at 1 and is changed only by the success path, so a timeout or any exception
        // yields 1.
        var exitCode = 1;
        window.Loaded += async (_, _) =>
        {
            string? version = null;
            try
            {
                // Wrapping the steps in one lambda lets a single WaitAsync bound browser creation,
                // navigation and script execution together.
                var task = async () =>
                {
                    // The browser profile lives inside the output directory, keeping user data
                    // separate from any other profile.
                    var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(output, "profile"));
                    await browser.EnsureCoreWebView2Async(environment);
                    version = environment.BrowserVersionString;
                    var navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // ProcessFailed faults this source, and it is raced against navigation and
                    // script execution so a crashed browser process ends the wait instead of
                    // hanging. Asynchronous continuations keep awaiting code from running inside
                    // the event handler.
                    var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    browser.CoreWebView2.ProcessFailed += (_, e) => failed.TrySetException(new IOException($"WebView process failed: {e.ProcessFailedKind}, {e.Reason}, {e.ExitCode}"));
                    browser.CoreWebView2.NavigationCompleted += (_, e) => { if (e.IsSuccess) navigation.TrySetResult(true); else navigation.TrySetException(new IOException("Isolated navigation failed: " + e.WebErrorStatus)); };
                    browser.NavigateToString("<!doctype html><meta charset='utf-8'><title>Numeric reference</title>");
                    // The outer await yields the winning task, and the inner await returns its
                    // result or rethrows its exception.
                    await await Task.WhenAny(navigation.Task, failed.Task);
                    // The script runs inside an immediately invoked function. The fixture JSON
                    // text becomes an object literal argument to the entry function, whose return
                    // value ExecuteScriptAsync hands back as JSON text.
                    var expression = "(() => {" + script + "\nreturn runJavaScriptMathReference_GPT(" + fixture + ");})()";
                    return await await Task.WhenAny(browser.ExecuteScriptAsync(expression), failed.Task);
                };
                // After 120 seconds WaitAsync throws TimeoutException, which the catch below
                // records as a failure.
                var result = await task().WaitAsync(TimeSpan.FromSeconds(120));
                // The raw result is saved before parsing, so it is kept even if the report lacks
                // the expected properties.
                File.WriteAllText(Path.Combine(output, "actual-math.json"), result);
                using var report = JsonDocument.Parse(result);
                var differences = report.RootElement.GetProperty("differences").GetInt32();
                // Re-hashing after execution detects a script or fixture replaced while the
                // browser ran.
                if (Sha256(File.ReadAllBytes(scriptPath)) != scriptHash || Sha256(File.ReadAllBytes(fixturePath)) != fixtureHash)
                    throw new InvalidDataException("Reference source changed during execution.");
                // For example, a report with differences 3 gives exitCode 1 and passed false.
                exitCode = differences == 0 ? 0 : 1;
                var evidence = new { passed = exitCode == 0, documentScoped = true, differences,
                    calls = report.RootElement.GetProperty("calls").GetArrayLength(), browserVersion = version,
                    rawResultSha256 = Sha256(System.Text.Encoding.UTF8.GetBytes(result)),
                    startedUtc, completedUtc = DateTimeOffset.UtcNow, elapsedSeconds = clock.Elapsed.TotalSeconds,
                    referenceScriptSha256 = scriptHash, fixtureSha256 = fixtureHash,
                    scope = "Real isolated WebView evaluation compared bitwise with supplied JS reference; native math comparison is separate." };
                File.WriteAllText(Path.Combine(output, "result.json"), JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine(JsonSerializer.Serialize(evidence));
            }
            catch (Exception ex)
            {
                // The failure record overwrites result.json and leaves exitCode at 1.
                var failedEvidence = new { passed = false, error = ex.ToString(), browserVersion = version, elapsedSeconds = clock.Elapsed.TotalSeconds };
                File.WriteAllText(Path.Combine(output, "result.json"), JsonSerializer.Serialize(failedEvidence, new JsonSerializerOptions { WriteIndented = true }));
                Console.Error.WriteLine(JsonSerializer.Serialize(failedEvidence));
            }
            finally { browser.Dispose(); app.Shutdown(); }
        };
        app.Run(window); return exitCode;
    }
    /// <summary>
    /// Lowercase hexadecimal SHA-256, the form used for every hash in the evidence files.
    /// </summary>
    internal static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

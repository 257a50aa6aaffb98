/*
 * Runs an end-to-end acceptance pass over the choice-study workflow against a real installation.
 * It creates a fresh study folder, imports the CSV, saves and revises the study document, and
 * drives ChoiceAuthoringRunner through inspect, prepare and compare requests, checking each JSON
 * reply. It then saves and reopens the result, tests cancellation, exports HTML, and, when a
 * manifest is given, repeats import, inspection and analysis for one questionnaire workbook.
 * Finally it starts a WPF Application whose Startup handler renders dialogs off-screen to PNG
 * files and drives ChoiceStudioWindow and its WebView2 report view. A failed check surfaces as an
 * exception, and success prints a JSON summary to the console.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace BrasaRix.Desktop;

/// <summary>
/// Stateless helpers; Run is the only entry point and throws on the first failed expectation.
/// </summary>
internal static class ChoiceStudioTests
{
    /// <summary>
    /// parent is where new study folders are created, installation is handed to the runner, csv is
    /// hashed and imported, and surveyManifest is an optional JSON file whose "root" and first
    /// case's "folder" and "filename" locate a questionnaire workbook.
    /// </summary>
    internal static void Run(string parent, string installation, string csv, string? surveyManifest = null)
    {
        // The "N" format gives 32 hex digits without hyphens, so every run works in its own folder
        // and leaves earlier output untouched.
        var root = Path.Combine(parent, "choice-native-" + Guid.NewGuid().ToString("N"));
        var document = ChoiceStudyStore.Create(root);
        // Hashed before import so the check near the end can show the source file was not altered.
        var originalHash = ChoiceStudyStore.Hash(csv);
        var imported = ChoiceStudyStore.Import(root, csv);
        // Describes a long-layout table whose columns are Chosen, Occasion, Mode, Available and
        // Person, with three alternatives in two nests and two scaled attributes; car is the
        // reference alternative.
        ChoiceForm form = new() { Name = "Synthetic native acceptance", Site = "Synthetic", Period = "Typical day", Layout = "long",
            Chosen = "Chosen", Occasion = "Occasion", Alternative = "Mode", Available = "Available", Respondent = "Person", Reference = "car", UnitWeights = true, Nested = true, Mixed = true,
            Alternatives = [new() { Code = "car", Label = "Car", SourceValue = "car", Nest = "motorized" },
                new() { Code = "transit", Label = "Transit", SourceValue = "transit", Nest = "motorized" },
                new() { Code = "cycle", Label = "Cycle", SourceValue = "cycle", Nest = "active" }],
            Attributes = [new() { Name = "travel_time", Unit = "min/one-way", Scale = 60, Column = "Time" },
                new() { Name = "travel_cost", Unit = "EUR/commute-day", Scale = 10, Column = "Cost" }] };
        // The form is serialized into a JsonObject stored on the document, and the with-expression
        // keeps every other field of the record Create returned.
        document = ChoiceStudyStore.Save(root, document with { Name = form.Name, SourceRelativePath = imported.Relative, SourceSha256 = imported.Hash,
            Form = JsonSerializer.SerializeToNode(form)!.AsObject() });
        // stale keeps the copy from before the second Save, which returns a newer document; saving
        // the older copy again is expected to be refused as a concurrent revision.
        var stale = document;
        document = ChoiceStudyStore.Save(root, document);
        Throws(() => ChoiceStudyStore.Save(root, stale), "Concurrent revision must be rejected.");
        // Contained resolves a relative path under root, and a path escaping root with ".." must
        // throw InvalidOperationException or InvalidDataException.
        Throws(() => ChoiceStudyStore.Contained(root, "../outside.json"), "Traversal must be rejected.");
        // The request points at the imported copy by both absolute and relative path and carries
        // its hash, rather than at the caller's CSV.
        JsonObject inspect = new() { ["operation"] = "inspect", ["sourceFileSha256"] = imported.Hash,
            ["source"] = new JsonObject { ["path"] = ChoiceStudyStore.Contained(root, imported.Relative), ["relativePath"] = imported.Relative, ["format"] = "csv" } };
        var runner = new ChoiceAuthoringRunner(installation);
        // The extension tests share this runner and must pass before the native operations run.
        ChoiceExtensionTests.RunAsync(root, runner).GetAwaiter().GetResult();
        var inspection = runner.RunAsync(inspect, CancellationToken.None).GetAwaiter().GetResult();
        Check(inspection["ok"]!.GetValue<bool>(), "Native source inspection.");
        // DeepClone is needed because a JsonNode can have only one parent; attaching the reply's
        // node directly would throw.
        form.Inspection = inspection["sheets"]!.DeepClone().AsArray();
        document = ChoiceStudyStore.Save(root, document with { Form = JsonSerializer.SerializeToNode(form)!.AsObject() });
        // prepare is the same object as inspect, not a copy, so every later request reuses its
        // source fields and changing prepare also changes inspect.
        var prepare = inspect;
        prepare["operation"] = "prepare"; prepare["mapping"] = ChoiceStudioWindow.Mapping(form); prepare["unitWeights"] = true;
        prepare["assumeAvailable"] = false; prepare["respondentColumn"] = "Person";
        // Three baseline candidates whose id equals their family, each using both attributes.
        prepare["candidates"] = new JsonArray(new[] { "conditional_logit", "random_forest", "gradient_boosting" }.Select(f => (JsonNode)new JsonObject {
                ["id"] = f, ["family"] = f, ["attributes"] = new JsonArray("travel_time", "travel_cost") }).ToArray());
        var records = runner.RunAsync(prepare, CancellationToken.None).GetAwaiter().GetResult();
        // 180 is the record count expected from the test CSV, so fewer records means occasions
        // were dropped.
        Check(records["ok"]!.GetValue<bool>() && records["records"]!.GetValue<int>() == 180, "Native prepare must retain every occasion.");
        prepare["operation"] = "compare";
        // The nests repeat the Nest values set on the form's alternatives.
        prepare["candidates"]!.AsArray().Add(JsonNode.Parse("{\"id\":\"nested\",\"family\":\"nested_logit\",\"attributes\":[\"travel_time\",\"travel_cost\"],\"nests\":{\"motorized\":[\"car\",\"transit\"],\"active\":[\"cycle\"]}}"));
        // With the three baseline candidates plus nested and mixed, compare must return 5
        // candidates, none of them rejected.
        prepare["candidates"]!.AsArray().Add(JsonNode.Parse("{\"id\":\"mixed\",\"family\":\"mixed_logit\",\"attributes\":[\"travel_time\",\"travel_cost\"],\"randomAttribute\":\"travel_time\",\"draws\":128}"));
        var comparison = runner.RunAsync(prepare, CancellationToken.None).GetAwaiter().GetResult();
        Check(comparison["ok"]!.GetValue<bool>() && comparison["report"]!["candidates"]!.AsArray().Count == 5
            && comparison["report"]!["candidates"]!.AsArray().All(c => c!["status"]!.ToString() != "rejected"), "Five real fitted candidates.");
        // SaveResult returns a document that carries ResultRelativePath; reopening from disk must
        // give the same path and revision.
        document = ChoiceStudyStore.SaveResult(root, document, comparison);
        var reopened = ChoiceStudyStore.Open(root);
        Check(reopened.ResultRelativePath == document.ResultRelativePath && reopened.Revision == document.Revision, "Result survives reopening.");
        Check(ChoiceStudyStore.ReadResult(root, reopened.ResultRelativePath!)["report"]!["status"]!.ToString() == "completed", "Saved comparison is readable.");
        Check(ChoiceStudyStore.Hash(csv) == originalHash, "Original source remains byte-identical.");
        // A token cancelled before the call must make RunAsync throw OperationCanceledException;
        // if the call returns, the thrown Exception is not caught by that catch and ends the test.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        try { runner.RunAsync(prepare, cancelled.Token).GetAwaiter().GetResult(); throw new Exception("Cancellation was ignored."); }
        catch (OperationCanceledException) { }
        // The 300 ms timeout cancels the compare while it runs, so this passes only if compare
        // takes longer than that.
        using var slow = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        try { runner.RunAsync(prepare, slow.Token).GetAwaiter().GetResult(); throw new Exception("Running cancellation was ignored."); }
        catch (OperationCanceledException) { }
        // Neither cancelled run may replace or remove the result saved earlier.
        Check(ChoiceStudyStore.Open(root).ResultRelativePath == document.ResultRelativePath, "Cancellation must preserve the saved comparison.");
        // The export must carry a Content-Security-Policy and contain no script tag; the file is
        // written into the study folder.
        var html = ChoiceStudioWindow.ExportHtml(ChoiceStudyStore.ReadResult(root, document.ResultRelativePath!));
        Check(html.Contains("Content-Security-Policy") && !html.Contains("<script"), "Export is a standalone inert report.");
        File.WriteAllText(Path.Combine(root, "exported-comparison.html"), html);
        string? questionnaireRoot = null;
        ChoiceStudyDocument? questionnaire = null;
        if (surveyManifest != null)
        {
            var manifest = JsonNode.Parse(File.ReadAllText(surveyManifest))!;
            // Only the first case in the manifest is exercised.
            var first = manifest["cases"]![0]!;
            var filename = Path.Combine(manifest["root"]!.ToString(), first["folder"]!.ToString(), first["filename"]!.ToString());
            var hashBefore = ChoiceStudyStore.Hash(filename); questionnaireRoot = Path.Combine(root, "questionnaire-study");
            questionnaire = ChoiceStudyStore.Create(questionnaireRoot);
            var sourceImport = ChoiceStudyStore.Import(questionnaireRoot, filename);
            JsonObject questionnaireInspect = new() { ["operation"] = "inspect", ["sourceFileSha256"] = sourceImport.Hash,
                ["source"] = new JsonObject { ["path"] = ChoiceStudyStore.Contained(questionnaireRoot, sourceImport.Relative), ["relativePath"] = sourceImport.Relative, ["format"] = "xlsx" } };
            var inspected = runner.RunAsync(questionnaireInspect, CancellationToken.None).GetAwaiter().GetResult();
            // Null-conditional access lets a missing field fail the check instead of raising
            // NullReferenceException, since a bool? equal to null is not true.
            Check(inspected["ok"]?.GetValue<bool>() == true && inspected["survey"]?["format"]?.ToString() == "mobility_manager", "Historical questionnaire recognized after immutable copy.");
            ChoiceForm questionnaireForm = new() { Name = "Historical questionnaire acceptance", Site = first["site"]!.ToString(), Year = first["year"]!.ToString(), Survey = inspected["survey"]!.DeepClone().AsObject() };
            questionnaire = ChoiceStudyStore.Save(questionnaireRoot, questionnaire with { SourceRelativePath = sourceImport.Relative, SourceSha256 = sourceImport.Hash,
                Form = JsonSerializer.SerializeToNode(questionnaireForm)!.AsObject() });
            // The inspect request is reused with operation switched to questionnaire; int.Parse
            // throws FormatException if the manifest year is not an integer.
            questionnaireInspect["operation"] = "questionnaire"; questionnaireInspect["site"] = questionnaireForm.Site; questionnaireInspect["year"] = int.Parse(questionnaireForm.Year!);
            var analyzed = runner.RunAsync(questionnaireInspect, CancellationToken.None).GetAwaiter().GetResult();
            // Exactly one case is expected because only one workbook was imported.
            Check(analyzed["ok"]?.GetValue<bool>() == true && analyzed["report"]?["caseCount"]?.GetValue<int>() == 1, "Native questionnaire analysis.");
            questionnaire = ChoiceStudyStore.SaveResult(questionnaireRoot, questionnaire, analyzed);
            var questionnaireResult = ChoiceStudyStore.ReadResult(questionnaireRoot, questionnaire.ResultRelativePath!);
            File.WriteAllText(Path.Combine(questionnaireRoot, "exported-questionnaire.html"), ChoiceStudioWindow.ExportHtml(questionnaireResult));
            Check(ChoiceStudyStore.Hash(filename) == hashBefore, "Original questionnaire remains byte-identical.");
        }
        // OnExplicitShutdown keeps closing the captured dialogs and windows from ending the app;
        // only app.Shutdown in the finally block stops Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Startup is an async handler, so its exception is stored here and rethrown after Run
        // returns instead of escaping into the dispatcher.
        Exception? uiError = null;
        app.Startup += async (_, _) =>
        {
            ChoiceStudioWindow? window = null;
            try
            {
                // The WebView2 profile lives under the study folder, and creation fails after 30
                // seconds.
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(root, "webview-test")).WaitAsync(TimeSpan.FromSeconds(30));
                var template = await runner.RunAsync(new JsonObject { ["operation"] = "rp_template" });
                Capture(new ChoicePlanningWindow(true, form, rpTemplate: template["template"]!.AsObject()), root, "native-designer.png");
                Capture(new ChoicePlanningWindow(false, form), root, "native-starting-model.png");
                Capture(new ChoiceSupplyWindow(form, ["Origin", "Destination", "Mode"]), root, "native-supply-editor.png");
                // Positioned far off-screen so the modal dialog does not appear on the desktop.
                ChoicePlanningWindow designDialog = new(true, form, rpTemplate: template["template"]!.AsObject())
                    { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -16000, Top = -16000 };
                // ShowDialog blocks this handler, so the click is queued at ContextIdle to run
                // once the dialog has loaded; it presses the last button of the first StackPanel
                // that holds both a DataGrid and a Button.
                designDialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                    Descendants(designDialog).OfType<System.Windows.Controls.StackPanel>().First(p => p.Children.OfType<System.Windows.Controls.DataGrid>().Any() && p.Children.OfType<System.Windows.Controls.Button>().Any())
                        .Children.OfType<System.Windows.Controls.Button>().Last().RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent))));
                // The dialog must close with a true result and a specification carrying at least
                // one rpEdits entry.
                Check(designDialog.ShowDialog() == true && designDialog.Specification["rpEdits"]!.AsArray().Count > 0,
                    "Native designer produces the edited specification.");
                window = new ChoiceStudioWindow(environment, "runtime-not-needed-to-reopen") { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -16000, Top = -16000 };
                // Loads the reopened first study so the form and saved result can be checked
                // through the window.
                await window.LoadAsync(root, reopened);
                await window.SaveAsync();
                // Three alternatives must survive the load-then-save round trip through the
                // window.
                Check(ChoiceStudyStore.Open(root).Form["Alternatives"]!.AsArray().Count == 3, "Native form restores and saves the mapping.");
                var formVisual = (FrameworkElement)window.Content;
                // The window has not been shown yet, so Measure, Arrange and UpdateLayout at a
                // fixed 1200 by 850 give the content a size before it is rendered at 96 dpi.
                formVisual.Measure(new System.Windows.Size(1200, 850)); formVisual.Arrange(new Rect(0, 0, 1200, 850)); formVisual.UpdateLayout();
                RenderTargetBitmap formBitmap = new(1200, 850, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                formBitmap.Render(formVisual);
                System.Windows.Media.Imaging.PngBitmapEncoder formEncoder = new();
                formEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(formBitmap));
                using (var stream = File.Create(Path.Combine(root, "native-form.png"))) formEncoder.Save(stream);
                window.Show();
                // Private fields are read by reflection, so renaming tabs or reportView makes
                // GetField return null and the test fails with NullReferenceException.
                var tabs = (System.Windows.Controls.TabControl)typeof(ChoiceStudioWindow).GetField("tabs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
                var webview = (Microsoft.Web.WebView2.Wpf.WebView2)typeof(ChoiceStudioWindow).GetField("reportView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
                // The handler is attached before the tab changes so a fast navigation cannot
                // finish unobserved.
                var ready = new TaskCompletionSource<bool>();
                webview.NavigationCompleted += (_, e) => { if (e.IsSuccess) ready.TrySetResult(true); else ready.TrySetException(new Exception("Saved result navigation failed: " + e.WebErrorStatus)); };
                // Selecting the second tab is expected to navigate the report view to the saved
                // result.
                tabs.SelectedIndex = 1;
                await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // The report view must run without page script and without the web message bridge.
                Check(!webview.CoreWebView2.Settings.IsScriptEnabled && !webview.CoreWebView2.Settings.IsWebMessageEnabled, "Saved reports must have no script or native bridge.");
                using (var output = File.Create(Path.Combine(root, "native-result.png"))) await webview.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
                if (questionnaire != null)
                {
                    await window.LoadAsync(questionnaireRoot!, ChoiceStudyStore.Open(questionnaireRoot!));
                    await window.SaveAsync();
                    Check(ChoiceStudyStore.Open(questionnaireRoot!).Form["Site"]?.ToString() == questionnaire.Form["Site"]?.ToString(),
                        "Recognized questionnaire form restores and saves the site.");
                    await Task.Delay(150);
                    TaskCompletionSource<bool> surveyReady = new();
                    // A new TaskCompletionSource is needed because ready has already completed;
                    // the earlier handler stays attached, but its TrySetResult on a finished
                    // source does nothing.
                    webview.NavigationCompleted += (_, e) => { if (e.IsSuccess) surveyReady.TrySetResult(true); };
                    tabs.SelectedIndex = 1;
                    await surveyReady.Task.WaitAsync(TimeSpan.FromSeconds(30));
                    // ExecuteScriptAsync returns the JSON-encoded text, and Contains works on that
                    // encoded form.
                    Check((await webview.ExecuteScriptAsync("document.body.innerText")).Contains("MobilityManager"), "Questionnaire report rendered.");
                    using var output = File.Create(Path.Combine(root, "native-questionnaire.png"));
                    await webview.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
                }
                TaskCompletionSource<bool> cleared = new();
                webview.NavigationCompleted += (_, e) => { if (e.IsSuccess) cleared.TrySetResult(true); };
                // Created under parent rather than inside the first study, so it starts with no
                // result.
                var emptyRoot = Path.Combine(parent, "choice-empty-" + Guid.NewGuid().ToString("N"));
                await window.LoadAsync(emptyRoot, ChoiceStudyStore.Create(emptyRoot));
                tabs.SelectedIndex = 1;
                await cleared.Task.WaitAsync(TimeSpan.FromSeconds(15));
                // After switching to a study without a result, the report must show the
                // placeholder text instead of the previous report.
                Check((await webview.ExecuteScriptAsync("document.body.innerText")).Contains("Nessun risultato selezionato"), "Changing study must clear the old report.");
            }
            catch (Exception error) { uiError = error; }
            finally { window?.Close(); app.Shutdown(); }
        };
        // Blocks until the Startup handler calls app.Shutdown.
        app.Run();
        if (uiError != null) throw uiError;
        // Apart from root and the questionnaire flag, every value is fixed, since any failed check
        // would have thrown before this point.
        Console.WriteLine(JsonSerializer.Serialize(new { ok = true, root, records = 180, candidates = 5, records_restored = true,
            result_restored = true, native_questionnaire_analyzed = questionnaire != null, native_designer_generated_study = true, native_form_saved = true, new_study_cleared_report = true }));
    }

    /// <summary>
    /// Depth-first pre-order walk of the visual tree; elements that have not been rendered yet are
    /// not found.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// The dialog is shown off-screen so layout assigns ActualWidth and ActualHeight;
    /// RenderTargetBitmap throws if either is zero.
    /// </summary>
    private static void Capture(Window dialog, string root, string name)
    {
        dialog.ShowInTaskbar = false;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = -16000; dialog.Top = -16000; dialog.Show();
        dialog.UpdateLayout();
        var visual = (FrameworkElement)dialog.Content!;
        RenderTargetBitmap bitmap = new((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var output = File.Create(Path.Combine(root, name))) encoder.Save(output);
        dialog.Close();
    }
    /// <summary>
    /// Throws InvalidOperationException with the expectation's message when the condition is false.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Only InvalidOperationException or InvalidDataException count as the expected rejection; any
    /// other exception propagates unchanged, and no exception at all throws with the given message.
    /// </summary>
    private static void Throws(Action action, string message) { try { action(); } catch (InvalidOperationException) { return; } catch (InvalidDataException) { return; } throw new Exception(message); }
}

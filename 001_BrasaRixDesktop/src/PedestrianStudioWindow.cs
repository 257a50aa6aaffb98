/*
 * Hosts the pedestrian study web page in a WebView2 inside a desktop window and lets that page
 * switch between stored studies, examples and newly created studies. The constructor builds the
 * start address from the focus. Initialize prepares the browser once the window has loaded and
 * limits navigation to that address's scheme, host and port. StudyRequest answers page messages by
 * calling the same study-switching methods the desktop uses. currentFocus, exampleFocus and
 * address are shared state: each switch replaces address before navigating and closes the runtime
 * focus it no longer needs, and changingStudy keeps two switches from overlapping.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal sealed class PedestrianStudioWindow : LabWindow
{
    private readonly WebView2 browser = new();
    private readonly string initialProjectPath;
    private readonly CoreWebView2Environment environment;
    private bool closed;
    /// <summary>
    /// The study focus shown when no example is open; it is replaced only after a study navigation
    /// succeeds and is closed with the window.
    /// </summary>
    private PedestrianStudioRuntime.Focus currentFocus;
    /// <summary>
    /// Non-null while an example opened through ModuleExamples is shown; it wins over currentFocus
    /// when the catalog reports the current path, and a study switch clears it.
    /// </summary>
    private PedestrianStudioRuntime.Focus? exampleFocus;
    /// <summary>
    /// Set for the whole of a select or create switch, so a second request made meanwhile is
    /// answered as skipped instead of running at the same time.
    /// </summary>
    private bool changingStudy;
    /// <summary>
    /// The page address currently expected; the navigation filter and StudyRequest's source check
    /// both compare against it, so every switch assigns it before navigating.
    /// </summary>
    private Uri address;

    internal PedestrianStudioWindow(
        PedestrianStudioRuntime.Focus focus,
        CoreWebView2Environment environment,
        bool example = false)
    {
        StudioTheme.Apply(this);
        this.environment = environment;
        currentFocus = focus;
        initialProjectPath = focus.ModuleProjectPath;
        // Entries whose value is null or whitespace are dropped from the query below, so study
        // appears only for examples and the coordinates only when the focus has them; invariant
        // culture writes 12.5 with a dot whatever the user's locale.
        Dictionary<string, string?> values = new()
        {
            ["moduleId"] = focus.ModuleId,
            ["exampleToolbar"] = "desktop",
            ["study"] = example ? "workshop" : null,
            ["moduleName"] = focus.ModuleName,
            ["projectId"] = focus.ProjectId,
            ["nodeId"] = focus.NodeId,
            ["nodeName"] = focus.NodeName,
            ["longitude"] = focus.Longitude?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["latitude"] = focus.Latitude?.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        // For moduleId "m1" and nodeName "Gate A" with nothing else set, this gives
        // "moduleId=m1&exampleToolbar=desktop&nodeName=Gate%20A"; keys and values are both
        // escaped.
        string query = string.Join("&", values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value!)));
        // The built query replaces any query already present on focus.Address.
        address = new UriBuilder(focus.Address) { Query = query }.Uri;
        Title = focus.NodeName is null
            ? $"{focus.ModuleName} · BrasaRix"
            : $"Pedestrian focus · {focus.NodeName} · BrasaRix";
        Width = 1460;
        Height = 930;
        MinWidth = 900;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = browser;
        // Browser setup waits for Loaded, because Initialize needs the control to be part of a
        // loaded window.
        Loaded += Initialize;
        // closed is set before anything is disposed, so Initialize or StudyRequest code resuming
        // after an await can see it and stop.
        Closed += (_, _) =>
        {
            closed = true;
            browser.Dispose();
            PedestrianStudioRuntime.Close(currentFocus);
            if (exampleFocus is not null)
            {
                PedestrianStudioRuntime.Close(exampleFocus);
            }
        };
        // The first callback opens a chosen example under a workshop query; the second passes the
        // same busy and edited scripts that CanSwitchStudyAsync evaluates.
        ModuleExamples.Attach(
            this,
            "pedestrian",
            async path =>
            {
                PedestrianStudioRuntime.Focus replacement =
                    await ModuleExamples.OpenPedestrianAsync(path);
                // The old example focus is kept so it can be closed only after navigation to the
                // replacement has finished; currentFocus is left open.
                PedestrianStudioRuntime.Focus? previous = exampleFocus;
                address = new UriBuilder(replacement.Address)
                {
                    Query = "study=workshop&exampleToolbar=desktop&moduleId=" + Uri.EscapeDataString(replacement.ModuleId)
                        + "&moduleName=" + Uri.EscapeDataString(replacement.ModuleName)
                }.Uri;
                exampleFocus = replacement;
                await ModuleExamples.NavigateAsync(browser, address);
                if (previous is not null)
                {
                    PedestrianStudioRuntime.Close(previous);
                }
            },
            () =>
                ModuleExamples.CanReplaceBrowserAsync(
                    this,
                    browser,
                    "!document.getElementById('cancel').hidden || projectFiles.busy() || sourceTools.busy() || designer.busy() || workspace.busy() || demandEditor.busy() || serviceEditor.busy()",
                    "undoStack.length > 0 || window.brasaRixExampleEdited === true"));
        ModuleHeader.SetProject(this, "pedestrian", focus.ModuleName);
    }

    /// <summary>
    /// async void, so every failure is caught here and shown in the window instead of escaping to
    /// the dispatcher.
    /// </summary>
    private async void Initialize(object sender, RoutedEventArgs eventArgs)
    {
        // Unsubscribing first makes setup run once even if Loaded is raised again.
        Loaded -= Initialize;
        try
        {
            await browser.EnsureCoreWebView2Async(environment);
            // The window may have closed while the environment was starting; continuing would
            // touch a disposed browser.
            if (closed)
            {
                return;
            }
            await ModuleExamples.InitializeAsync(browser, initialProjectPath, "pedestrian");
            // Each message reaches both handlers; StudyRequest ignores every command except its
            // three pedestrian commands.
            browser.CoreWebView2.WebMessageReceived += (_, eventArgs) =>
                LabShellBrowser.Handle(browser, eventArgs);
            browser.CoreWebView2.WebMessageReceived += StudyRequest;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            // Marking new-window requests as handled stops pages from opening pop-up windows.
            browser.CoreWebView2.NewWindowRequested += static (_, eventArgs) => eventArgs.Handled = true;
            // Cancels any navigation whose scheme, host or port differs from the current address,
            // and any URI that is not absolute; other paths on the same origin are allowed.
            browser.CoreWebView2.NavigationStarting += (_, eventArgs) =>
            {
                if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? target)
                    || target.Scheme != address.Scheme
                    || target.Host != address.Host
                    || target.Port != address.Port)
                {
                    eventArgs.Cancel = true;
                }
            };
            // Source is set last, so the handlers above are already attached when the first page
            // loads.
            browser.Source = address;
        }
        catch (Exception exception)
        {
            // On failure the browser is replaced by an error text, unless the window is already
            // closing.
            if (!closed)
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = $"The pedestrian node focus could not start: {exception.Message}",
                    Margin = new Thickness(25),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }
    }

    /// <summary>
    /// Returns true without doing anything when the directory is already shown and no example is
    /// open, comparing paths without regard to case. Returns false when another switch is running
    /// or the user declines. Errors from the checks or from navigation propagate.
    /// </summary>
    internal async Task<bool> SelectStudyAsync(
        string directory,
        ModuleProjectManifest manifest)
    {
        if (
            exampleFocus is null
            && string.Equals(
                directory,
                currentFocus.ModuleProjectPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (changingStudy)
        {
            return false;
        }
        changingStudy = true;
        try
        {
            if (!await CanSwitchStudyAsync())
            {
                return false;
            }
            await NavigateStudyAsync(directory, manifest);
            return true;
        }
        finally
        {
            // Reset in finally so a failed switch does not block later requests.
            changingStudy = false;
        }
    }

    /// <summary>
    /// Throws when the page is busy or does not answer with a boolean. Otherwise it returns true
    /// when nothing is edited, or when the user agrees to discard the changes.
    /// </summary>
    private async Task<bool> CanSwitchStudyAsync()
    {
        static bool BooleanResult(string result, out bool value)
        {
            // ExecuteScriptAsync returns the result as JSON text, so a boolean arrives as "true"
            // or "false"; any other text means the page did not produce a boolean.
            value = result == "true";
            return result is "true" or "false";
        }

        string busy = await browser.ExecuteScriptAsync(
            "!document.getElementById('cancel').hidden || projectFiles.busy() || sourceTools.busy() || designer.busy() || workspace.busy() || demandEditor.busy() || serviceEditor.busy()");
        if (!BooleanResult(busy, out bool runtimeBusy))
        {
            throw new InvalidOperationException(StudioLocalization.Text("The desktop interface is not ready."));
        }
        if (runtimeBusy)
        {
            throw new InvalidOperationException(StudioLocalization.Text("Wait for the current operation before changing study."));
        }

        string edited = await browser.ExecuteScriptAsync(
            "undoStack.length > 0 || window.brasaRixExampleEdited === true");
        if (!BooleanResult(edited, out bool editorEdited))
        {
            throw new InvalidOperationException(StudioLocalization.Text("The desktop interface is not ready."));
        }
        return !editorEdited
            || MessageBox.Show(
                DialogOwner,
                StudioLocalization.Text("Open another study and discard unsaved changes?"),
                StudioLocalization.Text("Study cases"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Only "pedestrian_microsimulation" manifests are accepted. The new focus is opened first, but
    /// the window's state is committed only after the page has navigated; on failure the previous
    /// project and address are restored and the error is rethrown.
    /// </summary>
    private async Task NavigateStudyAsync(
        string directory,
        ModuleProjectManifest manifest)
    {
        if (manifest.ModuleType != "pedestrian_microsimulation")
        {
            throw new InvalidDataException("The selected module type is not available in this build.");
        }
        PedestrianStudioRuntime.Focus next =
            await PedestrianStudioRuntime.OpenModuleAsync(directory, manifest);
        PedestrianStudioRuntime.Focus previous = currentFocus;
        Uri previousAddress = address;
        // Unlike the constructor, this query omits study=workshop and the node and coordinate
        // fields.
        address = new UriBuilder(next.Address)
        {
            Query = "exampleToolbar=desktop&moduleId=" + Uri.EscapeDataString(next.ModuleId)
                + "&moduleName=" + Uri.EscapeDataString(next.ModuleName)
        }.Uri;
        try
        {
            await ModuleExamples.InitializeAsync(browser, directory, "pedestrian");
            await ModuleExamples.NavigateAsync(browser, address);
            currentFocus = next;
            Title = $"{manifest.Name} · BrasaRix";
            ModuleHeader.SetProject(this, "pedestrian", manifest.Name);
            // Focuses are compared by HostKey, so a runtime host that the new focus also uses is
            // not closed under it.
            if (previous.HostKey != next.HostKey)
            {
                PedestrianStudioRuntime.Close(previous);
            }
            if (exampleFocus is not null)
            {
                if (exampleFocus.HostKey != next.HostKey)
                {
                    PedestrianStudioRuntime.Close(exampleFocus);
                }
                exampleFocus = null;
            }
        }
        catch
        {
            // Rollback: restores the saved address, reinitializes the previous project path and
            // reloads its page, and closes next only if it does not share the previous host.
            address = previousAddress;
            await ModuleExamples.InitializeAsync(browser, previous.ModuleProjectPath, "pedestrian");
            browser.Source = address;
            if (next.HostKey != previous.HostKey)
            {
                PedestrianStudioRuntime.Close(next);
            }
            throw;
        }
    }

    /// <summary>
    /// Answers pedestrian_catalog, pedestrian_select and pedestrian_create messages. Messages are
    /// ignored after close, when they come from any source other than the exact current address,
    /// query included, or when they are longer than 65536 characters.
    /// </summary>
    private async void StudyRequest(
        object? sender,
        CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (closed || e.Source != address.AbsoluteUri || e.WebMessageAsJson.Length > 65536)
        {
            return;
        }
        // Declared outside the try so the error reply can echo the request id, or null when
        // parsing failed before it was read.
        string? requestId = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("command", out JsonElement commandValue))
            {
                return;
            }
            string? command = commandValue.GetString();
            if (command is not ("pedestrian_catalog" or "pedestrian_select" or "pedestrian_create"))
            {
                return;
            }
            // GetProperty throws when requestId or arguments is missing, and the page then
            // receives an error reply.
            requestId = root.GetProperty("requestId").GetString();
            JsonElement args = root.GetProperty("arguments");
            ModuleProjectStore store = ModuleProjectStore.ForCurrentUser();
            object result;
            if (command == "pedestrian_catalog")
            {
                result = new
                {
                    projects = await store.ListAsync(),
                    currentPath = (exampleFocus ?? currentFocus).ModuleProjectPath
                };
            }
            else if (command == "pedestrian_select")
            {
                (string path, ModuleProjectManifest manifest) =
                    await store.OpenAsync(args.GetProperty("moduleProjectPath").GetString());
                // SelectStudyAsync's false result is reported as skipped true.
                result = new { skipped = !await SelectStudyAsync(path, manifest) };
            }
            else
            {
                // The guard and the check are repeated here so that a new study is created on disk
                // only when a switch is actually allowed.
                if (changingStudy)
                {
                    result = new { skipped = true };
                }
                else
                {
                    changingStudy = true;
                    try
                    {
                        if (!await CanSwitchStudyAsync())
                        {
                            result = new { skipped = true };
                        }
                        else
                        {
                            (string path, ModuleProjectManifest manifest) =
                                await store.CreatePedestrianStudyAsync(args.GetProperty("name").GetString());
                            await NavigateStudyAsync(path, manifest);
                            result = new { skipped = false };
                        }
                    }
                    finally
                    {
                        changingStudy = false;
                    }
                }
            }
            // Web serializer defaults give camel-case names, e.g.
            // {"requestId":"7","ok":true,"result":{"skipped":false}}.
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { requestId, ok = true, result },
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch (Exception exception)
        {
            if (!closed)
            {
                browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                    new { requestId, ok = false, error = exception.Message }));
            }
        }
    }
}

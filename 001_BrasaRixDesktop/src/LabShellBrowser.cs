using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Injects the browser command/review seam into workspace-owned pages.</summary>
internal static class LabShellBrowser
{
    /// <summary>Loads the module selection before workspace UI scripts.</summary>
    internal static async Task AttachStartupAsync(WebView2 browser, string module) {
        // The module global is assigned in the same injected script, ahead of
        // workspace-startup.js, so that script can already read it in every new document.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            $"globalThis.brasaRixWorkspaceStartupModule={JsonSerializer.Serialize(module)};" +
            ResultsResources.Read("workspace-startup.js"));
    }

    /// <summary>
    /// Consumes the shell's own page messages (posted by lab-shell.js): "lab-shell-commands" asks
    /// for the header's commands, "lab-shell-command" runs one by its caption and
    /// "lab-shell-example" runs the example command. Any other message is left to the window.
    /// </summary>
    internal static bool Handle(WebView2 browser, CoreWebView2WebMessageReceivedEventArgs e) => Handle(browser, e.WebMessageAsJson);

    /// <summary>The same for a window that hands on only the message text (the observatory's studio messages).</summary>
    internal static bool Handle(WebView2 browser, string json) {
        if (json.Length > 16384 || !json.Contains("\"lab-shell-", StringComparison.Ordinal)) return false;
        string? type, label;
        try {
            using var message = JsonDocument.Parse(json);
            if (message.RootElement.ValueKind != JsonValueKind.Object ||
                !message.RootElement.TryGetProperty("type", out var typeValue) || typeValue.ValueKind != JsonValueKind.String) return false;
            type = typeValue.GetString();
            label = message.RootElement.TryGetProperty("label", out var labelValue) && labelValue.ValueKind == JsonValueKind.String ? labelValue.GetString() : null;
        }
        catch (JsonException) { return false; }
        if (type is not ("lab-shell-commands" or "lab-shell-command" or "lab-shell-example")) return false;
        var window = LabWindow.Controller(browser);
        var shell = window == null ? null : ModuleHeader.Get(window);
        if (shell == null) return true;
        var buttons = Commands(shell.Commands).ToList();
        if (type == "lab-shell-commands") {
            browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string, object> {
                ["type"] = "lab-shell-commands",
                ["commands"] = buttons.Where(button => button != shell.Example).Select(button => new Dictionary<string, object> {
                    ["label"] = button.Content?.ToString() ?? "", ["enabled"] = Enabled(button)
                }).ToArray()
            }));
            return true;
        }
        var target = type == "lab-shell-example" ? shell.Example : buttons.FirstOrDefault(button => button.Content?.ToString() == label);
        // A disabled command is not run, as a click on the native button would not run it.
        if (target != null && Enabled(target))
            target.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, target));
        return true;
    }

    private static IEnumerable<Button> Commands(DependencyObject root) {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) {
            if (child is Button button) yield return button;
            else foreach (var nested in Commands(child)) yield return nested;
        }
    }

    private static bool Enabled(UIElement element) {
        for (DependencyObject? node = element; node != null; node = LogicalTreeHelper.GetParent(node))
            if (node is UIElement { IsEnabled: false }) return false;
        return true;
    }

    internal static async Task AttachAsync(WebView2 browser) {
        var window = LabWindow.Controller(browser);
        var shell = window == null ? null : ModuleHeader.Get(window);
        // Only a browser that is the last child of a DockPanel, under a module header, is wired.
        // EvteRia lab windows and every other browser return with nothing injected.
        if (window is EvteRiaLabWindow || shell == null || browser.Parent is not DockPanel workspace ||
            workspace.Children[^1] != browser) return;
        await AttachStartupAsync(browser, shell.Module);
        var observatory = shell.Module == "observatory";
        var stylesheetPath = observatory ? "/transit-observatory/evteria/lab-workspace.css" : "/results-studio/lab-workspace.css";
        browser.CoreWebView2.AddWebResourceRequestedFilter("*://*" + stylesheetPath, CoreWebView2WebResourceContext.Stylesheet);
        browser.CoreWebView2.WebResourceRequested += (_, e) => {
            // The filter accepts any host, so the exact path is checked again here. Any other
            // stylesheet request gets no response from this handler.
            if (new Uri(e.Request.Uri).AbsolutePath != stylesheetPath) return;
            // The embedded stylesheet is the compatibility owner for both Lab pages.
            using var source = typeof(LabShellBrowser).Assembly.GetManifestResourceStream(
                "BrasaRix.Desktop.Results.lab-workspace.css")!;
            var response = new MemoryStream();
            source.CopyTo(response);
            // Rewind after copying, or the response would be read from the end of the stream and
            // send an empty body.
            response.Position = 0;
            e.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(
                response, 200, "OK", "Content-Type: text/css; charset=utf-8");
        };
        // Posts to the page whether the example command is enabled. A shell without an example
        // posts false.
        void CommandState() => browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string, object>{
            ["type"] = "lab-shell-state",
            ["exampleEnabled"] = shell.Example?.IsEnabled ?? false
        }));
        // Elastic pages get only the icon script. They return before the shared-map-assets handler
        // is registered.
        if (shell.Module == "elastic") {
            shell.Commands.Visibility = Visibility.Collapsed;
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                ResultsResources.Read("simulation-lab-icons.js"));
            return;
        }
        if (shell.Module is "results" or "transit-results") {
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                $"globalThis.brasaRixSimulationStartupModule={JsonSerializer.Serialize(shell.Module)};" +
                ResultsResources.Read("simulation-startup.js"));
        }
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            ResultsResources.Read("simulation-lab-icons.js"));
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ResultsResources.Read("specialist-workspaces.js"));
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ResultsResources.Read("lab-page-navigation.js"));
        // This branch never wires CommandState, so observatory pages receive no lab-shell-state
        // messages.
        if (observatory) {
            shell.Commands.Visibility = Visibility.Collapsed;
            // Observatory owns its root Sim/Results workspace switch. The shell owns
            // only scenario/map review commands; its application menu is disabled.
            using var sharedPage = typeof(LabShellBrowser).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.lab-shell.js")!;
            using var sharedPageReader = new StreamReader(sharedPage);
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(sharedPageReader.ReadToEnd());
            using var source = typeof(LabShellBrowser).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.lab-existing-workspace.js")!;
            using var existingReader = new StreamReader(source);
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(existingReader.ReadToEnd());
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ResultsResources.Read("lab-menus.js"));
            using var adapter = typeof(LabShellBrowser).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.observatory-desktop.js")!;
            using var adapterReader = new StreamReader(adapter);
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(adapterReader.ReadToEnd());
        }
        else {
        shell.Commands.Visibility = Visibility.Collapsed;
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ResultsResources.Read("lab-menus.js"));
        using (var sharedPage = typeof(LabShellBrowser).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results.lab-shell.js")!) {
        using var adapter = new StreamReader(sharedPage);
        // This module list is repeated in sharedMapPage below. Both must match, or a page's
        // sharedMaps flag and its map scripts disagree.
        bool sharedMaps = shell.Module is "transit-results" or "results" or "terrain" or "luti" or "transit-design" or "externalities" or "worksites" or "hydraulic" or "calendar-multimodal" or "flood";
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.brasaRixLabShell=" + JsonSerializer.Serialize(new Dictionary<string, object> {
                ["module"] = shell.Module, ["example"] = shell.Example != null,
                ["sharedMaps"] = sharedMaps
            }) + ";" + adapter.ReadToEnd());
        if (shell.Module == "pedestrian") await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            ResultsResources.Read("pedestrian-studies.js"));
        // State is resent after every navigation and whenever the example command toggles.
        browser.CoreWebView2.NavigationCompleted += (_, _) => CommandState();
        if (shell.Example != null) shell.Example.IsEnabledChanged += (_, _) => CommandState();
        }
        }
        bool sharedMapPage = observatory || shell.Module is "transit-results" or "results" or "terrain" or "luti" or "transit-design" or "externalities" or "worksites" or "hydraulic" or "calendar-multimodal" or "flood";
        // Shared browser-map bootstrap.
        string folder = Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot");
        // A EvteRiaRoot folder that is missing beside the app is passed as null.
        string cityRoot = EvteRiaRootLocator.Find(Directory.Exists(folder) ? folder : null);
        var sharedAssets = new Dictionary<string, string>{
            ["style.css"] = "WebsiteCreation/Configuration/Styles.css",
            ["bootstrap.css"] = "Libs/cdn.jsdelivr.net_npm_bootstrap@5.3.1_dist_css_bootstrap.min.css",
            ["icons.css"] = "Libs/cdn.jsdelivr.net_npm_bootstrap-icons@1.11.3_font_bootstrap-icons.css",
            ["fonts/bootstrap-icons.woff"] = "Libs/fonts/bootstrap-icons.woff",
            ["fonts/bootstrap-icons.woff2"] = "Libs/fonts/bootstrap-icons.woff2"
        };
        // This is registered before the sharedMapPage check, so every non-elastic page can fetch
        // these assets even when no map scripts are injected.
        browser.CoreWebView2.AddWebResourceRequestedFilter(
            "*://*/shared-map-assets/*", CoreWebView2WebResourceContext.All);
        browser.CoreWebView2.WebResourceRequested += (_, e) => {
            string path = new Uri(e.Request.Uri).AbsolutePath;
            // 19 is the length of "/shared-map-assets/", so
            // "/shared-map-assets/fonts/bootstrap-icons.woff2" looks up
            // "fonts/bootstrap-icons.woff2". Names not in sharedAssets get no response from this
            // handler.
            if (!path.StartsWith("/shared-map-assets/", StringComparison.Ordinal) ||
                !sharedAssets.TryGetValue(path[19..], out string? relative)) return;
            // The parent BrasaRix projection owns these bytes. Served here the
            // asset belongs to the parent site origin, so module-fragment loads
            // such as panels/terrain-map-panel.html inherit those stylesheets.
            byte[] bytes = File.ReadAllBytes(Path.Combine(cityRoot, relative));
            var response = new MemoryStream(bytes);
            // Fonts take their type from the file extension: ".woff2" becomes "font/woff2".
            string type = relative.EndsWith(".css", StringComparison.Ordinal) ? "text/css; charset=utf-8" :
                "font/" + Path.GetExtension(relative)[1..];
            e.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(
                response, 200, "OK", $"Content-Type: {type}");
        };
        if (!sharedMapPage) return;
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            ResultsResources.Read("map-coordination.js"));
        string mapRuntime = SharedLabMapRuntime.Read(cityRoot);
        // EvteRia projection scripts execute directly under the page parser. In
        // that classic-script context a function declaration can shadow window's
        // globalThis.brasaRixSharedMapRuntime binding during the prologue TDZ;
        // this only lazily reads that same global after pages finish loading and
        // while mapInitialized()/reinitializeMap() run after user actions.
        mapRuntime = observatory
            ? "document.addEventListener('DOMContentLoaded', () => {\n" + mapRuntime + "\n}, { once: true });"
            : "globalThis.initializeBrasaRixSharedMapRuntime = () => { if (globalThis.brasaRixSharedMapRuntime) return;\n" + mapRuntime + "\n};";
        // Observatory runs the runtime once, at DOMContentLoaded. Other pages only get an
        // initializer, and it does nothing once brasaRixSharedMapRuntime is set.
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(mapRuntime);
        foreach (string adapterName in new[] { "lab-standard-map.js", "map-screenshot.js", "lab-map-chrome.js" }) {
            using var adapter = typeof(LabShellBrowser).Assembly.GetManifestResourceStream("BrasaRix.Desktop.Results." + adapterName)!;
            using var adapterReader = new StreamReader(adapter);
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(adapterReader.ReadToEnd());
        }
    }
}

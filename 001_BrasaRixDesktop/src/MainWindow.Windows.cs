using System.Text.Json;
using System.Windows;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    private LabWorkspaceTabs? workspaceTabs;

    /// <summary>
    /// The page moves into the first tab of the main window's workspace tabs, so a lab's "Return
    /// to main window" docks the lab beside it.
    /// </summary>
    private void AttachWorkspaceTabs()
    {
        Content = null;
        workspaceTabs = new LabWorkspaceTabs(browser, "BrasaRix");
        Content = workspaceTabs.Tabs;
        LabWorkspaceTabs.Main = workspaceTabs;
        Closed += (_, _) => { if (LabWorkspaceTabs.Main == workspaceTabs) LabWorkspaceTabs.Main = null; };
    }

    /// <summary>Shows a studio or lab window owned by this one and registers it as a workspace session.</summary>
    private JsonElement OpenWorkspace(string kind, LabWindow window, string? projectPath)
    {
        window.Owner = this;
        window.WorkspaceTabs = workspaceTabs;
        var session = Workspaces.Register(kind, window.Title, projectPath, new DesktopWorkspaces.Controller(
            () => Dispatcher.Invoke(() => { if (!window.IsVisible && LabWorkspaceTabs.DockedContent(window) is null) window.Show(); window.Activate(); }),
            () => Dispatcher.Invoke(window.Show),
            () => Dispatcher.Invoke(() => workspaceTabs?.Dock(window)),
            () => Dispatcher.InvokeAsync(window.RequestCloseAsync).Task.Unwrap()));
        window.Closed += (_, _) => Workspaces.MarkClosed(session);
        window.Show();
        window.Activate();
        return JsonSerializer.SerializeToElement(new { ok = true, sessionId = session, kind, projectPath });
    }

    private static string ProjectPath(JsonElement arguments)
        => DesktopProjects.Required(arguments, "projectPath");

    partial void ShowEvteRiaLab(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        if (shown is null && command == "show_evteria_lab") shown = ShowEvteRiaLabAsync(arguments);
    }

    /// <summary>show_evteria_lab: the EvteRia application (accessibility, bikes, road safety) linked to the project.</summary>
    private async Task<JsonElement> ShowEvteRiaLabAsync(JsonElement arguments)
    {
        var session = await EvteRiaLabs.OpenAsync(ProjectPath(arguments), DesktopProjects.Required(arguments, "lab"));
        return OpenWorkspace("evteria-" + session.Lab.Id, new EvteRiaLabWindow(session, host.BaseAddress, browser.CoreWebView2.Environment), session.Project.ProjectDirectory);
    }

    partial void AttachStudio()
    {
        StudioTheme.Apply(this);
        AttachWorkspaceTabs();
        StudioReleaseUpdates.Attach(this, CudaRuntime());
    }

    partial void AttachStudioBrowser(ref Task? attached) => attached = AttachStudioBrowserAsync();

    private async Task AttachStudioBrowserAsync()
    {
        LabWorkspaceTabs.AttachBrowser(browser);
        await StudioLocalization.AttachBrowserAsync(browser);
        await ApplicationThemeSettings.AttachBrowserAsync(browser);
        await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(LabSettingsEntry.Script);
    }

    /// <summary>
    /// "desktop-lab-themes:set:&lt;theme&gt;" from the settings card; a failed save sends the
    /// current theme back with the message. The page's activity statuses join the studio status.
    /// </summary>
    partial void HandleStudioMessage(string text, ref bool handled)
    {
        // open_project_folder answers the page itself, as the other project requests are answered.
        if (text.StartsWith(ProjectRequest, StringComparison.Ordinal) && ProjectFolderCommands.TryHandle(browser, text[ProjectRequest.Length..]))
        {
            handled = true;
            return;
        }
        // The page's own activities ("desktop-activity-status:{...}") join the studio status as
        // browser:<id>, where the status bar finds browser:procedure.
        const string activity = "desktop-activity-status:";
        if (text.StartsWith(activity, StringComparison.Ordinal))
        {
            handled = true;
            try { StudioActivityStatus.Apply("browser:", text[activity.Length..]); }
            catch (Exception exception) when (exception is InvalidDataException or JsonException)
            {
                System.Diagnostics.Trace.TraceWarning("Page activity status ignored: {0}", exception.Message);
            }
            return;
        }
        const string prefix = "desktop-lab-themes:set:";
        if (!text.StartsWith(prefix, StringComparison.Ordinal)) return;
        handled = true;
        try { ApplicationThemeSettings.Set(text[prefix.Length..]); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "studio-theme-save-error", theme = ApplicationThemeSettings.Current, message = StudioLocalization.Text(exception.Message)
            }));
        }
    }

    /// <summary>
    /// The installed CUDA runtime: the folder that &lt;installation&gt;\cuda\current names (its name is
    /// its content id), or none, so the updater offers no runtime it cannot compare.
    /// </summary>
    private static string CudaRuntime()
    {
        if (StudioCodexRuntime.InstallationRoot is not { } installation) return "";
        var pointer = Path.Combine(installation, "cuda", "current");
        return File.Exists(pointer) ? Path.Combine(installation, "cuda", File.ReadAllText(pointer).Trim()) : "";
    }

    private bool closeApproved, closeDeciding;

    /// <summary>
    /// A close first asks the page for its workspace safety; only a positively clean workspace
    /// closes at once, anything else (busy, unsaved, unknown or no answer) asks the user. The open
    /// workspaces are then asked to close through their own checks.
    /// </summary>
    partial void GuardClose(System.ComponentModel.CancelEventArgs e)
    {
        if (closeApproved || !uiRuntimeReady) return;
        e.Cancel = true;
        if (closeDeciding) return;
        closeDeciding = true;
        _ = DecideCloseAsync();
    }

    private async Task DecideCloseAsync()
    {
        try
        {
            JsonElement state = default;
            try { state = await RunPageCommandAsync("get_workspace_safety", JsonSerializer.SerializeToElement(new { })).WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (Exception exception) when (exception is TimeoutException or InvalidOperationException or OperationCanceledException) { }
            var decision = WorkspaceClosePolicy.Read(state);
            if (!decision.Clean)
            {
                if (decision.Busy)
                {
                    WorkspaceCloseDialog.Show(this, "Wait for the current operation to finish before closing.", "BrasaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var choice = WorkspaceCloseDialog.Show(this,
                    decision.CanSave ? "Save the changes to the workspace before closing?" : "The workspace has changes that cannot be confirmed as saved. Close anyway?",
                    "BrasaRix", decision.CanSave ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (choice is MessageBoxResult.Cancel or MessageBoxResult.None) return;
                if (choice == MessageBoxResult.Yes)
                {
                    var saved = await RunPageCommandAsync("save_current_workspace", JsonSerializer.SerializeToElement(new { }));
                    if (saved.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return;
                }
            }
            // The open studios and labs run their own close checks; one refusal keeps the main window open.
            if (!await Workspaces.RequestCloseAllAsync()) return;
            closeApproved = true;
            Close();
        }
        finally
        {
            closeDeciding = false;
        }
    }
}

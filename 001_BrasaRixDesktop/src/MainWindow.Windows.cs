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
        => Required(arguments, "projectPath");

    /// <summary>show_evteria_lab: the EvteRia application (accessibility, bikes, road safety) linked to the project.</summary>
    private async Task<JsonElement> ShowEvteRiaLabAsync(JsonElement arguments)
    {
        var session = await EvteRiaLabs.OpenAsync(ProjectPath(arguments), Required(arguments, "lab"));
        return OpenWorkspace("evteria-" + session.Lab.Id, new EvteRiaLabWindow(session, host.BaseAddress, browser.CoreWebView2.Environment), session.Project.ProjectDirectory);
    }
}

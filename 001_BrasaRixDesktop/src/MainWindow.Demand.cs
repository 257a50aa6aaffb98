using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    private ChoiceStudioWindow? choiceStudio;

    /// <summary>The demand studios: demand model, matrices, activity demand and Behaviour (choice) with its interview reports.</summary>
    partial void ShowDemand(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        if (shown is not null) return;
        shown = command switch
        {
            "show_demand_model" => Task.FromResult(ShowDemandModel(arguments)),
            "show_matrix_studio" => Task.FromResult(OpenWorkspace("matrix", new MatrixStudioWindow(ProjectPath(arguments)), ProjectPath(arguments))),
            "show_activity_demand" => Task.FromResult(ShowActivityDemand(ProjectPath(arguments))),
            "show_choice_studio" => Task.FromResult(ShowChoiceStudio()),
            _ => null,
        };
    }

    /// <summary>
    /// The demand model editor; after each save the open page takes the saved demand through the
    /// entry's synchronise script, which itself refuses a page on another project or revision.
    /// </summary>
    internal JsonElement ShowDemandModel(JsonElement arguments)
    {
        var projectPath = Path.GetFullPath(ProjectPath(arguments));
        var page = DesktopProjects.Optional(arguments, "page") ?? "components";
        return OpenWorkspace("demand", new DemandModelWindow(projectPath, browser.CoreWebView2.Environment,
            saved: async revision =>
            {
                var identity = await BrasaRixProjectStore.InspectAsync(projectPath);
                await browser.ExecuteScriptAsync("(" + DemandModelEntry.SynchronizeScript + ")(" +
                    JsonSerializer.Serialize(new { path = projectPath, projectId = identity.ProjectId, revision }) + ")");
            },
            showMatrix: matrix => ShowAsync("show_matrix_studio", matrix),
            page: page), projectPath);
    }

    private JsonElement ShowActivityDemand(string projectPath)
        => OpenWorkspace("abm", new ActivityDemandWindow(projectPath,
            () => _ = ShowAsync("show_matrix_studio", JsonSerializer.SerializeToElement(new { projectPath }))), projectPath);

    private JsonElement ShowChoiceStudio()
    {
        if (choiceStudio is { IsLoaded: true })
        {
            choiceStudio.Activate();
            return JsonSerializer.SerializeToElement(new { ok = true, kind = "choice", activated = true });
        }
        choiceStudio = new ChoiceStudioWindow(browser.CoreWebView2.Environment);
        choiceStudio.Closed += (_, _) => choiceStudio = null;
        return OpenWorkspace("choice", choiceStudio, null);
    }

    /// <summary>The interview and model reports of a project, in the Behaviour studio's reports tab.</summary>
    internal JsonElement ShowChoiceInterviewReports(string project)
    {
        ShowChoiceStudio();
        choiceStudio!.ConfigureInterviewWorkspace(host.BaseAddress, browser.CoreWebView2.Environment, project);
        choiceStudio.OpenInterviewReports();
        return JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["windowVisible"] = choiceStudio.IsVisible,
            ["activated"] = choiceStudio.Activate(),
            ["projectPath"] = project,
            ["domain"] = "demand"
        });
    }
}

/*
 * Routes the main window's demand commands to their lab windows. ShowDemand maps each command name
 * to a builder and wraps the builder's synchronous result in a completed task. Each builder
 * creates its window from the arguments and hands it to OpenWorkspace under a key of its own.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

/// <summary>The demand windows the main window opens: matrices, demand model, activity demand, choice studio and interview reports.</summary>
internal sealed partial class MainWindow
{
    /// <summary>The page browser; the interview reports open once it is ready.</summary>
    internal WebView2 Browser => browser;

    partial void ShowDemand(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        // Another handler has already claimed the command; unknown commands leave shown null.
        if (shown is not null) return;
        shown = command switch
        {
            "show_matrix_studio" => Task.FromResult(ShowMatrixStudio(ProjectPath(arguments))),
            "show_demand_model" => Task.FromResult(ShowDemandModel(arguments)),
            "show_activity_demand" => Task.FromResult(ShowActivityDemand(ProjectPath(arguments))),
            "show_choice_studio" => Task.FromResult(ShowChoiceStudio(arguments)),
            _ => null
        };
    }

    private JsonElement ShowMatrixStudio(string projectPath) =>
        OpenWorkspace("matrix", new MatrixStudioWindow(projectPath), projectPath);

    /// <summary>The demand model editor of a project: "components" (users) or "profiles" (temporal profiles).</summary>
    internal JsonElement ShowDemandModel(JsonElement arguments)
    {
        var projectPath = ProjectPath(arguments);
        // A missing or non-string page falls back to "components". The page is part of the
        // workspace key, so the users and profiles editors get different keys.
        var page = arguments.TryGetProperty("page", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "components";
        // The editor's callbacks re-enter this window. showMatrix ignores its argument and opens
        // the project's matrix studio; showProfile builds arguments with page "profiles" and calls
        // ShowDemandModel again.
        var window = new DemandModelWindow(projectPath, browser.CoreWebView2.Environment,
            showMatrix: matrix => Task.FromResult(ShowMatrixStudio(projectPath)), page: page,
            showProfile: profile => Task.FromResult(ShowDemandModel(JsonSerializer.SerializeToElement(new { projectPath, page = "profiles" }))));
        return OpenWorkspace("demand-" + page, window, projectPath);
    }

    private JsonElement ShowActivityDemand(string projectPath) =>
        OpenWorkspace("activity-demand", new ActivityDemandWindow(projectPath, () => ShowMatrixStudio(projectPath), options.EvteRiaRoot), projectPath);

    private JsonElement ShowChoiceStudio(JsonElement arguments)
    {
        var window = new ChoiceStudioWindow(browser.CoreWebView2.Environment, AppContext.BaseDirectory);
        // The project path is optional; without it the interview workspace is not configured and
        // OpenWorkspace receives null.
        string? projectPath = arguments.TryGetProperty("projectPath", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (projectPath is not null) window.ConfigureInterviewWorkspace(host.BaseAddress, browser.CoreWebView2.Environment, projectPath);
        return OpenWorkspace("choice", window, projectPath);
    }

    /// <summary>The calibration reports of a project, beside the main window.</summary>
    internal JsonElement ShowChoiceInterviewReports(string projectPath) =>
        OpenWorkspace("interview-reports", new InterviewReportWindow(projectPath, host.BaseAddress, browser.CoreWebView2.Environment), projectPath);
}

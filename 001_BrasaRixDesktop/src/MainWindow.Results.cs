using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed partial class MainWindow
{
    /// <summary>One Results Studio a project and mode; reopening the same project brings its window forward.</summary>
    private readonly Dictionary<string, ResultsStudioWindow> resultsWindows = new(StringComparer.OrdinalIgnoreCase);

    partial void ShowResults(string command, JsonElement arguments, ref Task<JsonElement>? shown)
    {
        if (shown is not null) return;
        shown = command switch
        {
            "show_results_studio" => ShowResultsStudioAsync(arguments),
            "show_calendar_multimodal_studio" => ShowResultsStudioAsync(arguments, "calendar-multimodal"),
            "show_externalities_studio" => ShowResultsStudioAsync(arguments, "externalities"),
            "show_hydraulic_studio" => ShowResultsStudioAsync(arguments, "hydraulic"),
            "show_flood_studio" => ShowResultsStudioAsync(arguments, "flood"),
            "results_present" => PresentResultsAsync(arguments),
            // The capture of Results Studio's own analysis, whose producer MainWindow leaves to the default.
            "results_analysis" => DesktopCommandRouter.LiveResultsAnalysisAsync(),
            "saved_dynamic_catalog" => ResultsStore.DispatchAsync(ProjectPath(arguments), "within_day_catalog", arguments),
            "saved_dynamic_rename" => ResultsStore.DispatchAsync(ProjectPath(arguments), "within_day_rename", arguments),
            "saved_dynamic_launch" => LaunchSavedDynamicAsync(arguments),
            "saved_dynamic_status" => Task.FromResult(SavedDynamicStatus(DesktopProjects.Required(arguments, "requestId"))),
            _ => null,
        };
    }

    /// <summary>Shows the project's Results Studio in the mode asked for (road results by default).</summary>
    internal async Task<JsonElement> ShowResultsStudioAsync(JsonElement arguments, string mode = "results")
    {
        // view "demand-reports": the project's calibration reports window instead.
        if (InterviewReportWindow.TryOpen(this, arguments, mode == "externalities", out var reports)) return reports;
        var window = ResultsWindow(Path.GetFullPath(ProjectPath(arguments)), mode);
        window.Activate();
        await Task.Yield();
        return JsonSerializer.SerializeToElement(new { ok = true, projectPath = Path.GetFullPath(ProjectPath(arguments)), mode, windowVisible = window.IsVisible });
    }

    private ResultsStudioWindow ResultsWindow(string projectPath, string mode)
    {
        var key = mode + "\0" + projectPath;
        if (resultsWindows.TryGetValue(key, out var open)) return open;
        var window = new ResultsStudioWindow(projectPath, host.BaseAddress, browser.CoreWebView2.Environment,
            selection => _ = LocateAsync(selection),
            environmental: mode == "externalities", flood: mode == "flood", hydraulic: mode == "hydraulic",
            calendarMultimodal: mode == "calendar-multimodal");
        resultsWindows[key] = window;
        window.Closed += (_, _) => resultsWindows.Remove(key);
        OpenWorkspace(mode, window, projectPath);
        return window;
    }

    /// <summary>Results Studio's "locate": the main page moves its map to the selection and comes forward.</summary>
    private async Task LocateAsync(JsonElement selection)
    {
        Activate();
        await RunPageCommandAsync("navigate", selection);
    }

    /// <summary>results_present: the saved result shown in its native view, without running a solver.</summary>
    private async Task<JsonElement> PresentResultsAsync(JsonElement arguments)
    {
        var window = ResultsWindow(Path.GetFullPath(ProjectPath(arguments)), "results");
        window.Activate();
        return await window.PresentSavedResultAsync(arguments);
    }

    private Task<JsonElement> LaunchSavedDynamicAsync(JsonElement arguments)
        => ResultsWindow(Path.GetFullPath(ProjectPath(arguments)), "results").LaunchSavedDynamicAsync(arguments);

    private JsonElement SavedDynamicStatus(string requestId)
        => resultsWindows.Values.FirstOrDefault(window => window.HasSavedDynamic(requestId))?.SavedDynamicStatus(requestId)
           ?? throw new InvalidOperationException("The dynamic launch is unavailable in this application session.");

    /// <summary>The model's road subnetwork colours, as the main page holds them.</summary>
    internal Task<JsonElement> ReadModelRoadColoursAsync(string projectPath)
        => RunPageCommandAsync("road_subnetwork_colours", JsonSerializer.SerializeToElement(new { projectPath }));
}

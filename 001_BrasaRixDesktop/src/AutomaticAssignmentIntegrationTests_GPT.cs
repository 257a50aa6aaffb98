#if DEBUG
namespace BrasaRix.Desktop;

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class AutomaticAssignmentIntegrationTests_GPT
{
    internal static async Task Run_GPT(string path, string projectId, long revision, string? transitWorker = null)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        JsonElement J(object value) => JsonSerializer.SerializeToElement(value, options);
        Task<JsonElement> Dispatch(string command, object args) => AssignmentNativeCommands.DispatchAsync(command, J(args));
        var settingsValue = await Dispatch("automatic_assignment_settings", new { projectPath = path });
        var settings = JsonNode.Parse(settingsValue.GetProperty("settings").GetRawText())!;
        settings["dailyPeakShare"] = 0.2;
        settings["personsPerCar"] = 1;
        settings["workers"] = 2;
        settings["maxSeconds"] = 30;
        if (transitWorker is not null)
        {
            Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_HYPERPATH_WORKER", Path.GetFullPath(transitWorker));
            var schedule = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
            schedule.Remove("scheduleMethod");
            schedule["assignmentMethod"] = "simple-deterministic";
            var frequency = schedule.DeepClone().AsObject();
            frequency["model"]!["mode"] = "frequency";
            frequency["model"]!["runs"] = new JsonArray();
            frequency["model"]!["patterns"] = JsonNode.Parse("""[{"id":"L1","stops":["A","B","C"],"departuresPerHour":4,"vehicleCapacity":80,"runSeconds":[300,300]}]""");
            var scenarios = Path.Combine(path, "scenarios", "transit-simulation");
            Directory.CreateDirectory(scenarios);
            File.WriteAllText(Path.Combine(scenarios, "automatic-frequency.json"), frequency.ToJsonString());
            File.WriteAllText(Path.Combine(scenarios, "automatic-schedule.json"), schedule.ToJsonString());
            settings["transitFrequencyInputPath"] = "scenarios/transit-simulation/automatic-frequency.json";
            settings["transitScheduleInputPath"] = "scenarios/transit-simulation/automatic-schedule.json";
        }
        await Dispatch("automatic_assignment_save_settings", new { projectPath = path, expectedProjectId = projectId, expectedRevision = revision, settings });
        var started = await Dispatch("automatic_assignment_start", new { projectPath = path, expectedProjectId = projectId, expectedRevision = revision });
        var id = started.GetProperty("jobId").GetString()!;
        var timer = Stopwatch.StartNew();
        JsonElement job;
        while (true)
        {
            job = await Dispatch("automatic_assignment_status", new { projectPath = path, jobId = id });
            if (job.GetProperty("job").GetProperty("state").GetString() != "running") break;
            if (timer.Elapsed.TotalSeconds > 120) throw new InvalidOperationException("Automatic integration timeout.");
            await Task.Delay(5);
        }
        var state = job.GetProperty("job");
        var stages = state.GetProperty("stages").EnumerateArray().ToArray();
        if (stages.Length != (transitWorker is null ? 1 : 2) || stages.Any(s => s.GetProperty("state").GetString() is not ("saved" or "limited")))
            throw new InvalidOperationException("Automatic suite failed: " + state.GetRawText());
        var expectedMethods = new[] { "luce" }.Concat(transitWorker is null ? Array.Empty<string>() : new[] { "transit_frequency" }).ToArray();
        if (!stages.Select(s => s.GetProperty("method").GetString()).SequenceEqual(expectedMethods))
            throw new InvalidOperationException("Automatic suite must contain exactly the selected methods in order.");
        if (job.GetProperty("stale").GetBoolean()) throw new InvalidOperationException("Unexpected stale automatic suite.");
        if (state.GetProperty("portfolio").GetString() != "luce-frequency/1")
            throw new InvalidOperationException("Unexpected automatic portfolio.");
        var luceResult = stages[0].GetProperty("result");
        var luceMethod = luceResult.GetProperty("method");
        if (luceMethod.GetProperty("algorithm").GetString() != "luce" || !luceMethod.GetProperty("converged").GetBoolean() || luceResult.GetProperty("relativeGap").GetDouble() > 1e-8)
            throw new InvalidOperationException("Automatic LUCE must retain its independent convergence certificate.");
        var execution = luceMethod.GetProperty("execution");
        if (execution.GetProperty("phase").GetString() != "solver-and-independent-audit"
            || execution.GetProperty("wallSeconds").GetDouble() < luceMethod.GetProperty("solverSeconds").GetDouble()
            || execution.GetProperty("cpuSeconds").GetDouble() < 0
            || execution.GetProperty("gcPauseSeconds").GetDouble() < 0
            || execution.GetProperty("allocatedBytes").GetInt64() < 0
            || execution.GetProperty("processorCount").GetInt32() < 1)
            throw new InvalidOperationException("Saved LUCE must retain valid execution diagnostics separately from solver time.");
        var assignment = await Dispatch("assignment_results", new { projectPath = path, assignmentRunId = luceResult.GetProperty("assignmentRunId").GetString()! });
        if (assignment.GetProperty("arcs").GetArrayLength() == 0)
            throw new InvalidOperationException("Automatic LUCE has no persisted source-road flows.");
        if (transitWorker is not null)
        {
            foreach (var stage in stages.Skip(1))
            {
                if (!File.Exists(Path.Combine(path, stage.GetProperty("reportPath").GetString()!)))
                    throw new InvalidOperationException("Automatic TPL HTML result is missing.");
                var pageMethod = stage.GetProperty("method").GetString() == "transit_schedule" ? "schedule" : "frequency";
                var page = await TransitPageService_GPT.Dispatch_GPT(J(new { projectPath = path, method = pageMethod, pageMode = "catalog" }), null);
                if (!page.GetProperty("runs").EnumerateArray().Any(r =>
                        r.GetProperty("runId").GetString() == stage.GetProperty("runId").GetString()))
                    throw new InvalidOperationException("Automatic TPL run is missing from its visible results page.");
            }
        }
        Console.WriteLine("PASS automatic LUCE/frequency integration, persisted results and frequent atomic status polling.");
    }
}
#endif

using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Configuration and execution of the automatic simulations that follow a guided model: the saved
/// settings (reports/automatic-assignment/settings.json), their limits, the command routing of
/// AutomaticAssignmentJobs_GPT, and the portfolio run itself: a LUCE road assignment of the linked
/// car-person layers, then one transit assignment per prepared transit input. Each stage is
/// recorded in the job's manifest.json as it finishes.
/// </summary>
internal static class AutomaticModelConfiguration
{
    internal const string Portfolio = "luce-frequency/1";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static AutomaticAssignmentJobs_GPT.Settings_GPT ReadAssignmentSettings(string projectPath)
    {
        string path = Path.Combine(projectPath, "reports", "automatic-assignment", "settings.json");
        // A project that never saved settings runs with the defaults.
        if (!File.Exists(path)) return new();
        var settings = JsonSerializer.Deserialize<AutomaticAssignmentJobs_GPT.Settings_GPT>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Automatic simulation settings are empty.");
        ValidateAssignmentSettings(settings);
        return settings;
    }

    internal static void ValidateAssignmentSettings(AutomaticAssignmentJobs_GPT.Settings_GPT s)
    {
        static void Check(bool valid, string name) { if (!valid) throw new InvalidDataException("Invalid automatic simulation setting: " + name); }
        static bool Positive(double value) => double.IsFinite(value) && value > 0;
        Check(Positive(s.DailyPeakShare) && s.DailyPeakShare <= 1, "dailyPeakShare");
        Check(Positive(s.PersonsPerCar), "personsPerCar");
        Check(s.StaticIterations >= 1, "staticIterations");
        Check(s.Workers is >= 1 and <= 256, "workers");
        Check(Positive(s.GapTolerance) && s.GapTolerance < 1, "gapTolerance");
        Check(Positive(s.MaxSeconds), "maxSeconds");
        Check(s.MaximumRegionLinks >= 1, "maximumRegionLinks");
        Check(Positive(s.RegionRadiusMetres), "regionRadiusMetres");
        // west, south, east, north with a positive extent.
        Check(s.DynamicAreaBbox is null || s.DynamicAreaBbox.Length == 4 && s.DynamicAreaBbox.All(double.IsFinite) && s.DynamicAreaBbox[0] < s.DynamicAreaBbox[2] && s.DynamicAreaBbox[1] < s.DynamicAreaBbox[3], "dynamicAreaBbox");
        Check(s.DynamicMaximumEvaluations >= 1, "dynamicMaximumEvaluations");
        Check(Positive(s.DynamicIntervalSeconds), "dynamicIntervalSeconds");
        Check(double.IsFinite(s.DynamicClearanceSeconds) && s.DynamicClearanceSeconds >= 0, "dynamicClearanceSeconds");
        Check(s.DynamicTimeoutSeconds >= 1 && s.StaticTimeoutSeconds >= 1 && s.TransitTimeoutSeconds >= 1, "timeoutSeconds");
        Check(Positive(s.StochasticDispersionSeconds) && Positive(s.StochasticMinimumDispersionSeconds) && s.StochasticMinimumDispersionSeconds <= s.StochasticDispersionSeconds, "stochasticDispersionSeconds");
        Check(Positive(s.StochasticResidualTolerance) && s.StochasticIterations >= 1 && Positive(s.StochasticReferenceDistanceKm), "stochastic");
        Check(s.DynamicScope is "region" or "area" or "network", "dynamicScope");
        Check(Positive(s.DynamicMaximumStepSeconds), "dynamicMaximumStepSeconds");
    }

    internal static Task<JsonElement> DispatchAsync(string command, JsonElement args)
    {
        if (!AutomaticAssignmentJobs_GPT.Handles_GPT(command)) throw new ArgumentException("Unknown automatic simulation command.");
        return AutomaticAssignmentJobs_GPT.DispatchLegacy_GPT(command, args);
    }

    /// <summary>
    /// Runs the portfolio in order. A cancelled job stops after the stage in progress; a failed
    /// stage is recorded and the next stage still runs.
    /// </summary>
    internal static async Task RunAsync(BrasaRixProjectIdentity p, AutomaticAssignmentJobs_GPT.Settings_GPT s, List<(string Run, string Layer)> refs, string worker, string jobId,
        CancellationToken token, string directory, JsonObject manifest, List<AutomaticAssignmentJobs_GPT.TransitInput_GPT> transitInputs)
    {
        manifest["portfolio"] = Portfolio;
        manifest["worker"] = worker;
        var stages = manifest["stages"] as JsonArray ?? new JsonArray();
        manifest["stages"] = stages;
        try
        {
            await StageAsync("luce", async () =>
            {
                var options = new JsonObject
                {
                    ["projectPath"] = p.ProjectDirectory, ["projectId"] = p.ProjectId, ["expectedRevision"] = p.Revision,
                    ["matrixRunId"] = refs[0].Run, ["layerIds"] = new JsonArray(refs.Select(r => (JsonNode?)r.Layer).ToArray()), ["vehicleClassIds"] = new JsonArray("car"),
                    ["dailyPeakShare"] = s.DailyPeakShare, ["personsPerCar"] = s.PersonsPerCar, ["periodHours"] = 3,
                    ["algorithm"] = "luce", ["choiceModel"] = "deterministic", ["pathRepresentation"] = "implicit", ["profile"] = "sparse",
                    ["workers"] = s.Workers, ["gapTolerance"] = s.GapTolerance, ["maxSeconds"] = s.MaxSeconds, ["maxIterations"] = s.StaticIterations
                };
                var response = await AssignmentNativeCommands.DispatchAsync("run_peak_assignment", JsonSerializer.SerializeToElement(options));
                var result = JsonNode.Parse(response.GetProperty("result").GetRawText())!.AsObject();
                bool converged = result["method"]?["converged"]?.GetValue<bool>() == true;
                return new JsonObject { ["state"] = converged ? "saved" : "limited", ["assignmentRunId"] = result["assignmentRunId"]?.DeepClone(), ["result"] = result };
            });
            if (!s.RoadOnly && transitInputs.All(input => input.Mode != "frequency"))
                stages.Add(new JsonObject { ["method"] = "transit_frequency", ["state"] = "not_configured" });
            foreach (var input in s.RoadOnly ? new List<AutomaticAssignmentJobs_GPT.TransitInput_GPT>() : transitInputs)
                await StageAsync("transit_" + input.Mode, () => TransitAsync(p, s, input, token));
            manifest["state"] = token.IsCancellationRequested ? "cancelled" : stages.OfType<JsonObject>().Any(stage => stage["state"]?.ToString() == "failed") ? "failed" : "completed";
        }
        catch (OperationCanceledException) { manifest["state"] = "cancelled"; }
        catch (Exception error) { manifest["state"] = "failed"; manifest["error"] = error.Message; }
        finally
        {
            manifest.Remove("currentMethod");
            manifest["finishedUtc"] = DateTimeOffset.UtcNow.ToString("O");
            Save(directory, manifest);
            StudioActivityStatus.Finish("assignment:" + jobId, manifest["state"]!.ToString(), manifest["state"]!.ToString() != "completed");
        }

        async Task StageAsync(string method, Func<Task<JsonObject>> run)
        {
            token.ThrowIfCancellationRequested();
            manifest["currentMethod"] = method;
            Save(directory, manifest);
            JsonObject stage;
            var started = DateTimeOffset.UtcNow;
            try { stage = await run(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { stage = new JsonObject { ["state"] = "failed", ["error"] = error.Message }; }
            stage["method"] = method;
            stage["startedUtc"] = started.ToString("O");
            stage["finishedUtc"] = DateTimeOffset.UtcNow.ToString("O");
            stages.Add(stage);
            Save(directory, manifest);
        }
    }

    /// <summary>
    /// One uncapacitated transit assignment through the transport-methods worker, polled until it
    /// leaves the running state or the transit timeout passes.
    /// </summary>
    private static async Task<JsonObject> TransitAsync(BrasaRixProjectIdentity p, AutomaticAssignmentJobs_GPT.Settings_GPT s, AutomaticAssignmentJobs_GPT.TransitInput_GPT input, CancellationToken token)
    {
        var started = await TransportMethodsService.DispatchAsync("transport_methods_start", JsonSerializer.SerializeToElement(new
        {
            projectPath = p.ProjectDirectory, expectedProjectId = p.ProjectId, expectedRevision = p.Revision, method = "transit-simple",
            inputPath = Path.Combine(p.ProjectDirectory, input.Path), expectedInputSha256 = input.Sha256
        }));
        string runId = started.GetProperty("runId").GetString()!;
        var deadline = DateTimeOffset.UtcNow.AddSeconds(s.TransitTimeoutSeconds);
        while (true)
        {
            var job = await TransportMethodsService.DispatchAsync("transport_methods_job", JsonSerializer.SerializeToElement(new { projectPath = p.ProjectDirectory, expectedProjectId = p.ProjectId, expectedRevision = p.Revision, runId }));
            string state = job.GetProperty("status").GetProperty("state").GetString()!;
            if (state != "running")
                return new JsonObject { ["state"] = state is "completed" or "published" ? "saved" : state, ["runId"] = runId, ["inputPath"] = input.Path, ["status"] = JsonNode.Parse(job.GetProperty("status").GetRawText()) };
            if (token.IsCancellationRequested || DateTimeOffset.UtcNow > deadline)
            {
                await TransportMethodsService.DispatchAsync("transport_methods_cancel", JsonSerializer.SerializeToElement(new { projectPath = p.ProjectDirectory, expectedProjectId = p.ProjectId, expectedRevision = p.Revision, runId }));
                token.ThrowIfCancellationRequested();
                return new JsonObject { ["state"] = "failed", ["runId"] = runId, ["error"] = "The transit assignment exceeded its time limit." };
            }
            await Task.Delay(500, CancellationToken.None);
        }
    }

    /// <summary>
    /// Written to a temporary file and moved over the manifest, so status readers never see a
    /// partial file.
    /// </summary>
    private static void Save(string directory, JsonObject manifest)
    {
        string path = Path.Combine(directory, "manifest.json"), temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        File.WriteAllText(temporary, manifest.ToJsonString(Json));
        File.Move(temporary, path, true);
    }
}

/*
 * Fills a project with demo content for one module. It calls that module's services with arguments
 * bound to the project's id and revision, read once at the start, and waits for any background
 * jobs. For "results" it runs a short single-link microscopic simulation and an automatic
 * assignment suite, then merges both into one saved analysis snapshot. Module names are tested one
 * after another, so an unrecognised module only gets the final demo-functions.json file, which
 * every call writes.
 */
using MicroscopicSimulation;
using MicroscopicSimulation.HighPerformance;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class LabDemoPreparation
{
    internal static async Task PrepareAsync(string root, string module, JsonElement? input)
    {
        // The id and revision are read once here, and every call made through Bound carries these
        // same values.
        var project = await BrasaRixProjectStore.InspectAsync(root);
        // Serializes the arguments with web naming and adds the project path, id and revision. The
        // value must serialize to a JSON object, or AsObject throws.
        JsonElement Bound(object value)
        {
            JsonObject node = JsonSerializer.SerializeToNode(value, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
            node["projectPath"] = root; node["expectedProjectId"] = project.ProjectId; node["expectedRevision"] = project.Revision;
            return JsonSerializer.SerializeToElement(node);
        }
        // Polls "<prefix>_job" with the jobId from the start response every 150 ms. It returns on
        // "completed" and throws on any state other than "running". The three-minute deadline is
        // checked only after a running status.
        async Task Wait(string prefix, JsonElement start, Func<string, JsonElement, Task<JsonElement>> call)
        {
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromMinutes(3);
            while (true)
            {
                var status = await call(prefix + "_job", Bound(new { jobId = start.GetProperty("jobId").GetString() }));
                string state = status.GetProperty("state").GetString()!;
                if (state == "completed") return;
                if (state != "running") throw new InvalidDataException("Demo computation failed: " + status);
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Demo computation timed out: " + prefix);
                await Task.Delay(150);
            }
        }
        if (module == "freight")
        {
            // Both prepare and start receive the same request; a null input is passed through as a
            // null request.
            await FreightService.DispatchAsync("freight_prepare", Bound(new { request = input }));
            var start = await FreightService.DispatchAsync("freight_start", Bound(new { request = input }));
            await Wait("freight", start, FreightService.DispatchAsync);
        }
        if (module == "luti")
        {
            // LUTI needs a non-null input that has scenario and provenance properties, or this
            // line throws.
            var lutiStart = await LutiService.DispatchAsync("luti_start", Bound(new { scenario = input!.Value.GetProperty("scenario"), provenance = input.Value.GetProperty("provenance") }));
            await Wait("luti", lutiStart, (c, a) => LutiService.DispatchAsync(c, a));
        }
        if (module == "transit-design") await TransitDesignService.DispatchAsync("transit_design_save", Bound(new { document = input! }));
        if (module == "results")
        {
            JsonElement model = (await BrasaRixProjectStore.LoadAsync(root)).Model;
            // Picks the longest link with a positive sped value. First throws if no link
            // qualifies. Dividing by 3.6 converts km/h to m/s.
            JsonElement link = model.GetProperty("links").EnumerateArray().Where(f => f.GetProperty("properties").TryGetProperty("sped", out var v) && v.GetDouble() > 0).OrderByDescending(f => f.GetProperty("properties").GetProperty("leng").GetDouble()).First();
            JsonElement p = link.GetProperty("properties"); string id = p.GetProperty("id").GetString()!;
            var segment = new LaneSegment(id, id, 0, p.GetProperty("leng").GetDouble(), p.GetProperty("sped").GetDouble() / 3.6);
            var sim = new CompactTimeStepSimulator(new MicroscopicNetwork([segment], [], null, null), 0.1, new CompactSimulationOptions { EnableParallelLaneUpdates = false });
            var waiting = new Queue<VehicleState>(); int vehicle = 0;
            // A vehicle is queued every 30 ticks, so 40 over 1200 ticks. Only the head of the
            // queue is tried each tick, and it leaves the queue only once the simulator accepts
            // it.
            for (int tick = 0; tick < 1200; tick++)
            {
                if (tick % 30 == 0) waiting.Enqueue(new VehicleState("demo-" + vehicle++, "car", new DriverProfile { DesiredSpeed = p.GetProperty("sped").GetDouble() / 3.6 }, [id], id, 0, 0));
                if (waiting.TryPeek(out var attempt) && sim.TryAddVehicle(attempt)) waiting.Dequeue();
                sim.StepSimulation();
            }
            // Final speeds are converted back to km/h and sorted, so the statistics below can pick
            // values by index. With 40 speeds the median is index 20 and p95 is floor(39 × 0.95) =
            // 37. An empty frame yields zeros.
            double[] speeds = sim.CreateFrame().Vehicles.Select(v => v.Speed * 3.6).Order().ToArray();
            // This capture saves the microscopic section. The section is copied again into the
            // final snapshot after the assignment run.
            JsonElement microscopicSnapshot = await ResultsStore.CaptureAnalysisAsync(root, ModuleExamples.Json(new
            {
                capturedAt = DateTime.UtcNow.ToString("O"), projectId = project.ProjectId, projectRevision = project.Revision,
                routes = (object?)null, microscopic = new
                {
                    calculated = true, fallback = false, time = sim.Time, vehicles = speeds.Length,
                    averageSpeed = speeds.Length > 0 ? speeds.Average() : 0, medianSpeed = speeds.Length > 0 ? speeds[speeds.Length / 2] : 0,
                    p95Speed = speeds.Length > 0 ? speeds[(int)Math.Floor((speeds.Length - 1) * .95)] : 0,
                    lowSpeed = speeds.Count(v => v <= 1),
                    bands = (object[])[
                        new { label = "0–5", count = speeds.Count(v => v < 5) }, new { label = "5–15", count = speeds.Count(v => v >= 5 && v < 15) },
                        new { label = "15–30", count = speeds.Count(v => v >= 15 && v < 30) }, new { label = "30–50", count = speeds.Count(v => v >= 30 && v < 50) },
                        new { label = "≥ 50", count = speeds.Count(v => v >= 50) }],
                    entrances = (object[])[new { label = "car", value = speeds.Length }],
                    destinations = (object[])[new { label = id, value = speeds.Length }],
                    note = "Demo calcolata con Research CompactTimeStepSimulator su un solo arco del progetto: domanda sintetica, IDM predefinito, passo 0,1 s. Non rappresenta la microsimulazione dell’intera rete."
                }
            }));

            // Settings are turned into a JSON node so the two transit input paths can be added
            // before saving.
            JsonNode settings = JsonSerializer.SerializeToNode(new AutomaticAssignmentJobs_GPT.Settings_GPT(true, 0.15, 1.2, 150, 2, 1e-08, 30, 40, 1500, null, 20, 300, 14400, 180, 180, 300, 0.0001, 150, 10, 60, null, null, 900, "region", false, 1, false), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var source = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
            source.Remove("scheduleMethod"); source["assignmentMethod"] = "simple-deterministic";
            // The frequency case is a deep copy of the example with mode set to frequency, no
            // runs, and one pattern L1 over stops A, B and C. The other copy stays as the schedule
            // case.
            var frequencyCase = source.DeepClone().AsObject(); frequencyCase["model"]!["mode"] = "frequency"; frequencyCase["model"]!["runs"] = new JsonArray();
            frequencyCase["model"]!["patterns"] = JsonNode.Parse("[{\"id\":\"L1\",\"stops\":[\"A\",\"B\",\"C\"],\"departuresPerHour\":4,\"vehicleCapacity\":80,\"runSeconds\":[300,300]}]");
            string folder = Path.Combine(root, "scenarios", "transit-simulation"); Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, "demo-frequency.json"), frequencyCase.ToJsonString());
            await File.WriteAllTextAsync(Path.Combine(folder, "demo-schedule.json"), source.ToJsonString());
            // Paths are stored relative to the project root, matching the files written just
            // above.
            settings["transitFrequencyInputPath"] = "scenarios/transit-simulation/demo-frequency.json";
            settings["transitScheduleInputPath"] = "scenarios/transit-simulation/demo-schedule.json";
            await AssignmentNativeCommands.DispatchAsync("automatic_assignment_save_settings", Bound(new { settings }));
            var start = await AssignmentNativeCommands.DispatchAsync("automatic_assignment_start", Bound(new { }));
            string jobId = start.GetProperty("jobId").GetString()!;
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromMinutes(6);
            while (true)
            {
                var status = await AssignmentNativeCommands.DispatchAsync("automatic_assignment_status", Bound(new { jobId }));
                var job = status.GetProperty("job");
                // Once the job leaves "running", it is accepted only with exactly five stages,
                // each "saved" or "limited". Anything else throws with the job JSON.
                if (job.GetProperty("state").GetString() != "running")
                {
                    var stages = job.GetProperty("stages").EnumerateArray().ToArray();
                    if (stages.Length == 5 && !stages.Any(s => s.GetProperty("state").GetString() is not ("saved" or "limited"))) break;
                    throw new InvalidDataException("Incomplete demo assignment suite: " + job);
                }
                // After six minutes the job is cancelled before the timeout is thrown.
                if (DateTime.UtcNow > deadline) { await AssignmentNativeCommands.DispatchAsync("automatic_assignment_cancel", Bound(new { jobId })); throw new TimeoutException("Demo assignment suite timed out."); }
                await Task.Delay(250);
            }
            // A fresh capture is taken, the earlier microscopic section is put back into it,
            // capturedAt is refreshed, and the merged object is captured as the final snapshot.
            JsonElement analysisSnapshot = await ResultsStore.CaptureAnalysisAsync(root, ModuleExamples.Json(new { }));
            JsonObject complete = JsonNode.Parse(analysisSnapshot.GetRawText())!.AsObject();
            complete["microscopic"] = JsonNode.Parse(microscopicSnapshot.GetProperty("microscopic").GetRawText());
            complete["capturedAt"] = DateTime.UtcNow.ToString("O");
            await ResultsStore.CaptureAnalysisAsync(root, JsonSerializer.SerializeToElement(complete));
        }
        // Written for every module, replacing any existing file.
        string functions = Path.Combine(root, "demo-functions.json");
        var spec = ModuleExamples.Json(new
        {
            target = module, schema = 1,
            note = "Synthetic educational inputs. Published results are calculated by the production engines; solver limits remain visible.",
            steps = (string[]) [
                "Select the study in Data.",
                "Review inputs and assumptions in Preparation.",
                "Run or repeat calculations in Computations.",
                "Select saved runs and inspect map, charts and tables in Results."]
        });
        await File.WriteAllTextAsync(functions, spec.GetRawText());
    }
}

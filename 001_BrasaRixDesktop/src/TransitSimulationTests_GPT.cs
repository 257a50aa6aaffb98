/*
 * Runs an end-to-end acceptance pass over the transit simulation service against a freshly created
 * project directory, stopping with an exception at the first failed expectation and printing a
 * count of passed checks at the end. The run builds a project and verifies atomic status
 * replacement. It then drives scenarios through import, prepare, start, polling and paged result
 * reads, and checks rejections, report staleness, configuration through the native tool
 * dispatcher, and cancellation. Local helper functions share the project root, the identity read
 * after creation and a single check counter, so root and identity must be assigned before any
 * helper that reads them is called.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransitSimulationTests_GPT
{
    /// <summary>
    /// Both paths may be relative; each is resolved against the current directory with
    /// Path.GetFullPath where it is used.
    /// </summary>
    internal static async Task Run_GPT(string output, string worker)
    {
        // The locals start as null-forgiven placeholders because the local functions below capture
        // them; root is assigned before the first Call and identity before the first Native
        // dispatch.
        string root = null!; JsonObject wrong = null!, outside = null!, args = null!; int checks = 0;
        BrasaRixProjectIdentity identity = null!; JsonObject other = null!;
        // Sets a process-wide environment variable to the absolute worker path before any service
        // call; it is not cleared when the run ends.
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_HYPERPATH_WORKER", Path.GetFullPath(worker));
        // Every passing condition raises the shared counter; a false condition throws at once, so
        // no later check runs after a failure.
        void Require(bool yes, string message) { checks++; if (!yes) throw new Exception(message); }
        // Counts a rejection only when the action throws InvalidDataException,
        // InvalidOperationException or ArgumentException (or a subtype); any other exception
        // propagates unchanged, and a normal completion is turned into a failure with the given
        // message.
        async Task Rejected(Func<Task> action, string message)
        {
            try { await action(); }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException) { checks++; return; }
            throw new Exception(message);
        }
        // The args parameter shadows the outer args local, so each call sends exactly the object
        // passed, or nothing for operations such as catalog.
        Task<JsonElement> Call(string op, JsonObject? args = null) => TransitSimulationService_GPT.Call_GPT(root, op, args);
        // Polls the job operation every 40 ms until the reported state is anything other than
        // "running". The deadline is tested only after a poll still shows running, so a job seen
        // finished on a poll just past 40 seconds is still returned.
        async Task<JsonElement> Done(string id)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(40);
            while (true)
            {
                JsonElement job = await Call("job", new JsonObject { ["runId"] = id });
                if (job.GetProperty("status").GetProperty("state").GetString() != "running") return job;
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Native TPL job did not finish");
                await Task.Delay(40);
            }
        }
        // Stamps each dispatch with the project path and the identity read at setup; identity is
        // never refreshed, so these dispatches carry the pre-edit revision. The response is
        // reparsed into a mutable JsonObject so callers can index and clone its fields.
        async Task<JsonObject> Native(string command, string mode, string action, JsonObject parameters)
        {
            JsonElement response = await SimulationNativeTools.DispatchAsync(command, System.Text.Json.JsonSerializer.SerializeToElement(new
            {
                projectPath = root,
                expectedProjectId = identity.ProjectId,
                expectedRevision = identity.Revision,
                mode,
                action,
                parameters,
            }));
            return JsonNode.Parse(response.GetRawText())!.AsObject();
        }
        // Each run uses a new directory named with a 32-digit hex GUID, so repeated runs under the
        // same output directory do not collide.
        root = Path.Combine(Path.GetFullPath(output), "transit-native-" + Guid.NewGuid().ToString("N"));
        // An empty model with nodes, zones and links arrays is enough to create the project; it is
        // reused later as the base for the revision-advancing edit.
        JsonElement model = System.Text.Json.JsonSerializer.SerializeToElement(new { nodes = Array.Empty<object>(), zones = Array.Empty<object>(), links = Array.Empty<object>() });
        await BrasaRixProjectStore.CreateAsync(root, "transit-validation", "TPL simulation acceptance", model);
        identity = await BrasaRixProjectStore.InspectAsync(root);
        // Raw database bytes are captured before any simulation so they can be compared after runs
        // and reports, and hashed into the fixture.
        byte[] database = File.ReadAllBytes(identity.DatabasePath);
        var document = await BrasaRixProjectStore.LoadAsync(root);
        // This persisted model is saved back unchanged near the end to confirm an identical save
        // keeps the revision.
        JsonElement persistedModel = document.Model;
        await VerifyAtomicStatusReplacement_GPT(root);
        // The atomic-status helper enforces its expectations at three throw points instead of
        // through Require, so three checks are added here by hand.
        checks += 3;
        JsonElement catalog = await Call("catalog");
        Require(catalog.GetProperty("methods").EnumerateArray().Any(m =>
            m.GetProperty("method").GetString() == "transit-hyperpath" && m.GetProperty("available").GetBoolean()), "Worker in common method catalog");
        // Import is called without a source path; the returned path is checked as relative to the
        // root.
        string scenario = await TransitSimulationService_GPT.Import_GPT(root);
        Require(File.Exists(Path.Combine(root, scenario)), "Independent scenario persisted");
        args = new JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = scenario };
        JsonElement preview = await Call("prepare", args);
        // A deliberately mismatched expected hash on start must be refused; cloning keeps args
        // untouched for the valid start below.
        wrong = (JsonObject)args.DeepClone(); wrong["expectedInputSha256"] = "changed";
        await Rejected(() => Call("start", wrong), "Changed input accepted");
        // A parent-relative input path must be refused at prepare time.
        outside = (JsonObject)args.DeepClone(); outside["inputPath"] = "../outside.json";
        await Rejected(() => Call("prepare", outside), "Outside-project input accepted");
        // The hash reported by prepare is echoed back to start, binding the run to the exact input
        // that was previewed.
        args["expectedInputSha256"] = preview.GetProperty("inputSha256").GetString();
        JsonElement start = await Call("start", args); string runId = start.GetProperty("runId").GetString();
        JsonElement job = await Done(runId);
        Require(job.GetProperty("status").GetProperty("published").GetBoolean(), "Native report publication: " + job.GetRawText());
        (string path, bool stale) report = await TransitSimulationService_GPT.ReportPath_GPT(root, runId);
        // Right after publication the report must not be marked stale and its file must exist.
        Require(!report.stale && File.Exists(report.path), "Report belongs to current revision");
        string html = File.ReadAllText(report.path);
        // The markers "report-data" and "Grafico orario" must both appear in the HTML.
        Require(html.Contains("report-data") && html.Contains("Grafico orario"), "Shared report renderer embedded");
        // The pointer selects the /result subtree of the run output; the response wraps it in a
        // value property.
        JsonElement result = await Call("result", new JsonObject { ["runId"] = runId, ["pointer"] = "/result" });
        Require(result.GetProperty("value").GetProperty("converged").GetBoolean(), "Native result paging exposes certificate");
        // Exact equality on a double: the served total must come out at exactly 100.
        Require(result.GetProperty("value").GetProperty("served").GetDouble() == 100, "Native scheduled passenger conservation");
        // The run keeps its own input.json beside the report; overwriting the project scenario
        // with "{}" must leave that copy byte-for-byte unchanged.
        byte[] execution = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(report.path)!, "input.json"));
        File.WriteAllText(Path.Combine(root, scenario), "{}");
        Require(execution.SequenceEqual(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(report.path)!, "input.json"))), "Execution input remains frozen");
        // The same args now point at the "{}" scenario, so prepare must reject it.
        await Rejected(() => Call("prepare", args), "Invalid changed scenario accepted");
        // Runs, reports and scenario edits so far must not have altered the project database file.
        Require(database.SequenceEqual(File.ReadAllBytes(identity.DatabasePath)), "Simulation and report preserve source database bytes");
        // A run ID containing a parent-relative segment must not resolve to a report path.
        await Rejected(() => TransitSimulationService_GPT.ReportPath_GPT(root, "../other"), "Invalid report ID accepted");
        // Builds a boundary input from the bundled example: model removed, empty demand, and a
        // native source whose project ID differs from the real one while path and revision match.
        other = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
        other.Remove("model");
        other["nativeSource"] = new JsonObject { ["projectPath"] = root, ["expectedProjectId"] = "another-project", ["expectedRevision"] = identity.Revision };
        other["demand"] = new JsonArray();
        // The validator is synchronous, so it is wrapped in a lambda returning a completed task;
        // its exception is thrown inside the try block of Rejected and counted there.
        await Rejected(() =>
        {
            TransitSimulationService_GPT.ValidateBoundary_GPT(identity, other);
            return Task.CompletedTask;
        }, "Wrong native project accepted");
        // Writes the input to a uniquely named file in the root, imports it, prepares it to obtain
        // the input hash, starts with that hash and waits for a non-running state; the prepared
        // file is left in the project directory.
        async Task<(string runId, JsonElement job)> Run(JsonObject input)
        {
            string prepared = Path.Combine(root, "prepared-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(prepared, input.ToJsonString());
            string runPath = await TransitSimulationService_GPT.Import_GPT(root, prepared);
            var runArgs = new JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = runPath };
            JsonElement verified = await Call("prepare", runArgs);
            runArgs["expectedInputSha256"] = verified.GetProperty("inputSha256").GetString();
            JsonElement run = await Call("start", runArgs); string id = run.GetProperty("runId").GetString();
            return (id, await Done(id));
        }
        // Nonconvergence is a diagnostic result, not a failed or weakened publication.
        JsonObject demanding = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
        // Two A-to-C patterns of capacity 1 at 6 departures per hour give 6 + 6 = 12 places per
        // hour against 1000 passengers, and only one iteration is allowed with tolerance 1e-12.
        demanding["model"]["mode"] = "frequency";
        demanding["model"]["runs"] = new JsonArray();
        demanding["model"]["patterns"] = JsonNode.Parse("[{\"id\":\"fast\",\"stops\":[\"A\",\"C\"],\"departuresPerHour\":6,\"vehicleCapacity\":1,\"runSeconds\":[60]},{\"id\":\"slow\",\"stops\":[\"A\",\"C\"],\"departuresPerHour\":6,\"vehicleCapacity\":1,\"runSeconds\":[600]}]");
        demanding["model"]["crowdingAlpha"] = 1;
        demanding["model"]["demand"][0]["passengers"] = 1000;
        demanding["controls"] = new JsonObject { ["maximumIterations"] = 1, ["tolerance"] = 1e-12 };
        var noncovergedRun = await Run(demanding);
        // The run must be published while the worker exits with code 2, and the paged result must
        // report converged as false.
        Require(noncovergedRun.job.GetProperty("status").GetProperty("published").GetBoolean() &&
            noncovergedRun.job.GetProperty("status").GetProperty("workerExitCode").GetInt32() == 2,
            "Nonconvergence remains a published diagnostic with exit code 2");
        JsonElement noncoverged = await Call("result", new JsonObject { ["runId"] = noncovergedRun.runId, ["pointer"] = "/result" });
        Require(!noncoverged.GetProperty("value").GetProperty("converged").GetBoolean(), "Iteration limit must not claim equilibrium");

        // A single line L1 through A, B and C at 4 departures per hour with 80 places per vehicle
        // and two run times for its three stops.
        JsonObject frequency = JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject();
        frequency["model"]["mode"] = "frequency"; frequency["model"]["runs"] = new JsonArray();
        frequency["model"]["patterns"] = JsonNode.Parse("[{\"id\":\"L1\",\"stops\":[\"A\",\"B\",\"C\"],\"departuresPerHour\":4,\"vehicleCapacity\":80,\"runSeconds\":[300,300]}]");
        var freqRun = await Run(frequency);
        Require(freqRun.job.GetProperty("status").GetProperty("published").GetBoolean(), "Frequency result published by common native service");
        JsonElement freq = await Call("result", new JsonObject { ["runId"] = freqRun.runId, ["pointer"] = "/result" });
        Require(freq.GetProperty("value").GetProperty("converged").GetBoolean() && freq.GetProperty("value").GetProperty("served").GetDouble() == 100,
            "Native frequency equilibrium and passenger/hour conservation");
        // Each tuple names the mode, the input, the settings field to change and the method to
        // store; the schedule case uses the bundled example as it is.
        foreach (var (mode, input, field, method) in new[]
        {
            ("frequency", frequency, "frequencyMethod", "luce"),
            ("frequency", frequency, "frequencyMethod", "gradient_projection"),
            ("schedule", JsonNode.Parse(TransitSimulationService_GPT.Resource_GPT("example_GPT.json"))!.AsObject(), "scheduleMethod", "simple-deterministic")
        })
        {
            string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, input.ToJsonString());
            string imported = await TransitSimulationService_GPT.Import_GPT(root, path);
            var selection = new JsonObject { ["inputPath"] = imported };
            // Reads the current settings and input hash for the imported scenario.
            JsonObject current = await Native(
                "simulation_inspect", mode, "read", selection);
            JsonObject settings = current["settings"]!.DeepClone().AsObject();
            settings[field] = method;
            // Saves the changed settings as a new named copy, guarded by the hash read just
            // before; the save response gives the path of the copy.
            JsonObject save = await Native(
                "simulation_configure", mode, "save", new JsonObject
                    {
                        ["inputPath"] = imported,
                        ["expectedInputSha256"] = current["inputSha256"]!.DeepClone(),
                        ["createNew"] = true,
                        ["name"] = mode + " " + method,
                        ["settings"] = settings,
                    });
            // Later reads and the run target the saved copy, not the imported original.
            selection["inputPath"] = save["inputPath"]!.DeepClone();
            JsonObject inspected = await Native("simulation_inspect", mode, "read", selection);
            // Reading the copy back must return the method string that was stored.
            Require(inspected["settings"]![field]!.ToString() == method, "Named transit method round-trip " + method);
            // The run request carries the hash of the copy as inspected, so it starts only the
            // input that was checked.
            selection["expectedInputSha256"] = inspected["inputSha256"]!.DeepClone();
            JsonObject run = await Native("simulation_configure", mode, "run", selection);
            JsonElement runJob = await Done(run["runId"]!.ToString());
            Require(runJob.GetProperty("status").GetProperty("published").GetBoolean(), "Named transit run published " + method);
        }
        // Cloning leaves the frequency input unchanged; the rigid case raises the iteration limit
        // to 3000 with tolerance 1e-7.
        JsonObject rigid = (JsonObject)frequency.DeepClone();
        rigid["assignmentMethod"] = "rigid_capacity";
        rigid["controls"] = new JsonObject { ["maximumIterations"] = 3000, ["tolerance"] = 1e-7 };
        // With one departure per hour, the fast pattern offers 40 places of which 20 are seats,
        // over 600 seconds; the slow one offers 1000 places over 1200 seconds.
        rigid["model"]["patterns"] = JsonNode.Parse("[{\"id\":\"fast\",\"stops\":[\"A\",\"C\"],\"departuresPerHour\":1,\"vehicleCapacity\":40,\"seatCapacity\":20,\"runSeconds\":[600]},\n" +
                    " {\"id\":\"slow\",\"stops\":[\"A\",\"C\"],\"departuresPerHour\":1,\"vehicleCapacity\":1000,\"runSeconds\":[1200]}]");
        var rigidRun = await Run(rigid);
        Require(rigidRun.job.GetProperty("status").GetProperty("published").GetBoolean(), "Rigid frequency result published");
        JsonElement rigidResult = (await Call("result", new JsonObject { ["runId"] = rigidRun.runId, ["pointer"] = "/result" })).GetProperty("value");
        Require(rigidResult.GetProperty("converged").GetBoolean(), "Rigid frequency equilibrium certificate retained");
        // Reads one numeric value from the rigid run at the given JSON pointer.
        async Task<double> Value(string pointer)
        {
            JsonElement result = await Call("result", new JsonObject { ["runId"] = rigidRun.runId, ["pointer"] = pointer });
            return result.GetProperty("value").GetDouble();
        }
        // Pattern 0 must carry 20 seated and 20 standing passengers, each within 1e-5, which
        // together fill its 40-place vehicle exactly.
        Require(Math.Abs(await Value("/result/frequencyPhysical/seatedPassengers/0") - 20) < 1e-5 &&
            Math.Abs(await Value("/result/frequencyPhysical/standingPassengers/0") - 20) < 1e-5,
            "Native seated and standing shares use one vehicle capacity");
        // The expected waiting figure is compared with a tolerance of 0.001.
        double waiting = await Value("/result/rigidCapacity/waitingSeconds/0");
        Require(Math.Abs(waiting - 4199) < 0.001, "Native result retains capacity waiting seconds");

        // Three scheduled runs: f from A to B (0 to 100 s, capacity 100), g from B to C (150 to
        // 300 s, capacity 10) and h from B to C (200 to 350 s, capacity 100). Demand is 20
        // passengers A to C and 20 from B to C departing at 120, with two transfer rules at B, the
        // second tied to trips f and h.
        JsonObject transferInput = JsonNode.Parse(
            "{\"model\":{\"mode\":\"schedule\",\"stops\":[{\"id\":\"A\",\"name\":\"A\"},{\"id\":\"B\",\"name\":\"B\"},{\"id\":\"C\",\"name\":\"C\"}],\n" +
            "\"runs\":[{\"id\":\"f\",\"pattern\":\"F\",\"capacity\":100,\"calls\":[{\"stop\":\"A\",\"arrival\":0,\"departure\":0},{\"stop\":\"B\",\"arrival\":100,\"departure\":100}]},\n" +
            "{\"id\":\"g\",\"pattern\":\"G\",\"capacity\":10,\"calls\":[{\"stop\":\"B\",\"arrival\":150,\"departure\":150},{\"stop\":\"C\",\"arrival\":300,\"departure\":300}]},\n" +
            "{\"id\":\"h\",\"pattern\":\"H\",\"capacity\":100,\"calls\":[{\"stop\":\"B\",\"arrival\":200,\"departure\":200},{\"stop\":\"C\",\"arrival\":350,\"departure\":350}]}],\n" +
            "\"demand\":[{\"origin\":\"A\",\"destination\":\"C\",\"passengers\":20},{\"origin\":\"B\",\"destination\":\"C\",\"departure\":120,\"passengers\":20}],\n" +
            "\"transfers\":[{\"from\":\"B\",\"to\":\"B\",\"type\":2,\"minimumSeconds\":0},{\"from\":\"B\",\"to\":\"B\",\"type\":3,\"fromTrip\":\"f\",\"toTrip\":\"h\"}]},\n" +
            "\"provenance\":{\"qualification\":\"Synthetic transfer and capacity acceptance; no calibrated forecast.\"}}")!.AsObject();
        var transferRun = await Run(transferInput);
        Require(transferRun.job.GetProperty("status").GetProperty("published").GetBoolean(), "Contextual transfers publish through the common native service");
        JsonElement transferResult = (await Call("result", new JsonObject { ["runId"] = transferRun.runId, ["pointer"] = "/result" })).GetProperty("value");
        // 25 served plus 15 unserved accounts for all 40 passengers demanded.
        Require(transferResult.GetProperty("converged").GetBoolean() && transferResult.GetProperty("served").GetDouble() == 25 && transferResult.GetProperty("unserved").GetDouble() == 15,
            "Native transfer restrictions survive shared capacity rejection");
        // The summary must count both entries of the transfers array.
        Require(System.Text.Json.JsonSerializer.SerializeToElement(TransitSimulationService_GPT.Summary_GPT(transferInput)).GetProperty("transfers").GetInt32() == 2,
            "Preview exposes transfer rule count");
        // The returned path is discarded; awaiting the call only makes any exception from it fail
        // the run.
        await TransitSimulationService_GPT.ReportPath_GPT(root, transferRun.runId);
        JsonObject classInput = (JsonObject)transferInput.DeepClone();
        // Adds two user classes and assigns one to each demand row, keeping the rest of the
        // transfer input.
        classInput["model"]["users"] = JsonNode.Parse("[{\"id\":\"through-transfer\"},{\"id\":\"initial\"}]");
        classInput["model"]["demand"][0]["userClass"] = "through-transfer"; classInput["model"]["demand"][1]["userClass"] = "initial";
        var classRun = await Run(classInput);
        Require(classRun.job.GetProperty("status").GetProperty("published").GetBoolean(), "Multiclass scheduled result published: " + classRun.job.GetRawText());
        JsonElement classResult = (await Call("result", new JsonObject { ["runId"] = classRun.runId, ["pointer"] = "/result" })).GetProperty("value");
        JsonElement classes = (await Call("result", new JsonObject { ["runId"] = classRun.runId, ["pointer"] = "/result/classes" })).GetProperty("value");
        // The first class entry must show 5 served and the second 20, summing to the 25 served in
        // the single-class run.
        Require(classResult.GetProperty("converged").GetBoolean() &&
            classes[0].GetProperty("served").GetDouble() == 5 && classes[1].GetProperty("served").GetDouble() == 20,
            "Class outcomes retain transfer restrictions and shared capacity");
        // As with the transfer run, only an exception from this call matters.
        await TransitSimulationService_GPT.ReportPath_GPT(root, classRun.runId);

        // Saving the persisted model unchanged against the current revision must return the same
        // revision, and the first run's report must still be current.
        Require((await BrasaRixProjectStore.SaveModelAsync(root, persistedModel, identity.Revision, null, default, false, true)).Revision == identity.Revision &&
                !(await TransitSimulationService_GPT.ReportPath_GPT(root, runId)).Stale, "Unchanged model save preserves the current report revision");
        // The edit starts from the original empty model and adds one point feature, so the saved
        // model differs from the stored one.
        JsonObject edited = (JsonObject)JsonNode.Parse(model.GetRawText())!;
        edited["nodes"] = JsonNode.Parse("[{\"type\":\"Feature\",\"properties\":{\"id\":\"revision-probe\"},\n" +
            "  \"geometry\":{\"type\":\"Point\",\"coordinates\":[12.5,41.9]}}]");
        var edit = await BrasaRixProjectStore.SaveModelAsync(root, System.Text.Json.JsonSerializer.SerializeToElement(edited), identity.Revision, null, default, false, true);
        // The revision must strictly increase after the edit, and the first run's report, tied to
        // the earlier revision, must then be marked stale.
        Require(edit.Revision > identity.Revision, "A genuine model edit advances the revision");
        Require((await TransitSimulationService_GPT.ReportPath_GPT(root, runId)).Stale, "Historical report is explicitly stale");

        // A fresh default import feeds the cancellation check.
        string example = await TransitSimulationService_GPT.Import_GPT(root);
        JsonObject nextArgs = new() { ["method"] = "transit-hyperpath", ["inputPath"] = example };
        preview = await Call("prepare", nextArgs);
        nextArgs["expectedInputSha256"] = preview.GetProperty("inputSha256").GetString();
        start = await Call("start", nextArgs); string cancelId = start.GetProperty("runId").GetString();
        // Cancel is requested immediately after start, and Done waits for whatever state follows
        // running.
        await Call("cancel", new JsonObject { ["runId"] = cancelId });
        JsonElement cancelled = await Done(cancelId);
        // Completed is also accepted because the run may finish before the cancel request takes
        // effect.
        Require(cancelled.GetProperty("status").GetProperty("state").GetString() is "cancelled" or "completed",
            "Cancellation reaches a valid terminal state");
        // Records the paths and run IDs produced here, with the original database bytes hashed as
        // uppercase hex SHA-256; the field named for independent frequency holds the transfer
        // run's ID.
        var fixture = new { root, run = runId, runIndependentFrequency = transferRun.runId, worker = Path.GetFullPath(worker), scenario = example,
            databaseSha256 = Convert.ToHexString(SHA256.HashData(database)) };
        string fixturePath = Path.Combine(output, "fixture-" + Guid.NewGuid().ToString("N") + ".json");
        // Creating the output directory does nothing when it exists; the GUID name keeps earlier
        // fixtures from being overwritten.
        Directory.CreateDirectory(output); File.WriteAllText(fixturePath, System.Text.Json.JsonSerializer.Serialize(fixture));
        Console.WriteLine($"PASS: {checks} native transit simulation checks. Fixture: {fixturePath}");
    }

    /// <summary>
    /// Exercises the atomic JSON writer in two situations: replacing a status file while another
    /// handle holds it open for reading, and writing to a path that is a directory.
    /// </summary>
    private static async Task VerifyAtomicStatusReplacement_GPT(string root)
    {
        string path = Path.Combine(root, "atomic-status-fixture.json");
        TransportMethodsService.WriteAtomicJson(path, new { state = "running", published = false });
        // The handle shares the file for reading only; the check below requires the writer to
        // still be pending and the old content intact after 120 ms.
        using (FileStream held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The replacement runs on a thread-pool thread so this method can observe it while the
            // handle is still held.
            Task replace = Task.Run(() => TransportMethodsService.WriteAtomicJson(path, new { state = "completed", published = true }));
            await Task.Delay(120);
            if (replace.IsCompleted || !File.ReadAllText(path).Contains("running", StringComparison.Ordinal))
                throw new InvalidOperationException("A locked status must remain intact while publication waits.");
            // Releasing the handle early lets the pending write finish; disposing it again at the
            // end of the using block has no further effect.
            held.Dispose();
            await replace;
        }
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.GetProperty("published").GetBoolean() ||
            document.RootElement.GetProperty("state").GetString() != "completed")
            throw new InvalidOperationException("Atomic status publication did not recover after a transient reader lock.");
        // A directory occupying the target path is a failure that waiting cannot clear.
        string directory = Path.Combine(root, "status-is-directory.json");
        Directory.CreateDirectory(directory);
        bool permanentFailure = false;
        try { TransportMethodsService.WriteAtomicJson(directory, new { published = true }); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            permanentFailure = true;
        }
        // The writer must surface an IOException or UnauthorizedAccessException and must leave the
        // directory in place.
        if (!permanentFailure || !Directory.Exists(directory))
            throw new InvalidOperationException("Permanent status publication errors must remain visible.");
    }
}

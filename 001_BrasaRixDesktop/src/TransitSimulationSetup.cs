/*
 * Dispatches transit-simulation requests by operation name and assignment mode ("frequency" or
 * "schedule"), reading and rewriting JSON simulation inputs inside the project folder and handing
 * solving, reporting and paging to service helpers. DispatchAsync validates the mode and inspects
 * the project, then tries catalog, result-viewing, preparation, read, delete, start and save in
 * that order. MapAsync turns a finished run's per-segment flows into GeoJSON lines. Inputs are
 * guarded by SHA-256 digests of their bytes, which the caller echoes back as expectedInputSha256,
 * so an input changed since it was selected is rejected before a write or run. One static
 * semaphore serializes preparation and saving, and every write replaces its target through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

internal static class TransitSimulationSetup
{
    /// <summary>
    /// One-slot semaphore shared by every call in the process; the preparation branch and the whole
    /// save branch hold it, so two saves cannot interleave their hash check, rewrite and file
    /// deletion.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Hashes the file's raw bytes and returns 64 lowercase hex characters. This is the token
    /// compared with expectedInputSha256, so any byte change, including reformatting the same JSON,
    /// counts as a different input.
    /// </summary>
    private static string Digest(string File)
    {
        using var stream = System.IO.File.OpenRead(File);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// An input with no model, or a model without "mode", is treated as a frequency input; a
    /// non-string mode value makes GetValue throw.
    /// </summary>
    private static string Mode(JsonObject input) => input["model"]?["mode"]?.GetValue<string>() ?? "frequency";

    /// <summary>
    /// Frequency inputs always return false. A schedule input must be saved again before it can
    /// start when it uses the retired initial method, uses "flow-msa", has a walking source whose
    /// stop-anchor marker is not "nearest-permitted-walking-node", or matches the final
    /// no-walking-source case below.
    /// </summary>
    private static bool RequiresCompactSave_GPT(JsonObject input)
    {
        if (Mode(input) != "schedule") return false;
        if (TransitScheduleDefaults_GPT.UsesRetiredInitialMethod(input)) return true;
        if (input["scheduleMethod"]?.ToString() == "flow-msa") return true;
        if (input["walkingSource"] != null &&
            input["provenance"]?["pedestrianStopAnchors"]?.ToString() != "nearest-permitted-walking-node")
        {
            return true;
        }
        // With no walking source, re-saving is needed only if provenance marks an initial
        // timetable or carries walkingAccess; a schedule input with neither passes.
        return input["walkingSource"] is null &&
            (input["provenance"]?["initialTimetable"]?.GetValue<bool>() == true ||
            input["provenance"]?["walkingAccess"] != null);
    }

    /// <summary>
    /// Every relative path in this class is resolved through Contained_GPT against the project.
    /// View is used for inputs that are only inspected, and Read for manifests and for inputs that
    /// are later edited or passed on.
    /// </summary>
    private static string FileIn(string Project, string Relative) => TransitSimulationService_GPT.Contained_GPT(Project, Relative);
    private static JsonObject Read(string Project, string Relative) => TransitSimulationService_GPT.Read_GPT(FileIn(Project, Relative));
    private static JsonObject View(string Project, string Relative) => TransitSimulationService_GPT.ReadView_GPT(FileIn(Project, Relative));

    /// <summary>
    /// Only a 32-hex-digit GUID in "N" form is accepted, so a run id can never carry separators or
    /// ".." into the results/transport-methods path.
    /// </summary>
    private static string RunFolder(string Project, string Id)
    {
        if (!Guid.TryParseExact(Id, "N", out _)) throw new InvalidDataException("Invalid transit run identifier.");
        return FileIn(Project, "results/transport-methods/" + Id);
    }

    /// <summary>
    /// Used only on the start and save paths: the mode check comes first so a wrong-mode input
    /// fails with the user-facing message before the boundary check runs.
    /// </summary>
    private static void CheckInput(BrasaRixProjectIdentity Project, JsonObject Input, string Mode)
    {
        if (TransitSimulationSetup.Mode(Input) != Mode)
            throw new InvalidDataException("Choose an input for this assignment method.");
        TransitSimulationService_GPT.ValidateBoundary_GPT(Project, Input);
    }

    /// <summary>
    /// An input is stale when either identity marker disagrees with the inspected project. The
    /// studio marker is the one save stamps onto each input. A present studioProjectId with a
    /// missing revision also counts as stale, because null differs from any revision. An input with
    /// neither studio nor native markers is never stale.
    /// </summary>
    private static bool Stale(BrasaRixProjectIdentity Project, JsonObject Input)
    {
        var boundary = Input["provenance"]?["studioProjectId"];
        var revision = Input["provenance"]?["studioRevision"]?.GetValue<long>();
        if (boundary != null && (boundary.ToString() != Project.ProjectId || revision != Project.Revision)) return true;
        var native = Input["nativeSource"];
        return native != null && (native["expectedProjectId"]?.ToString() != Project.ProjectId || native["expectedRevision"]?.GetValue<long>() != Project.Revision);
    }

    /// <summary>
    /// The node is turned back into JSON text and read as a double, so any numeric node type works;
    /// a missing key gives NaN and fails. Bounds are inclusive, and with Integer set a value such
    /// as 2.5 is rejected. The value is returned for callers that use it, though several calls here
    /// only validate.
    /// </summary>
    private static double Number(JsonObject Settings, string Key, double Minimum, double Maximum, bool Integer = false)
    {
        var value = Settings[Key] is JsonNode node
            ? JsonSerializer.Deserialize<double>(node.ToJsonString())
            : double.NaN;
        if (!double.IsFinite(value) || value < Minimum || value > Maximum || (Integer && value != Math.Truncate(value)))
            throw new InvalidDataException("Check the simulation parameters.");
        return value;
    }

    /// <summary>
    /// Converts seconds after midnight to "HH:mm", truncating leftover seconds: 27000 gives 7 hours
    /// and 1800 s, so "07:30", and 27059 also gives "07:30". Absent, non-integer, negative or
    /// 86400-and-above values give null. Save compares user strings to this exact format.
    /// </summary>
    private static string? PeriodClock(JsonObject Document, string Key)
    {
        if (Document["provenance"]?[Key] is not JsonValue value ||
            !value.TryGetValue(out int seconds) || seconds < 0 || seconds >= 86400) return null;
        return $"{seconds / 3600:00}:{(seconds / 60) % 60:00}";
    }

    /// <summary>
    /// Only inputs with this specific automaticProfile value and a recorded sourceArtifact can be
    /// regenerated for a new service period; every other frequency input keeps its period.
    /// </summary>
    private static bool CanRebuildPeriod(JsonObject Document) =>
        Document["provenance"]?["automaticProfile"]?.ToString() == "pescara-workflow/1" &&
        Document["provenance"]?["sourceArtifact"] != null;

    /// <summary>
    /// Overrides per-pattern capacities of the saved value from the capacity and seating toggles
    /// while keeping the pre-override capacities in provenance, so a later save can switch a toggle
    /// back. The baseline comes from the source document when it already has one; otherwise it is
    /// captured from the saved value's current patterns. Entries are matched to patterns by
    /// position, so the baseline must have at least as many entries as there are patterns.
    /// </summary>
    private static void ApplyFrequencySupply(JsonObject input, JsonObject original, JsonObject settings)
    {
        if (input["model"] is not JsonObject model || model["patterns"] is not JsonArray patterns) return;
        var provenance = input["provenance"]!.AsObject();
        var saved = original["provenance"]?["frequencySupplyOptions"];

        // The explicit setting wins, then the previously saved option, and an absent value means
        // enabled.
        static bool OptionEnabled(JsonNode? explicitValue, JsonNode? savedValue, string key) =>
            (explicitValue ?? savedValue?[key])?.GetValue<bool>() ?? true;

        var capacityEnabled = OptionEnabled(settings["capacityEnabled"], saved, "capacityEnabled");
        var seatingEnabled = OptionEnabled(settings["seatingEnabled"], saved, "seatingEnabled");
        var baseline = original["provenance"]?["frequencySupplyBaseline"] as JsonArray;
        // With both toggles on and no baseline ever recorded nothing is overridden and no
        // provenance is added, so an untouched input stays byte-for-byte as the legacy save wrote
        // it.
        if (capacityEnabled && seatingEnabled && baseline is null) return;

        baseline ??= new JsonArray(patterns.Select(pattern => (JsonNode)new JsonObject
        {
            ["vehicleCapacity"] = pattern!["vehicleCapacity"]!.DeepClone(),
            ["seatCapacity"] = pattern["seatCapacity"]?.DeepClone()
        }).ToArray());
        provenance["frequencySupplyBaseline"] = baseline.DeepClone();
        provenance["frequencySupplyOptions"] = new JsonObject
        {
            ["capacityEnabled"] = capacityEnabled,
            ["seatingEnabled"] = seatingEnabled
        };
        // Total demand over all rows; a row without passengers counts as zero.
        var demand = model["demand"].AsArray().Sum(row => row?["passengers"]?.GetValue<double>() ?? 0d);
        for (var index = 0; index < patterns.Count; index++)
        {
            var pattern = patterns[index]!.AsObject();
            var vehicle = (double)baseline[index]!["vehicleCapacity"]!;
            // With capacity disabled a pattern gets at least total demand divided by its hourly
            // departures, plus one. Example: demand 600 at 10 departures per hour gives 61, so a
            // baseline of 50 becomes 61 while a baseline of 80 stays 80.
            pattern["vehicleCapacity"] = capacityEnabled ? vehicle :
                Math.Max(vehicle,
                    demand / pattern["departuresPerHour"]!.GetValue<double>() + 1d);
            if (!seatingEnabled)
            {
                pattern["seatCapacity"] = 0;
                continue;
            }
            // With seating on, the baseline seat count is restored, or the key is removed when the
            // baseline had none, undoing an earlier zero.
            var seats = baseline[index]!["seatCapacity"];
            if (seats != null) pattern["seatCapacity"] = seats.DeepClone();
            else pattern.Remove("seatCapacity");
        }
    }

    /// <summary>
    /// Comparison is exact and case-sensitive against the lowercase digest, and a missing
    /// expectedInputSha256 compares null with the digest and always throws.
    /// </summary>
    private static void CheckHash(string File, JsonObject Args)
    {
        if (Args["expectedInputSha256"]?.ToString() != Digest(File))
            throw new InvalidOperationException("Simulation input changed. Select it again before saving or running.");
    }

    /// <summary>
    /// The temp file sits beside the target with a random name, so concurrent writers never share
    /// it; the target is replaced by one overwrite-move, and the finally block deletes the temp
    /// file only when writing or moving failed before it moved.
    /// </summary>
    private static void Write(string File, JsonObject Input)
    {
        var temp = File + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { System.IO.File.WriteAllText(temp, Input.ToJsonString(TransportMethodsService.Options)); System.IO.File.Move(temp, File, true); }
        finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
    }

    /// <summary>
    /// Mode is checked before anything else, including catalog. Branches are tried in a fixed
    /// order; everything after catalog passes SimulationStudies.Check, and anything that falls
    /// through to the end must name an inputPath.
    /// </summary>
    internal static async Task<JsonObject> DispatchAsync(string path, JsonObject args)
    {
        var operation = args["operation"]?.ToString();
        var mode = args["mode"]?.ToString();
        if (mode is not ("frequency" or "schedule")) throw new InvalidDataException("Unknown transit mode.");
        var project = await BrasaRixProjectStore.InspectAsync(path);
        if (operation == "catalog")
        {
            // The legacy page service gets a copy of the arguments with projectPath set to the
            // inspected project directory, leaving the caller's object unchanged.
            var projectArgs = args.DeepClone().AsObject(); projectArgs["projectPath"] = project.ProjectDirectory;
            var legacy = JsonNode.Parse((await TransitPageService_GPT.Dispatch_GPT(JsonSerializer.SerializeToElement(projectArgs), null)).GetRawText())!.AsObject();
            var labeled = SimulationStudies.LabelTransit(path, legacy);
            // Each scenario gets its current digest, so the client can echo it back on save, start
            // or delete, plus named and stale flags computed from its input file.
            foreach (var scenario in labeled["scenarios"]!.AsArray())
            {
                var relative = scenario!["path"]!.ToString();
                var scenarioInput = View(path, relative);
                scenario["inputSha256"] = Digest(FileIn(path, relative));
                scenario["named"] = !string.IsNullOrWhiteSpace(scenarioInput["provenance"]?["studyName"]?.ToString());
                scenario["stale"] = Stale(project, scenarioInput);
            }
            // Soft-deleted scenarios are dropped by reading each file again. Entries are
            // deep-cloned because a System.Text.Json node can belong to only one parent, and
            // adding an attached node to a new array throws.
            labeled["scenarios"] = new JsonArray(labeled["scenarios"]!.AsArray()
                .Where(scenario => View(path, scenario!["path"]!.ToString())["provenance"]?["studioDeleted"]?.GetValue<bool>() != true)
                .Select(scenario => scenario!.DeepClone()).ToArray());
            // Run ids go through RunFolder, so one malformed id in the catalog throws for the
            // whole catalog instead of being skipped. A run is stale when its manifest names
            // another project or source revision.
            foreach (var run in labeled["runs"]!.AsArray())
            {
                var manifest = Read(path, Path.Combine(RunFolder(path, run!["runId"]!.ToString()), "manifest.json"));
                run["inputPath"] = manifest["inputPath"]!.DeepClone(); run["inputSha256"] = manifest["inputSha256"]!.DeepClone();
                run["stale"] = manifest["projectId"]!.ToString() != project.ProjectId || manifest["sourceRevision"]!.GetValue<long>() != project.Revision;
                run["canCancel"] = TransportMethodsService.OwnsRunningJob(project.ProjectDirectory, run["runId"]!.ToString());
            }
            // True when the file at the path Worker_GPT returns exists.
            labeled["available"] = File.Exists(TransitSimulationService_GPT.Worker_GPT());
            labeled["canPrepareProject"] = TransitScheduleDefaults_GPT.FindSource(project, false) != null;
            // The initial-timetable action is offered only in schedule mode and only when a
            // project source exists.
            labeled["canPrepareInitial"] = mode == "schedule" && (bool)labeled["canPrepareProject"]!;
            if (mode == "frequency") labeled["projectInputPath"] = TransitScheduleDefaults_GPT.FindSource(project, true);
            return labeled;
        }
        // Every operation below catalog is checked against the project by SimulationStudies.Check
        // first.
        SimulationStudies.Check(project, args);
        // Stop selection refuses stale runs, inputs of the other mode, and results whose recorded
        // input digest differs from the run's frozen input.json or from the caller's expected
        // digest.
        if (operation == "select-stop")
        {
            var id = args["runId"].ToString();
            var folder = RunFolder(path, id);
            if ((await TransitSimulationService_GPT.ReportPath_GPT(path, id)).Stale) throw new InvalidOperationException("Source changed: save a new simulation.");
            var runInput = Path.Combine(folder, "input.json");
            if (TransitSimulationSetup.Mode(View(path, runInput)) != mode)
                throw new InvalidDataException("Choose an input for this assignment method.");
            var originalResult = TransitSimulationService_GPT.ReadElement_GPT(Path.Combine(folder, "result.json"));
            // The result's recorded digest must match the digest of the run's input.json, and the
            // caller's expected digest too when one is sent.
            RequireResultInput(Digest(runInput), originalResult.GetProperty("inputSha256").GetString(), args);
            var selected = await TransitSelectStop_GPT.ReadAsync(runInput, originalResult, args);
            if (mode == "frequency")
            {
                var connections = selected["connections"] as JsonArray;
                // Walking traces are added only for frequency runs with at least one connection,
                // and only when the trace reader returns something.
                if (connections is { Count: > 0 })
                {
                    var walking = await FrequencyWalkingTrace_GPT.ReadAsync(
                        project, id, runInput, originalResult.GetProperty("inputSha256").GetString()!,
                        connections);
                    if (walking is not null)
                    {
                        selected["walkingLines"] = walking["walkingLines"].DeepClone();
                        selected["missingWalkingConnections"] = walking["missingWalkingConnections"].DeepClone();
                    }
                }
            }
            return selected;
        }
        // prepare_initial exists only for schedule mode, while prepare_project works in both; in
        // schedule mode both call the same PrepareAsync.
        if (operation is "prepare_initial" or "prepare_project")
        {
            if (operation == "prepare_initial" && mode != "schedule")
                throw new InvalidDataException("Choose an input for this assignment method.");
            // Preparation writes project inputs, so it waits for the same gate as save; the
            // finally block releases it even when preparation throws.
            await Gate.WaitAsync();
            try
            {
                var prepared = await Task.Run(() => mode == "schedule"
                    ? TransitScheduleDefaults_GPT.PrepareAsync(project, 900)
                    : TransitScheduleDefaults_GPT.ProjectSourceAsync(project));
                return (JsonObject)new JsonObject { ["ok"] = true, ["inputPath"] = prepared };
            }
            finally { Gate.Release(); }
        }
        // OD views apply the same mode, staleness and digest checks as stop selection before
        // reading the result.
        if (operation is "journey-od" or "od-matrix-page")
        {
            var id = args["runId"].ToString();
            var folder = RunFolder(path, id);
            if (TransitSimulationSetup.Mode(View(path, Path.Combine(folder, "input.json"))) != mode)
                throw new InvalidDataException("Choose an input for this assignment method.");
            if ((await TransitSimulationService_GPT.ReportPath_GPT(path, id)).Stale)
                throw new InvalidOperationException("Source changed: save a new simulation.");
            var original = TransitSimulationService_GPT.ReadElement_GPT(Path.Combine(folder, "result.json"));
            RequireResultInput(Digest(Path.Combine(folder, "input.json")),
                original.GetProperty("inputSha256").GetString(), args);
            if (operation == "journey-od")
                return await TransitJourneyOd_GPT.ReadAsync(folder, original, args);
            // Paging defaults to offset 0 and 100 rows. Without a user class no monetary evidence
            // is opened, and the page is built on the thread pool.
            var userClass = args["userClass"]?.GetValue<string>();
            return await Task.Run(() => TransitOdMatrix_GPT.Page(
                Path.Combine(folder, "result.json"), original, userClass,
                args["offset"]?.GetValue<long>() ?? 0,
                args["count"]?.GetValue<int>() ?? 100,
                userClass is null ? null : OdMonetaryEvidence.Open(project.ProjectDirectory, id),
                args["search"]?.GetValue<string>(), args["sort"]?.GetValue<string>(),
                args["descending"]?.GetValue<bool>() ?? false));
        }
        // job and cancel are forwarded with only the run id, after the mode check but without the
        // staleness or digest checks used by the other operations here.
        if (operation is "result" or "job" or "cancel" or "skim-page" or "export-skims")
        {
            var id = args["runId"].ToString();
            var folder = RunFolder(path, id);
            if (TransitSimulationSetup.Mode(View(path, Path.Combine(folder, "input.json"))) != mode)
                throw new InvalidDataException("Choose an input for this assignment method.");
            if (operation is "job" or "cancel")
                return JsonNode.Parse((await TransitSimulationService_GPT.Call_GPT(path, operation, new JsonObject { ["runId"] = id })).GetRawText())!.AsObject();
            if (operation == "skim-page")
            {
                // Awaited for the call itself; its Stale flag is not consulted, so skim pages are
                // served for stale runs too.
                await TransitSimulationService_GPT.ReportPath_GPT(path, id);
                var original = TransitSimulationService_GPT.ReadElement_GPT(Path.Combine(folder, "result.json"));
                RequireResultInput(Digest(Path.Combine(folder, "input.json")),
                    original.GetProperty("inputSha256").GetString(), args);
                var offset = args["offset"]?.GetValue<long>() ?? 0;
                var count = args["count"]?.GetValue<int>() ?? 100;
                // Results with the v2 schema keep their skims in compact detail files under the
                // run folder, so only the schema and details are passed to that pager; older
                // results page through the KPI projection.
                if (original.TryGetProperty("schema", out var schema) &&
                    schema.GetString() == "brasarix-transit-result-gpt-v2")
                {
                    var compact = new JsonObject { ["schema"] = schema.GetString(),
                        ["details"] = JsonNode.Parse(original.GetProperty("details").GetRawText()) };
                    return TransitCompactDetails_GPT.Page_GPT(folder, compact, offset, count);
                }
                return TransitKpiProjection_GPT.Page_GPT(original, offset, count);
            }
            // result and export-skims share ResultAsync. Export needs the full report, while
            // result swaps the payload for rendered HTML so the response does not carry the report
            // twice.
            var result = await ResultAsync(path, project, args);
            if (operation == "export-skims")
                return await TransitCompactDetails_GPT.Export_GPT(RunFolder(path, id), result["payload"]!.AsObject());
            var payload = result["payload"]!.AsObject(); result.Remove("payload");
            result["html"] = TransitSimulationService_GPT.RenderReport_GPT(payload);
            return result;
        }

        // Remaining operations work on a saved input. read opens it with View, while delete, start
        // and save load it with Read because they may write it back.
        var inputRelative = args["inputPath"].ToString();
        var inputFile = FileIn(path, inputRelative);
        var input = operation == "read" ? View(path, inputRelative) : Read(path, inputRelative);
        if (TransitSimulationSetup.Mode(input) != mode) throw new InvalidDataException("Choose an input for this assignment method.");
        // Builds the settings form from the stored input, filling every absent field with the
        // default the form starts from.
        if (operation == "read")
        {
            // Transfer and unserved-penalty values come from the model when present, otherwise
            // from nativeSource; costParametersSupported tells the client which kind it is.
            var native = input["model"] ?? input["nativeSource"];
            var controls = input["controls"];
            var moved = new JsonObject
            {
                ["ok"] = true,
                ["costParametersSupported"] = input["model"] != null,
                ["name"] = input["provenance"]?["studyName"]?.DeepClone() ?? "",
                ["settings"] = new JsonObject
                {
                    ["maximumIterations"] = controls?["maximumIterations"]?.DeepClone() ?? 2000,
                    ["tolerance"] = controls?["tolerance"]?.DeepClone() ?? 0.0001,
                    ["transferSeconds"] = native["transferSeconds"]?.DeepClone() ?? 60,
                    ["unservedPenaltySeconds"] = native["unservedPenaltySeconds"]?.DeepClone() ?? 86400
                }
            };
            moved["inputSha256"] = Digest(inputFile);
            moved["stale"] = Stale(project, input);
            moved["simpleAssignment"] = input["assignmentMethod"]?.ToString() == "simple-deterministic" || TransitScheduleDefaults_GPT.UsesRetiredInitialMethod(input);
            moved["requiresSave"] = TransitSimulationSetup.RequiresCompactSave_GPT(input);
            // A study counts as named only when it has a non-blank name, is not soft-deleted and
            // lives under scenarios/transit-simulation/, with separators normalized to '/' before
            // the prefix test.
            moved["named"] = !string.IsNullOrWhiteSpace(input["provenance"]?["studyName"]?.ToString()) &&
                input["provenance"]?["studioDeleted"]?.GetValue<bool>() != true &&
                inputRelative.Replace(Path.DirectorySeparatorChar, '/').StartsWith("scenarios/transit-simulation/", StringComparison.Ordinal);
            var side = moved["settings"]!.AsObject();
            // Anything other than the simple method or "split-gp", including "flow-msa" or no
            // method, is shown as "luce".
            side["scheduleMethod"] = moved["simpleAssignment"]!.GetValue<bool>() ? "simple-deterministic" :
                input["scheduleMethod"]?.ToString() == "split-gp" ? "split-gp" : "luce";
            // Schedule inputs using the simple method display one iteration, matching what save
            // forces.
            if (mode == "schedule" && moved["simpleAssignment"]!.GetValue<bool>()) side["maximumIterations"] = 1;
            var law = controls?["demandLaw"];
            // A named function maps to itself. An unnamed law whose full- and zero-demand costs
            // have the same text is shown as constant, for example 600 and 600, while 0 and 3600
            // is shown as linear.
            side["demandMode"] = law is null ? "fixed" : law["function"]?.ToString() switch
            {
                "logit" => "logit",
                "isoelastic" => "isoelastic",
                "constant" => "constant",
                _ when law["fullDemandCostSeconds"]?.ToString() == law["zeroDemandCostSeconds"]?.ToString() => "constant",
                _ => "linear"
            };
            // Defaults fill the form even when no demand law exists, so switching the demand mode
            // starts from these values.
            side["fullDemandCost"] = law?["fullDemandCostSeconds"]?.DeepClone() ?? 0;
            side["zeroDemandCost"] = law?["zeroDemandCostSeconds"]?.DeepClone() ?? 3600;
            side["elasticity"] = law?["elasticity"]?.DeepClone() ?? 1;
            side["transitionCostRatio"] = law?["transitionCostRatio"]?.DeepClone() ?? 3;
            side["costSensitivity"] = law?["costSensitivity"]?.DeepClone() ?? 3;
            side["cutoffCostRatio"] = law?["cutoffCostRatio"]?.DeepClone() ?? 5;
            // Only frequency inputs expose a period; these are "HH:mm" strings or null, in the
            // same format save compares against.
            if (mode == "frequency")
            {
                side["periodStart"] = TransitSimulationSetup.PeriodClock(input, "periodStart");
                side["periodEnd"] = TransitSimulationSetup.PeriodClock(input, "periodEnd");
                moved["frequencyPeriodEditable"] = TransitSimulationSetup.CanRebuildPeriod(input);
            }
            // Only these four stored methods are echoed. Anything else shows as "standard",
            // including "frequency-hyperpath", which save accepts but stores by removing
            // assignmentMethod.
            side["frequencyMethod"] = input["assignmentMethod"]?.ToString() is "simple-deterministic" or "rigid_capacity" or "luce" or "gradient_projection"
                ? input["assignmentMethod"]!.DeepClone() : "standard";
            var walking = input["walkingLimits"];
            // Stored seconds become minutes for the form: 900 gives 15 and 300 gives 5.
            side["accessEgressWalkingMinutes"] = (walking?["accessEgressSeconds"]?.GetValue<int>() ?? 900) / 60d;
            side["transferWalkingMinutes"] = (walking?["transferSeconds"]?.GetValue<int>() ?? 300) / 60d;
            side["terminalWalkSeconds"] = input["model"]?["terminalWalkSeconds"]?.DeepClone();
            side["crowdingAlpha"] = input["model"]?["crowdingAlpha"]?.DeepClone() ?? 0;
            side["crowdingBeta"] = input["model"]?["crowdingBeta"]?.DeepClone() ?? 4;
            // Supply toggles default to enabled, matching OptionEnabled when nothing was saved.
            side["capacityEnabled"] = input["provenance"]?["frequencySupplyOptions"]?["capacityEnabled"]?.DeepClone() ?? true;
            side["seatingEnabled"] = input["provenance"]?["frequencySupplyOptions"]?["seatingEnabled"]?.DeepClone() ?? true;
            moved["summary"] = JsonSerializer.SerializeToNode(TransitSimulationService_GPT.Summary_GPT(input));
            moved["preflight"] = SimulationRunSummary.Transit(input);
            return moved;
        }
        // Deletion is soft: the input is marked studioDeleted and rewritten, so catalog hides it
        // and start refuses it, while runs and files stay on disk.
        if (operation == "delete")
        {
            TransitSimulationSetup.CheckHash(inputFile, args);
            // Only named studies stored under the simulation folder with a GUID file name can be
            // deleted; prepared or source inputs cannot.
            if (!inputRelative.Replace(Path.DirectorySeparatorChar, '/').StartsWith("scenarios/transit-simulation/", StringComparison.Ordinal) ||
                !Guid.TryParseExact(Path.GetFileNameWithoutExtension(inputFile), "N", out _) ||
                string.IsNullOrWhiteSpace(input["provenance"]?["studyName"]?.ToString()))
            {
                throw new InvalidDataException("Choose a named simulation before deleting it.");
            }
            // A recursive catalog call finds runs of the same input by digest; deletion is refused
            // while any of them is running.
            var catalog = await TransitSimulationSetup.DispatchAsync(path, new JsonObject { ["mode"] = mode, ["operation"] = "catalog" });
            if (catalog["runs"]!.AsArray().Any(run => run!["inputSha256"]!.ToString() == args["expectedInputSha256"]!.ToString() &&
                run["status"]!["state"]!.ToString() == "running"))
            {
                throw new InvalidOperationException("Wait for the simulation to finish before changing it.");
            }
            input["provenance"]!["studioDeleted"] = true;
            TransitSimulationSetup.Write(inputFile, input);
            // PDF reports that depend on this input are invalidated with reason "deleted".
            ProjectPdfReports.Invalidate(path, project.ProjectId, mode, inputPath: inputRelative, reason: "deleted");
            return new JsonObject { ["deleted"] = true };
        }
        // start and save, and any unknown operation, need an input whose mode matches and whose
        // boundary validates.
        TransitSimulationSetup.CheckInput(project, input, mode);
        if (operation == "start")
        {
            // A run may start only from a saved, named, current, undeleted study under the
            // simulation folder whose digest still matches what the client selected.
            TransitSimulationSetup.CheckHash(inputFile, args);
            if (RequiresCompactSave_GPT(input) ||
                Stale(project, input) || input["provenance"]?["studioDeleted"]?.GetValue<bool>() == true ||
                string.IsNullOrWhiteSpace(input["provenance"]?["studyName"]?.ToString()) ||
                !inputRelative.Replace(Path.DirectorySeparatorChar, '/').StartsWith("scenarios/transit-simulation/", StringComparison.Ordinal))
                throw new InvalidOperationException("Save the simulation before running.");
            var select = new JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = inputRelative,
                ["expectedInputSha256"] = args["expectedInputSha256"]!.DeepClone() };
            // The service prepares the input first and reports its own digest, which must still
            // equal the caller's expected digest before the run starts.
            if ((await TransitSimulationService_GPT.Call_GPT(path, "prepare", select)).GetProperty("inputSha256").GetString() != args["expectedInputSha256"]!.ToString())
                throw new InvalidOperationException("Simulation input changed. Select it again before saving or running.");
            return JsonNode.Parse((await TransitSimulationService_GPT.Call_GPT(path, "start", select)).GetRawText())!.AsObject();
        }
        // Anything else is rejected here, after the input has already been loaded and validated.
        if (operation != "save") throw new InvalidDataException("Unsupported transit operation.");

        // The input was read before waiting for the gate, so the digest is checked again inside
        // it; a save that completed meanwhile changes the bytes and fails this check.
        await Gate.WaitAsync();
        try
        {
            TransitSimulationSetup.CheckHash(inputFile, args);
            var settings = args["settings"]!.AsObject();
            // The method falls back from the form setting to the stored method and then to
            // "standard".
            var frequencyMethod = settings["frequencyMethod"]?.ToString() ?? input["assignmentMethod"]?.ToString() ?? "standard";
            if (mode == "frequency" && frequencyMethod is not ("standard" or "frequency-hyperpath" or "luce" or "gradient_projection" or "simple-deterministic" or "rigid_capacity"))
                throw new InvalidDataException("Check the simulation parameters.");
            var simpleAssignment = mode == "schedule"
                ? settings["scheduleMethod"]?.ToString() == "simple-deterministic"
                : frequencyMethod == "simple-deterministic";
            // The forced single iteration is written into the caller's settings object, which the
            // legacy save below receives through args.
            if (mode == "schedule" && simpleAssignment) settings["maximumIterations"] = 1;
            if (mode == "schedule" && settings["scheduleMethod"]?.ToString() is not ("luce" or "split-gp" or "simple-deterministic")) throw new InvalidDataException("Check the simulation parameters.");
            if (mode == "schedule")
            {
                // Missing walking limits are filled from the stored values, in minutes, so
                // validation passes and the rewrite below keeps them unchanged.
                settings["accessEgressWalkingMinutes"] ??= (input["walkingLimits"]?["accessEgressSeconds"]?.GetValue<int>() ?? 900) / 60d;
                settings["transferWalkingMinutes"] ??= (input["walkingLimits"]?["transferSeconds"]?.GetValue<int>() ?? 300) / 60d;
                Number(settings, "accessEgressWalkingMinutes", 0, 24 * 60);
                Number(settings, "transferWalkingMinutes", 0, 24 * 60);
                // terminalWalkSeconds is optional; when sent it must lie between 0.001 seconds and
                // seven days.
                if (settings["terminalWalkSeconds"] is not null) Number(settings, "terminalWalkSeconds", 0.001, 86_400 * 7);
            }
            if (input["model"] != null && mode == "frequency")
            {
                Number(settings, "crowdingAlpha", 0, 1000);
                Number(settings, "crowdingBeta", 0.01, 20);
            }
            // The returned path is discarded; the call is made before any file is written.
            TransitSimulationSetup.FileIn(path, "scenarios/transit-simulation");
            // By default the legacy save receives the caller's arguments and supply baselines come
            // from the loaded input; a period rebuild below replaces both.
            var gateway = args;
            JsonObject side = input;
            // A rebuild happens only when both times are non-empty and either differs from the
            // stored clock text, so "7:30" against a stored "07:30" counts as a change.
            if (mode == "frequency" && settings["periodStart"]?.ToString() is { Length: > 0 } newStart &&
                settings["periodEnd"]?.ToString() is { Length: > 0 } newEnd &&
                (newStart != TransitSimulationSetup.PeriodClock(input, "periodStart") ||
                    newEnd != TransitSimulationSetup.PeriodClock(input, "periodEnd")))
            {
                if (!TransitSimulationSetup.CanRebuildPeriod(input))
                    throw new InvalidDataException("The prepared frequency scenario has a fixed service period.");
                // The new period is prepared into a fresh GUID folder with the project's
                // assignment configuration; the caller cannot cancel this step.
                var period = BrasaRix.AssignmentContract_GPT.StaticAssignmentPeriod.FromClock(newStart, newEnd);
                var directory = TransitSimulationSetup.FileIn(path, "reports/transit-preparation/" + Guid.NewGuid().ToString("N"));
                var configuration = AutomaticModelConfiguration.ReadAssignmentSettings(path);
                var prepared = await Task.Run(() => AutomaticTransitBootstrap.PrepareAsync(project,
                    configuration, directory, CancellationToken.None, period));
                // The copied arguments point the legacy save at the rebuilt input, and its
                // document becomes the source of supply baselines.
                gateway = args.DeepClone().AsObject(); gateway["inputPath"] = prepared.Path;
                side = TransitSimulationSetup.Read(path, prepared.Path);
            }
            // The legacy save writes a new input file and returns its relative path; that file is
            // read back and adjusted below.
            var output = await SimulationStudies.TransitLegacyAsync(path, gateway);
            var relative = output["inputPath"].ToString();
            var value = TransitSimulationSetup.Read(path, relative);
            // When the loaded schedule input was stale for this project, its stop-anchor marker is
            // dropped before pedestrian preparation runs further down.
            if (mode == "schedule" && Stale(project, input)) value["provenance"].AsObject().Remove("pedestrianStopAnchors");
            // Stamping the current project id and revision makes Stale false for this revision,
            // and removing studioDeleted means saving restores a soft-deleted study.
            value["provenance"]["studioProjectId"] = (string?)project.ProjectId;
            value["provenance"]["studioRevision"] = project.Revision;
            value["provenance"].AsObject().Remove("studioDeleted");
            if (mode == "schedule")
            {
                // The simple method is stored as assignmentMethod with the schedule method and
                // policy continuation removed; other methods store scheduleMethod, and "luce" also
                // drops policyContinuation while "split-gp" keeps it.
                value["provenance"]["scheduleMethodSelected"] = settings["scheduleMethod"]!.DeepClone();
                if (simpleAssignment)
                { value["assignmentMethod"] = "simple-deterministic"; value.Remove("scheduleMethod"); value.Remove("policyContinuation"); }
                else
                {
                    value.Remove("assignmentMethod");
                    value["scheduleMethod"] = settings["scheduleMethod"]!.DeepClone();
                    if (settings["scheduleMethod"]?.ToString() == "luce") value.Remove("policyContinuation");
                }
                value["model"]["terminalWalkSeconds"] = settings["terminalWalkSeconds"]?.DeepClone();
                // Minutes are turned back into whole seconds by rounding: 12.5 minutes gives 750
                // and 0.01 minutes gives 1.
                value["walkingLimits"] = new JsonObject
                {
                    ["accessEgressSeconds"] = (int)Math.Round(Number(settings, "accessEgressWalkingMinutes", 0, 24 * 60) * 60),
                    ["transferSeconds"] = (int)Math.Round(Number(settings, "transferWalkingMinutes", 0, 24 * 60) * 60)
                };
                await TransitPedestrianPreparation_GPT.Prepare_GPT(project, value);
            }
            else
            {
                // "standard" and "frequency-hyperpath" are stored by removing assignmentMethod.
                if (frequencyMethod is "simple-deterministic" or "rigid_capacity" or "luce" or "gradient_projection")
                    value["assignmentMethod"] = frequencyMethod;
                else value.Remove("assignmentMethod");
                if (value["model"] != null)
                {
                    value["model"]["crowdingAlpha"] = settings["crowdingAlpha"]!.DeepClone();
                    value["model"]["crowdingBeta"] = settings["crowdingBeta"]!.DeepClone();
                }
                // A demand law is stored only for rigid_capacity with a non-fixed demand mode;
                // every other combination removes any existing law.
                if (frequencyMethod == "rigid_capacity" && settings["demandMode"]?.ToString() is "linear" or "constant" or "isoelastic" or "logit")
                {
                    // The variable named constant is true for isoelastic and logit. Those laws get
                    // a fixed zero-demand cost of 3600 and a full-demand cost of 0, ignoring the
                    // form's cost fields.
                    var constant = settings["demandMode"]!.ToString() is "isoelastic" or "logit";
                    var transition = settings["demandMode"].ToString() == "logit";
                    // For "constant" both costs equal zeroDemandCost, so 1800 gives a law of 1800
                    // and 1800. For linear, fullDemandCost must lie between 0 and the zero cost,
                    // so 4000 against 3600 is rejected.
                    var zero = constant ? 3600 : Number(settings, "zeroDemandCost", .001, 86_400 * 7);
                    // Elasticity is read only for isoelastic, in 0.1 to 2, and the three
                    // transition values only for logit; other modes get 1, 3, 3 and 5.
                    var demand = new ImplicitAssignment_GPT.ElasticDemandLaw_GPT(
                        settings["demandMode"].ToString() == "constant" ? zero :
                        constant ? 0 : Number(settings, "fullDemandCost", 0, zero),
                        zero)
                    { Function = settings["demandMode"].ToString(),
                      Elasticity = settings["demandMode"].ToString() == "isoelastic"
                        ? Number(settings, "elasticity", .1, 2) : 1,
                      TransitionCostRatio = transition ? Number(settings, "transitionCostRatio", 1, 10) : 3,
                      CostSensitivity = transition ? Number(settings, "costSensitivity", .1, 50) : 3,
                      CutoffCostRatio = transition ? Number(settings, "cutoffCostRatio", 1.1, 100) : 5,
                      ReferenceCostSeconds = 0 };
                    // The law validates itself and is then serialized with web defaults, which use
                    // camelCase property names.
                    demand.Validate_GPT();
                    value["controls"]!["demandLaw"] = JsonSerializer.SerializeToNode(demand, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                }
                else value["controls"]!.AsObject().Remove("demandLaw");
            }
            // Supply overrides run after method stamping, taking baselines from the loaded or
            // rebuilt document.
            if (mode == "frequency") ApplyFrequencySupply(value, side, settings);
            // Runs on both modes after all edits and just before the value is written.
            TransitInfrastructureProjection.FreezeNative(project, value);
            // Unless createNew is set, saving an existing GUID-named study under the simulation
            // folder updates that study instead of keeping a new file.
            if (args["createNew"]?.GetValue<bool>() != true && inputRelative.Replace('\\', '/').StartsWith("scenarios/transit-simulation/", StringComparison.Ordinal) &&
                Guid.TryParseExact(Path.GetFileNameWithoutExtension(inputFile), "N", out _))
            {
                // An unnamed study is not overwritten: the adjusted value goes to the new file the
                // legacy save created, leaving the old file unchanged.
                if (string.IsNullOrWhiteSpace(input["provenance"]?["studyName"]?.ToString()))
                    TransitSimulationSetup.Write(FileIn(path, relative), value);
                else
                {
                    // A named study keeps its path. The digest is checked once more before
                    // overwriting, its source path and source digest are carried over or cleared,
                    // the new file is deleted and the response names the original path.
                    TransitSimulationSetup.CheckHash(inputFile, args);
                    foreach (var key in new[] { "sourceInputPath", "sourceInputSha256" })
                    {
                        var copied = input["provenance"]?[key];
                        if (copied != null) value["provenance"][key] = copied.DeepClone();
                        else value["provenance"].AsObject().Remove(key);
                    }
                    // Any difference at all, including new project stamps, invalidates PDF reports
                    // for this input.
                    if (!JsonNode.DeepEquals(input, value))
                        ProjectPdfReports.Invalidate(path, project.ProjectId, mode, inputPath: inputRelative, reason: "parameters-changed");
                    TransitSimulationSetup.Write(inputFile, value);
                    System.IO.File.Delete(FileIn(path, relative));
                    relative = inputRelative;
                    output["inputPath"] = inputRelative;
                }
            }
            else TransitSimulationSetup.Write(FileIn(path, relative), value);
            // The returned digest is of the file actually kept, so the client can echo it on its
            // next save or start.
            output["inputSha256"] = Digest(FileIn(path, relative));
            return output;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The recorded digest is compared ignoring case, while a caller's expected digest, checked
    /// only when sent, must match exactly; a missing recorded digest always fails.
    /// </summary>
    private static void RequireResultInput(string hash, string? saved, JsonObject args)
    {
        if (!string.Equals(saved, hash, StringComparison.OrdinalIgnoreCase) ||
            (args["expectedInputSha256"] is JsonNode expected && expected.ToString() != hash))
            throw new InvalidDataException("The selected result belongs to another simulation input.");
    }

    /// <summary>
    /// Loads a run's manifest, frozen input and report, requires both the manifest's and the
    /// report's digests to match the frozen input, and requires the run's mode to match the
    /// request. Staleness combines the manifest's project identity with the frozen input's own
    /// markers. The full report is returned as payload for callers to render, export or map.
    /// </summary>
    private static async Task<JsonObject> ResultAsync(string path, BrasaRixProjectIdentity project, JsonObject args)
    {
        var id = args["runId"]!.ToString();
        var folder = RunFolder(path, id);
        await TransitSimulationService_GPT.ReportPath_GPT(path, id);
        var manifest = Read(path, Path.Combine(folder, "manifest.json"));
        var frozen = View(path, Path.Combine(folder, "input.json"));
        var report = View(path, Path.Combine(folder, "result.json"));
        var hash = Digest(Path.Combine(folder, "input.json"));
        RequireResultInput(hash, manifest["inputSha256"]?.ToString(), args);
        RequireResultInput(hash, report["inputSha256"]?.ToString(), args);
        if (Mode(frozen) != args["mode"]?.ToString())
            throw new InvalidDataException("Choose an input for this assignment method.");
        // Platform waiting and line presentation exist only for schedule runs; waiting KPIs are
        // added for both modes.
        if (Mode(frozen) == "schedule")
        {
            report["platformWaiting"] = await TransitPlatformWaiting_GPT.Read_GPT(Path.Combine(project.ProjectDirectory, folder), report);
            report["linePresentation"] = TransitLinePresentation_GPT.Project_GPT(project, frozen);
        }
        TransitKpiProjection_GPT.AddWaiting_GPT(report);
        var stale = manifest["projectId"]!.ToString() != project.ProjectId ||
            manifest["sourceRevision"]!.GetValue<long>() != project.Revision ||
            Stale(project, frozen);
        var totals = report["result"]!;
        return new JsonObject
        {
            ["runId"] = id,
            ["inputPath"] = Path.GetRelativePath(project.ProjectDirectory, Path.Combine(folder, "input.json")),
            ["inputSha256"] = hash,
            ["stale"] = stale,
            ["completeSkims"] = report["schema"]?.ToString() == "brasarix-transit-result-gpt-v2",
            ["skimRows"] = report["details"]?["weightedCohorts"]?.DeepClone(),
            ["summary"] = new JsonObject
            {
                ["requested"] = totals["requested"]!.DeepClone(),
                ["served"] = totals["served"]!.DeepClone(),
                ["unserved"] = totals["unserved"]!.DeepClone(),
                ["converged"] = totals["converged"]!.DeepClone(),
                ["units"] = Mode(frozen) == "frequency" ? "passengers/hour" : "passengers",
                ["method"] = report["assignmentMethod"]?.DeepClone()
            },
            ["payload"] = report
        };
    }

    /// <summary>
    /// Without a run id this returns input geometry only, and checks the digest only when both an
    /// input path and an expected digest are sent. With a run id the result must not be stale, and
    /// each run_flow reference becomes one line between consecutive stops of its pattern or run.
    /// Stop ids must be unique, because ToDictionary throws on duplicate keys.
    /// </summary>
    internal static async Task<JsonObject> MapAsync(string path, JsonObject args)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        SimulationStudies.Check(project, args);
        if (args["runId"] == null)
        {
            var selectedInput = args["inputPath"];
            if (selectedInput != null && selectedInput.ToString().Length > 0 && args["expectedInputSha256"] != null)
                CheckHash(FileIn(path, selectedInput.ToString()), args);
            var preview = await SimulationStudies.TransitMapLegacyAsync(path, args, true);
            preview["hasResults"] = false;
            return preview;
        }
        var result = await ResultAsync(path, project, args);
        if (result["stale"]!.GetValue<bool>())
            throw new InvalidOperationException("Source changed: save a new simulation.");
        var report = result["payload"]!.AsObject();
        var inputRelative = result["inputPath"]!.ToString();
        var frozen = TransitSimulationService_GPT.ReadMapInput_GPT(FileIn(path, inputRelative));
        var geometryArgs = args.DeepClone().AsObject();
        geometryArgs["inputPath"] = inputRelative;
        var geometry = await SimulationStudies.TransitMapLegacyAsync(path, geometryArgs, false);
        var coordinates = geometry["stops"]!.AsArray().ToDictionary(
            stop => stop!["properties"]!["id"]!.ToString(),
            stop => stop!["geometry"]!["coordinates"]);
        var sequences = new Dictionary<string, string[]>();
        var model = frozen["model"];
        // Stop sequences come from patterns, then run calls, then the native design plan; a later
        // source overwrites an earlier one with the same id.
        foreach (var pattern in model?["patterns"]?.AsArray() ?? new JsonArray())
            sequences[pattern!["id"]!.ToString()] = pattern["stops"]!.AsArray().Select(stop => stop!.ToString()).ToArray();
        foreach (var run in model?["runs"]?.AsArray() ?? new JsonArray())
            sequences[run!["id"]!.ToString()] = run["calls"]!.AsArray().Select(call => call!["stop"]!.ToString()).ToArray();
        var native = frozen["nativeSource"];
        if (native != null)
        {
            // The design version is read-only and must match the project and current revision; no
            // row means the source has changed since the run.
            using var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$project AND source_revision=$revision";
            command.Parameters.AddWithValue("$id", native["versionId"]!.ToString());
            command.Parameters.AddWithValue("$project", project.ProjectId);
            command.Parameters.AddWithValue("$revision", project.Revision);
            var document = command.ExecuteScalar() as string ?? throw new InvalidOperationException("Source changed: save a new simulation.");
            foreach (var pattern in JsonNode.Parse(document)!["plan"]!["patterns"]!.AsArray())
                sequences[pattern!["id"]!.ToString()] = pattern["stopIds"]!.AsArray().Select(stop => stop!.ToString()).ToArray();
        }
        var lines = new JsonArray();
        var skipped = 0;
        var total = 0;
        // The occurrence is a 1-based index of the arriving stop: with stops A, B, C, occurrence 2
        // gives B to C, while 0 or 3 is skipped. Unknown sequences or stops, and anything past
        // 50000 lines, count as skipped, and total counts every run_flow reference.
        foreach (var reference in report["result"]!["references"]!.AsArray())
        {
            if (reference!["measure"]!.ToString() != "run_flow") continue;
            total++;
            var runId = reference["run"]!.ToString();
            var occurrence = reference["stop"]!.GetValue<int>();
            var arc = reference["arc"]!.GetValue<int>();
            if (!sequences.TryGetValue(runId, out var stops) || occurrence < 1 || occurrence >= stops.Length ||
                !coordinates.TryGetValue(stops[occurrence - 1], out var fromPoint) ||
                !coordinates.TryGetValue(stops[occurrence], out var toPoint) ||
                lines.Count >= 50000)
            {
                skipped++;
                continue;
            }
            // The arc range is checked only for drawn segments, so a skipped reference with a bad
            // arc does not throw; a drawn one must index linkFlows and carry a finite,
            // non-negative value.
            var flows = report["result"]!["linkFlows"]!.AsArray();
            if (arc < 0 || arc >= flows.Count)
                throw new InvalidDataException("The selected result belongs to another simulation input.");
            var passengers = flows[arc]!.GetValue<double>();
            if (!double.IsFinite(passengers) || passengers < 0d)
                throw new InvalidDataException("The simulation returned no usable results.");
            lines.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JsonObject
                {
                    ["type"] = "LineString",
                    ["coordinates"] = new JsonArray(fromPoint!.DeepClone(), toPoint!.DeepClone())
                },
                ["properties"] = new JsonObject
                {
                    ["id"] = runId + ":" + occurrence,
                    ["name"] = runId,
                    ["run"] = runId,
                    ["occurrence"] = occurrence,
                    ["fromStop"] = stops[occurrence - 1],
                    ["toStop"] = stops[occurrence],
                    ["passengers"] = passengers,
                    ["units"] = result["summary"]!["units"]!.DeepClone(),
                    ["arc"] = arc
                }
            });
        }
        // skippedSegments and totalSegments let the client report how many flows could not be
        // drawn.
        geometry["lines"] = lines;
        geometry["stopConnections"] = true;
        geometry["hasResults"] = true;
        geometry["runId"] = args["runId"]!.DeepClone();
        geometry["inputSha256"] = result["inputSha256"]!.DeepClone();
        geometry["summary"] = result["summary"]!.DeepClone();
        geometry["skippedSegments"] = skipped;
        geometry["totalSegments"] = total;
        // Schedule maps are projected onto infrastructure first; when projection fails for a GTFS
        // input the geometry is marked unresolved, and pedestrian lines appear only when the
        // report has pedestrian flows and the input has a walking source.
        if (Mode(frozen) == "schedule")
        {
            await TransitInfrastructureProjection.EnsureForDisplayAsync(project, frozen, args["runId"]!.ToString());
            if (!TransitInfrastructureProjection.Project(geometry, frozen, true) &&
                frozen["provenance"]?["kind"]?.ToString() == "gtfs")
                TransitInfrastructureProjection.MarkUnresolved(geometry);
            if (report["pedestrianFlows"] is JsonArray && frozen["walkingSource"] != null)
                geometry["pedestrianLines"] = TransitPedestrianProjection_GPT.Project_GPT(project, frozen, report);
        }
        return geometry;
    }
}

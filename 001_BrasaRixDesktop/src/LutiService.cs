/*
 * Routes LUTI commands for one project to model preparation, ISTAT source reads, scenario runs,
 * job polling and reading of saved runs. Every command first inspects the project at projectPath.
 * Preparation and runs start background tasks and record them in a process-wide job table keyed by
 * a random id, which luti_job and luti_cancel later look up. A finished run is written to the
 * ms_luti_runs table only if the project revision still matches at commit time. luti_catalog and
 * luti_result read that table back, and luti_result narrows a run to one year and one zone.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class LutiService
{
    /// <summary>
    /// The nine command names DispatchAsync answers; a name that matches none of its branches falls
    /// through to the final database section and ends in an exception.
    /// </summary>
    internal static bool Handles(string command) => command is "luti_prepare" or "luti_catalog" or "luti_project_source" or "luti_istat_source" or "luti_acquire_istat" or "luti_start" or "luti_job" or "luti_cancel" or "luti_result";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and Disallow makes
    /// deserialization throw on any property the target type does not declare, so scenario,
    /// coupling and calendar inputs with extra fields are rejected.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    internal static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value, JsonOptions);
    /// <summary>
    /// Progress of one background preparation or run, written by the worker task and read by
    /// luti_job and luti_cancel; State goes from "running" to exactly one of "completed",
    /// "cancelled" or "failed", and Kind stays "run" unless preparation sets it.
    /// </summary>
    private sealed class Job
    {
        internal required string ProjectPath, ProjectId;
        internal required long Revision;
        internal CancellationTokenSource Cancellation = new();
        internal volatile string State = "running";
        internal volatile int Year;
        internal string? Error, RunId, SourcePath, Kind = "run";
    }
    /// <summary>
    /// Job ids are 32-character hex GUIDs; every lookup also compares the job's project id and
    /// path, so an id alone does not expose another project's job.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// The branches are checked in order and return early; anything not handled before the
    /// connection is opened must be luti_catalog or luti_result, otherwise it throws "No saved LUTI
    /// result is available."
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(string command, JsonElement args, string? sharedRoot = null)
    {
        var project = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        // Only the commands that start work or read sources require expectedProjectId and
        // expectedRevision; polling, cancel, catalog and result skip the check.
        if (command is "luti_prepare" or "luti_start" or "luti_project_source" or "luti_istat_source" or "luti_acquire_istat") Check(project, args);
        if (command == "luti_prepare")
        {
            var options = await LutiPreparation.OptionsAsync(project.ProjectDirectory, MatrixNativeCommands.Required(args, "optionsPath"));
            // An explicit sharedRoot takes precedence; IntegrationAsync never passes one, so
            // console requests always locate the root from the BRASARIX_LUTI_SHARED_ROOT variable.
            var root = sharedRoot ?? EvteRiaRootLocator.Find(Environment.GetEnvironmentVariable("BRASARIX_LUTI_SHARED_ROOT"));
            var job = new Job { ProjectId = project.ProjectId, ProjectPath = project.ProjectDirectory, Revision = project.Revision, Kind = "preparation" };
            var id = Guid.NewGuid().ToString("N"); Jobs[id] = job;
            StudioActivityStatus.Report($"luti:{id}", "Preparazione modello LUTI", "Lettura delle zone e della rete");
            // The task catches every exception itself, so nothing escapes the discarded Task;
            // SourcePath is assigned before State becomes "completed", so a poll that sees
            // completed also gets the path.
            _ = Task.Run(async () => { try { job.SourcePath = await LutiPreparation.RunAsync(project, options, root, job.Cancellation.Token); job.State = "completed"; StudioActivityStatus.Finish($"luti:{id}", "Completata"); } catch (OperationCanceledException) { job.State = "cancelled"; StudioActivityStatus.Finish($"luti:{id}", "Annullata"); } catch (Exception ex) { job.Error = ex.Message; job.State = "failed"; StudioActivityStatus.Finish($"luti:{id}", ex.Message, true); } });
            // Returns at once while preparation continues; the caller polls luti_job with the
            // returned jobId.
            return Json(new { ok = true, jobId = id, state = "running", kind = job.Kind, synthetic = false });
        }
        if (command is "luti_istat_source" or "luti_acquire_istat")
        {
            // region must be present and an integer, otherwise GetProperty or GetInt32 throws.
            var source = await LutiIstatSource.ReadAsync(project.ProjectDirectory, args.GetProperty("region").GetInt32());
            if (args.TryGetProperty("includeEmployment", out var wantEmployment) && wantEmployment.GetBoolean())
            {
                // The source is copied into a mutable JSON object only so the employment part can
                // be added beside it.
                var merged = JsonNode.Parse(source.GetRawText())!.AsObject();
                merged["employment"] = await LutiIstatEmploymentSource.ReadAsync(project.ProjectDirectory, args.GetProperty("region").GetInt32());
                // Acquisition drops the employment shape archive and activity tables, while
                // luti_istat_source keeps them.
                if (command == "luti_acquire_istat") { merged["employment"]!.AsObject().Remove("shapeZip"); merged["employment"]!.AsObject().Remove("activityTables"); }
                source = JsonSerializer.SerializeToElement(merged, JsonOptions);
            }
            // luti_istat_source returns everything; acquisition also drops the top-level shapeZip,
            // cloning each remaining value so it is independent of the source document.
            return command == "luti_istat_source" ? source : Json(source.EnumerateObject().Where(p => p.Name != "shapeZip").ToDictionary(p => p.Name, p => p.Value.Clone()));
        }
        if (command is "luti_job" or "luti_cancel")
        {
            // All three checks must pass; the path comparison ignores case, so the same folder
            // written with different capitals still matches.
            if (!Jobs.TryGetValue(MatrixNativeCommands.Required(args, "jobId"), out var job) || job.ProjectId != project.ProjectId || !string.Equals(job.ProjectPath, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This LUTI job is not in the selected project.");
            // Cancel only signals the token; the worker sets "cancelled" when it observes it, so
            // this response can still report "running".
            if (command == "luti_cancel" && job.State == "running") job.Cancellation.Cancel();
            return Json(new { ok = true, state = job.State, year = job.Year, error = job.Error, runId = job.RunId, kind = job.Kind, sourcePath = job.SourcePath, completed = job.State == "completed", revision = job.Revision });
        }
        if (command == "luti_project_source")
        {
            var source = await BrasaRixProjectStore.ReadLutiSourceAsync(project.ProjectDirectory, project.Revision);
            // The allocation data is attached to the revision-specific source before it is
            // returned.
            source = await LutiAllocationSource.AttachAsync(project.ProjectDirectory, source);
            return Json(new { ok = true, projectId = project.ProjectId, revision = project.Revision, source = source });
        }
        if (command == "luti_start")
        {
            JsonElement input; JsonElement provenance;
            if (args.TryGetProperty("sourcePath", out var sourcePath))
            {
                // The path is resolved relative to the project folder, with any ".." segments
                // collapsed before the containment check.
                var sourceFile = Path.GetFullPath(Path.Combine(project.ProjectDirectory, sourcePath.GetString()!));
                // The prefix includes a trailing separator so a sibling folder such as "proj2"
                // does not pass for "proj"; the size limit is 256 × 1024 × 1024 = 268,435,456
                // bytes.
                if (!sourceFile.StartsWith(project.ProjectDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || new FileInfo(sourceFile).Length > 256 * 1024 * 1024) throw new InvalidDataException("Choose a scenario file inside this project, at most 256 MB.");
                // Walks from the file up through each parent until the project folder itself,
                // rejecting the input if any step is a reparse point.
                for (var item = sourceFile; !string.Equals(item, project.ProjectDirectory, StringComparison.OrdinalIgnoreCase); item = Path.GetDirectoryName(item)!)
                if ((File.GetAttributes(item) & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Scenario input cannot pass through a symbolic link.");
                using var loaded = JsonDocument.Parse(await File.ReadAllTextAsync(sourceFile));
                input = loaded.RootElement.Clone();
            }
            else input = args.GetProperty("scenario").Clone();
            // Provenance comes from the arguments first, then from the loaded input, and otherwise
            // is marked as an uncalibrated user scenario.
            provenance = args.TryGetProperty("provenance", out var supplied) ? supplied.Clone() : input.TryGetProperty("provenance", out supplied) ? supplied.Clone() : Json(new { kind = "user supplied scenario", calibrated = false });
            // Coupling follows the same precedence; default leaves an Undefined element, which the
            // next line treats like null.
            var coupling = args.TryGetProperty("coupling", out var couplingValue) ? couplingValue : input.TryGetProperty("coupling", out couplingValue) ? couplingValue : default;
            var rawCoupling = coupling.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonSerializer.Deserialize<LandUseTransport.RoadFeedback_GPT.RoadCoupling_GPT>(coupling.GetRawText(), JsonOptions);
            var calendarValue = args.TryGetProperty("annualCalendar", out var annualCalendarValue) ? annualCalendarValue : input.TryGetProperty("annualCalendar", out annualCalendarValue) ? annualCalendarValue : default;
            var rawCalendar = calendarValue.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonSerializer.Deserialize<LandUseTransport.RoadFeedback_GPT.YearCalendar_GPT>(calendarValue.GetRawText(), JsonOptions);
            // A wrapper with a nested "scenario" is unwrapped only after provenance, coupling and
            // calendar were read from it, and the unwrapped text is what is later stored and
            // hashed.
            if (input.TryGetProperty("scenario", out var nested)) input = nested.Clone();
            // A literal JSON null deserializes to null and is turned into the missing-scenario
            // error.
            var rawScenario = JsonSerializer.Deserialize<LandUseTransport_GPT.Scenario_GPT>(input, JsonOptions) ?? throw new InvalidDataException("A LUTI scenario is required.");
            LandUseTransport_GPT.FixedUseModel_GPT.Validate_GPT(rawScenario);
            if (rawCoupling is not null) LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.Validate_GPT(rawScenario, rawCoupling);
            if (rawCalendar is not null)
            {
                // A year-by-year calendar is only accepted together with a road coupling.
                if (rawCoupling is null) throw new InvalidDataException("The annual calendar requires static road equilibrium.");
                LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.ValidateCalendar_GPT(rawScenario, rawCoupling, rawCalendar);
            }
            ValidateAxes(project, rawScenario);
            // Each provenance tie is enforced only when present: projectId must equal the current
            // project and sourceRevision the current revision.
            if ((provenance.TryGetProperty("projectId", out var sourceProject) && sourceProject.GetString() != project.ProjectId) || (provenance.TryGetProperty("sourceRevision", out var sourceRevision) && sourceRevision.GetInt64() != project.Revision)) throw new InvalidDataException("The prepared scenario refers to a different project or revision; prepare it again.");
            // Year starts at the base year, so a poll before the first progress callback reports
            // the base year.
            var job = new Job { ProjectId = project.ProjectId, ProjectPath = project.ProjectDirectory, Revision = project.Revision, Year = rawScenario.BaseYear };
            var id = Guid.NewGuid().ToString("N"); Jobs[id] = job;
            StudioActivityStatus.Report($"luti:{id}", "Simulazione LUTI", "Avvio dell’evoluzione annuale");
            // Run handles its own exceptions and records the outcome on the job.
            _ = Task.Run(() => Run(id, project, job, rawScenario, input, provenance, rawCoupling, rawCalendar));
            return Json(new { ok = true, jobId = id, state = "running", synthetic = false });
        }
        // The runs table exists only after a first run has been published, so its presence is
        // checked before querying it.
        using var conn = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly); conn.Open();
        using var exists = conn.CreateCommand(); exists.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_luti_runs'";
        var hasRuns = exists.ExecuteScalar() is not null;
        if (command == "luti_catalog")
        {
            var runs = new List<object?>();
            if (hasRuns)
            {
                // created_utc is written in round-trip "O" format in UTC, so sorting the text
                // descending lists the newest runs first.
                using var cmd = conn.CreateCommand(); cmd.CommandText = "SELECT run_id,name,source_revision,created_utc,base_year,years,zone_count FROM ms_luti_runs WHERE project_id=$p ORDER BY created_utc DESC";
                // stale marks runs computed from a revision other than the project's current one.
                cmd.Parameters.AddWithValue("$p", project.ProjectId); using var r = cmd.ExecuteReader();
                while (r.Read()) runs.Add(new { runId = r.GetString(0), name = r.GetString(1), sourceRevision = r.GetInt64(2), createdUtc = r.GetString(3), baseYear = r.GetInt32(4), years = r.GetInt32(5), zoneCount = r.GetInt32(6), stale = r.GetInt64(2) != project.Revision });
            }
            return Json(new { ok = true, projectId = project.ProjectId, revision = project.Revision, projectName = project.Name, runs });
        }
        // Reached by luti_result, or by any command no earlier branch handled.
        if (command != "luti_result" || !hasRuns) throw new InvalidDataException("No saved LUTI result is available.");
        using var rcmd = conn.CreateCommand(); rcmd.CommandText = "SELECT scenario_json,result_json,source_revision,provenance_json,input_sha256 FROM ms_luti_runs WHERE project_id=$p AND run_id=$r";
        rcmd.Parameters.AddWithValue("$p", project.ProjectId); rcmd.Parameters.AddWithValue("$r", MatrixNativeCommands.Required(args, "runId"));
        using var rr = rcmd.ExecuteReader(); if (!rr.Read()) throw new InvalidDataException("Unknown LUTI run.");
        var scenario = JsonSerializer.Deserialize<LandUseTransport_GPT.Scenario_GPT>(rr.GetString(0), JsonOptions)!;
        var result = JsonSerializer.Deserialize<LandUseTransport_GPT.Result_GPT>(rr.GetString(1), JsonOptions)!;
        // Without a year the base year is used; a year not in the run, or present more than once,
        // throws.
        var requestedYear = args.TryGetProperty("year", out var yearArg) ? yearArg.GetInt32() : scenario.BaseYear;
        var yearResult = result.Years.SingleOrDefault(y => y.Year == requestedYear) ?? throw new InvalidDataException("Year is outside this run.");
        // Without zoneId the first scenario zone is chosen; z is then the index into every
        // per-zone array of the run.
        var selected = args.TryGetProperty("zoneId", out var sel) ? sel.GetString()! : scenario.Zones[0].Id;
        var z = Array.FindIndex(scenario.Zones, x => x.Id == selected); if (z < 0) throw new InvalidDataException("Unknown zone.");
        var provenanceObject = JsonNode.Parse(rr.GetString(3))!.AsObject();
        // annualTraffic exists only for coupled runs; for a fixed run trafficYears is null, so
        // traffic and each trend network value are null.
        var trafficYears = provenanceObject["annualTraffic"]?.AsArray().ToDictionary(t => t!["year"]!.GetValue<int>(), t => t);
        // The entry is cloned so removing arc fields does not alter the dictionary entries the
        // trend below still reads.
        var traffic = trafficYears?.GetValueOrDefault(requestedYear)?.DeepClone();
        // Per-arc arrays are returned only when includeArcFlows is true.
        if (traffic is JsonObject trafficObject && (!args.TryGetProperty("includeArcFlows", out var includeArcs) || !includeArcs.GetBoolean()))
        {
            foreach (var arcField in new[] { "arcIds", "arcVehiclesPerHour", "arcMinutes" }) trafficObject.Remove(arcField);
        }
        // The bulky per-year traffic and the coupling input are left out of the provenance
        // returned to the caller.
        provenanceObject.Remove("annualTraffic"); provenanceObject.Remove("roadCoupling");
        // Only the calendar audit entry for the requested year is returned, as trafficYear.
        var calendarAudit = provenanceObject["annualCalendarAudit"]?.AsArray().SingleOrDefault(t => t!["year"]!.GetValue<int>() == requestedYear)?.DeepClone();
        provenanceObject.Remove("annualCalendarAudit");
        // trend gives, for every simulated year, zone z's values in each market and, when traffic
        // exists, that zone's mean minutes and vehicle departures.
        return Json(new { ok = true, scenario = scenario.Name, baseYear = scenario.BaseYear, years = scenario.Years, zones = scenario.Zones,
            markets = scenario.Markets.Select(m => new { id = m.Id, unit = m.Unit, capacity = m.Capacity }), yearResult, trafficYear = calendarAudit, revision = rr.GetInt64(2),
            stale = rr.GetInt64(2) != project.Revision, provenance = provenanceObject, traffic, inputSha256 = rr.GetString(4), assumptions = result.Assumptions,
            trend = result.Years.Select(y => new { year = y.Year, network = trafficYears?.GetValueOrDefault(y.Year) is { } a ? new { meanMinutes = a!["zoneMeanMinutes"]![z]!.GetValue<double>(), vehicles = a!["zoneVehicleDepartures"]![z]!.GetValue<double>() } : null,
                markets = y.Markets.Select(m => new { id = m.Id, occupied = m.Occupied[z], vacant = m.Vacant[z], rentIndex = m.RentIndex[z], rent = m.MonthlyRentPerM2[z], sale = m.SalePricePerM2[z], access = m.Accessibility[z] }) })
        });
    }
    /// <summary>
    /// Reads one JSON request per line, with "command" and "arguments", and writes one JSON line
    /// per request; requests run one after another, and any exception becomes {ok:false,error}.
    /// </summary>
    internal static async Task IntegrationAsync()
    {
        while (await Console.In.ReadLineAsync() is { } line)
        {
            try { using var doc = JsonDocument.Parse(line); var result = await DispatchAsync(doc.RootElement.GetProperty("command").GetString()!, doc.RootElement.GetProperty("arguments")); Console.WriteLine(result.GetRawText()); }
            catch (Exception ex) { Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = ex.Message })); }
        }
    }
    /// <summary>
    /// Every scenario zone id must appear as an element_id in the project's zones table; project
    /// zones absent from the scenario are allowed.
    /// </summary>
    private static void ValidateAxes(BrasaRixProjectIdentity project, LandUseTransport_GPT.Scenario_GPT scenario)
    {
        using var conn = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly); conn.Open();
        using var cmd = conn.CreateCommand(); cmd.CommandText = "SELECT element_id FROM zones";
        using var reader = cmd.ExecuteReader();
        var ids = new HashSet<string>();
        while (reader.Read()) ids.Add(reader.GetString(0));
        if (scenario.Zones.Any(z => !ids.Contains(z.Id))) throw new InvalidDataException("Scenario zones must belong to the source project.");
    }
    /// <summary>
    /// Compares the caller's expected project id and revision with the project just inspected, so
    /// work based on an outdated view is refused.
    /// </summary>
    private static void Check(BrasaRixProjectIdentity project, JsonElement args)
    { if (MatrixNativeCommands.Required(args, "expectedProjectId") != project.ProjectId || args.GetProperty("expectedRevision").GetInt64() != project.Revision) throw new InvalidOperationException("The source project changed; refresh before preparing or running LUTI."); }

    /// <summary>
    /// Runs the model, then publishes result, input and provenance in one transaction. With no
    /// coupling the fixed-use model runs; with a coupling but no calendar the annual road model
    /// runs; with both the year-to-year model runs. Each progress callback updates job.Year.
    /// </summary>
    private static void Run(string id, BrasaRixProjectIdentity project, Job job, LandUseTransport_GPT.Scenario_GPT scenario, JsonElement input, JsonElement provenance, LandUseTransport.RoadFeedback_GPT.RoadCoupling_GPT? coupling, LandUseTransport.RoadFeedback_GPT.YearCalendar_GPT? calendar)
    {
        try
        {
            LandUseTransport_GPT.Result_GPT result; var provenanceObject = JsonNode.Parse(provenance.GetRawText())!.AsObject();
            // Keys this method writes are removed from the caller's provenance first, so stored
            // values come only from this run and a fixed run stores none of them.
            provenanceObject.Remove("annualTraffic"); provenanceObject.Remove("roadCoupling"); provenanceObject.Remove("roadFeedback"); provenanceObject.Remove("annualCalendar"); provenanceObject.Remove("annualCalendarAudit");
            if (coupling is null) result = LandUseTransport_GPT.FixedUseModel_GPT.Run_GPT(scenario, job.Cancellation.Token, year => { job.Year = year; StudioActivityStatus.Report($"luti:{id}", "Simulazione LUTI", "Calcolo dell’anno " + year); });
            else
            {
                var coupled = calendar is null ? LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.Run_GPT(scenario, coupling, job.Cancellation.Token, year => { job.Year = year; StudioActivityStatus.Report($"luti:{id}", "Simulazione LUTI", "Calcolo dell’anno " + year); }) : null;
                var annual = calendar is null ? null : LandUseTransport.RoadFeedback_GPT.AnnualRoadModel_GPT.RunYearToYear_GPT(scenario, coupling, calendar, job.Cancellation.Token, year => { job.Year = year; StudioActivityStatus.Report($"luti:{id}", "Simulazione LUTI", "Calcolo dell’anno " + year); });
                // Exactly one of annual and coupled is non-null here, chosen by whether a calendar
                // was given.
                result = annual?.Territorial ?? coupled!.Territorial;
                if (annual is not null) { provenanceObject["annualCalendar"] = JsonSerializer.SerializeToNode(calendar, JsonOptions); provenanceObject["annualCalendarAudit"] = JsonSerializer.SerializeToNode(annual.Calendar, JsonOptions); }
                provenanceObject["roadCoupling"] = JsonSerializer.SerializeToNode(coupling, JsonOptions);
                provenanceObject["annualTraffic"] = JsonSerializer.SerializeToNode(annual?.Traffic ?? coupled!.Traffic, JsonOptions);
                // Records the demand, solver and network years of the coupling, with fedBack set
                // to false.
                provenanceObject["roadFeedback"] = JsonSerializer.SerializeToNode(new { demand = coupling.Demand, solver = coupling.Solver, years = coupling.Networks.Select(n => n.Year), fedBack = false }, JsonOptions);
            }
            // scenario_json keeps the input text exactly as received, not a re-serialized copy.
            string scenarioRaw = input.GetRawText(), resultRaw = JsonSerializer.Serialize(result, JsonOptions), runId = Guid.NewGuid().ToString("N");
            // An uncoupled run hashes the raw input text, so a whitespace change alters the hash;
            // coupled runs hash the deserialized scenario serialized together with coupling and,
            // if present, the calendar.
            string keyMaterial = calendar is not null ? JsonSerializer.Serialize(new { scenario, couplingInput = coupling, annualCalendar = calendar }, JsonOptions) : coupling is null ? scenarioRaw : JsonSerializer.Serialize(new { scenario, couplingInput = coupling }, JsonOptions);
            // A cancellation requested during the model run stops here, before the database is
            // touched.
            job.Cancellation.Token.ThrowIfCancellationRequested();
            using var c = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite); c.Open();
            using var t = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = t;
            cmd.CommandText = "SELECT revision FROM project_state WHERE project_id=$p"; cmd.Parameters.AddWithValue("$p", project.ProjectId);
            // The revision is read again inside the write transaction, so a run is never stored
            // against a project that changed while it was computing.
            if (Convert.ToInt64(cmd.ExecuteScalar()) != project.Revision) throw new InvalidOperationException("Project changed while LUTI was running; results were not published.");
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS ms_luti_runs(run_id TEXT PRIMARY KEY,project_id TEXT NOT NULL,source_revision INTEGER NOT NULL,\r\nname TEXT NOT NULL,created_utc TEXT NOT NULL,base_year INTEGER NOT NULL,years INTEGER NOT NULL,zone_count INTEGER NOT NULL,\r\ninput_sha256 TEXT NOT NULL,scenario_json TEXT NOT NULL,provenance_json TEXT NOT NULL,result_json TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
            // The insert is positional, so the parameter order must match the column order of the
            // CREATE TABLE above.
            cmd.CommandText = "INSERT INTO ms_luti_runs VALUES($r,$p,$v,$name,$utc,$base,$years,$n,$hash,$scenario,$provenance,$result)";
            cmd.Parameters.AddWithValue("$r", runId); cmd.Parameters.AddWithValue("$v", project.Revision);
            cmd.Parameters.AddWithValue("$name", scenario.Name); cmd.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$base", scenario.BaseYear); cmd.Parameters.AddWithValue("$years", scenario.Years);
            cmd.Parameters.AddWithValue("$n", scenario.Zones.Length);
            // Stored as 64 uppercase hex characters of the SHA-256 of the UTF-8 key material.
            cmd.Parameters.AddWithValue("$hash", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial))));
            cmd.Parameters.AddWithValue("$scenario", scenarioRaw); cmd.Parameters.AddWithValue("$provenance", provenanceObject.ToJsonString());
            cmd.Parameters.AddWithValue("$result", resultRaw); cmd.ExecuteNonQuery();
            // A cancellation arriving after the insert but before commit leaves the transaction
            // uncommitted, so it is rolled back on dispose and no run is published.
            job.Cancellation.Token.ThrowIfCancellationRequested(); t.Commit();
            // RunId is set before State becomes "completed", so a poll that sees completion also
            // receives the run id.
            job.RunId = runId; job.State = "completed"; StudioActivityStatus.Finish($"luti:{id}", "Completata");
        }
        catch (OperationCanceledException) { job.State = "cancelled"; StudioActivityStatus.Finish($"luti:{id}", "Annullata"); }
        catch (Exception ex) { job.Error = ex.Message; job.State = "failed"; StudioActivityStatus.Finish($"luti:{id}", ex.Message, true); }
    }
}

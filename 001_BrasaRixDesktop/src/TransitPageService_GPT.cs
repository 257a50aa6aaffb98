/*
 * Routes every request from the two transit simulation pages, split by mode ("schedule" or
 * "frequency"), to catalog listing, example creation, file dialogs, run start, or job, cancel and
 * report calls. Except for catalog, each operation first checks that the page's expected project
 * id and revision still match the project on disk. Every operation then uses ModeOf to check that
 * a scenario or run belongs to the requesting page. Import and prepare need a window owner and go
 * through the nested Dialogs class; the others return service results or a JSON element built by
 * Converted.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

// One service backs both Italian transit-simulation workflows.
internal static class TransitPageService_GPT
{
    internal static async Task<JsonElement> Dispatch_GPT(JsonElement arguments, object? owner = null)
    {
        string mode = arguments.GetProperty("mode").GetString()
            ?? throw new InvalidDataException("mode");
        string operation = arguments.GetProperty("operation").GetString()
            ?? throw new InvalidDataException("operation");
        if (mode is not "schedule" and not "frequency")
            throw new InvalidDataException("Unknown transit mode.");
        var project = await BrasaRixProjectStore.InspectAsync(
            arguments.GetProperty("projectPath").GetString() ?? throw new InvalidDataException("projectPath"));
        // The catalog is what hands the page its expected id and revision, so it alone skips this
        // check. Any later operation from a page loaded before a save fails here until the page
        // refreshes.
        if (operation != "catalog" && (Relative("expectedProjectId") != project.ProjectId ||
            arguments.GetProperty("expectedRevision").GetInt64() != project.Revision))
            throw new InvalidOperationException("Il progetto è cambiato. Aggiorna la pagina prima di continuare.");
        // Local function; C# allows its use above, and a missing string value throws with the key
        // as its message.
        string Relative(string key) => arguments.GetProperty(key).GetString()
            ?? throw new InvalidDataException(key);

        if (operation == "catalog")
        {
            string simulationRoot = TransitSimulationService_GPT.Contained_GPT(
                project.ProjectDirectory, "scenarios/transit-simulation");
            var scenarios = new List<object>();
            // Scenario files are listed newest first by last write time, filtered to this page's
            // mode, and capped at 100 entries.
            if (Directory.Exists(simulationRoot))
                foreach (string file in Directory.EnumerateFiles(simulationRoot, "*.json")
                    .OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    var input = TransitSimulationService_GPT.ReadView_GPT(file);
                    if (ModeOf(input) != mode)
                        continue;
                    scenarios.Add(new
                    {
                        path = Path.GetRelativePath(project.ProjectDirectory, file),
                        modified = File.GetLastWriteTime(file).ToString("dd/MM HH:mm:ss"),
                        summary = TransitSimulationService_GPT.Summary_GPT(input),
                    });
                    if (scenarios.Count == 100)
                        break;
                }
            var runs = new List<object>();
            // Pages through the run catalog until the service returns a null nextOffset or the
            // offset reaches 1000, whichever comes first.
            for (int? offset = 0; offset is not null && offset.Value < 1000;)
            {
                var batch = await TransitSimulationService_GPT.Call_GPT(
                    project.ProjectDirectory, "catalog", new JsonObject { ["offset"] = offset.Value });
                foreach (var view in batch.GetProperty("runs").EnumerateArray())
                {
                    string? method = view.GetProperty("manifest").GetProperty("method").GetString();
                    // Only the two transit methods are kept; each run's mode is then read from its
                    // saved input.json, so runs of the other page are dropped.
                    if (method is "transit-hyperpath" or "transit-simple")
                    {
                        string run = view.GetProperty("runId").GetString()!;
                        var input = TransitSimulationService_GPT.ReadView_GPT(
                            TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,
                                "results/transport-methods/" + run + "/input.json"));
                        if (ModeOf(input) == mode)
                            runs.Add(new
                            {
                                runId = run,
                                status = view.GetProperty("status"),
                                createdUtc = view.GetProperty("manifest").GetProperty("createdUtc"),
                            });
                    }
                }
                var next = batch.GetProperty("nextOffset");
                offset = next.ValueKind == JsonValueKind.Null ? null : next.GetInt32();
            }
            return Converted(new
            {
                ok = true,
                projectRoot = project.ProjectDirectory,
                expectedProjectId = project.ProjectId,
                expectedRevision = project.Revision,
                expectedName = project.Name,
                scenarios,
                runs,
            });
        }
        if (operation == "example")
        {
            string path = await ModuleExamples.CreateAsync("transit-simulation");
            // The example ships as a timed schedule; the frequency page rewrites that single
            // scenario file in place into headway form.
            if (mode == "frequency")
            {
                string source = Directory.GetFiles(Path.Combine(path, "scenarios/transit-simulation"), "*.json").Single();
                var doc = TransitSimulationService_GPT.Read_GPT(source);
                var model = doc["model"]!.AsObject();
                var patterns = new JsonArray();
                // Timetable runs are grouped by pattern, and the first run of each group supplies
                // the stop list, capacity and call times.
                foreach (var group in model["runs"]!.AsArray().GroupBy(r => r!["pattern"]!.GetValue<string>()))
                {
                    var calls = group.First()!["calls"]!.AsArray();
                    patterns.Add(new JsonObject
                    {
                        ["id"] = group.Key,
                        ["stops"] = new JsonArray(calls.Select(c => c!["stop"]!.DeepClone()).ToArray()),
                        ["departuresPerHour"] = group.Count() / 2.0,
                        ["vehicleCapacity"] = group.First()!["capacity"]!.DeepClone(),
                        ["runSeconds"] = new JsonArray(calls.Skip(1).Select((c, i) =>
                            (JsonNode?)(c!["arrival"]!.GetValue<int>() - calls[i]!["departure"]!.GetValue<int>())).ToArray()),
                    });
                }
                model["mode"] = "frequency";
                model["patterns"] = patterns;
                model["runs"] = new JsonArray();
                // Demand is halved to passengers per hour (300 over two hours becomes 150), and
                // its departure field is dropped because frequency mode has no timed runs.
                foreach (var row in model["demand"]!.AsArray())
                {
                    row!["passengers"] = row["passengers"]!.GetValue<double>() / 2.0;
                    row.AsObject().Remove("departure");
                }
                doc["provenance"]!["qualification"] =
                    "Medium synthetic urban network: 19 stops and six directional services. Two-hour timetable averaged into departures/hour and passengers/hour.";
                await File.WriteAllTextAsync(source, doc.ToJsonString(TransportMethodsService.Options));
            }
            return Converted(new { ok = true, path });
        }
        if (operation is "import" or "prepare")
        {
            // These operations show modal windows, so calls without a page window are refused.
            if (owner is null)
                throw new InvalidOperationException("This operation requires an interactive transit page.");
            return await Dialogs.OpenAsync(operation, mode, project, owner, Prepared_GPT);
        }
        if (operation == "start")
        {
            string input = Relative("inputPath");
            // Validates boundary and mode before anything is sent to the service; the returned
            // object is not needed here.
            Prepared_GPT(input);
            var args = new JsonObject { ["method"] = "transit-hyperpath", ["inputPath"] = input };
            var prepared = await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "prepare", args);
            // The hash from prepare is sent with start, so the run is tied to the input exactly as
            // it was prepared.
            args["expectedInputSha256"] = prepared.GetProperty("inputSha256").GetString();
            return await TransitSimulationService_GPT.Call_GPT(project.ProjectDirectory, "start", args);
        }
        if (operation is "job" or "cancel" or "report")
        {
            string run = Relative("runId");
            // The id must be 32 hex digits before it is joined into the results path.
            if (!Guid.TryParseExact(run, "N", out _))
                throw new InvalidDataException("Invalid run identifier.");
            string resultFolder = TransitSimulationService_GPT.Contained_GPT(
                project.ProjectDirectory, "results/transport-methods/" + run);
            // A result is served only to the page whose mode matches the run's saved input.
            if (ModeOf(TransitSimulationService_GPT.ReadView_GPT(Path.Combine(resultFolder, "input.json"))) != mode)
                throw new InvalidDataException("Wrong transit page for this result.");
            if (operation is "report")
            {
                var report = await TransitSimulationService_GPT.ReportPath_GPT(project.ProjectDirectory, run);
                var saved = TransitSimulationService_GPT.ReadView_GPT(Path.Combine(resultFolder, "result.json"));
                return Converted(new
                {
                    ok = true,
                    html = TransitSimulationService_GPT.RenderReport_GPT(saved),
                    opened = report.Item2,
                });
            }
            return await TransitSimulationService_GPT.Call_GPT(
                project.ProjectDirectory, operation, new JsonObject { ["runId"] = run });
        }
        throw new InvalidDataException("Unknown transit page operation.");

        // Shared by start and the prepare dialog: it reads the input from inside the project,
        // checks its boundary against the project, and rejects a model of the other mode.
        JsonObject Prepared_GPT(string relative)
        {
            var input = TransitSimulationService_GPT.Read_GPT(
                TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, relative));
            TransitSimulationService_GPT.ValidateBoundary_GPT(project, input);
            if (ModeOf(input) != mode)
                throw new InvalidDataException("Il modello appartiene all’altra pagina di simulazione TPL.");
            return input;
        }
    }

    // The dialogs are held apart, so that the other page operations do not load the window
    // assembly.
    private static class Dialogs
    {
        internal static async Task<JsonElement> OpenAsync(string operation, string mode, BrasaRixProjectIdentity project, object owner, Func<string, JsonObject> Prepared_GPT)
        {
            string? prepared;
            // A cancelled dialog returns ok with cancelled set, not an error, so the page can tell
            // that case apart from a failure.
            if (operation == "import")
            {
                var dialog = new OpenFileDialog { Title = "Apri modello TPL", Filter = "Modello TPL (*.json)|*.json" };
                if (dialog.ShowDialog(LabWindow.DialogHost((Window)owner)) != true)
                    return Converted(new { ok = true, cancelled = true });
                var selected = TransitSimulationService_GPT.Read_GPT(dialog.FileName);
                // The mode is checked on the chosen file before Import_GPT copies it into the
                // project.
                if (ModeOf(selected) != mode)
                    throw new InvalidDataException("Scegli un modello " + (mode == "schedule" ? "Schedule Based" : "Headway Based") + ".");
                prepared = await TransitSimulationService_GPT.Import_GPT(project.ProjectDirectory, dialog.FileName);
            }
            else
            {
                var wizard = new TransitPreparationWindow_GPT(project.ProjectDirectory)
                {
                    Owner = LabWindow.DialogHost((Window)owner)
                };
                if (wizard.ShowDialog() != true)
                    return Converted(new { ok = true, cancelled = true });
                prepared = wizard.PreparedPath_GPT;
                // A wizard can close successfully without a path; runPath is then returned as null
                // and no validation runs.
                if (prepared is not null)
                    Prepared_GPT(prepared);
            }
            return Converted(new { ok = true, runPath = prepared });
        }
    }

    /// <summary>
    /// Uses the default serializer options, so property names keep their C# spelling.
    /// </summary>
    internal static JsonElement Converted(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// A model with no mode field counts as a frequency model.
    /// </summary>
    internal static string ModeOf(JsonObject input)
        => input["model"]?["mode"]?.GetValue<string>() ?? "frequency";
}

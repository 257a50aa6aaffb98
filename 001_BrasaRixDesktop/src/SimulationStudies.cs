/*
 * Stores named simulation studies as JSON under a project's studies/simulations folder, runs them,
 * and turns their saved results into map payloads. SaveAsync checks the caller's expected project
 * id and revision with Check, validates settings per kind with Validate, and writes study.json
 * through a temporary file. RunAttemptAsync loads a study and records run.json as running. It then
 * writes input.json and result.json and stores SHA-256 hashes of both in run.json, which Result
 * compares against the files before returning them. MapsWithProject shapes micro, native-curve or
 * arc results into map objects, and the transit methods read, save and draw transit inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

internal static class SimulationStudies
{
    /// <summary>
    /// Indented output keeps the study, run and input files written by Write readable on disk.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Round-trips the node through the serializer so validators and result helpers that take a
    /// JsonElement can read JsonObject settings.
    /// </summary>
    internal static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node);
    /// <summary>
    /// Format "N" accepts only 32 hexadecimal digits, so a value that passes cannot carry path
    /// separators or dots into the Path.Combine calls that follow.
    /// </summary>
    private static string Id(string value)
    {
        if (!Guid.TryParseExact(value, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
        return value;
    }
    private static string Root(string project) => Path.Combine(project, "studies", "simulations");
    /// <summary>
    /// Every study folder path goes through Id, so a malformed id fails here before any file is
    /// touched.
    /// </summary>
    private static string Folder(string project, string id) => Path.Combine(Root(project), Id(id));
    /// <summary>
    /// Returns the SHA-256 of the file's bytes as 64 lowercase hex characters, matching the strings
    /// stored in run.json as inputSha256 and resultSha256.
    /// </summary>
    private static string HashFile(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    private static JsonObject Read(string path)
    {
        var info = new FileInfo(path);
        // Files over 256 MiB are rejected before parsing, and the same limit is passed to
        // ResultBlob.ReadObject; a missing file makes FileInfo.Length throw instead.
        if (info.Length > 256L * 1024 * 1024) throw new InvalidDataException("The saved simulation could not be read.");
        return ResultBlob.ReadObject(path, 256L * 1024 * 1024);
    }
    private static void Write(string path, JsonNode value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps concurrent writers to the same target from sharing one temporary
        // file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Serializes to the temporary file first and then moves it over the target with overwrite,
        // so the target is replaced by a fully written file rather than written in place.
        try { using (var output = File.Create(temporary)) JsonSerializer.Serialize(output, value, Json); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static string Name(JsonObject args)
    {
        // A missing or null name becomes an empty string and so fails the length check below; "
        // Peak AM  " is trimmed to "Peak AM".
        var value = args["name"]?.GetValue<string>()?.Trim() ?? "";
        // Accepts 1 to 120 characters after trimming, with no control characters such as tabs or
        // newlines.
        if (value.Length is < 1 or > 120 || value.Any(char.IsControl)) throw new InvalidDataException("Enter a simulation name.");
        return value;
    }
    internal static void Check(BrasaRixProjectIdentity project, JsonObject args)
    {
        // The caller must echo the project id it saw and a revision that is either current or one
        // the recorded assignment revisions include; a missing expectedRevision also fails.
        if (args["expectedProjectId"]?.GetValue<string>() != project.ProjectId ||
            args["expectedRevision"] is not { } revision ||
            (revision.GetValue<long>() != project.Revision && !AssignmentRevisions.Read(project).Includes(revision.GetValue<long>())))
            throw new InvalidOperationException("The saved simulation changed. Select it again.");
    }
    internal static JsonObject Validate(string kind, JsonObject settings)
    {
        if (kind == "static")
        {
            // Static settings first pass the assignment-method checks; periodHours must then be
            // present before the period reader runs.
            AssignmentMethods_GPT.RequireOperational_GPT(Element(settings));
            AssignmentMethods_GPT.Read_GPT(Element(settings));
            AssignmentMethods_GPT.ReadVariant_GPT(Element(settings));
            if (settings["periodHours"] is null) throw new InvalidDataException("Check the simulation parameters.");
            StaticAssignmentPeriod.Read(JsonSerializer.SerializeToElement(settings));
            // Demand comes either from an explicit component list or from a matrix run with
            // layers, and only the branch that applies is checked.
            if (settings["componentIds"] is JsonArray componentIds)
            {
                // A null array element maps to null, which fails the blank check below; a
                // non-string element makes GetValue throw.
                var ids = componentIds.Select(node => node?.GetValue<string>()).ToArray();
                // Rejects an empty list, blank ids and ids repeated under ordinal comparison, e.g.
                // ["a","b","a"].
                if (ids.Length == 0 || ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
                    throw new InvalidDataException("Select at least one demand component.");
            }
            else
            {
                Number(settings, "dailyPeakShare", 1e-6, 1);
                Number(settings, "personsPerCar", 1, 20);
                if (settings["matrixRunId"] is null || settings["layerIds"] is not JsonArray layers || layers.Count == 0)
                    throw new InvalidDataException("Choose a demand matrix and at least one layer.");
            }
        }
        else if (kind == "dynamic")
        {
            // Both choices must be exact, case-sensitive matches; a missing key yields null and
            // fails.
            Choice(settings, "performanceModel", "point_queue", "gltm");
            Choice(settings, "equilibriumMethod", "projected_gradient", "msa_reference");
            Number(settings, "intervalSeconds", 1, 3600);
            Number(settings, "horizonSeconds", 1, 86400);
            Number(settings, "loadingHorizonSeconds", 1, 172800);
            Number(settings, "physicalStepSeconds", .001, 60);
            // The trailing true requires a whole number, so 50.5 iterations is rejected.
            Number(settings, "maximumIterations", 1, 10000, true);
            Number(settings, "relativeGapTolerance", 1e-12, .1);
            Number(settings, "physicalResidualTolerance", 1e-12, .1);
            Number(settings, "projectionCostScale", .001, 86400);
            // The null-forgiving reads are covered by the Number checks above. Loading must last
            // at least as long as the horizon, and one interval must fit inside it: interval 900,
            // horizon 3600, loading 7200 passes, while loading 1800 fails.
            if (settings["loadingHorizonSeconds"]!.GetValue<double>() < settings["horizonSeconds"]!.GetValue<double>() || settings["intervalSeconds"]!.GetValue<double>() > settings["horizonSeconds"]!.GetValue<double>()) throw new InvalidDataException("Check the simulation parameters.");
        }
        else if (kind == "micro")
        {
            Number(settings, "horizonSeconds", 1, 86400);
            Number(settings, "simulationStepSeconds", .001, 1);
            Number(settings, "snapshotStepSeconds", .001, 86400);
            if (settings["snapshotStepSeconds"]!.GetValue<double>() < settings["simulationStepSeconds"]!.GetValue<double>() ||
                settings["horizonSeconds"]!.GetValue<double>() / settings["snapshotStepSeconds"]!.GetValue<double>() > 20000) throw new InvalidDataException("Check the simulation parameters.");
        }
        else throw new InvalidDataException("Check the simulation parameters.");
        // demandScale is required for dynamic and micro studies only; static demand is checked by
        // its own branch.
        if (kind != "static") Number(settings, "demandScale", 1e-6, 100);
        // The settings node still belongs to args, and a JsonNode with a parent cannot be added to
        // another object, so a detached clone is returned for the saved record.
        return (JsonObject)settings.DeepClone();
    }
    private static double Number(JsonObject settings, string key, double minimum, double maximum, bool integer = false)
    {
        // Parsing the node's JSON text accepts any numeric node form; a missing key becomes NaN
        // and fails the finite check, while a quoted string makes the deserializer throw
        // JsonException.
        double value = settings[key] is null ? double.NaN : JsonSerializer.Deserialize<double>(settings[key]!.ToJsonString());
        // Bounds are inclusive, and the integer flag rejects any value with a fractional part.
        if (!double.IsFinite(value) || value < minimum || value > maximum || (integer && value != Math.Truncate(value))) throw new InvalidDataException("Check the simulation parameters.");
        return value;
    }
    private static void Choice(JsonObject settings, string key, params string[] values)
    { if (!values.Contains(settings[key]?.GetValue<string>())) throw new InvalidDataException("Check the simulation parameters."); }
    internal static async Task<JsonObject> SaveAsync(string path, JsonObject args)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        // The project check runs before anything is parsed or written, so a stale request leaves
        // no folder behind.
        Check(project, args);
        // kind and settings are dereferenced with the null-forgiving operator, so a request
        // without them fails with a null reference rather than a validation message.
        var kind = args["kind"]!.GetValue<string>();
        var settings = Validate(kind, args["settings"]!.AsObject());
        var id = Guid.NewGuid().ToString("N");
        var value = new JsonObject
        {
            ["schema"] = "brasarix.named-simulation/1", ["id"] = id, ["name"] = Name(args), ["kind"] = kind,
            ["projectId"] = project.ProjectId, ["sourceRevision"] = project.Revision,
            ["createdUtc"] = DateTime.UtcNow.ToString("O"), ["settings"] = settings
        };
        Write(Path.Combine(Folder(path, id), "study.json"), value);
        // The returned object is the same one written to disk.
        return value;
    }
    internal static JsonObject Load(string path, string id)
    {
        var value = Read(Path.Combine(Folder(path, id), "study.json"));
        // The file must carry this schema tag and an id equal to its folder name, so a study.json
        // copied into another folder is refused.
        if (value["schema"]?.GetValue<string>() != "brasarix.named-simulation/1" || value["id"]?.GetValue<string>() != id)
            throw new InvalidDataException("The saved simulation could not be read.");
        return value;
    }
    internal static async Task<JsonObject> CatalogAsync(string path, string kind)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        var studies = new JsonArray();
        var revisions = AssignmentRevisions.Read(project);
        // Takes at most the 500 most recently created folders, skipping names that are not "N"
        // GUIDs and folders without study.json.
        if (Directory.Exists(Root(path)))
            foreach (var directory in Directory.EnumerateDirectories(Root(path)).OrderByDescending(Directory.GetCreationTimeUtc).Take(500))
                if (Guid.TryParseExact(Path.GetFileName(directory), "N", out _) && File.Exists(Path.Combine(directory, "study.json")))
                {
                    // Load throws on a malformed study.json, which ends the whole listing rather
                    // than skipping that study.
                    var study = Load(path, Path.GetFileName(directory));
                    // Studies of another kind or another project id are left out.
                    if (study["kind"]?.GetValue<string>() != kind || study["projectId"]?.GetValue<string>() != project.ProjectId) continue;
                    var runs = new JsonArray();
                    var runRoot = Path.Combine(directory, "runs");
                    if (Directory.Exists(runRoot))
                        foreach (var run in Directory.EnumerateFiles(runRoot, "run.json", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).Take(1))
                            runs.Add(Read(run));
                    study["runs"] = runs;
                    // A study is stale once its saved revision is no longer in the project's
                    // recorded revision set.
                    study["stale"] = !revisions.Includes(study["sourceRevision"]!.GetValue<long>());
                    studies.Add(study);
                }
        return new JsonObject { ["ok"] = true, ["projectId"] = project.ProjectId, ["revision"] = project.Revision, ["studies"] = studies };
    }
    internal static Task<JsonObject> RunAsync(string path, JsonObject args, Func<JsonObject, Task<JsonObject>> prepare, Func<JsonObject, JsonObject, Task<JsonObject>> execute) =>
        SimulationCurrentResult.RunAsync(path, args, prepare, execute, RunAttemptAsync);
    private static async Task<JsonObject> RunAttemptAsync(string path, JsonObject args, Func<JsonObject, Task<JsonObject>> prepare, Func<JsonObject, JsonObject, Task<JsonObject>> execute)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        Check(project, args);
        var study = Load(path, args["studyId"]!.GetValue<string>());
        // A study saved at a still-included revision is moved to the current revision in memory
        // only: saved at 4 with current 6 and 4 included, it becomes 6 and passes the next check;
        // if 4 is not included it stays 4 and is refused.
        if (AssignmentRevisions.Read(project).Includes(study["sourceRevision"]!.GetValue<long>())) study["sourceRevision"] = project.Revision;
        if (study["projectId"]?.GetValue<string>() != project.ProjectId || study["sourceRevision"]!.GetValue<long>() != project.Revision) throw new InvalidOperationException("The saved simulation changed. Select it again.");
        var run = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Folder(path, study["id"]!.GetValue<string>()), "runs", run);
        // The name is cloned because the node still belongs to the loaded study object.
        var metadata = new JsonObject { ["id"] = run, ["name"] = study["name"]!.DeepClone(), ["createdUtc"] = DateTime.UtcNow.ToString("O"), ["state"] = "running" };
        // run.json is written as running before any work starts, so a record exists even if the
        // process stops before completion.
        Write(Path.Combine(folder, "run.json"), metadata);
        try
        {
            // prepare builds the input from the study, and it is saved before execute runs so the
            // recorded input is the one actually executed.
            var input = await prepare(study);
            Write(Path.Combine(folder, "input.json"), input);
            var result = await execute(study, input);
            // The project is inspected again after execution, and the run is marked stale if its
            // id or revision changed while it ran.
            var currentProject = await BrasaRixProjectStore.InspectAsync(path);
            metadata["stale"] = currentProject.ProjectId != project.ProjectId || currentProject.Revision != project.Revision;
            await SavedSimulationPublication.WriteAsync(Path.Combine(folder, "result.json"), result);
            // Hashes are taken from the files as written, so they cover the exact bytes that
            // Result later checks.
            metadata["inputSha256"] = HashFile(Path.Combine(folder, "input.json"));
            metadata["resultSha256"] = HashFile(Path.Combine(folder, "result.json"));
            // The result may supply its own state; without one the run is recorded as completed.
            metadata["state"] = result["state"]?.DeepClone() ?? "completed";
            metadata["completedUtc"] = DateTime.UtcNow.ToString("O");
            Write(Path.Combine(folder, "run.json"), metadata);
            return new JsonObject { ["ok"] = true, ["study"] = study, ["run"] = metadata, ["response"] = result["response"]?.DeepClone() };
        }
        catch (Exception error)
        {
            // Cancellation is recorded separately from failure, with the innermost exception
            // message, and the exception is rethrown after run.json is updated.
            metadata["state"] = error is OperationCanceledException ? "cancelled" : "failed";
            metadata["error"] = error.GetBaseException().Message;
            metadata["completedUtc"] = DateTime.UtcNow.ToString("O");
            Write(Path.Combine(folder, "run.json"), metadata);
            throw;
        }
    }
    internal static JsonObject Result(string path, string studyId, string runId)
    {
        // A record returned by StaticAssignmentSessions takes precedence, and the file checks
        // below are skipped for it.
        var recorded = StaticAssignmentSessions.Read(path, studyId, runId);
        if (recorded is not null) return recorded;
        var study = Load(path, studyId);
        var folder = Path.Combine(Folder(path, studyId), "runs", Id(runId));
        var metadata = Read(Path.Combine(folder, "run.json"));
        // Failed or cancelled runs have no inputSha256, so null never equals the hash and they
        // cannot be opened; a missing input.json makes HashFile throw.
        if (metadata["inputSha256"]?.GetValue<string>() != HashFile(Path.Combine(folder, "input.json"))) throw new InvalidDataException("The saved simulation could not be read.");
        var resultPath = Path.Combine(folder, "result.json");
        JsonObject result;
        if (study["kind"]?.GetValue<string>() == "static")
        {
            // For static studies an assignment archive linked to the run folder is activated
            // before the result is read; the expected result hash is passed to
            // SavedStaticResult.Read.
            if (StaticSimulationDefinitions.AssignmentId(folder) is { } assignmentId)
                StaticResultArchive.Activate(path, assignmentId);
            result = SavedStaticResult.Read(resultPath, metadata["resultSha256"]!.GetValue<string>());
        }
        else
        {
            // Other kinds compare the stored result hash with the file here before parsing it.
            if (metadata["resultSha256"]?.GetValue<string>() != HashFile(resultPath)) throw new InvalidDataException("The saved simulation could not be read.");
            result = Read(resultPath);
        }
        // Every path that reads files ends here, binding the result to its study, run ids and
        // metadata.
        return StaticSimulationDefinitions.BindExecution(path, studyId, runId, result, study, metadata);
    }
    /// <summary>
    /// Without a project identity, responses containing nativeCurves throw in MapsWithProject;
    /// micro and arc results still map.
    /// </summary>
    internal static JsonObject Maps(JsonObject study, JsonObject input, JsonObject response) => MapsWithProject(study, input, response, null);
    internal static JsonObject MapsWithProject(JsonObject study, JsonObject input, JsonObject response, BrasaRixProjectIdentity? project)
    {
        var kind = study["kind"]!.GetValue<string>();
        // Accepts a response that wraps the payload under "result" or is the payload itself.
        var result = response["result"] as JsonObject ?? response;
        // Features and network links are matched by position: link i describes feature i.
        var features = input["features"]!.AsArray(); var links = input["network"]!.AsObject()["links"]!.AsArray();
        var map = new JsonObject { ["available"] = true, ["name"] = study["name"]!.DeepClone(), ["projectId"] = study["projectId"]!.DeepClone(), ["revision"] = study["sourceRevision"]!.DeepClone(), ["source"] = "saved-computed-frames", ["scope"] = "Named simulation" };
        if (kind == "micro")
        {
            // A micro result must carry at least one frame.
            var frames = result["frames"] as JsonArray ?? throw new InvalidDataException("The simulation returned no usable results.");
            if (frames.Count < 1) throw new InvalidDataException("The simulation returned no usable results.");
            var displayFeatures = features.DeepClone().AsArray();
            // Only the shorter of the two arrays is walked, so extra features keep no free speed
            // and extra links are ignored.
            for (var index = 0; index < Math.Min(displayFeatures.Count, links.Count); index++)
                if (displayFeatures[index]?["properties"] is JsonObject properties) properties["freeSpeedKph"] = links[index]?["sped"]?.DeepClone();
            map["frames"] = frames.DeepClone(); map["features"] = displayFeatures; map["model"] = result["model"]?.DeepClone() ?? "Microsimulation"; map["duration"] = result["duration"]?.DeepClone();
            return new JsonObject { ["micro_map"] = map, ["state"] = "completed", ["response"] = response.DeepClone() };
        }
        // A nativeCurves object selects the native GLTM path, which needs the project to register
        // sampling data.
        if (result["nativeCurves"] is JsonObject nativeCurves)
        {
            if (project is null) throw new InvalidDataException(StudioLocalization.Text("The saved simulation could not be read."));
            var nativeFeatures = features.DeepClone().AsArray();
            foreach (var arc in nativeCurves["roads"]!.AsArray())
            {
                // linkIndex indexes both features and links here without a range check, so an
                // index out of range throws.
                var index = arc!["linkIndex"]!.GetValue<int>();
                var properties = nativeFeatures[index]!["properties"]!.AsObject();
                properties["ordinal"] = index;
                properties["nativeArcId"] = arc["id"]!.DeepClone();
                properties["simulationLengthMetres"] = arc["numericalLengthMetres"]!.DeepClone();
                properties["lengthMetres"] = links[index]!["leng"]!.DeepClone();
                properties["freeSpeedKph"] = links[index]!["sped"]!.DeepClone();
            }
            // The registration returns a sampling object whose key is reused below for the first
            // window and for centroid metadata.
            var sampling = NativeGltmResults.Register(project, Element(nativeCurves), Element(input));
            var summary = result["summary"]!.DeepClone();
            map["source"] = "saved-native-curves"; map["nativeCurves"] = true;
            map["nativeSampling"] = sampling;
            // The initial window starts at displayStartSeconds, or at 0 when the result has none.
            map["nativeWindow"] = JsonNode.Parse(NativeGltmResults.Initial(project.ProjectDirectory, sampling["key"]!.GetValue<string>(), result["displayStartSeconds"]?.GetValue<double>() ?? 0).GetRawText());
            map["features"] = nativeFeatures; map["clock"] = result["timeDomainSeconds"]!.DeepClone();
            map["model"] = "GLTM"; map["summary"] = summary; map["sourceRunId"] = study["id"]!.DeepClone();
            map["centroidCounts"] = JsonSerializer.SerializeToNode(NativeGltmResults.RegisteredCentroidMetadata(sampling["key"]!.GetValue<string>()));
            map["displayStartSeconds"] = result["displayStartSeconds"]?.DeepClone();
            map["displayEndSeconds"] = result["displayEndSeconds"]?.DeepClone();
            return new JsonObject { ["dynamic_map"] = map, ["analysis"] = new JsonObject {
                ["projectId"] = study["projectId"]!.DeepClone(), ["projectRevision"] = study["sourceRevision"]!.DeepClone(), ["dynamicAssignment"] = summary.DeepClone(),
                ["storage"] = new JsonObject { ["source"] = "saved", ["persisted"] = true } }, ["state"] = result["summary"]?["physicalLoadCompleted"]?.GetValue<bool>() ?? false ? "completed" : "limited", ["response"] = response.DeepClone() };
        }
        // Without native curves, a result must provide per-arc results and interval boundaries.
        var arcs = result["arcResults"] as JsonArray ?? throw new InvalidDataException("The simulation returned no usable results.");
        if (result["intervalBoundariesSeconds"] is not JsonArray boundaries) throw new InvalidDataException("The simulation returned no usable results.");
        var mapped = new JsonArray();
        foreach (var item in arcs)
        {
            var arc = item!.AsObject(); var index = arc["linkIndex"]!.GetValue<int>();
            // Each arc's index must point at an existing feature, unlike the native path above.
            if (index < 0 || index >= features.Count) throw new InvalidDataException("The simulation returned no usable results.");
            var feature = features[index]!.DeepClone().AsObject(); var properties = feature["properties"]!.AsObject();
            properties["ordinal"] = index; properties["entries"] = arc["entryVolumes"]!.DeepClone(); properties["exits"] = arc["exitVolumes"]!.DeepClone();
            // A link without a length gives 0 metres, which makes every derived speed 0.
            var length = links[index]!["leng"]?.GetValue<double>() ?? 0;
            var speed = new JsonArray();
            // Speed in km/h is metres times 3.6 over seconds: 500 m in 60 s gives 30. Missing,
            // non-numeric or non-positive times give null.
            foreach (var time in arc["meanTravelTimeSeconds"]!.AsArray()) speed.Add(time is JsonValue value && value.TryGetValue<double>(out var seconds) && seconds > 0 ? length * 3.6 / seconds : null);
            properties["travelSpeedKph"] = speed; properties["freeSpeedKph"] = links[index]!["sped"]?.DeepClone();
            properties["lengthMetres"] = length; mapped.Add(feature);
        }
        var profile = new JsonArray();
        // N boundaries give N-1 intervals; interval k runs from boundary k to boundary k+1.
        for (var interval = 0; interval < boundaries.Count - 1; interval++)
        {
            double entry = 0, exit = 0, weightedTime = 0, weight = 0;
            foreach (var item in arcs)
            {
                // Reads an arc's value for the current interval, treating a missing array, a short
                // array or a non-numeric entry as 0.
                double Value(string key) => item![key] is JsonArray array && array.Count > interval && array[interval] is JsonValue value && value.TryGetValue<double>(out var number) ? number : 0;
                var volume = Value("entryVolumes"); entry += volume; exit += Value("exitVolumes");
                // Travel time is weighted by entry volume: 10 entries at 60 s and 30 at 120 s
                // average (600+3600)/40 = 105 s; with no entries the mean is null.
                weightedTime += volume * Value("meanTravelTimeSeconds"); weight += volume;
            }
            profile.Add(new JsonObject { ["startSeconds"] = boundaries[interval]!.DeepClone(), ["endSeconds"] = boundaries[interval + 1]!.DeepClone(), ["entryTraversals"] = entry, ["exitTraversals"] = exit, ["meanTravelTimeSeconds"] = weight > 0 ? weightedTime / weight : null });
        }
        // The summary is a copy of the result without the bulky arc list, adding the profile and
        // an empty topLinks list.
        var summaryObject = result.DeepClone().AsObject(); summaryObject.Remove("arcResults"); summaryObject["profile"] = profile; summaryObject["topLinks"] = new JsonArray();
        map["features"] = mapped; map["clock"] = boundaries.DeepClone(); map["model"] = "TRE/GLTM"; map["sourceRunId"] = study["id"]!.DeepClone(); map["summary"] = summaryObject; map["animation"] = result["animation"]?.DeepClone();
        return new JsonObject { ["dynamic_map"] = map, ["analysis"] = new JsonObject {
            ["projectId"] = study["projectId"]!.DeepClone(), ["projectRevision"] = study["sourceRevision"]!.DeepClone(), ["dynamicAssignment"] = summaryObject.DeepClone(),
            ["storage"] = new JsonObject { ["source"] = "saved", ["persisted"] = true } }, ["state"] = result["converged"]?.GetValue<bool>() ?? false ? "completed" : "limited", ["response"] = response.DeepClone() };
    }
    internal static Task<JsonObject> TransitAsync(string path, JsonObject args) => TransitSimulationSetup.DispatchAsync(path, args);

	/// <summary>
	/// Handles two operations on a transit input file: "read" returns its name and effective
	/// controls, and "save" writes a validated copy as a new scenario file.
	/// </summary>
	internal static async Task<JsonObject> TransitLegacyAsync(string path, JsonObject args)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        Check(project, args);
        var mode = args["mode"]!.GetValue<string>();
        // Only read and save are accepted; any other or missing operation fails before the input
        // is opened.
        if (args["operation"]?.GetValue<string>() is not ("read" or "save")) throw new InvalidDataException("Unsupported transit operation.");
        var selected = TransitSimulationService_GPT.Contained_GPT(path, args["inputPath"]!.GetValue<string>());
        var input = TransitSimulationService_GPT.Read_GPT(selected);
        // An input without a model counts as frequency mode, and the requested mode must match it.
        if ((input["model"]?["mode"]?.GetValue<string>() ?? "frequency") != mode) throw new InvalidDataException("Choose an input for this assignment method.");
        TransitSimulationService_GPT.ValidateBoundary_GPT(project, input);
        var physical = input["model"] is JsonObject;
        // Falls back to nativeSource when there is no model; if neither exists the null-forgiving
        // access throws.
        var model = (input["model"] ?? input["nativeSource"])!.AsObject();
        var inputControls = input["controls"] as JsonObject ?? new JsonObject();
        // Defaults fill gaps: 2000 iterations, 1e-4 tolerance, 60 s transfer and 86400 s unserved
        // penalty.
        var controls = new JsonObject { ["maximumIterations"] = inputControls["maximumIterations"]?.DeepClone() ?? 2000, ["tolerance"] = inputControls["tolerance"]?.DeepClone() ?? 1e-4, ["transferSeconds"] = model["transferSeconds"]?.DeepClone() ?? 60, ["unservedPenaltySeconds"] = model["unservedPenaltySeconds"]?.DeepClone() ?? 86400 };
        // costParametersSupported is true only when the input carries a model object, the same
        // condition that enables the transfer and penalty settings on save.
        if (args["operation"]!.GetValue<string>() == "read") return new JsonObject { ["ok"] = true, ["name"] = input["provenance"]?["studyName"]?.DeepClone() ?? "", ["costParametersSupported"] = physical, ["settings"] = controls };
        // On save the caller's settings replace the defaults and must pass the range checks below.
        controls = args["settings"]!.AsObject();
        Number(controls, "maximumIterations", 1, 100000, true);
        Number(controls, "tolerance", 1e-12, .1);
        // Only iterations and tolerance are written into the input's controls.
        input["controls"] = new JsonObject { ["maximumIterations"] = controls["maximumIterations"]!.DeepClone(), ["tolerance"] = controls["tolerance"]!.DeepClone() };
        if (physical)
        {
            // Transfer time must be a whole number of seconds from 0 to one day; the penalty may
            // be fractional, from 1 s to one week.
            Number(controls, "transferSeconds", 0, 86400, true);
            Number(controls, "unservedPenaltySeconds", 1, 604800);
            model["transferSeconds"] = controls["transferSeconds"]!.DeepClone();
            model["unservedPenaltySeconds"] = controls["unservedPenaltySeconds"]!.DeepClone();
        }
        // Creates a provenance object when the input has none, so the assignments below always
        // have a target.
        if (input["provenance"] is not JsonObject provenance) input["provenance"] = provenance = new JsonObject();
        // Records the study name, the source path relative to the project and the SHA-256 of the
        // source file.
        provenance["studyName"] = Name(args); provenance["sourceInputPath"] = Path.GetRelativePath(path, selected); provenance["sourceInputSha256"] = HashFile(selected);
        // Each save writes a new GUID-named file, so an earlier saved scenario is never
        // overwritten.
        var saved = Path.Combine(path, "scenarios", "transit-simulation", Guid.NewGuid().ToString("N") + ".json");
        Write(saved, input);
        return new JsonObject { ["ok"] = true, ["inputPath"] = Path.GetRelativePath(path, saved), ["name"] = Name(args) };
    }
    internal static Task<JsonObject> TransitMapAsync(string path, JsonObject args) =>
        TransitFlowMapProjection.MapAsync(path, args);

    /// <summary>
    /// Builds GeoJSON stop points and line features, either from a selected input's model or, when
    /// there is none, from the project's own model.
    /// </summary>
    internal static async Task<JsonObject> TransitMapLegacyAsync(string path, JsonObject args, bool projectPhysicalSupport = false)
    {
        var project = await BrasaRixProjectStore.InspectAsync(path);
        Check(project, args);
        string? inputPath = args["inputPath"]?.GetValue<string>();
        JsonObject? input = null;
        if (!string.IsNullOrEmpty(inputPath))
        {
            input = TransitSimulationService_GPT.ReadView_GPT(TransitSimulationService_GPT.Contained_GPT(path, inputPath));
            // The mode check applies only when an input path is given; without one the project
            // model is drawn for any mode.
            if ((input["model"]?["mode"]?.GetValue<string>() ?? "frequency") != args["mode"]?.GetValue<string>()) throw new InvalidDataException("Choose an input for this assignment method.");
        }
        JsonArray stops = new(), lines = new();
        var lookup = new Dictionary<string, JsonArray>();
        int missing = 0;
        JsonNode? model = input?["model"];
        // The project is loaded only when the input lacks a model, so the two sources are used one
        // at a time.
        JsonNode? embeddedModel = model is not null ? null :
            JsonNode.Parse((await BrasaRixProjectStore.LoadAsync(path)).Model.GetRawText());
        foreach (var node in (model?["stops"] ?? embeddedModel?["stops"])?.AsArray() ?? [])
        {
            var s = node!["properties"] ?? node;
            var c = GtfsCoordinate(node);
            // Stops without a usable coordinate are counted in missingCoordinates and left out of
            // both the features and the lookup.
            if (c is null)
            {
                missing++;
                continue;
            }
            var id = s["id"]!.ToString();
            // A repeated stop id keeps the last coordinate for line drawing, though every
            // occurrence still adds a point feature.
            lookup[id] = c;
            stops.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = c.DeepClone() },
                ["properties"] = new JsonObject { ["id"] = id, ["name"] = s["name"]?.DeepClone() ?? id }
            });
        }
        if (model is not null)
        {
            var nativeLines = new HashSet<string>();
            var patterns = model["patterns"]?.AsArray() ?? new JsonArray();
            var runs = model["runs"]?.AsArray() ?? new JsonArray();
            // Patterns are processed before runs, and an identifier already seen is skipped, so a
            // run sharing a pattern name adds no second set of segments.
            foreach (var pattern in patterns.Concat(runs))
            {
                var identifier = (pattern!["pattern"] ?? pattern["id"])!.ToString();
                if (!nativeLines.Add(identifier)) continue;
                // A sequence comes from a plain stops list or from the stop field of each call;
                // with neither, the entry draws nothing.
                var sequence = pattern["stops"]?.AsArray().Select(item => item!.ToString()) ??
                    pattern["calls"]?.AsArray().Select(call => call!["stop"]!.ToString()) ?? [];
                JsonArray? previous = null;
                var occurrence = 0;
                foreach (var stop in sequence)
                {
                    // An unlocated stop breaks the chain: for A, B, X, C with X unknown, only A to
                    // B (occurrence 1) is drawn, because C finds no previous coordinate.
                    if (!lookup.TryGetValue(stop, out var coordinate))
                    {
                        previous = null;
                        occurrence++;
                        continue;
                    }
                    if (previous is not null)
                        lines.Add(new JsonObject
                        {
                            ["type"] = "Feature",
                            ["geometry"] = new JsonObject { ["type"] = "LineString", ["coordinates"] = new JsonArray(previous.DeepClone(), coordinate.DeepClone()) },
                            ["properties"] = new JsonObject { ["id"] = $"{identifier}:{occurrence}", ["name"] = identifier, ["run"] = pattern["id"]!.DeepClone(), ["occurrence"] = occurrence }
                        });
                    previous = coordinate;
                    occurrence++;
                }
            }
        }
        else
        {
            // Without an input model, only features whose geometry is a LineString or
            // MultiLineString are copied from the project's segments and routes.
            foreach (var node in embeddedModel?["line_segments"]?.AsArray() ?? [])
            { var type = node?["geometry"]?["type"]?.GetValue<string>(); if (type is "LineString" or "MultiLineString") lines.Add(node!.DeepClone()); }
            foreach (var node in embeddedModel?["transit_routes"]?.AsArray() ?? [])
            { var type = node?["geometry"]?["type"]?.GetValue<string>(); if (type is "LineString" or "MultiLineString") lines.Add(node!.DeepClone()); }
        }
        // stopConnections reports whether lines were drawn stop to stop from the input model.
        var map = new JsonObject { ["ok"] = true, ["stops"] = stops, ["lines"] = lines, ["missingCoordinates"] = missing, ["stopConnections"] = model is not null };
        if (projectPhysicalSupport && input is not null)
        {
            await TransitInfrastructureProjection.EnsureForDisplayAsync(project, input, args["runId"]?.ToString() ?? "");
            // When the infrastructure projection reports true, stopConnections is turned off.
            if (TransitInfrastructureProjection.Project(map, input, false)) map["stopConnections"] = false;
        }
        return map;
    }
    internal static JsonObject LabelTransit(string path, JsonObject catalog)
    {
        // Scenarios and runs keep their existing labels unless their input provenance holds a
        // non-blank study name.
        foreach (var scenario in catalog["scenarios"]!.AsArray())
        {
            var label = TransitSimulationService_GPT.ReadView_GPT(TransitSimulationService_GPT.Contained_GPT(path, scenario!["path"]!.GetValue<string>()))["provenance"]?["studyName"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(label)) scenario["label"] = label;
        }
        foreach (var run in catalog["runs"]!.AsArray())
        {
            // The run id goes through Id before it is used in the relative input path.
            var name = TransitSimulationService_GPT.ReadView_GPT(TransitSimulationService_GPT.Contained_GPT(path, $"results/transport-methods/{Id(run!["runId"]!.GetValue<string>())}/input.json"))["provenance"]?["studyName"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(name)) run["name"] = name;
        }
        return catalog;
    }
    internal static JsonArray? GtfsCoordinate(JsonNode row)
    {
        // A Point geometry is returned as given; otherwise lon and lat are read from properties,
        // or from the row itself.
        if (row["geometry"]?["type"]?.GetValue<string>() == "Point") return row["geometry"]!["coordinates"]!.DeepClone().AsArray();
        var properties = row["properties"] ?? row;
        if (properties["lon"]?.GetValueKind() != JsonValueKind.Number || properties["lat"]?.GetValueKind() != JsonValueKind.Number) return null;
        var longitude = JsonSerializer.Deserialize<double>(properties["lon"]!.ToJsonString());
        var latitude = JsonSerializer.Deserialize<double>(properties["lat"]!.ToJsonString());
        // Non-finite values or values outside ±180 longitude and ±90 latitude give null, so a
        // longitude of 200 is dropped.
        if (!double.IsFinite(longitude) || !double.IsFinite(latitude) || Math.Abs(longitude) > 180 || Math.Abs(latitude) > 90) return null;
        // The coordinate is returned in GeoJSON order, longitude first.
        return new JsonArray((JsonNode)longitude, (JsonNode)latitude);
    }
}

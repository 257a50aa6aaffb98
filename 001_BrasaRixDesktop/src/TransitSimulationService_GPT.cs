using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;
using StaticMultimodal.Equilibrium_GPT;
using FreightTransport.Assignment_GPT;
using SignalDesign_GPT;
using ParkingDesign_GPT;
using LandUseTransport_GPT;
using LandUseTransport.RoadFeedback_GPT;

namespace BrasaRix.Desktop;

internal static class TransitSimulationService_GPT
{
    internal const string Method_GPT = "transit-hyperpath";
    private static readonly MemoryCache Presentation = new(new MemoryCacheOptions { SizeLimit = 192L * 1024 * 1024 });
    /// <summary>
    /// A non-empty environment variable overrides the bundled worker path and is resolved against
    /// the current directory.
    /// </summary>
    internal static string Worker_GPT() => Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_HYPERPATH_WORKER") is { Length: > 0 } v ? Path.GetFullPath(v) : Path.Combine(AppContext.BaseDirectory, "TransitWorker_GPT", "BrasaRix.TransitWorker_GPT.exe");

    internal static string Resource_GPT(string name)
    {
        // Only these four embedded resources can be read, and any other name throws.
        if (name is not ("template_GPT.html" or "report_GPT.js" or "report_GPT.css" or "example_GPT.json")) throw new FileNotFoundException();
        using var stream = typeof(TransitSimulationService_GPT).Assembly.GetManifestResourceStream("BrasaRix.Desktop.TransitSimulation." + name) ?? throw new FileNotFoundException(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static JsonObject Read_GPT(string file) => new FileInfo(file).Length > MaximumArtifactBytes_GPT(file)
        ? throw new InvalidDataException("Artifact exceeds the bounded native reader.")
        : ResultBlob.ReadObject(file, MaximumArtifactBytes_GPT(file));

    internal static JsonElement ReadElement_GPT(string file) => new FileInfo(file).Length > MaximumArtifactBytes_GPT(file)
        ? throw new InvalidDataException("Artifact exceeds the bounded native reader.")
        : ResultBlob.Read(file, MaximumArtifactBytes_GPT(file));

    internal static JsonObject ReadView_GPT(string file) => ReadPresentation_GPT(file, false);

    internal static JsonObject ReadMapInput_GPT(string file) => ReadPresentation_GPT(file, true);

    private static JsonObject ReadPresentation_GPT(string file, bool includeInfrastructure)
    {
        int Count(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement items) && items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0;
        void Write(JsonElement value, string context, Utf8JsonWriter writer, bool infrastructure)
        {
            writer.WriteStartObject();
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if ((context == "provenance" && property.Name == "infrastructureSupport" && !infrastructure) || ((context is "root" or "model") && property.Name == "demand") || (context is "result" or "class" && property.Name is "skims" or "destinationLinkFlows" or "destinationNodes" or "destinationClasses")) continue;
                writer.WritePropertyName(property.Name);
                if (context == "root" && property.Name is "model" or "result" or "provenance" && property.Value.ValueKind == JsonValueKind.Object) { Write(property.Value, property.Name, writer, infrastructure); continue; }
                if (context == "result" && property.Name == "classes" && property.Value.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var row in property.Value.EnumerateArray()) Write(row, "class", writer, infrastructure); writer.WriteEndArray(); continue; }
                property.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        var info = new FileInfo(file);
        // A rewritten file changes its length or timestamps, so it gets a new key instead of a
        // stale view. The two read modes are cached separately.
        var key = (info.FullName, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc, includeInfrastructure);
        var root = ResultBlob.Read(file, MaximumArtifactBytes_GPT(file));
        // Callers get a clone so that edits never reach the cached instance.
        if (Presentation.TryGetValue(key, out JsonObject? value) && value is not null)
            return (JsonObject)value.DeepClone();
        using (MemoryStream stream = new())
        {
            JsonObject? view;
            // The writer is disposed before the buffer is read, which flushes all output into the
            // stream.
            using (var writer = new Utf8JsonWriter(stream)) Write(root, "root", writer, includeInfrastructure);
            // GetBuffer may be longer than the data, so only Length bytes are parsed. The checked
            // cast throws above int.MaxValue.
            view = JsonNode.Parse(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))!.AsObject();
            // These figures come from the root skims, which the filtered view drops. Skims without
            // finite positive passengers are ignored, and a missing or negative cost counts those
            // passengers as missing. Bin upper edges are inclusive at 900, 1800, 3600 and 7200
            // seconds, and each bin holds passengers. For example, 10 pax at 600 s and 30 at 2000
            // s give bins [10,0,30,0,0] and an average of 66000/40 = 1650 s.
            if (root.TryGetProperty("result", out var result) && result.TryGetProperty("skims", out var skims) && skims.ValueKind == JsonValueKind.Array) { double viaggiate = 0, attesa = 0, mancante = 0; double[] bins = new double[5]; foreach (var skim in skims.EnumerateArray()) { if (!skim.TryGetProperty("passengers", out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetDouble(out double v) || !double.IsFinite(v) || v <= 0) continue; if (!skim.TryGetProperty("expectedGeneralizedSeconds", out var e) || e.ValueKind != JsonValueKind.Number || !e.TryGetDouble(out double seconds) || !double.IsFinite(seconds) || seconds < 0) { mancante += v; continue; } viaggiate += v; attesa += v * seconds; bins[seconds <= 900 ? 0 : seconds <= 1800 ? 1 : seconds <= 3600 ? 2 : seconds <= 7200 ? 3 : 4] += v; } view["kpiCosts"] = JsonSerializer.SerializeToNode(new { travelledPax = viaggiate, missingPax = mancante, weightedWaitSeconds = bins, averageWaitSeconds = viaggiate > 0 ? attesa / viaggiate : (double?)null }); }
            // This must follow the skim block, because v2 results replace those costs with the
            // compact-detail figures.
            if (view["schema"]?.ToString() == "brasarix-transit-result-gpt-v2") view["kpiCosts"] = TransitCompactDetails_GPT.Costs_GPT(Path.GetDirectoryName(file), view);
            view["kpiEvidence"] = TransitKpiProjection_GPT.Cached_GPT(file, root);
            // Without a model object, demand sits at the root and is measured in
            // passengersPerHour. Otherwise it is measured in passengers. A missing demand array
            // throws.
            var input = root.TryGetProperty("model", out var m) ? m : default; bool modelOnly = input.ValueKind != JsonValueKind.Object; var demand = modelOnly ? root.GetProperty("demand") : input.GetProperty("demand"); double flow = 0; HashSet<string> networkZones = new(StringComparer.Ordinal);
            foreach (var d in demand.EnumerateArray()) { if (d.TryGetProperty(modelOnly ? "passengersPerHour" : "passengers", out var v) && v.ValueKind == JsonValueKind.Number) flow += v.GetDouble(); foreach (var n in new[] { "origin", "destination" }) if (d.TryGetProperty(n, out var z) && z.ValueKind == JsonValueKind.String && !String.IsNullOrWhiteSpace(z.GetString())) networkZones.Add(z.GetString()!); }
            // Hourly demand overrides the summed flow and sets the zone count, so the network zone
            // fallback below does not apply.
            if (root.TryGetProperty("hourlyDemand", out var hd) && hd.ValueKind == JsonValueKind.Object) { TransitHourlyDemand_GPT h = JsonSerializer.Deserialize<TransitHourlyDemand_GPT>(hd, new JsonSerializerOptions(JsonSerializerDefaults.Web))!; h.Validate(); flow = h.PassengersPerHour * h.Hours; view["demandZoneCount"] = h.Zones; }
            var prov = root.TryGetProperty("provenance", out var p2) ? p2 : default; bool scheduleResult = !modelOnly && input.TryGetProperty("mode", out var md) && md.GetString() == "schedule"; view["presentationSummary"] = JsonSerializer.SerializeToNode(new { method = scheduleResult ? "Orari delle corse" : "Frequenze medie", stops = !modelOnly ? (int?)Count(input, "stops") : null, runs = scheduleResult ? (int?)Count(input, "runs") : null, flow, transfers = Count(input, "transfers"), walks = modelOnly && root.TryGetProperty("nativeSource", out var source) ? Count(source, "walks") : Count(input, "walks"), warnings = PropertyOrNull(prov, "warnings") ?? Array.Empty<string>(), flowUnit = scheduleResult ? "passeggeri" : "passeggeri/ora", qualification = PropertyOrNull(prov, "qualification") ?? "Input espliciti del modello importato" });
            if (view!["demandZoneCount"] is null) view["demandZoneCount"] = networkZones.Count;
            // Only views whose filtered JSON is at most 48 MiB are cached. Each entry is charged
            // four times those bytes, at least 4096, against the 192 MiB limit, so a 10 MiB view
            // costs 40 MiB and a 48 MiB view fills the whole cache. Larger views are returned
            // uncached.
            if (stream.Length <= 48L * 1024 * 1024)
                return (JsonObject)(Presentation.Set(key, view, new MemoryCacheEntryOptions { Size = Math.Max(4096, stream.Length * 4) })!.DeepClone());
            return view;
        }
    }

    internal static string RenderReport_GPT(JsonObject report)
    {
        // The default JavaScript encoder escapes HTML-sensitive characters such as '<' and '&' in
        // the embedded payload.
        Dictionary<string, string> parts = new()
        {
            ["css"] = Resource_GPT("report_GPT.css"),
            ["js"] = Resource_GPT("report_GPT.js"),
            ["payload"] = report.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default })
        };
        // Replacement is a single pass, so placeholder text inside the inserted css, js or payload
        // is not expanded again.
        return Regex.Replace(Resource_GPT("template_GPT.html"), @"\{\{(payload|css|js)\}\}", m => parts[m.Groups[1].Value]);
    }

    /// <summary>
    /// The 256 MiB limit applies only to result.json or result.pending.json directly inside a
    /// 32-hex-digit run folder under transport-methods. Every other file gets 64 MiB.
    /// </summary>
    internal static long MaximumArtifactBytes_GPT(string file) => new FileInfo(file) is { } artifact && artifact.Directory is { } directory && artifact.Name is "result.json" or "result.pending.json" && directory.Parent?.Name == "transport-methods" && Guid.TryParseExact(directory.Name, "N", out _) ? 256L * 1024 * 1024 : 64L * 1024 * 1024;

    internal static string Contained_GPT(string root, string path) => ActivityDemandService.Contained(root, Path.GetFullPath(path, root));

    /// <summary>
    /// A nativeSource must name this exact project id and revision, and it must carry a demand
    /// array.
    /// </summary>
    internal static void ValidateBoundary_GPT(BrasaRixProjectIdentity project, JsonObject input)
    {
        // Only prepared-request keys are allowed, and exactly one of model or nativeSource. A
        // policy continuation requires schedule mode, not simple-deterministic, and a
        // scheduleMethod that is absent or split-gp.
        if (input.Any(p => p.Key is not ("model" or "users" or "nativeSource" or "hourlyDemand" or "demand" or "provenance" or "controls" or "scheduleMethod" or "assignmentMethod" or "walkingLimits" or "walkingSource" or "policyContinuation")))
            throw new InvalidDataException("Import a prepared transit request, not a result or a raw GTFS configuration."); if ((input["model"] is null) == (input["nativeSource"] is null)) throw new InvalidDataException("Supply exactly one model or nativeSource."); if (input["policyContinuation"] is {} policy && ((input["model"]?["mode"]?.ToString() != "schedule") || input["assignmentMethod"]?.ToString() == "simple-deterministic" || input["scheduleMethod"]?.ToString() is not null and not "split-gp")) throw new InvalidDataException("Choose an input for this assignment method."); if (input["policyContinuation"] is { } continuation) JsonSerializer.Deserialize<TransitPolicyContinuation_GPT>(continuation, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Files_GPT(project.ProjectDirectory);
        // Hourly demand needs the same project directory, schedule mode and an empty explicit
        // demand array.
        if (input["model"] is JsonObject model) { if (model["mode"]?.GetValue<string>() is not ("frequency" or "schedule")) throw new InvalidDataException("Choose frequency or schedule mode."); if (model["stops"] is not JsonArray || model["runs"] is not JsonArray || model["demand"] is not JsonArray) throw new InvalidDataException("Prepared stops, runs and explicit passenger demand required."); if (input["hourlyDemand"] is { } hourlyDemand) { TransitHourlyDemand_GPT hourly = JsonSerializer.Deserialize<TransitHourlyDemand_GPT>(hourlyDemand, new JsonSerializerOptions(JsonSerializerDefaults.Web))!; if (Path.GetFullPath(hourly.ProjectDirectory) != Path.GetFullPath(project.ProjectDirectory) || model["mode"].ToString() != "schedule" || model["demand"].AsArray().Count != 0) throw new InvalidDataException("Choose an input for this assignment method."); hourly.SourceFile(); }
            // Walking limits are schedule-only, allow just these two keys, and must each lie
            // within 0 to 86400 seconds.
            if (input["walkingLimits"] is JsonObject walk && (model["mode"].ToString() != "schedule" || walk.Any(p => p.Key is not ("accessEgressSeconds" or "transferSeconds")) || walk["accessEgressSeconds"].GetValue<int>() is < 0 or > 24 * 3600 || walk["transferSeconds"].GetValue<int>() is < 0 or > 24 * 3600)) throw new InvalidDataException("Check the simulation parameters."); if (input["walkingSource"] is {} walkingSource) { TransitPedestrianSource_GPT source = JsonSerializer.Deserialize<TransitPedestrianSource_GPT>(walkingSource, new JsonSerializerOptions(JsonSerializerDefaults.Web))!; if (model["mode"].ToString() != "schedule" || !string.Equals(Path.GetFullPath(source.ProjectDirectory), Path.GetFullPath(project.ProjectDirectory), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose an input for this assignment method."); source.SourceFile_GPT(); } }
        else { var source = input["nativeSource"]!.AsObject(); if (!string.Equals(BrasaRixProjectStore.ResolveProjectDirectory(source["projectPath"]!.GetValue<string>()), project.ProjectDirectory, StringComparison.OrdinalIgnoreCase) || source["expectedProjectId"]?.GetValue<string>() != project.ProjectId || source["expectedRevision"]?.GetValue<long>() != project.Revision) throw new InvalidOperationException("The saved design must belong to this exact project and revision."); if (input["demand"] is not JsonArray) throw new InvalidDataException("Native demand in passengers/hour required."); }
    }

    internal static async Task<string> Import_GPT(string projectPath, string? selectedFile = null)
    {
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        var input = selectedFile is null ? JsonNode.Parse(Resource_GPT("example_GPT.json"))!.AsObject() : Read_GPT(selectedFile);
        ValidateBoundary_GPT(project, input);
        string directory = Contained_GPT(project.ProjectDirectory, "scenarios/transit-simulation"), request = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json");
        // CreateNew never overwrites. Each import gets a fresh random name inside the contained
        // scenario folder.
        Directory.CreateDirectory(directory); using (var output = new FileStream(request, FileMode.CreateNew, FileAccess.Write)) JsonSerializer.Serialize(output, input, TransportMethodsService.Options);
        return Path.GetRelativePath(project.ProjectDirectory, request);
    }

    internal static object? Summary_GPT(JsonObject input)
    {
        // A summary stored by the presentation view takes precedence over recomputing it from the
        // input.
        if (input["presentationSummary"] is { } stored) return stored.DeepClone();
        var model = input["model"]?.AsObject(); bool schedule = model?["mode"]?.GetValue<string>() == "schedule"; var demand = (model?["demand"] ?? input["demand"]).AsArray();
        // Hourly flow is the rate times the window in seconds divided by 3600. For example, 1200
        // pph from 25200 to 32400 gives 2400 passengers.
        return new { method = schedule ? "Orari delle corse" : "Frequenze medie", stops = model?["stops"]?.AsArray().Count, runs = schedule ? model?["runs"]?.AsArray().Count : null, flow = input["hourlyDemand"] is { } summaryHourly ? summaryHourly["passengersPerHour"].GetValue<double>() * (summaryHourly["end"].GetValue<int>() - summaryHourly["start"].GetValue<int>()) / 3600 : demand.Sum(d => d?[model is null ? "passengersPerHour" : "passengers"]?.GetValue<double>() ?? 0), transfers = model?["transfers"]?.AsArray().Count ?? 0, walks = (model?["walks"] ?? input["nativeSource"]?["walks"])?.AsArray().Count ?? 0, warnings = input["provenance"]?["warnings"]?.AsArray().Select(w => w?.GetValue<string>() ?? "").ToArray() ?? [], flowUnit = schedule ? "passeggeri" : "passeggeri/ora", qualification = input["provenance"]?["qualification"]?.GetValue<string>() ?? "Input espliciti del modello importato" };
    }

    internal static async Task<JsonElement> Call_GPT(string projectPath, string operation, JsonObject? extra = null)
    {
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        JsonObject payload = extra?.DeepClone().AsObject() ?? [];
        // These identity fields overwrite any same-named keys supplied in extra.
        payload["projectPath"] = project.ProjectDirectory; payload["expectedProjectId"] = project.ProjectId; payload["expectedRevision"] = project.Revision;
        return await TransportMethodsService.DispatchAsync($"transport_methods_{operation}", JsonSerializer.SerializeToElement(payload));
    }

    internal static void PublishReport_GPT(BrasaRixProjectIdentity project, string folder, int exitCode)
    {
        var pending = Read_GPT(Path.Combine(folder, "result.pending.json")); var input = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "input.json"))));
        // Schema, input hash (case-insensitive hex) and convergence must all agree. A run is
        // accepted as converged only when the exit code is 0.
        if (pending["schema"]?.GetValue<string>() is not ("brasarix-transit-result-gpt-v1" or "brasarix-transit-result-gpt-v2") || !string.Equals(pending["inputSha256"]?.GetValue<string>(), input, StringComparison.OrdinalIgnoreCase) || pending["result"]?["converged"]?.GetValue<bool>() != (exitCode == 0)) throw new InvalidDataException("Transit result identity or convergence status does not match this execution.");
        if (pending["schema"].ToString() == "brasarix-transit-result-gpt-v2") TransitCompactDetails_GPT.Open_GPT(folder, pending, true);
        pending["kpiEvidence"] = TransitKpiProjection_GPT.Cached_GPT(Path.Combine(folder, "result.pending.json"), JsonSerializer.SerializeToElement(pending));
        if (pending["schema"].ToString() == "brasarix-transit-result-gpt-v2") pending["kpiCosts"] = TransitCompactDetails_GPT.Costs_GPT(folder, pending);
        // The report is written beside the target first. The move refuses to overwrite, so an
        // existing index.html makes publishing throw.
        var html = RenderReport_GPT(pending); var destination = Path.Combine(folder, "index.html"); var temp = destination + ".pending"; File.WriteAllText(temp, html); File.Move(temp, destination, false);
    }

    internal static async Task<(string Path, bool Stale)> ReportPath_GPT(string projectPath, string runId)
    {
        // The run id must be 32 hex digits with no separators, and it is checked before any path
        // is built from it.
        if (!Guid.TryParseExact(runId, "N", out _)) throw new InvalidDataException("Invalid transit run identifier.");
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        string folder = Contained_GPT(project.ProjectDirectory, Path.Combine("results", "transport-methods", runId));
        var manifest = Read_GPT(Contained_GPT(project.ProjectDirectory, Path.Combine(folder, "manifest.json")));
        var status = Read_GPT(Contained_GPT(project.ProjectDirectory, Path.Combine(folder, "status.json")));
        if (manifest["method"]?.GetValue<string>() is not (Method_GPT or "transit-simple") || manifest["projectId"]?.GetValue<string>() != project.ProjectId || status["published"]?.GetValue<bool>() != true) throw new InvalidDataException("No published TPL report belongs to this project/run.");
        var result = ReadElement_GPT(Contained_GPT(project.ProjectDirectory, Path.Combine(folder, "result.json")));
        // The published result must carry the same input hash that the manifest froze.
        if (!string.Equals(result.GetProperty("inputSha256").GetString(), manifest["inputSha256"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Published result and frozen input identity disagree.");
        // A revision mismatch does not block the report. It is returned with Stale set.
        return (Contained_GPT(project.ProjectDirectory, Path.Combine(folder, "index.html")), manifest["sourceRevision"].GetValue<long>() != project.Revision);
    }

    internal static object? PropertyOrNull(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement property) ? property : null;

    internal static int ArrayCount(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement items) && items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0;

    /// <summary>
    /// This applies the same filtering rules as the local writer in ReadPresentation_GPT.
    /// </summary>
    internal static void WriteFiltered(JsonElement value, string context, Utf8JsonWriter writer, bool includeInfrastructure)
    {
        writer.WriteStartObject();
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if ((context == "provenance" && property.Name == "infrastructureSupport" && !includeInfrastructure) || ((context is "root" or "model") && property.Name == "demand") || (context is "result" or "class" && property.Name is "skims" or "destinationLinkFlows" or "destinationNodes" or "destinationClasses")) continue;
            writer.WritePropertyName(property.Name);
            if (context == "root" && property.Name is "model" or "result" or "provenance" && property.Value.ValueKind == JsonValueKind.Object) { WriteFiltered(property.Value, property.Name, writer, includeInfrastructure); continue; }
            if (context == "result" && property.Name == "classes" && property.Value.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var row in property.Value.EnumerateArray()) WriteFiltered(row, "class", writer, includeInfrastructure); writer.WriteEndArray(); continue; }
            property.Value.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
}

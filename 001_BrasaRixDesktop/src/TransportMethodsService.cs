/*
 * Runs transport-method studies (freight, transit, multimodal and two transit assignment variants)
 * as external worker processes for one project, then serves their results in bounded pages. Every
 * command first loads the project and checks the caller's expected id and revision. Prepare
 * validates and hashes the input. Start requires that same hash, freezes the input and a manifest
 * into a GUID-named run folder, and launches the worker. Observe waits for the worker and, under
 * the shared Gate, promotes the pending result and writes status.json last. The static Processes
 * map is how status, cancellation and the one-job-per-project rule see live workers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
// Transport methods are visible only inside the project containing their
// validated input. Protocols are freight, transit and multimodal; algorithms
// and parameters are reviewed in the selected worker rather than trusted from
// strings supplied by the UI.
internal static class TransportMethodsService
{
    /// <summary>
    /// Live workers keyed by the full path of their run folder; an entry exists from a successful
    /// start until Observe's final cleanup.
    /// </summary>
    private static readonly ConcurrentDictionary<string, System.Diagnostics.Process> Processes = new();
    /// <summary>
    /// Serializes job starts, cancellation and result finalization, so the single-job check, the
    /// Cancelled set and the publish step never interleave.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Allows only one result.json to be loaded for paging at a time, since each read may hold up
    /// to 256 MiB.
    /// </summary>
    private static readonly SemaphoreSlim ResultReads = new(1, 1);
    /// <summary>
    /// Run folders whose cancellation was requested; only touched while Gate is held, and consumed
    /// by Observe once the worker exits.
    /// </summary>
    private static readonly HashSet<string> Cancelled = new(StringComparer.Ordinal);
    /// <summary>
    /// True only when id is a 32-hex-digit GUID and a worker is registered under the run folder
    /// built from project; the key must match the path form used at start.
    /// </summary>
    internal static bool OwnsRunningJob(string project, string id) => Guid.TryParseExact(id, "N", out _) && Processes.ContainsKey(Path.Combine(project, "results", "transport-methods", id));
    internal static bool Handles(string command) => command is "transport_methods_catalog" or "transport_methods_prepare" or "transport_methods_example" or "transport_methods_start" or "transport_methods_job" or "transport_methods_cancel" or "transport_methods_result" or "transport_methods_publish_matrices";
    /// <summary>
    /// Web defaults give camelCase names for the anonymous objects written to manifests, statuses
    /// and replies.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Options);
    /// <summary>
    /// Resolves path against root into an absolute path before ActivityDemandService.Contained
    /// checks it. Every project file this class opens or creates goes through it.
    /// </summary>
    private static string Contained(string root, string path) => ActivityDemandService.Contained(root, Path.GetFullPath(path, root));
    /// <summary>
    /// Maps a method id to a worker executable path; the file's existence is checked separately by
    /// callers.
    /// </summary>
    private static string Worker(string method)
    {
        // The two transit assignment variants share one worker, and their path is decided
        // elsewhere.
        if (method is "transit-hyperpath" or "transit-simple") return TransitSimulationService_GPT.Worker_GPT();
        if (method is not ("freight" or "transit" or "multimodal")) throw new InvalidDataException("Method must be freight, transit or multimodal.");
        // For example, "multimodal" reads BRASARIX_CALENDAR_WORKER and otherwise falls back
        // to CalendarWorker/BrasaRix.CalendarWorker.exe under the application base.
        var folder = method == "freight" ? "Freight" : method == "multimodal" ? "Calendar" : "StaticTransit";
        var configured = Environment.GetEnvironmentVariable($"BRASARIX_{folder.ToUpperInvariant()}_WORKER");
        return string.IsNullOrWhiteSpace(configured) ? Path.Combine(AppContext.BaseDirectory, $"{folder}Worker", $"BrasaRix.{folder}Worker.exe") : Path.GetFullPath(configured);
    }
    /// <summary>
    /// Rejects a file over max before parsing, so an oversized artifact fails fast; the default cap
    /// is 256 MiB.
    /// </summary>
    private static JsonObject Read(string path, long max = 256L * 1024 * 1024)
    {
        if (new FileInfo(path).Length > max) throw new InvalidDataException("Artifact exceeds the bounded native reader.");
        return ResultBlob.ReadObject(path, max);
    }
    private static void Write(string path, object value) => WriteAtomicJson(path, value);
    internal static void WriteAtomicJson(string path, object value)
    {
        // The temporary name sits next to the target with a random suffix, so concurrent writers
        // never share a temporary file and the rename stays within one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = File.Create(temporary)) JsonSerializer.Serialize(stream, value, Options);
        // The rename replaces the target in one step, so a reader sees the old or the new whole
        // file. Transient failures are retried with delays of 20, 40, 80 and 160 ms, then 200 ms
        // four times, about 1.1 s in all. The ninth failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try { File.Move(temporary, path, overwrite: true); break; }
            catch (Exception error) when (attempt < 8 && IsTransientReplacementFailure(error))
            { Thread.Sleep(Math.Min(20 * (1 << attempt), 200)); }
        }
    }
    /// <summary>
    /// Only I/O or access exceptions whose low 16 bits of HResult fall in a fixed set count as
    /// transient; anything else escapes on the first try.
    /// </summary>
    private static bool IsTransientReplacementFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException &&
        ((error.HResult & 0xffff) is 5 or 32 or 33);
    /// <summary>
    /// Stops a command issued against a stale view. GetProperty throws if expectedRevision is
    /// absent, so both fields are effectively required.
    /// </summary>
    private static void Identity(BrasaRixProjectIdentity p, JsonElement args)
    {
        if (MatrixNativeCommands.Required(args, "expectedProjectId") != p.ProjectId || args.GetProperty("expectedRevision").GetInt64() != p.Revision)
            throw new InvalidOperationException("Project identity/revision changed; refresh before this operation.");
    }
    /// <summary>
    /// Validates the input file for the method and returns the exact bytes that are hashed, frozen
    /// into the run and fed to the worker. Inputs are capped at 64 MiB.
    /// </summary>
    private static byte[] Input(BrasaRixProjectIdentity p, string method, string path)
    {
        var root = Read(path, 64L * 1024 * 1024);
        if (method is "transit-hyperpath" or "transit-simple")
        {
            TransitSimulationService_GPT.ValidateBoundary_GPT(p, root);
            if (method is "transit-simple")
            {
                if (root["assignmentMethod"]?.GetValue<string>() != "simple-deterministic" ||
                    root["scheduleMethod"] is not null)
                    throw new InvalidDataException("Automatic simple TPL requires an uncapacitated deterministic input; prepare it again.");
            }
        }
        else if (method == "freight")
        {
            // Freight inputs must declare the scenario schema and one of six operations.
            if (root["schema"]?.GetValue<string>() != "brasarix.freight-scenario/1" ||
                root["operation"]?.GetValue<string>() is not
                ("mrio" or "mrio-feedback" or "urban" or "urban-feedback" or "routing" or "osm-activities"))
                throw new InvalidDataException("Unsupported freight scenario protocol.");
        }
        else
        {
            // Plain transit and multimodal inputs must point back to this very project directory
            // (compared case-insensitively), project id and revision. A mismatch in any of the
            // three is rejected.
            if (method == "multimodal" && root["schema"]?.GetValue<string>() != "brasarix.multimodal/1")
                throw new InvalidDataException("Unsupported multimodal protocol.");
            var sourceValue = root["source"]?.AsObject() ?? throw new InvalidDataException("Native TPL source required.");
            if (string.Equals(BrasaRixProjectStore.ResolveProjectDirectory(sourceValue["projectPath"]!.GetValue<string>()), p.ProjectDirectory, StringComparison.OrdinalIgnoreCase) &&
                sourceValue["expectedProjectId"]?.GetValue<string>() == p.ProjectId && sourceValue["expectedRevision"]?.GetValue<long>() == p.Revision) { }
            else throw new InvalidOperationException("TPL input must reference this exact project/revision.");
        }
        // Hyperpath inputs carrying hourlyDemand are passed through byte for byte. Every other
        // input is re-serialized from the parsed tree, so prepare and start hash identical bytes
        // for an unchanged file.
        if (method == "transit-hyperpath" && root["hourlyDemand"] is not null)
            return System.IO.File.ReadAllBytes(path);
        // Machine-generated full-city inputs retain complete arrays but use compact serialization.
        var profile = root["provenance"]?["automaticProfile"]?.ToString();
        // Only the one automatic profile is written compactly; all others use the shared indented
        // options.
        var jsonOptions = profile == "pescara-workflow/1"
            ? new JsonSerializerOptions(Options) { WriteIndented = false }
            : Options;
        return Encoding.UTF8.GetBytes(root.ToJsonString(jsonOptions));
    }
    /// <summary>
    /// Runs the whole command on the thread pool, so synchronous file and database work does not
    /// block the caller.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string command, JsonElement args) =>
        Task.Run(() => DispatchCoreAsync(command, args));
    private static async Task<JsonElement> DispatchCoreAsync(string command, JsonElement args)
    {
        var p = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        Identity(p, args);
        // All run folders live under results/transport-methods inside the project.
        var root = Contained(p.ProjectDirectory, Path.Combine(p.ProjectDirectory, "results", "transport-methods"));
        if (command == "transport_methods_catalog")
        {
            // Paging uses a 50-run page. For example, offset 0 with 120 runs takes 51 folders,
            // shows 50 and returns nextOffset 50; with 30 runs, nextOffset is null.
            var offset = args.TryGetProperty("offset", out var offsetArg) ? offsetArg.GetInt32() : 0;
            if (offset < 0) throw new InvalidDataException("Nonnegative offset required.");
            // Catalog must stay responsive even when old runs contain large result blobs;
            // only manifests and status are read, and the page is capped before they are.
            var allRuns = Directory.Exists(root) ? [.. Directory.EnumerateDirectories(root).Where(f => Guid.TryParseExact(Path.GetFileName(f), "N", out _)).OrderDescending().Skip(offset).Take(51)] : Array.Empty<string>();
            // Each run contributes a shaped manifest and a status; Status turns a "running" run
            // without a live worker into "interrupted".
            var runs = allRuns.Take(50).Select(f => { Contained(p.ProjectDirectory, f); return new { runId = Path.GetFileName(f), manifest = Shape(Read(Path.Combine(f, "manifest.json"))), status = Shape(Status(f)) }; }).ToArray();
            var versions = new List<object>();
            // The database is opened read-only, and the design-version table is queried only if
            // sqlite_master shows it exists.
            using var c = BrasaRixProjectStore.OpenConnection(p.DatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly); c.Open();
            using (var t = c.CreateCommand())
            {
                t.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_transit_design_versions'";
                if (t.ExecuteScalar() != null)
                {
                    t.CommandText = "SELECT id,name,source_revision FROM ms_transit_design_versions WHERE project_id=$p ORDER BY created_utc DESC LIMIT 100";
                    t.Parameters.AddWithValue("$p", p.ProjectId);
                    // A design is stale when its source revision differs from the current project
                    // revision.
                    using var r = t.ExecuteReader(); while (r.Read()) versions.Add(new { id = r.GetString(0), name = r.GetString(1), sourceRevision = r.GetInt64(2), isStale = r.GetInt64(2) != p.Revision });
                }
            }
            return Json(new
            {
                projectId = p.ProjectId,
                projectRevision = p.Revision,
                methods = new[] { "freight", "transit", "multimodal", "transit-hyperpath", "transit-simple" }.Select(m => new { id = m, workerReady = File.Exists(Worker(m)), measurementContext = m == "freight" ? "BrasaRix Freight Logistics" : m == "multimodal" ? "BrasaRix Calendar Multimodal" : "BrasaRix Public Transport" }),
                transitDesigns = versions,
                runs,
                nextOffset = allRuns.Length > 50 ? offset + 50 : (int?)null,
                note = "Freight: MRIO/commodity/logistics, CityGoods/hierarchical generation, routing and OSM candidates. Transit: native design passenger assignment. Calendar Multimodal: static road/TPL equilibrium with fixed, power-law and logit modal demand. Use project-contained reviewed JSON inputs; results are independent study artifacts, not calibrated forecasts."
            });
        }
        if (command == "transport_methods_example")
        {
            // Copies a bundled example from the Examples folder beside the freight worker into a
            // new GUID-named scenario file. CreateNew throws rather than overwrite an existing
            // file.
            var method = MatrixNativeCommands.Required(args, "example");
            if (method is not ("urban-feedback" or "mrio-feedback" or "routing" or "osm-activities")) throw new InvalidDataException("Unknown freight example.");
            var input = Contained(p.ProjectDirectory, Path.Combine(p.ProjectDirectory, "scenarios", "transport-methods", Guid.NewGuid().ToString("N") + ".json"));
            Directory.CreateDirectory(Path.GetDirectoryName(input)!);
            var source = Path.Combine(Path.GetDirectoryName(Worker("freight"))!, "Examples", method + ".json");
            using var destination = new FileStream(input, FileMode.CreateNew, FileAccess.Write);
            using var original = File.OpenRead(source);
            await original.CopyToAsync(destination);
            return Json(new { inputPath = Path.GetRelativePath(p.ProjectDirectory, input), copied = true, uiOwnedUpstreamAdapterRequired = true });
        }
        if (command is "transport_methods_prepare" or "transport_methods_start")
        {
            // The SHA-256 of the validated input bytes, as lowercase hex, ties prepare to start.
            var method = MatrixNativeCommands.Required(args, "method"); var worker = Worker(method); var path = Contained(p.ProjectDirectory, MatrixNativeCommands.Required(args, "inputPath")); var bytes = Input(p, method, path); var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Prepare stops here and writes nothing; it reports the hash the caller must echo back
            // as expectedInputSha256.
            if (command == "transport_methods_prepare") return Json(new { method, projectId = p.ProjectId, projectRevision = p.Revision, inputSha256 = hash, inputBytes = bytes.Length, workerReady = File.Exists(worker), preflightStatus = "Protocol/project boundary checked; numerical feasibility and convergence are checked by execution.", adapterSummary = Shape(JsonNode.Parse(bytes)!) });
            // If the file changed after prepare, Input yields different bytes and the start is
            // refused.
            if (MatrixNativeCommands.Required(args, "expectedInputSha256") != hash) throw new InvalidOperationException("Input changed since preparation; review it again.");
            if (!File.Exists(worker)) throw new FileNotFoundException("This installation does not contain the requested worker.");
            await Gate.WaitAsync();
            try
            {
                // Any registered worker whose folder lies under this project's results root blocks
                // a second start, so each project has at most one running job.
                if (Processes.Keys.Any(f => f.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A transport-method job is already running in this project.");
                if (method is "transit-hyperpath" or "transit-simple")
                {
                    // Transit runs invalidate the project's PDF reports for the model mode, which
                    // defaults to "frequency" when model.mode is absent or null.
                    using (var input = JsonDocument.Parse(bytes)) { var mode = input.RootElement.TryGetProperty("model", out var model) && model.TryGetProperty("mode", out var m) ? m.GetString() ?? "frequency" : "frequency"; ProjectPdfReports.Invalidate(p.ProjectDirectory, p.ProjectId, mode, null, Path.GetRelativePath(p.ProjectDirectory, path), "rerun"); }
                }
                // The input is frozen as input.json in the run folder, so later edits to the
                // source file cannot change what was run or published.
                var name = Guid.NewGuid().ToString("N"); var folder = Contained(p.ProjectDirectory, Path.Combine(root, name)); Directory.CreateDirectory(folder); File.WriteAllBytes(Path.Combine(folder, "input.json"), bytes);
                // The manifest records the input hash and a hash of the worker executable, so a
                // run can be matched to the binary that produced it.
                Write(Path.Combine(folder, "manifest.json"), new { id = name, method, projectId = p.ProjectId, sourceRevision = p.Revision, createdUtc = DateTimeOffset.UtcNow, inputSha256 = hash, inputPath = Path.GetRelativePath(p.ProjectDirectory, path), workerSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(worker))).ToLowerInvariant() });
                // Status is written before launch, so a crash before launch completes leaves a
                // "running" status that Status reports as "interrupted".
                Write(Path.Combine(folder, "status.json"), new { state = "running", published = false });
                var info = new ProcessStartInfo(worker) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Freight gets --run and multimodal gets --multimodal; the transit workers get
                // only the two paths. The worker writes result.pending.json, which Observe later
                // promotes.
                if (method is "freight") { info.ArgumentList.Add("--run"); }
                else if (method is "multimodal") info.ArgumentList.Add("--multimodal");
                info.ArgumentList.Add(Path.Combine(folder, "input.json")); info.ArgumentList.Add(Path.Combine(folder, "result.pending.json"));
                // A launch failure is recorded as "failed" in the run's status and then rethrown
                // to the caller.
                Process process; try { process = Process.Start(info) ?? throw new IOException("Worker could not start."); } catch (Exception error) { Write(Path.Combine(folder, "status.json"), new { state = "failed", published = false, reason = error.Message }); throw; }
                // The process is registered before Observe starts. Observe's finalization waits on
                // Gate, which this call still holds until it returns.
                Processes[folder] = process; _ = Observe(p, folder, process);
                return Json(new { runId = name, state = "running", published = false });
            }
            finally { Gate.Release(); }
        }
        // The run id must be a GUID in "N" form, so it cannot carry path separators into the
        // folder path.
        var runId = MatrixNativeCommands.Required(args, "runId"); if (!Guid.TryParseExact(runId, "N", out _)) throw new InvalidDataException("Invalid run identifier.");
        var run = Contained(p.ProjectDirectory, Path.Combine(root, runId)); var manifest = Read(Path.Combine(run, "manifest.json")); if (manifest["projectId"]!.GetValue<string>() != p.ProjectId) throw new InvalidDataException("Run belongs to another project.");
        // Cancellation marks the run and kills the worker's whole process tree. Observe then sees
        // the mark and writes "cancelled", so the status returned here may still read "running".
        if (command == "transport_methods_cancel") { await Gate.WaitAsync(); try { if (Processes.TryGetValue(run, out var process)) { Cancelled.Add(run); if (!process.HasExited) process.Kill(true); } } finally { Gate.Release(); } }
        var status = Status(run);
        if (command is "transport_methods_job" or "transport_methods_cancel") return Json(new { runId, manifest = Shape(manifest), status, isStale = manifest["sourceRevision"]!.GetValue<long>() != p.Revision });
        if (command == "transport_methods_publish_matrices")
        {
            // Matrix publication needs a published freight run built on the current revision.
            if (status["published"]?.GetValue<bool>() != true || manifest["method"]?.GetValue<string>() != "freight") throw new InvalidDataException("A completed freight study is required.");
            if (manifest["sourceRevision"]!.GetValue<long>() != p.Revision) throw new InvalidOperationException("Study revision is stale; execute the reviewed scenario again.");
            var source = Contained(p.ProjectDirectory, Path.Combine(run, "input.json")); var resultPath = Contained(p.ProjectDirectory, Path.Combine(run, "result.json"));
            var inputHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).ToLowerInvariant(); var result = Read(resultPath);
            // The frozen input is hashed again and must equal both the manifest hash and the
            // result's sourceSha256. The latter comparison ignores case.
            if (inputHash != manifest["inputSha256"]?.GetValue<string>() || !string.Equals(inputHash, result["sourceSha256"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Frozen input and result fingerprints disagree.");
            // The result file's own hash is passed along with both parsed documents.
            return Json(await FreightMatrixPublication.PublishAsync(p, runId, inputHash, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(resultPath))).ToLowerInvariant(), Read(source), result));
        }
        // Every other command reaching here must be a result read of a published run.
        if (command != "transport_methods_result" || status["published"]?.GetValue<bool>() != true) throw new InvalidDataException("No published result for this run.");
        string pointer = args.TryGetProperty("pointer", out var ptr) ? ptr.GetString() ?? "" : "";
        // Pointers are empty (meaning the whole result) or start with '/', and are limited to 2000
        // characters.
        if (pointer.Length > 2000 || (pointer.Length > 0 && !pointer.StartsWith('/'))) throw new InvalidDataException("Use a JSON pointer starting with /.");
        int offsetValue = args.TryGetProperty("offset", out var offsetElement) ? offsetElement.GetInt32() : 0;
        int limit = args.TryGetProperty("limit", out var limitElement) ? limitElement.GetInt32() : 100;
        if (offsetValue < 0 || limit < 1 || limit > 500) throw new InvalidDataException("Result page: offset >=0 and 1<=limit<=500.");
        await ResultReads.WaitAsync();
        try
        {
            var resultPath = Contained(p.ProjectDirectory, Path.Combine(run, "result.json"));
            // Result reads stop at the same 256 MiB result-artifact cap.
            if (new FileInfo(resultPath).Length > 256L * 1024 * 1024)
                throw new InvalidDataException("Artifact exceeds the bounded native reader.");
            var value = ResultBlob.Read(resultPath, 256L * 1024 * 1024);
            if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("JSON object required.");
            // Walks the JSON pointer, unescaping ~1 before ~0 as the pointer standard requires.
            // For example, "/a~1b/0" selects key "a/b", then index 0. An out-of-range index
            // throws. A missing key yields an undefined value, which throws on the next token or
            // returns null if it was the last.
            foreach (var token in pointer.Split('/').Skip(1)) { var key = token.Replace("~1", "/").Replace("~0", "~"); if (value.ValueKind == JsonValueKind.Array && int.TryParse(key, out var i) && i >= 0 && i < value.GetArrayLength()) value = value[i]; else if (value.ValueKind == JsonValueKind.Object) value = value.TryGetProperty(key, out var child) ? child : default; else throw new InvalidDataException("Unknown result pointer."); }
            // Arrays are paged. count is the full length, and offset..offset+limit items are each
            // shaped to depth 2. For example, offset 100 and limit 100 on a 250-item array return
            // items 100 to 199. Non-arrays are shaped to depth 3.
            return Json(new { runId, pointer, sourceRevision = manifest["sourceRevision"]!.GetValue<long>(), isStale = manifest["sourceRevision"]!.GetValue<long>() != p.Revision, count = value.ValueKind == JsonValueKind.Array ? value.GetArrayLength() : (int?)null, value = value.ValueKind == JsonValueKind.Array ? (JsonNode?)new JsonArray(value.EnumerateArray().Skip(offsetValue).Take(limit).Select(v => ShapeElement(v, 2)).ToArray()) : ShapeElement(value, depth: 3) });
        }
        finally { ResultReads.Release(); }
    }
    /// <summary>
    /// Builds a bounded preview. Nested arrays become a type/count summary, objects keep their
    /// first 80 properties down to depth, and scalars whose serialized text exceeds 4000 characters
    /// are replaced by a note.
    /// </summary>
    private static JsonNode? ShapeElement(JsonElement value, int depth) => value.ValueKind switch
    {
        JsonValueKind.Array => JsonSerializer.SerializeToNode(new { type = "array", count = value.GetArrayLength() }),
        JsonValueKind.Object => depth > 0 ? new JsonObject(value.EnumerateObject().Take(80).Select(p => new KeyValuePair<string, JsonNode?>(p.Name, ShapeElement(p.Value, depth - 1)))) : JsonValue.Create("object; select a deeper JSON pointer"),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ => JsonSerializer.Serialize(value).Length > 4000 ? JsonValue.Create("long scalar; see saved artifact") : JsonNode.Parse(value.GetRawText())
    };
    /// <summary>
    /// Same bounded preview for parsed nodes, used for manifests, statuses and prepare summaries.
    /// Other values are deep-cloned, so the preview never shares nodes with the source tree.
    /// </summary>
    private static JsonNode Shape(JsonNode? node, int depth = 2) => node switch { JsonArray a => JsonSerializer.SerializeToNode(new { type = "array", count = a.Count }), JsonObject o when depth > 0 => new JsonObject(o.Take(80).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Shape(p.Value, depth - 1)))), JsonObject => JsonValue.Create("object; select a deeper JSON pointer"), JsonValue v when v.ToJsonString().Length > 4000 => JsonValue.Create("long scalar; see saved artifact"), _ => node?.DeepClone()! };
    /// <summary>
    /// The stored "running" state is trusted only while a worker is registered for the folder;
    /// otherwise "interrupted" is reported without rewriting the file.
    /// </summary>
    private static JsonObject Status(string folder)
    {
        var value = Read(Path.Combine(folder, "status.json"));
        return value["state"]?.GetValue<string>() == "running" && !Processes.ContainsKey(folder) ? new JsonObject { ["state"] = "interrupted", ["published"] = false } : value;
    }
    /// <summary>
    /// Reads the stream to its end but keeps only the last 4000 characters. For example, 10,000
    /// characters of output return characters 6,001 to 10,000.
    /// </summary>
    private static async Task<string> Drain(StreamReader reader)
    {
        var buffer = new char[4096]; string tail = "";
        for (int n; (n = await reader.ReadAsync(buffer)) > 0;) { tail += new string(buffer, 0, n); if (tail.Length > 4000) tail = tail[^4000..]; }
        return tail;
    }
    /// <summary>
    /// Owns one worker from launch to final status. It always removes the worker from Processes and
    /// disposes it, whatever the outcome.
    /// </summary>
    private static async Task Observe(BrasaRixProjectIdentity source, string folder, System.Diagnostics.Process process)
    {
        using var monitor = SimulationActivity.Begin(
            Read(Path.Combine(folder, "manifest.json"))["method"]?.GetValue<string>() is
                "transit" or "transit-simple" or "transit-hyperpath"
                ? "Passenger assignment"
                : "Simulation");
        // Both redirected streams are read concurrently while the worker runs, so output keeps
        // being consumed until the worker exits.
        var timer = Stopwatch.StartNew(); var stdout = Drain(process.StandardOutput); var stderr = monitor.DrainAsync(process.StandardError, 4000);
        try
        {
            // Exit and both drains complete before Gate is taken, so finalization cannot start
            // while the starting command still holds it.
            await process.WaitForExitAsync(); var error = await stderr; await stdout;
            await Gate.WaitAsync();
            try
            {
                // A cancellation request takes precedence over the exit code and any partial
                // result.
                if (Cancelled.Remove(folder)) { Write(Path.Combine(folder, "status.json"), new { state = "cancelled", published = false, runtimeSeconds = timer.Elapsed.TotalSeconds }); monitor.Complete("Cancelled"); return; }
                // Exit codes 0 and 2 both count as success, but only if the worker left
                // result.pending.json; otherwise the stderr tail feeds the failure message.
                if ((process.ExitCode != 0 && process.ExitCode != 2) || !System.IO.File.Exists(Path.Combine(folder, "result.pending.json"))) throw new InvalidDataException(TransitWorkerFailure_GPT.Message_GPT(error));
                var current = await BrasaRixProjectStore.InspectAsync(source.ProjectDirectory);
                // A result computed from a revision that is no longer current is rejected instead
                // of published.
                if (current.ProjectId != source.ProjectId || current.Revision != source.Revision) throw new InvalidOperationException("Source changed during computation; result was not published.");
                // The pending result is read once up front to enforce the size cap and JSON object
                // shape before anything is published.
                Read(Path.Combine(folder, "result.pending.json")); var method = Read(Path.Combine(folder, "manifest.json"))["method"]?.GetValue<string>();
                if (method is "transit-hyperpath" or "transit-simple")
                    TransitSimulationService_GPT.PublishReport_GPT(source, folder, process.ExitCode);
                // Publish the full native result behind status.json; the worker's
                // temporary artifact is removed.
                ResultBlob.Write(Path.Combine(folder, "result.json"), JsonSerializer.SerializeToElement(Read(Path.Combine(folder, "result.pending.json"))));
                // Only after result.json is written does the pending file go away. status.json is
                // written last, so published=true appears only once the result exists.
                File.Delete(Path.Combine(folder, "result.pending.json"));
                // certificateMeansFeasible records whether the worker exited with code 2.
                Write(Path.Combine(folder, "status.json"), new { state = "completed", published = true, processExitCode = process.ExitCode, certificateMeansFeasible = process.ExitCode == 2, runtimeSeconds = timer.Elapsed.TotalSeconds });
            }
            finally { Gate.Release(); }
        }
        catch (Exception error)
        {
            // Any failure from exit checks, the revision check or publishing lands here and is
            // recorded as "failed" with its message.
            monitor.Fail(error);
            Write(Path.Combine(folder, "status.json"), new { state = "failed", published = false, reason = error.Message, runtimeSeconds = timer.Elapsed.TotalSeconds });
        }
        finally
        {
            // Dispose the process handle deterministically.
            _ = Processes.TryRemove(folder, out _);
            // Once the entry is removed, Status relies on the file state written above.
            process.Dispose();
        }
    }
}

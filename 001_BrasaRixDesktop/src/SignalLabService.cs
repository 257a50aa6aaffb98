/*
 * Stores signal studies in an absolute module folder and runs calculations on them as background
 * jobs. DirectoryFor vets the path before Read or Save touches a file: it checks the manifest type
 * and rejects reparse points from the folder up to its root. Save uses optimistic concurrency, so
 * the caller must send back the SHA-256 hash it last read, and each accepted study is also copied
 * into a versions folder named by content hash. DispatchAsync routes JSON commands, and the long
 * operations register a Job in a shared in-memory dictionary, one running job per folder. A
 * finished run is written to signal-runs, and "job" can still return it when memory has no entry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class SignalLabService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Hash uses these options too,
    /// so changing them changes every stored hash and invalidates the expectedHash values clients
    /// hold.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Keyed by 32-hex-digit job ids. Nothing here removes entries, so finished jobs stay readable
    /// from memory for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Job> Jobs = new();
    /// <summary>
    /// Serializes the check-then-insert in DispatchCoreAsync, because the concurrent dictionary
    /// alone would let two requests both see no running job.
    /// </summary>
    private static readonly object JobGate = new();

    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, JsonOptions);

    /// <summary>
    /// Hashes the study as serialized with JsonOptions, not the file bytes on disk, so reformatting
    /// the file by hand does not change the hash.
    /// </summary>
    internal static string Hash(SignalDesign_GPT.Study_GPT study) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(study, JsonOptions))).ToLowerInvariant();

    /// <summary>
    /// Returns the normalized full path or throws InvalidDataException. A manifest that is not
    /// valid JSON throws JsonException from the deserializer instead.
    /// </summary>
    private static string DirectoryFor(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Use an absolute BrasaRix Signal module folder.");
        string root = Path.GetFullPath(path);
        string manifestPath = Path.Combine(root, "module.msmodule");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("Open or create a BrasaRix Signal module first.");
        if (JsonSerializer.Deserialize<ModuleProjectManifest>(File.ReadAllText(manifestPath), JsonOptions)?.ModuleType != "signal_design")
            throw new InvalidDataException("This folder is not a BrasaRix Signal study.");
        // Walks from the module folder up through every ancestor, so a link anywhere on the path
        // rejects it.
        for (var link = new DirectoryInfo(root); link is not null; link = link.Parent)
            if ((link.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Module directory links are not supported.");
        return root;
    }

    internal static object Read(string path)
    {
        string directory = DirectoryFor(path);
        string studyPath = Path.Combine(directory, "signal-study.json");
        var study = File.Exists(studyPath)
            ? JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(File.ReadAllText(studyPath), JsonOptions)
            : null;
        string runs = Path.Combine(directory, "signal-runs");
        // Lists at most 100 run ids, newest write first. Each id is a file name without .json,
        // matching the job ids that "job" accepts.
        string[] ids = Directory.Exists(runs) ? new DirectoryInfo(runs).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(100).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToArray() : [];
        string examplePath = Path.Combine(directory, "EXAMPLE.json");
        // EXAMPLE.json is read without JsonOptions and passed through untyped, as stored.
        JsonElement? example = File.Exists(examplePath) ? JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(examplePath)) : null;
        // The hash is what the client must send back as expectedHash. It is null when no study
        // exists, which is exactly what Save requires for a first save.
        return new { study, hash = study is null ? null : Hash(study), savedRuns = ids, example };
    }

    internal static object Save(string path, SignalDesign_GPT.Study_GPT study, string? expectedHash)
    {
        // Validation runs before any file access, so an invalid study never takes the lock.
        SignalDesign_GPT.Engine_GPT.RequireValid_GPT(study);
        string directory = DirectoryFor(path);
        // The exclusive handle serializes saves, including ones from other processes, which fail
        // to open the lock file while it is held. The lock file itself is left in place.
        using var writeLock = new FileStream(Path.Combine(directory, "signal-write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string studyPath = Path.Combine(directory, "signal-study.json");
        SignalDesign_GPT.Study_GPT? current = File.Exists(studyPath) ? JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(File.ReadAllText(studyPath), JsonOptions) : null;
        // Example: with no study file, only a null expectedHash passes. Once a study is stored,
        // only its exact hash passes, and anything else is treated as a stale revision.
        if (current is not null ? Hash(current) != expectedHash : expectedHash is not null)
            throw new InvalidDataException("The study changed; reopen before saving this revision.");
        if (current is not null && current.Id != study.Id) throw new InvalidDataException("Use a new module for a different study identity.");
        string hash = Hash(study);
        string versions = Path.Combine(directory, "signal-versions");
        Directory.CreateDirectory(versions);
        string json = JsonSerializer.Serialize(study, JsonOptions);
        string versionPath = Path.Combine(versions, hash + ".json");
        // The file is named by content hash, so saving identical content again writes nothing new.
        // Two distinct saves give two files, which RunAsync checks.
        if (!File.Exists(versionPath)) File.WriteAllText(versionPath, json);
        // The version is written first, so the current study always has a matching version file.
        Atomic(studyPath, json);
        return new { study, hash };
    }

    /// <summary>
    /// Writes to a unique sibling temp file and then renames it over the target, so readers never
    /// see a half-written file. The finally removes the temp if the write or the move failed.
    /// </summary>
    private static void Atomic(string path, string text)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, text); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Task.Run keeps file I/O and deserialization off the calling thread, for example a UI thread.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(JsonElement args) => Task.Run(() => DispatchCoreAsync(args));

    private static Task<JsonElement> DispatchCoreAsync(JsonElement args)
    {
        string op = args.GetProperty("operation").GetString()!;
        // When "corridor" is absent it counts as true.
        if (op == "example") return Task.FromResult(Json(SignalDesign_GPT.Design_GPT.Example_GPT(!args.TryGetProperty("corridor", out var legacy) || legacy.GetBoolean())));
        // "example" and "validate" need no module folder, so they are handled before DirectoryFor
        // can reject the request.
        if (op == "validate") return Task.FromResult(Json(new { issues = SignalDesign_GPT.Engine_GPT.Validate_GPT(JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(args.GetProperty("study"), JsonOptions)!) }));
        string directory = DirectoryFor(args.GetProperty("moduleProjectPath").GetString()!);
        if (op == "read") return Task.FromResult(Json(Read(directory)));
        // An expectedHash that is missing or not a string becomes null, meaning a first save.
        if (op == "save") return Task.FromResult(Json(Save(directory, JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(args.GetProperty("study"), JsonOptions)!, args.TryGetProperty("expectedHash", out var expected) && expected.ValueKind == JsonValueKind.String ? expected.GetString() : null)));
        if (op is "job" or "cancel")
        {
            string id = args.GetProperty("jobId").GetString()!;
            // Requires exactly 32 hex digits with no hyphens, which also keeps the id from adding
            // path segments to savedPath below.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid job ID.");
            if (Jobs.TryGetValue(id, out var job))
            {
                // Both sides come from DirectoryFor, so this is an ordinal comparison of
                // normalized full paths.
                if (job.Directory != directory) throw new InvalidDataException("Job belongs to another study.");
                // Cancel only signals the token. The state becomes "cancelled" once the worker
                // observes it, so this response can still say "running".
                if (op == "cancel" && job.State == "running") job.Cancellation.Cancel();
                return Task.FromResult(Json(new { id, job.State, job.InputHash, job.Result, job.Error, study = job.Study, job.Operation }));
            }
            string savedPath = Path.Combine(directory, "signal-runs", id + ".json");
            // Only "job" falls back to the saved run; "cancel" for an id not in memory throws.
            if (op == "job" && File.Exists(savedPath))
                return Task.FromResult(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(savedPath)));
            throw new InvalidDataException("Unknown study job.");
        }
        if (op is not ("evaluate" or "optimize" or "micro")) throw new InvalidDataException("Unknown BrasaRix Signal operation.");
        var study = JsonSerializer.Deserialize<SignalDesign_GPT.Study_GPT>(args.GetProperty("study"), JsonOptions)!;
        SignalDesign_GPT.Engine_GPT.RequireValid_GPT(study);
        string inputHash = Hash(study);
        // Without "search" the objective defaults to "delay". Only optimize reads these options.
        var options = args.TryGetProperty("search", out var rawSearch) ? JsonSerializer.Deserialize<SignalDesign_GPT.Search_GPT>(rawSearch, JsonOptions) : new SignalDesign_GPT.Search_GPT("delay");
        // Built before the lock so that the lock covers only the check and the insert.
        var current = new Job { Id = Guid.NewGuid().ToString("N"), Directory = directory, InputHash = inputHash, Study = study, Operation = op };
        lock (JobGate)
        {
            // Completed, failed and cancelled jobs do not block a new one; only a running job in
            // the same folder does.
            if (Jobs.Values.Any(j => j.Directory == directory && j.State == "running")) throw new InvalidDataException("A calculation is already running in this study.");
            Jobs[current.Id] = current;
        }
        // Fire-and-forget: every outcome is recorded on the Job, so no exception escapes the
        // discarded task.
        _ = Task.Run(() =>
        {
            try
            {
                object result = op == "optimize" ? SignalDesign_GPT.Design_GPT.Optimize_GPT(study, options!, current.Cancellation.Token)
                    : op == "micro" ? SignalDesign_GPT.MicroAdapter_GPT.Run_GPT(study, current.Cancellation.Token)
                    : SignalDesign_GPT.Engine_GPT.Evaluate_GPT(study, current.Cancellation.Token);
                // Catches a cancel that arrives after the computation returned, so a cancelled job
                // writes no run file.
                current.Cancellation.Token.ThrowIfCancellationRequested();
                string runs = Path.Combine(directory, "signal-runs");
                Directory.CreateDirectory(runs);
                // The run file holds the input study, the search options for optimize, and the
                // result, so "job" can answer for an id no longer in memory without recomputing.
                Atomic(Path.Combine(runs, current.Id + ".json"), JsonSerializer.Serialize(new { current.Id, state = "completed", inputHash, engine = "signal-fluid-fifo-v1", completedAt = DateTimeOffset.UtcNow, operation = op, study, searchOptions = op == "optimize" ? options : null, result }, JsonOptions));
                // Result is assigned before the volatile State, so a reader that sees "completed"
                // also sees Result.
                current.Result = result; current.State = "completed";
            }
            catch (OperationCanceledException) { current.State = "cancelled"; }
            catch (Exception ex) { current.Error = ex.Message; current.State = "failed"; }
        });
        // Returns at once, and callers poll with operation "job" and this id.
        return Task.FromResult(Json(new { jobId = current.Id, state = "running", inputHash }));
    }

    internal sealed class Job
    {
        internal required string Id, Directory, InputHash;
        internal required SignalDesign_GPT.Study_GPT Study;
        internal required string Operation;
        internal readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// Written by the worker thread and read by dispatch threads. It takes the values running,
        /// completed, cancelled or failed.
        /// </summary>
        internal volatile string State = "running";
        internal object? Result;
        internal string? Error;
    }
}

/*
 * Serves curb-design study requests from one JSON argument object. Dispatch reads the operation
 * name and either returns an example, reads or saves the study file in the project directory,
 * reports or cancels a run, or starts a background calculation. Saves go through Save, which
 * checks the caller's hash of the saved study before replacing it. Calculations are tracked in the
 * shared Jobs map, with at most one running per directory. Completed runs are written as JSON
 * files, and job queries fall back to those files.
 */
namespace BrasaRix.Desktop;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ParkingDesign_GPT;

/// <summary>Persistent async service for the finite-capacity parking study.</summary>
internal static class ParkingCityService
{
    /// <summary>
    /// One background calculation; State moves from running to completed, cancelled or failed, and
    /// on completion or failure Result or Error is set before that change.
    /// </summary>
    private sealed class Job
    {
        internal required string Id, Directory, Hash;
        internal required CurbPlan_GPT Study;
        internal object? Result;
        internal string? Error;
        internal readonly CancellationTokenSource Cancellation = new();
        internal volatile string State = "running";
    }

    /// <summary>
    /// Jobs stay keyed by their 32-digit run id, so later job and cancel calls can find them.
    /// </summary>
    static readonly ConcurrentDictionary<string, Job> Jobs = new();
    static readonly object Gate = new();
    static JsonSerializerOptions Options => ParkingLabService.JsonOptions;
    /// <summary>
    /// Identifies a study by the SHA-256 of its JSON under the shared serializer options, as
    /// lowercase hex; equal JSON gives an equal hash, so it serves both as the save guard and as
    /// the version file name.
    /// </summary>
    internal static string Hash(CurbPlan_GPT s) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(s, Options))).ToLowerInvariant();
    static void Write(string file, object value)
    {
        // The random suffix keeps concurrent writers from sharing one temp file; the move then
        // replaces the target in one step, and the finally removes the temp file only when writing
        // or moving threw.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Options)); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Optimistic save: expectedHash must match the hash of what is on disk, or be null when
    /// nothing is saved yet; a client that read no study and sends null may save, but one sending a
    /// hash read before another save is refused.
    /// </summary>
    internal static object Save(string directory, CurbPlan_GPT study, string? expectedHash)
    {
        CurbContract_GPT.Validate_GPT(study);
        // The lock file is opened with no sharing for the rest of the method, so a second save
        // from another process fails to open it instead of interleaving the read, check and
        // writes.
        using var lockFile = new FileStream(Path.Combine(directory, "parking-city-write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string current = Path.Combine(directory, "parking-city.json");
        var existing = File.Exists(current) ? JsonSerializer.Deserialize<CurbPlan_GPT>(File.ReadAllText(current), Options) : null;
        if ((existing is null ? null : Hash(existing)) != expectedHash)
            throw new InvalidDataException("The curb-design study changed. Reopen before saving.");
        // A saved study may only be replaced by one with the same Id.
        if (existing is not null && existing.Id != study.Id)
            throw new InvalidDataException("Keep the saved curb-design study identity.");
        string hash = Hash(study);
        string versions = Path.Combine(directory, "parking-city-versions");
        Directory.CreateDirectory(versions);
        // Versions are named by content hash, so saving an unchanged study adds no file.
        string version = Path.Combine(versions, hash + ".json");
        if (!File.Exists(version)) Write(version, study);
        Write(current, study);
        return new { study, hash };
    }
    internal static JsonElement Dispatch(JsonElement args)
    {
        // Each branch below returns or throws, so names matched by none of them reach the
        // calculation checks.
        string op = args.GetProperty("operation").GetString()!;
        if (op == "city-example") return ParkingLabService.Json(CurbExample_GPT.Create_GPT());
        // Every operation after the example needs a project path.
        string directory = ParkingLabService.DirectoryFor(args.GetProperty("moduleProjectPath").GetString());
        if (op == "city-read")
        {
            string saved = Path.Combine(directory, "parking-city.json"), runs = Path.Combine(directory, "parking-city-runs");
            var plan = File.Exists(saved) ? JsonSerializer.Deserialize<CurbPlan_GPT>(File.ReadAllText(saved), Options) : null;
            return ParkingLabService.Json(new
            {
                study = plan,
                hash = plan is null ? null : Hash(plan),
                runs = Directory.Exists(runs) ? new DirectoryInfo(runs).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(100).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToArray() : Array.Empty<string>()
            });
        }
        if (op == "city-save")
        {
            var plan = JsonSerializer.Deserialize<CurbPlan_GPT>(args.GetProperty("study"), Options)!;
            // An expectedHash that is missing or not a string is passed as null, which only
            // succeeds when no study is saved.
            return ParkingLabService.Json(Save(directory, plan, args.TryGetProperty("expectedHash", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null));
        }
        if (op is "city-job" or "city-cancel")
        {
            string id = args.GetProperty("jobId").GetString()!;
            // The id must be a 32-digit hex GUID before it is joined into the run file path below.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid curb-design run ID.");
            if (Jobs.TryGetValue(id, out var job))
            {
                // A live job answers only for the directory that started it, compared without
                // case.
                if (!string.Equals(job.Directory, directory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Run belongs to another study.");
                // Cancel only signals the token; the reply shows State as read after the signal,
                // which may still be running.
                if (op == "city-cancel" && job.State == "running") job.Cancellation.Cancel();
                return ParkingLabService.Json(new { jobId = id, job.State, job.Hash, job.Study, result = job.Result, job.Error });
            }
            string expected = Path.Combine(directory, "parking-city-runs", id + ".json");
            // Jobs not in memory are read back from their run file; only completed runs have one,
            // and a cancel for such a run throws.
            if (op == "city-job" && File.Exists(expected)) return JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(expected));
            throw new InvalidDataException("Unknown curb-design run.");
        }
        if (op is not ("city-evaluate" or "city-compare" or "city-optimize")) throw new InvalidDataException("Unknown curb-design operation.");
        var study = JsonSerializer.Deserialize<CurbPlan_GPT>(args.GetProperty("study"), Options)!;
        var controls = args.TryGetProperty("controls", out var controlElement) ? JsonSerializer.Deserialize<DayControls_GPT>(controlElement, Options)! : new DayControls_GPT(2_000_000);
        CurbContract_GPT.Validate_GPT(study);
        CurbPlan_GPT[]? alternatives = op == "city-compare" ? JsonSerializer.Deserialize<CurbPlan_GPT[]>(args.GetProperty("plans"), Options)! : null;
        int[]? seeds = op == "city-compare" ? JsonSerializer.Deserialize<int[]>(args.GetProperty("seeds"), Options)! : null;
        CurbSearch_GPT? search = op == "city-optimize" ? JsonSerializer.Deserialize<CurbSearch_GPT>(args.GetProperty("search"), Options)! : null;
        // Comparison needs 1 to 10 plans and 1 to 20 seeds; for example 3 plans with 25 seeds are
        // refused before any job is created.
        if (alternatives is not null && (alternatives.Length is < 1 or > 10 || seeds!.Length is < 1 or > 20))
            throw new InvalidDataException("Comparison size exceeds limits.");
        if (alternatives is not null) foreach (var candidate in alternatives) CurbContract_GPT.Validate_GPT(candidate);
        // For compare, the hash and stored study describe the study argument, while the
        // calculation uses the plans list.
        var current = new Job { Id = Guid.NewGuid().ToString("N"), Directory = directory, Hash = Hash(study), Study = study };
        lock (Gate)
        {
            // The check and the insert share the lock, so two starts for one directory cannot both
            // pass; jobs in other directories can run alongside.
            if (Jobs.Values.Any(j => j.Directory.Equals(directory, StringComparison.OrdinalIgnoreCase) && j.State == "running"))
                throw new InvalidDataException("A curb-design calculation is already running.");
            Jobs[current.Id] = current;
        }
        _ = Task.Run(() =>
        {
            try
            {
                object result = op == "city-optimize"
                    ? CurbOptimization_GPT.Optimize_GPT(study, search!, current.Cancellation.Token)
                    : (op == "city-compare"
                        ? CurbSimulation_GPT.Compare_GPT(alternatives!, seeds!, current.Cancellation.Token)
                        : CurbSimulation_GPT.Evaluate_GPT(study, controls, current.Cancellation.Token));
                // A cancel that arrives after the calculation returns still discards the result
                // here, so no run file is written.
                current.Cancellation.Token.ThrowIfCancellationRequested();
                string runs = Path.Combine(directory, "parking-city-runs");
                Directory.CreateDirectory(runs);
                Write(Path.Combine(runs, current.Id + ".json"), new { runId = current.Id, state = "completed", mode = op, hash = current.Hash, engine = op == "city-optimize" ? "curb-finite-lexicographic-v1" : "parking-curb-events-v1", createdAt = DateTimeOffset.UtcNow, study, controls, alternatives, seeds, search, result });
                // Result is set before the volatile State write, so a reader who sees completed
                // also sees the result.
                current.Result = result; current.State = "completed";
            }
            catch (OperationCanceledException) { current.State = "cancelled"; }
            catch (Exception ex) { current.Error = ex.Message; current.State = "failed"; }
        });
        // Returns at once; callers poll city-job with this id.
        return ParkingLabService.Json(new { jobId = current.Id, state = "running", current.Hash });
    }
}

/*
 * Handles within-day study requests like the curb-design service, with its own files and job map.
 * Dispatch routes each named operation to an example, a read, a guarded Save, a job query or
 * cancel, or a background evaluation. Save and the job replies both use a SHA-256 hash of the
 * study's JSON. Only one evaluation per directory runs at once, and each completed one leaves a
 * run file.
 */
namespace BrasaRix.Desktop;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ParkingDesign_GPT;

/// <summary>Persistent async service for the inspectable within-day parking study.</summary>
internal static class ParkingDayService
{
    /// <summary>
    /// Tracks one evaluation; Result is typed here, unlike in the curb-design job.
    /// </summary>
    private sealed class Job
    {
        internal required string Id, Directory, Hash;
        internal required WithinDayStudy_GPT Study;
        internal WithinDayResult_GPT? Result;
        internal string? Error;
        internal readonly CancellationTokenSource Cancellation = new();
        internal volatile string State = "running";
    }

    static readonly ConcurrentDictionary<string, Job> Jobs = new();
    static readonly object Gate = new();
    static JsonSerializerOptions Options => ParkingLabService.JsonOptions;
    /// <summary>
    /// Same hash rule as the curb-design service, applied to WithinDayStudy_GPT.
    /// </summary>
    internal static string Hash(WithinDayStudy_GPT s) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(s, Options))).ToLowerInvariant();
    static void Write(string file, object value)
    {
        // Writes to a uniquely named temp file and moves it over the target, so readers see either
        // the old file or the new one; the temp file is deleted only if a step threw.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Options)); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static object Save(string directory, WithinDayStudy_GPT study, string? expectedHash)
    {
        // Saving validates against a default DayControls_GPT, because no controls come with a
        // save.
        WithinDayContract_GPT.Validate_GPT(study, new DayControls_GPT(2_000_000));
        // Held without sharing until Save returns, which makes the read, compare and write
        // sequence exclusive across processes.
        using var lockFile = new FileStream(Path.Combine(directory, "parking-day-write.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string current = Path.Combine(directory, "parking-day.json");
        var existing = File.Exists(current) ? JsonSerializer.Deserialize<WithinDayStudy_GPT>(File.ReadAllText(current), Options) : null;
        // A null expectedHash matches only an absent file; any saved study needs its current hash.
        if ((existing is null ? null : Hash(existing)) != expectedHash)
            throw new InvalidDataException("The within-day study changed. Reopen before saving.");
        if (existing is not null && existing.Id != study.Id)
            throw new InvalidDataException("Keep the saved within-day study identity.");
        string hash = Hash(study);
        string versions = Path.Combine(directory, "parking-day-versions");
        Directory.CreateDirectory(versions);
        string version = Path.Combine(versions, hash + ".json");
        // Version files are written once per hash, while the current file is overwritten on every
        // save.
        if (!File.Exists(version)) Write(version, study);
        Write(current, study);
        return new { study, hash };
    }
    internal static JsonElement Dispatch(JsonElement args)
    {
        string op = args.GetProperty("operation").GetString()!;
        if (op == "day-example") return ParkingLabService.Json(WithinDay_GPT.Example_GPT());
        string directory = ParkingLabService.DirectoryFor(args.GetProperty("moduleProjectPath").GetString());
        if (op == "day-read")
        {
            string saved = Path.Combine(directory, "parking-day.json"), runs = Path.Combine(directory, "parking-day-runs");
            var stored = File.Exists(saved) ? JsonSerializer.Deserialize<WithinDayStudy_GPT>(File.ReadAllText(saved), Options) : null;
            // Run ids come back newest first, capped at 100.
            return ParkingLabService.Json(new { study = stored, hash = stored is null ? null : Hash(stored), runs = Directory.Exists(runs) ? new DirectoryInfo(runs).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(100).Select(f => Path.GetFileNameWithoutExtension(f.Name)).ToArray() : Array.Empty<string>() });
        }
        if (op == "day-save")
        {
            var stored = JsonSerializer.Deserialize<WithinDayStudy_GPT>(args.GetProperty("study"), Options)!;
            // Non-string expectedHash values are treated as absent.
            return ParkingLabService.Json(Save(directory, stored, args.TryGetProperty("expectedHash", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null));
        }
        if (op is "day-job" or "day-cancel")
        {
            string id = args.GetProperty("jobId").GetString()!;
            // Only 32-hex-digit ids pass, so the id cannot change the run path built below.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid within-day run ID.");
            if (Jobs.TryGetValue(id, out var job))
            {
                if (!string.Equals(job.Directory, directory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Run belongs to another study.");
                // A cancel on a finished job has no effect and still returns its state.
                if (op == "day-cancel" && job.State == "running") job.Cancellation.Cancel();
                return ParkingLabService.Json(new { jobId = id, job.State, job.Hash, job.Study, result = job.Result, job.Error });
            }
            string expected = Path.Combine(directory, "parking-day-runs", id + ".json");
            // Only completed runs have files; a cancel never reaches a file-backed run and throws.
            if (op == "day-job" && File.Exists(expected)) return JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(expected));
            throw new InvalidDataException("Unknown within-day run.");
        }
        if (op != "day-evaluate") throw new InvalidDataException("Unknown within-day operation.");
        var study = JsonSerializer.Deserialize<WithinDayStudy_GPT>(args.GetProperty("study"), Options)!;
        var controls = args.TryGetProperty("controls", out var controlElement) ? JsonSerializer.Deserialize<DayControls_GPT>(controlElement, Options)! : new DayControls_GPT(2_000_000);
        // Here the supplied controls take part in validation, unlike in Save.
        WithinDayContract_GPT.Validate_GPT(study, controls);
        var current = new Job { Id = Guid.NewGuid().ToString("N"), Directory = directory, Hash = Hash(study), Study = study };
        lock (Gate)
        {
            // Checked and registered under one lock, so one directory never has two running
            // evaluations.
            if (Jobs.Values.Any(j => j.Directory.Equals(directory, StringComparison.OrdinalIgnoreCase) && j.State == "running"))
                throw new InvalidDataException("A within-day calculation is already running.");
            Jobs[current.Id] = current;
        }
        _ = Task.Run(() =>
        {
            try
            {
                var result = WithinDay_GPT.Evaluate_GPT(study, controls, current.Cancellation.Token);
                // Drops a result produced just before a cancel request.
                current.Cancellation.Token.ThrowIfCancellationRequested();
                string runs = Path.Combine(directory, "parking-day-runs");
                Directory.CreateDirectory(runs);
                Write(Path.Combine(runs, current.Id + ".json"), new { runId = current.Id, state = "completed", mode = "day-evaluate", hash = current.Hash, engine = "parking-within-day-events-v1", createdAt = DateTimeOffset.UtcNow, study, controls, result });
                // State is written last, as a volatile store, so a completed state implies Result
                // is visible.
                current.Result = result; current.State = "completed";
            }
            catch (OperationCanceledException) { current.State = "cancelled"; }
            catch (Exception ex) { current.Error = ex.Message; current.State = "failed"; }
        });
        // The caller gets the run id at once and polls day-job for the outcome.
        return ParkingLabService.Json(new { jobId = current.Id, state = "running", current.Hash });
    }
}

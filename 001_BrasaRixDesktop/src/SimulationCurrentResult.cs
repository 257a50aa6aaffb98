/*
 * Reruns a saved simulation study and records which run directory holds its current result. A
 * study whose kind is not "static" goes straight to the supplied attempt delegate. For a static
 * study, the code takes an exclusive lock file and checks the archive state and fingerprint. It
 * then notes the existing run directories, calls ProjectPdfReports.Invalidate and runs attempt. If
 * exactly one new run directory appears, current-result.json is rewritten through a temporary file
 * and the previously current run directory is deleted; any exception from attempt is rethrown only
 * after this bookkeeping.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

internal static class SimulationCurrentResult
{
    /// <summary>
    /// The id must be 32 hex digits in "N" form, so it cannot carry separators or "..". Every path
    /// segment is checked so that none is a reparse point.
    /// </summary>
    private static string Folder(string project, string id)
    {
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidDataException("The saved simulation could not be read.");
        var result = Path.GetFullPath(project);
        foreach (var name in new[] { "studies", "simulations", id })
        {
            result = Path.Combine(result, name);
            Check(result);
        }
        return result;
    }
    private static void Check(string path)
    {
        // A path that does not exist passes, so callers can check a file before creating it.
        if (Path.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The saved simulation could not be read.");
    }
    private static JsonObject Read(string path)
    {
        Check(path);
        // The limit is 2 MiB (2 × 1024 × 1024 bytes), and larger files are rejected before they
        // are parsed.
        if (new FileInfo(path).Length > 2_097_152) throw new InvalidDataException("The saved simulation could not be read.");
        // Throws if the JSON is a null literal or not an object.
        return JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    }
    private static void Write(string path, JsonObject value)
    {
        Check(path);
        // The temporary name sits in the same folder, so the overwriting Move replaces the target
        // in one step. The finally block removes the temporary file if the write or the move
        // fails.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, value.ToJsonString()); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static async Task<JsonObject> RunAsync(string path, JsonObject args,
        Func<JsonObject, Task<JsonObject>> prepare,
        Func<JsonObject, JsonObject, Task<JsonObject>> execute,
        Func<string, JsonObject, Func<JsonObject, Task<JsonObject>>,
            Func<JsonObject, JsonObject, Task<JsonObject>>, Task<JsonObject>> attempt)
    {
        var before = new HashSet<string>();
        var id = args["studyId"]!.GetValue<string>();
        var study = Folder(path, id);
        // This first read only decides the kind, and the document is read again under the lock.
        var document = Read(Path.Combine(study, "study.json"));
        if (document["kind"]?.ToString() != "static")
        {
            if (args.ContainsKey("expectedStudyFingerprint")) throw new InvalidDataException("Choose a static road simulation.");
            return await attempt(path, args, prepare, execute);
        }
        var settings = SimulationStudies.Element(document["settings"]);
        AssignmentMethods_GPT.RequireOperational_GPT(settings);
        var lockPath = Path.Combine(study, ".edit.lock");
        Check(lockPath);
        // FileShare.None makes a concurrent rerun of the same study fail to open the lock. The
        // lock is held across the awaited attempt until the method returns.
        using var lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string f = Path.Combine(study, "study.json");
        document = Read(f);
        // && binds tighter than ||, so archived.json alone throws. The fingerprint, the lowercase
        // hex SHA-256 of the study.json bytes, is compared only when one is supplied.
        if (Path.Exists(Path.Combine(study, "archived.json")) || args.TryGetPropertyValue("expectedStudyFingerprint", out var want)
            && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant() != want?.ToString())
            throw new InvalidOperationException("The saved simulation changed. Select it again.");
        string runs = Path.Combine(study, "runs");
        Check(runs);
        // This snapshot of run folder names lets the later difference identify the directory that
        // attempt creates.
        before = Directory.Exists(runs)
            ? Directory.GetDirectories(runs).Select(Path.GetFileName).ToHashSet()!
            : new HashSet<string>();
        string marker = Path.Combine(study, "current-result.json");
        var current = File.Exists(marker) ? Read(marker) : null;
        // The existing marker is validated before anything is changed.
        if (current is not null && (current["schema"]?.ToString() != "brasarix.current-simulation-result/1"
            || current["studyId"]?.ToString() != id || !Guid.TryParseExact(current["runId"]?.ToString(), "N", out _)))
            throw new InvalidDataException("The saved simulation could not be read.");
        ProjectPdfReports.Invalidate(path, document["projectId"]!.ToString(), "static", id, null, "rerun");
        JsonObject? result = null;
        Exception? pending = null;
        // The exception is held rather than propagated, so a run directory created before a
        // failure is still recorded.
        try { result = await attempt(path, args, prepare, execute); }
        catch (Exception ex) { pending = ex; }

        string[] created = Directory.Exists(runs)
            ? Directory.GetDirectories(runs).Where(p => !before.Contains(Path.GetFileName(p))).ToArray()
            : Array.Empty<string>();
        // With no new directory the marker is left as it is. With more than one, the throw
        // replaces any held exception.
        if (created.Length == 1)
        {
            string idText = Path.GetFileName(created[0])!;
            if (!Guid.TryParseExact(idText, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
            Check(created[0]);
            var run = Read(Path.Combine(created[0], "run.json"));
            if (run["id"]?.ToString() != idText || run["state"]?.ToString() is not ("completed" or "limited" or "failed" or "cancelled"))
                throw new InvalidDataException("The saved simulation could not be read.");
            // Collects assignment run ids: the old list, plus the new run's id, plus the old
            // current run's id. For example, {a}, b and c give {a, b, c}, and duplicates collapse.
            var expected = current?["assignmentRunIds"]?.AsArray()
                .Select(item => item!.ToString()).ToHashSet() ?? new HashSet<string>();
            string? committed = StaticSimulationDefinitions.AssignmentId(created[0]);
            if (committed is not null) expected.Add(committed);
            string? safe = current?["runId"]?.ToString();
            if (safe is not null)
            {
                string? previous = StaticSimulationDefinitions.AssignmentId(Path.Combine(runs, safe));
                if (previous is not null) expected.Add(previous);
            }
            // The marker points at the new run before the old directory is deleted.
            Write(marker, new JsonObject
            {
                ["schema"] = "brasarix.current-simulation-result/1",
                ["studyId"] = id,
                ["runId"] = idText,
                ["assignmentRunIds"] = new JsonArray(expected.Select(value => (JsonNode)value).ToArray())
            });
            string? stale = current?["runId"]?.ToString();
            if (stale is not null && stale != idText)
            {
                if (!Guid.TryParseExact(stale, "N", out _)) throw new InvalidDataException("The saved simulation could not be read.");
                // The prefix test with a trailing separator keeps deletion inside runs.
                string directory = Path.GetFullPath(Path.Combine(runs, stale));
                string allowed = Path.GetFullPath(runs) + Path.DirectorySeparatorChar;
                if (!directory.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The saved simulation could not be read.");
                Check(directory);
                if (Directory.Exists(directory))
                {
                    // Only regular files named run.json, input.json or result.json, or matching
                    // result.<64 hex>.bin, are allowed. Any other entry aborts before anything is
                    // deleted.
                    foreach (var item in Directory.GetFileSystemEntries(directory))
                    {
                        Check(item);
                        if (!File.Exists(item) || (Path.GetFileName(item) is not ("run.json" or "input.json" or "result.json")
                            && !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(item)!, @"^result\.[0-9a-f]{64}\.bin$")))
                            throw new InvalidDataException("The saved simulation could not be read.");
                    }
                    foreach (var item in Directory.GetFiles(directory)) File.Delete(item);
                    Directory.Delete(directory);
                }
            }
        }
        else if (created.Length > 1) throw new InvalidDataException("The saved simulation changed. Select it again.");
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (pending is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pending).Throw();
        return result!;
    }
}

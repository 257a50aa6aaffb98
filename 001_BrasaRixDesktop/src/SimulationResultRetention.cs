/*
 * Deletes superseded dynamic simulation output inside a project folder and reports the outcome
 * instead of throwing for expected file errors. Replace first clears old execution folders under
 * one subnetwork definition in reports. It skips the current execution and, when a study is given,
 * any folder whose native curves a dependency file points to. With a study, it then removes other
 * dynamic study folders under studies/simulations whose manifest matches this project and
 * definition. Paths go through Inside, which keeps them under the project root and refuses links,
 * and folders are deleted only after their entries pass an allow-list.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrasaRix.Desktop;

/// <summary>
/// Removes superseded persisted dynamic simulation output of a project.
/// </summary>
internal static class SimulationResultRetention
{
    internal static JsonObject Replace(string project, string projectId, string definitionId, string currentExecution,
        string? currentStudy = null)
    {
        // These identities become path segments, so each must be 32 hex digits in Guid N form. A
        // bad one throws before anything is touched.
        Id(definitionId); Id(currentExecution);
        if (currentStudy is not null) Id(currentStudy);
        // A full path without a trailing separator. Inside relies on this form for its prefix test
        // and for stopping its upward walk.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project));
        var failures = new JsonArray();
        int removed = 0, retainedNativeSources = 0;
        // Native curve files referenced by a validated dependency source are retained.
        static HashSet<string> NativeReferences(string root)
        {
            // Ignoring case matches the Inside prefix test. Entries are full paths, so they
            // compare directly with the execution folder paths built below.
            var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var family in new[] { "micro-subnetworks", "corridor-native" })
            {
                var sourceRoot = Inside(root, "reports", family);
                if (!Directory.Exists(sourceRoot)) continue;
                foreach (var sourcePath in Directory.EnumerateFiles(
                    sourceRoot, "native-source.json", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        AttributesToSkip = FileAttributes.ReparsePoint
                    }))
                {
                    // An oversized or wrongly tagged dependency throws out of NativeReferences.
                    // This aborts the whole first pass as a single recorded failure, and no
                    // execution folder is deleted.
                    if (new FileInfo(sourcePath).Length > 4096)
                        throw new InvalidDataException("Invalid native result dependency.");
                    var source = JsonNode.Parse(File.ReadAllText(sourcePath));
                    if (source?["schema"]?.ToString() != "brasarix.native-gltm-dependency/1")
                        throw new InvalidDataException("Invalid native result dependency.");
                    // The referenced path is resolved through Inside, so a reference that leaves
                    // the project or crosses a link also throws.
                    references.Add(Inside(root, source["path"]!.GetValue<string>()));
                }
            }
            return references;
        }
        // Records IO, access, invalid-data and JSON errors and carries on. Any other exception
        // type still propagates to the caller.
        void Try(Action action)
        {
            try { action(); }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                failures.Add(exception.Message);
                Trace.TraceWarning("Simulation result cleanup: {0}", exception.Message);
            }
        }
        // The outer Try catches setup and enumeration failures. The inner Try per folder lets one
        // bad execution folder be recorded while the others are still processed.
        Try(() =>
        {
            var owner = Inside(root, "reports", currentStudy is null
                ? "micro-subnetworks" : "within-day-subnetworks", definitionId);
            if (!Directory.Exists(owner)) return;
            var protectedNative = currentStudy is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : NativeReferences(root);
            foreach (var directory in Directory.GetDirectories(owner))
            {
                var execution = Path.GetFileName(directory);
                // Folders not named as a Guid in N form are left alone, as is the current
                // execution.
                if (execution == currentExecution || !Guid.TryParseExact(execution, "N", out _)) continue;
                if (currentStudy is not null
                    && protectedNative.Contains(Path.Combine(directory, "native-curves.bin")))
                {
                    retainedNativeSources++; continue;
                }
                Try(() =>
                {
                    // The allow-list depends on the mode. Micro output may hold trajectory files
                    // and a native source, while within-day output holds native curves instead.
                    RemoveFiles(root, directory, currentStudy is null
                        ? ["input.json", "result.json", "trajectories.sqlite",
                           "trajectories.bin", "trajectories.index.json", "native-source.json",
                           "indicator-state.bin"]
                        : ["input.json", "result.json", "native-curves.bin", "indicator-state.bin"]);
                    removed++;
                });
            }
        });
        if (currentStudy is not null) Try(() =>
        {
            var owner = Inside(root, "studies", "simulations");
            if (!Directory.Exists(owner)) return;
            foreach (var directory in Directory.GetDirectories(owner))
            {
                if (Path.GetFileName(directory) == currentStudy
                    || !Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
                Try(() =>
                {
                    var manifestPath = Inside(root, Path.GetRelativePath(root, directory), "study.json");
                    // A missing manifest, or one over 2 MiB, skips the folder silently without
                    // recording a failure. The same holds for any mismatched manifest field below.
                    if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 2 * 1024 * 1024) return;
                    if (JsonNode.Parse(File.ReadAllText(manifestPath)) is not JsonObject manifest
                        || manifest["schema"]?.ToString() != "brasarix.named-simulation/1"
                        || manifest["id"]?.ToString() != Path.GetFileName(directory)
                        || manifest["kind"]?.ToString() != "dynamic"
                        || manifest["projectId"]?.ToString() != projectId
                        || manifest["withinDaySubnetworkId"]?.ToString() != definitionId) return;
                    var runsPath = Inside(root, Path.GetRelativePath(root, directory), "runs");
                    // The study folder may hold only the manifest and the runs folder. Anything
                    // else is recorded as a failure and the folder is kept.
                    if (Directory.GetFileSystemEntries(directory).Any(path =>
                            path != manifestPath && path != runsPath))
                        throw new InvalidDataException("Unexpected files in simulation result: " + directory);
                    var runs = Directory.Exists(runsPath) ? Directory.GetDirectories(runsPath) : [];
                    if (Directory.Exists(runsPath) && Directory.GetFiles(runsPath).Length > 0)
                        throw new InvalidDataException("Unexpected files in simulation runs: " + runsPath);
                    // Every run is validated before any is deleted, so an unexpected file in a
                    // later run leaves earlier runs intact.
                    foreach (var runPath in runs)
                    {
                        // Run folder names must also be Guids in N form. A bad one throws before
                        // anything in this study is deleted.
                        Id(Path.GetFileName(runPath));
                        ValidateFiles(root, runPath, ["run.json", "input.json", "result.json"]);
                    }
                    foreach (var runPath in runs)
                        RemoveFiles(root, runPath, ["run.json", "input.json", "result.json"]);
                    // These deletions are non-recursive, so they fail if any entry appeared after
                    // validation.
                    if (Directory.Exists(runsPath)) Directory.Delete(runsPath);
                    File.Delete(manifestPath);
                    Directory.Delete(directory);
                    // One study folder counts as one removed directory, however many runs it held.
                    removed++;
                });
            }
        });
        // complete is true only when no failure was recorded. removedDirectories adds execution
        // folders and study folders together.
        return new JsonObject
        {
            ["removedDirectories"] = removed,
            ["retainedNativeSources"] = retainedNativeSources,
            ["complete"] = failures.Count == 0,
            ["failures"] = failures
        };
    }

    private static void Id(string value)
    {
        if (!Guid.TryParseExact(value, "N", out _)) throw new InvalidDataException("Invalid simulation result identity.");
    }
    private static string Inside(string root, params string[] parts)
    {
        var full = Path.GetFullPath(Path.Combine([root, .. parts]));
        // Appending the separator rejects the root itself and sibling folders that share its
        // prefix. For root C:\p, both C:\p and C:\p2\x fail. Parts containing .. are resolved by
        // GetFullPath first, so they cannot slip past this test.
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Simulation result is outside its project.");
        // Walks from the target up to and including the root. For the parts reports and x, it
        // checks root\reports\x, then root\reports, then root. Any existing component that is a
        // reparse point throws, and components that do not exist are passed over.
        for (var check = full; ; check = Path.GetDirectoryName(check)!)
        {
            if ((Path.Exists(check) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0))
                throw new InvalidDataException("Linked simulation result cannot be removed: " + check);
            if (string.Equals(check, root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }
    private static string[] ValidateFiles(string root, string directory, string[] allowed)
    {
        Inside(root, Path.GetRelativePath(root, directory));
        var entries = Directory.GetFileSystemEntries(directory);
        foreach (var path in entries)
        {
            Inside(root, Path.GetRelativePath(root, path));
            // A name like result.<64 lowercase hex digits>.bin is also accepted, but only where
            // result.json is on the allow-list.
            var compressed = allowed.Contains("result.json", StringComparer.Ordinal)
                && Regex.IsMatch(Path.GetFileName(path), @"^result\.[0-9a-f]{64}\.bin$");
            // A subdirectory fails File.Exists, so any nested folder rejects the whole directory.
            if (!File.Exists(path) || (!allowed.Contains(Path.GetFileName(path), StringComparer.Ordinal)
                && !compressed))
                throw new InvalidDataException("Unexpected files in simulation result: " + directory);
        }
        return entries;
    }
    private static void RemoveFiles(string root, string directory, string[] allowed)
    {
        // Deletes exactly the entries that passed validation, then deletes the now-empty folder.
        foreach (var path in ValidateFiles(root, directory, allowed)) File.Delete(path);
        Directory.Delete(directory);
    }
}

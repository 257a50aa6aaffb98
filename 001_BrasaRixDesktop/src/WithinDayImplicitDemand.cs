/*
 * Prepares hourly boundary or whole-network demand for a within-day run from a static assignment
 * result, and caches it under the project's reports folder. PrepareAsync picks the mode from two
 * things: whether the requested link ordinals cover every source ordinal, and whether routing data
 * is requested. It then either reuses a checksummed cache file or writes a request for an external
 * worker process, runs it with a five-minute limit and reads its result file. Every result, fresh
 * or cached, must pass the local Validate checks before it is returned. Failures of the listed
 * exception kinds are rethrown as InvalidOperationException with a mode-specific localized
 * message.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class WithinDayImplicitDemand
{
    /// <summary>
    /// True when the run whose runId equals the source id has a non-blank matrixRunId; null runs
    /// and runs without runId never match.
    /// </summary>
    internal static bool SupportsWholeNetwork(WithinDayStaticSource.Source source) =>
        source.Runs.Any(r => r?["runId"]?.ToString() == source.Id && !string.IsNullOrWhiteSpace(r["matrixRunId"]?.ToString()));

    internal static bool Supports(WithinDayStaticSource.Source source)
    {
        // A source with an archive is accepted without looking at the algorithm.
        if (source.Archive is not null) return true;
        // Only the first run matching the source id is consulted; if none matches or it lacks
        // method.algorithm, the value is null and the check below returns false.
        var algorithm = source.Runs.FirstOrDefault(r => r?["runId"]?.ToString() == source.Id)?["method"]?["algorithm"]?.ToString();
        return algorithm is "luce" or "tapas" or "algorithm_b" or "gradient_projection";
    }
    internal static async Task<JsonObject> PrepareAsync(BrasaRixProjectIdentity project, WithinDayStaticSource.Source source, int[] members, bool includeStaticRouting = false)
    {
        // Sorting makes the request, cache key and member comparison independent of caller order;
        // {7,3,5} and {5,7,3} both become 3,5,7.
        var ordered = members.Order().ToArray();
        // Whole network means the sorted members equal the sorted source ordinals element for
        // element, so a duplicated or missing ordinal makes this false.
        var wholeNetwork = ordered.SequenceEqual(source.Input["sourceOrdinals"].AsArray().Select(n => n!.GetValue<int>()).Order());
        // Requesting static routing forces the cut path even when every ordinal is selected.
        var direct = wholeNetwork && !includeStaticRouting;
        // This check runs before the try block, so its error is not rewrapped by the catch at the
        // end.
        if (!direct && !Supports(source)) throw WithinDayStaticSource.Error(includeStaticRouting
            ? "This static result does not contain the routing proportions required by DNL. Recalculate the static assignment."
            : "Boundary demand could not be prepared from this static result.");
        // The key hashes the source key, the sorted ordinals and a mode suffix, so whole-network,
        // routing and plain cut results for the same members go to different files; the plain cut
        // uses no suffix.
        var cacheKey = WithinDayStaticSource.Hash(System.Text.Encoding.UTF8.GetBytes(source.Key + ":" + string.Join(",", ordered) + (direct ? ":whole-source-od-v1" : includeStaticRouting ? ":static-routing-v5" : "")));
        var cacheDirectory = Path.Combine(project.ProjectDirectory, "reports", "within-day-demand");
        Directory.CreateDirectory(cacheDirectory);
        var cache = Path.Combine(cacheDirectory, cacheKey + ".json");
        try
        {
            if (File.Exists(cache))
            {
                try
                {
                    // A cache file holds {sha256, result}, the wrapper written further down.
                    var cached = JsonNode.Parse(File.ReadAllText(cache))!.AsObject();
                    var cachedResult = cached["result"]!.AsObject();
                    // The hash is recomputed over the result's serialized JSON and compared as a
                    // string with the stored one.
                    if (cached["sha256"]?.ToString() != WithinDayStaticSource.Hash(System.Text.Encoding.UTF8.GetBytes(cachedResult.ToJsonString()))) throw new InvalidDataException("Cached cut demand checksum mismatch.");
                    // Cached data still goes through Validate, so a file from another revision or
                    // source key is rejected and deleted rather than returned.
                    return Validate(cachedResult);
                }
                catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or NullReferenceException or FormatException)
                {
                    // A damaged or outdated cache file is discarded and the demand is prepared again.
                    File.Delete(cache);
                }
            }
            // Each preparation gets its own GUID-named folder for request, result and log, so
            // concurrent runs do not share files.
            var job = Path.Combine(cacheDirectory, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(job);
            var request = Path.Combine(job, "request.json");
            var output = Path.Combine(job, "result.json");
            // Only member links are sent; DeepClone is needed because a JsonNode can belong to
            // just one parent.
            File.WriteAllText(request, new JsonObject
            {
                ["projectPath"] = project.ProjectDirectory,
                ["expectedProjectId"] = project.ProjectId,
                ["expectedRevision"] = project.Revision,
                ["sourceStaticRunId"] = source.Id,
                ["sourceKey"] = source.Key,
                ["wholeNetwork"] = wholeNetwork,
                ["includeStaticRouting"] = includeStaticRouting,
                ["members"] = JsonSerializer.SerializeToNode(ordered),
                ["links"] = new JsonArray(source.Input["network"]!["links"]!.AsArray().Where(l => ordered.Contains(l!["sourceOrdinal"]!.GetValue<int>())).Select(l => (JsonNode?)l!.DeepClone()).ToArray())
            }.ToJsonString());
            // A non-blank override is resolved to a full path; otherwise the worker bundled under
            // the application directory is used.
            var workerOverride = Environment.GetEnvironmentVariable("BRASARIX_ASSIGNMENT_WORKER");
            var startInfo = new ProcessStartInfo(string.IsNullOrWhiteSpace(workerOverride)
                ? Path.Combine(AppContext.BaseDirectory, "AssignmentWorker", "BrasaRix.AssignmentWorker.exe")
                : Path.GetFullPath(workerOverride))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = project.ProjectDirectory };
            startInfo.ArgumentList.Add(direct ? "--prepare-whole-network-demand" : "--prepare-within-day-cut");
            startInfo.ArgumentList.Add(request); startInfo.ArgumentList.Add(output);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cut demand worker did not start.");
            // Both streams are read before waiting so the worker cannot stall on a full pipe;
            // stderr goes to the current simulation activity's drain when there is one.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = SimulationActivity.Current?.DrainAsync(process.StandardError)! ?? process.StandardError.ReadToEndAsync();
            // The limit covers only the wait; on timeout the whole process tree is killed and
            // awaited before the cancellation propagates to the outer catch.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException) { process.Kill(true); await process.WaitForExitAsync(); throw; }
            var workerError = await stderr;
            // The log is written even on success; on a nonzero exit the error cites its path
            // relative to the project.
            var logPath = Path.Combine(job, "worker.log"); File.WriteAllText(logPath, await stdout + "\n" + workerError);
            if (process.ExitCode != 0) throw new InvalidDataException(SimulationActivity.WorkerFailure(workerError) + $" [{Path.GetRelativePath(project.ProjectDirectory, logPath)}]");
            var result = Validate(JsonNode.Parse(File.ReadAllText(output))!.AsObject());
            // The hash is taken over the same serialized form that the cache read recomputes.
            var stored = new JsonObject
            {
                ["sha256"] = WithinDayStaticSource.Hash(System.Text.Encoding.UTF8.GetBytes(result.ToJsonString())),
                ["result"] = result.DeepClone()
            };

            // Writing to a temp file and then moving it keeps readers from seeing a partial cache;
            // with overwrite false, an existing cache file makes Move throw IOException, which the
            // outer catch wraps.
            var temp = cache + ".tmp";
            File.WriteAllText(temp, stored.ToJsonString());
            File.Move(temp, cache, false);
            if (includeStaticRouting && result["staticTerminalRates"] is not JsonArray) throw new InvalidDataException("Static DNL terminal rates are missing.");
            if (includeStaticRouting && result["staticRouting"]?["schema"]?.ToString() != "brasarix.static-dnl-movements/1")
                throw new InvalidDataException("Static DNL routing snapshot is missing.");
            return result;
            // Throws InvalidDataException on the first mismatch and otherwise returns the same
            // object; it uses the mode flags and member lists captured from PrepareAsync.
            JsonObject Validate(JsonObject result)
            {
                // Ownership means the schema fits the mode, the identity fields equal the project
                // and source, the units are vehicles/hour, and the members match in sorted order.
                if (result["schema"]?.ToString() != (direct ? "brasarix.whole-network-demand/1" : "brasarix.implicit-within-day-cut/1") ||
                    result["projectId"]?.ToString() != project.ProjectId ||
                    result["revision"]?.GetValue<long>() != project.Revision ||
                    result["sourceStaticRunId"]?.ToString() != source.Id ||
                    result["sourceKey"]?.ToString() != source.Key ||
                    result["units"]?.ToString() != "vehicles/hour" ||
                    !result["members"]!.AsArray().Select(n => n!.GetValue<int>()).SequenceEqual(ordered))
                    throw new InvalidDataException("Cut demand ownership mismatch.");
                // Maps each member link ordinal to its static flow, the value the worker's
                // selected road rates must reproduce.
                var links = source.Input["network"]!["links"]!.AsArray().Where(l => members.Contains(l!["sourceOrdinal"]!.GetValue<int>()))
                    .ToDictionary(l => l!["sourceOrdinal"]!.GetValue<int>(), l => l!["staticVehiclesPerHour"]!.GetValue<double>());
                var selected = result["selectedRoadRates"]!.AsArray();
                // One row per member link is required; a repeated ordinal lowers the distinct
                // count and fails even when the row count matches.
                if (selected.Count != links.Count || selected.Select(r => r!["ordinal"]!.GetValue<int>()).Distinct().Count() != links.Count) throw new InvalidDataException("Cut demand coverage mismatch.");
                foreach (var row in selected)
                {
                    var ordinal = row!["ordinal"]!.GetValue<int>();
                    var value = row["vehiclesPerHour"]!.GetValue<double>();
                    // The tolerance is relative with a floor of one: an expected 2000 allows 0.002
                    // difference, an expected 0.4 allows 1e-6.
                    if (!double.IsFinite(value) || value < 0 || !links.TryGetValue(ordinal, out var expected) ||
                        Math.Abs(value - expected) > 1e-6 * Math.Max(1, expected)) throw new InvalidDataException("Cut demand conservation mismatch.");
                }
                // Terminals are the tail and head node ids of member links, compared as strings.
                var terminals = source.Input["network"]!["links"]!.AsArray()
                    .Where(l => members.Contains(l!["sourceOrdinal"]!.GetValue<int>()))
                    .SelectMany(l => new[] { l!["tail"]!.ToString(), l["head"]!.ToString() }).ToHashSet();
                // The 100,000 pair cap applies only when the members are not the whole network.
                var visits = result["visits"]!.AsArray(); if (!wholeNetwork && visits.Count > 100_000) throw new InvalidDataException("Too many cut OD pairs.");
                foreach (var visit in visits) {
                    var value = visit!["vehiclesPerHour"]!.GetValue<double>();
                    // In cut results a visit may not start and end at the same node; direct
                    // whole-network demand allows it.
                    if (!double.IsFinite(value) || value < 0 || !terminals.Contains(visit["origin"]!.ToString()) ||
                        !terminals.Contains(visit["destination"]!.ToString()) || !direct && visit["origin"]!.ToString() == visit["destination"]!.ToString()) throw new InvalidDataException("Invalid cut OD demand.");
                }
                // In direct mode the visits must add up to sourceHourlyVehicles within 1e-8
                // relative; a total of 50000 allows 0.0005.
                if (direct && Math.Abs(visits.Sum(v => v!["vehiclesPerHour"]!.GetValue<double>()) - result["sourceHourlyVehicles"]!.GetValue<double>()) > 1e-8 *
                    Math.Max(1, result["sourceHourlyVehicles"]!.GetValue<double>())) throw new InvalidDataException("Whole-network demand total mismatch.");
                // Routing requests also require OD paths, terminal rates and a routing snapshot
                // with the expected schema.
                if (includeStaticRouting && result["odPaths"] is not JsonArray) throw new InvalidDataException("Static OD paths are missing.");
                if (includeStaticRouting && result["staticTerminalRates"] is not JsonArray) throw new InvalidDataException("Static DNL terminal rates are missing.");
                if (includeStaticRouting && result["staticRouting"]?["schema"]?.ToString() != "brasarix.static-dnl-movements/1")
                    throw new InvalidDataException("Static DNL routing snapshot is missing.");
                return result;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception or JsonException)
        { throw new InvalidOperationException(StudioLocalization.Text(includeStaticRouting
            ? "The routing proportions required by DNL could not be recovered."
            : direct ? "The saved demand could not be loaded from this static result."
            : "Boundary demand could not be prepared from this static result.") + " " + ex.Message, ex); }
    }
}

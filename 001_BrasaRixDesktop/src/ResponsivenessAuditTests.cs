/*
 * Audits two behaviours of the desktop services. First, each listed service call must hand back
 * its task quickly and finish after a SQLite write lock is released, without posting work to the
 * caller's synchronization context. Second, a large saved map must page completely and identically
 * whether it is served from memory, from an indexed file, or from a streamed publication. Failed
 * publication, a mismatched hash and small historical files are also checked. Each stage throws on
 * the first mismatch, and on success a summary is written into the temporary project folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ResponsivenessAuditTests
{
    internal static async Task RunAsync(string parent)
    {
        // A fresh GUID-named folder keeps each run's project separate from earlier runs under the
        // same parent.
        var path = Path.Combine(parent, "responsiveness-" + Guid.NewGuid().ToString("N"));
        var project = await BrasaRixProjectStore.CreateAsync(
            path,
            "responsiveness",
            "Responsiveness",
            JsonSerializer.SerializeToElement(new { nodes = Array.Empty<object>(), links = Array.Empty<object>(), zones = Array.Empty<object>() }));
        // The project id and revision just created are passed to every operation, so the services
        // act on this exact project state.
        var args = JsonSerializer.SerializeToElement(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision });
        var exampleArgs = JsonSerializer.SerializeToElement(new { operation = "example" });
        // Both example services are dispatched once here and again inside the timed loop below.
        await ParkingLabService.DispatchAsync(exampleArgs);
        await SignalLabService.DispatchAsync(exampleArgs);

        var operations = new[]
        {
            ("transport_methods_catalog", (Func<Task<JsonElement>>)(() => TransportMethodsService.DispatchAsync("transport_methods_catalog", args))),
            ("demand_model_read", () => ModelDemandCommands.DispatchAsync("demand_model_read", args)),
            ("model_access_source", () => NativeAccessModelCommands.DispatchAsync("model_access_source", args)),
            ("static_study_catalog", () => StaticSimulationDefinitions.DispatchAsync(path, "static_study_catalog", args)),
            ("parking_example", () => ParkingLabService.DispatchAsync(exampleArgs)),
            ("signal_example", () => SignalLabService.DispatchAsync(exampleArgs))
        };

        foreach (var (label, invoke) in operations)
        {
            // Each operation gets its own connection, disposed at the end of the iteration, so the
            // exclusive lock never outlives one check.
            using var storage = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);
            storage.Open();
            using var command = storage.CreateCommand();
            // An exclusive transaction blocks other readers and writers of the database while the
            // operation starts.
            command.CommandText = "BEGIN EXCLUSIVE";
            command.ExecuteNonQuery();
            var context = new QueuedContext();
            var previous = SynchronizationContext.Current;
            var initialization = Stopwatch.StartNew();
            Task<JsonElement> pending;
            try
            {
                // The queued context is installed only around the call that creates the task, then
                // the previous context is restored even if the call throws.
                SynchronizationContext.SetSynchronizationContext(context);
                pending = invoke();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // A call that blocks on the held lock before returning its task would exceed this 250
            // ms limit.
            if (initialization.Elapsed.TotalMilliseconds > 250)
                throw new Exception($"{label} took {initialization.Elapsed.TotalMilliseconds:F0} ms to return a task.");

            // The lock stays held for 75 ms after the task is returned, then is released by the
            // rollback.
            await Task.Delay(75);
            command.CommandText = "ROLLBACK";
            command.ExecuteNonQuery();
            // True only if the operation completes within 15 seconds of the lock being released.
            var observed = ReferenceEquals(await Task.WhenAny(pending, Task.Delay(TimeSpan.FromSeconds(15))), pending);
            // Any callback posted to the queued context means a continuation was waiting for the
            // caller's thread; the queue is drained first so that work still runs before the check
            // fails.
            if (!context.Pending.IsEmpty)
            {
                while (context.Pending.TryDequeue(out var posted))
                    posted.Callback(posted.State);
                throw new Exception($"{label} requires the caller's synchronization context to finish storage work.");
            }
            if (!observed)
                throw new TimeoutException($"{label} did not finish detached storage work after releasing the lock.");
            // Awaiting again surfaces any exception the operation ended with.
            await pending;
        }

        var actions = new JsonArray();
        // 60,007 features with ordinals 0, 3, …, 180,018 (60,006 × 3), all sharing one short line
        // geometry.
        for (var ordinal = 0; ordinal < 60007; ordinal++)
            actions.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["properties"] = new JsonObject { ["ordinal"] = ordinal * 3, ["flow"] = ordinal / 7.0 },
                ["geometry"] = JsonNode.Parse("{\"type\":\"LineString\",\"coordinates\":[[12,42],[12.1,42.1]]}")
            });
        var map = new JsonObject
        {
            ["runId"] = "saved",
            ["projectId"] = "p",
            ["revision"] = 1,
            ["features"] = actions,
            ["hasMore"] = false,
            ["nextOrdinal"] = 180018,
            ["skipped"] = 2
        };

        var nextOrdinal = -1;
        var paged = 0;
        var skipped = 0;
        // Reads in pages of at most 5,000 after the last returned ordinal, starting from -1, so
        // 60,007 features take 13 pages (12 full, one of 7). Each page must match the source
        // features in order, and the reported skipped counts must add up to the map's 2.
        while (true)
        {
            using var document = JsonDocument.Parse(SavedSimulationResponses.Serialize(
                "test",
                map,
                "map",
                JsonSerializer.SerializeToElement(new { storage = "saved", afterOrdinal = nextOrdinal, limit = 5000 })));
            var root = document.RootElement;
            var result = root.GetProperty("result");
            var page = result.GetProperty("features");
            if (page.GetArrayLength() > 5000 || !result.GetProperty("completeSavedMap").GetBoolean()) throw new Exception("Saved map must use bounded pages without losing complete coverage.");
            foreach (var day in page.EnumerateArray())
            {
                if (!JsonElement.DeepEquals(day, JsonSerializer.SerializeToElement(actions[paged])))
                    throw new Exception("Paging altered geometry, direction, values or order.");
                paged++;
            }
            skipped += result.GetProperty("skipped").GetInt32();
            nextOrdinal = result.GetProperty("nextOrdinal").GetInt32();
            if (!result.GetProperty("hasMore").GetBoolean()) break;
        }
        if (paged != 60007 || skipped != 2 || actions.Count != paged) throw new Exception("Paging lost rows beyond the existing 50,000 live-map cap or mutated the source.");

        // A storage other than saved, an afterOrdinal below -1 and a limit of 10,001 must each be
        // rejected with InvalidDataException or InvalidOperationException; any other exception
        // propagates.
        foreach (var page in new[]
                     { new { storage = "other", afterOrdinal = -1, limit = 5 }, new { storage = "saved", afterOrdinal = -2, limit = 5 }, new { storage = "saved", afterOrdinal = -1, limit = 10001 } })
        {
            try
            {
                SavedSimulationResponses.Serialize(
                    "test",
                    map,
                    "map",
                    JsonSerializer.SerializeToElement(page));
                throw new Exception("Invalid saved page accepted.");
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
            {
            }
        }

        var indexedPath = Path.Combine(path, "indexed.json");
        var payload = new JsonObject { ["catalog"] = new JsonObject { ["label"] = "Roma â€” cittÃ\u00A0" }, ["map"] = map };
        await SavedSimulationPublication.WriteAsync(indexedPath, payload);
        // The file is opened with its own SHA-256 digest, so the hash check must pass.
        var opened = SavedStaticResult.Read(indexedPath, Sha256(indexedPath));
        if (opened["map"]["features"].AsArray().Count != 0) throw new Exception("Saved geometry was materialized on open.");
        nextOrdinal = -1;
        // Every page fetched through the opened file must equal the same page from the in-memory
        // map, until the last ordinal, 180,018, is reached.
        while (nextOrdinal < 180018)
        {
            var pageArgs = JsonSerializer.SerializeToElement(new { storage = "saved", afterOrdinal = nextOrdinal, limit = 5000 });
            var live = SavedSimulationResponses.Serialize("test", map, "map", pageArgs);
            var indexed = SavedSimulationResponses.Serialize("test", opened["map"], "map", pageArgs);
            if (!JsonNode.DeepEquals(JsonNode.Parse(live), JsonNode.Parse(indexed))) throw new Exception("File indexing changed historical geometry or page metadata.");
            nextOrdinal = JsonNode.Parse(indexed)!["result"]!["nextOrdinal"]!.GetValue<int>();
        }
        try
        {
            // A 64-character string in place of the file's computed digest must be refused with
            // InvalidDataException.
            SavedStaticResult.Read(indexedPath, new string('0', 64));
            throw new Exception("Corrupt saved hash accepted.");
        }
        catch (InvalidDataException)
        {
        }

        // The streamed map holds only the first 20,000 features, ordinals 0 to 59,997. hasMore and
        // nextOrdinal point past them, so the rest must come from the registered callback.
        var streamedMap = map.DeepClone().AsObject();
        streamedMap["features"] = new JsonArray(actions.Take(20000).Select(n => n!.DeepClone()).ToArray());
        streamedMap["hasMore"] = true;
        streamedMap["nextOrdinal"] = 59997;
        SavedSimulationPublication.Register(
            streamedMap,
            cursor =>
            {
                // The callback pages the full map from the given cursor in steps of 10,000.
                // completeSavedMap is removed so each slice carries only the fields of a plain map
                // page.
                var slice = JsonNode.Parse(SavedSimulationResponses.Serialize(
                    "test",
                    map,
                    "map",
                    JsonSerializer.SerializeToElement(new { afterOrdinal = cursor, limit = 10000 })))!["result"]!.DeepClone().AsObject();
                slice.Remove("completeSavedMap");
                return Task.FromResult(slice);
            });
        var streamedPath = Path.Combine(path, "streamed.json");
        await SavedSimulationPublication.WriteAsync(
            streamedPath,
            new JsonObject
            {
                ["catalog"] = payload["catalog"]!.DeepClone(),
                ["map"] = streamedMap
            });
        var streamedFile = ResultBlob.ReadObject(streamedPath, 256L * 1024 * 1024);
        // The written file must equal the full 60,007-feature payload, so the prefix and every
        // streamed slice must join without gaps or duplicates. The file is read with a 256 MiB
        // ceiling.
        if (!JsonNode.DeepEquals(payload, streamedFile))
            throw new Exception("Streaming publication changed saved data.");

        var failingMap = (JsonObject)streamedMap.DeepClone();
        // A loader that always throws makes the publication fail once it needs more features.
        SavedSimulationPublication.Register(failingMap, _ => throw new IOException("fixture failure"));
        var beforePublicationFailure = Sha256(streamedPath);
        try
        {
            await SavedSimulationPublication.WriteAsync(streamedPath, new JsonObject { ["map"] = failingMap });
            throw new Exception("Publication failure accepted.");
        }
        catch (IOException)
        {
        }
        // After the failure the earlier file must be byte-identical, and no .tmp file may remain
        // in the project folder.
        if (Sha256(streamedPath) != beforePublicationFailure || Directory.GetFiles(path, "*.tmp").Length != 0)
            throw new Exception("Failed publication changed the saved result or leaked temporary data.");

        // Each small file is written to the same path and read back with its own digest; the
        // result must equal the parsed text exactly.
        foreach (var text in new[] { "{\"fixtureValue\":123.5}", "{\"map\":{\"features\":[]}}" })
        {
            var legacyPath = Path.Combine(path, "small.json");
            File.WriteAllText(legacyPath, text);
            if (!JsonNode.DeepEquals(
                    JsonNode.Parse(text),
                    SavedStaticResult.Read(legacyPath, Sha256(legacyPath))))
                throw new Exception("Historical empty result compatibility failed.");
        }

        File.WriteAllText(
            Path.Combine(path, "responsiveness-checks.json"),
            JsonSerializer.Serialize(new
            {
                passed = true,
                operations = operations.Select(c => c.Item1),
                streamedMapFeaturesPaged = paged,
                indexedUpdatedStorage = true
            }));
        Console.WriteLine("PASS detached service continuations and complete saved-map pagination: " + path);
    }

    /// <summary>
    /// Returns the file's SHA-256 as uppercase hex, 64 characters, read as a stream rather than
    /// loaded whole.
    /// </summary>
    internal static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Only Post is overridden. Posted callbacks are stored rather than run, so any continuation
    /// sent here stalls until the audit drains Pending.
    /// </summary>
    private sealed class QueuedContext : SynchronizationContext
    {
        internal readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> Pending = new();
        public override void Post(SendOrPostCallback d, object? state) => Pending.Enqueue((d, state));
    }
}

/*
 * Runs a saved static assignment study on the thread pool and keeps its result in memory for the
 * application session, keyed by normalized project path and study id. A run checks the study
 * fingerprint and builds settings carrying the project identity and the current signal supply. It
 * then runs the assignment against a private in-memory SQLite database. Afterwards it rechecks the
 * project, the fingerprint and the supply before publishing a raster and caching it. Each cached
 * Entry owns its storage, and replacing or removing the entry releases that storage together with
 * the assignment results.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;
using BrasaRix.SignalSupply_GPT;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

// One application session can keep only the declared simulation result. The
// owning project identity is part of every key so folder switches stay separate.

internal static class StaticAssignmentSessions
{
    /// <summary>
    /// Holds one cached run: the revision and fingerprint it was computed for, its assignment run
    /// id, the published result and the storage that keeps its in-memory database alive.
    /// </summary>
    private sealed record Entry(
        long Revision,
        string Fingerprint,
        string Assignment,
        JsonObject Result,
        StaticAssignmentSessionStorage Storage);
    private static readonly ConcurrentDictionary<(string Project, string Study), Entry> Results = new();
    /// <summary>
    /// Works as a set of runs in progress; the byte value is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Project, string Study), byte> Running = new();
    /// <summary>
    /// Maps C:\Work\Proj\ and c:\work\proj to the same key, C:\WORK\PROJ.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();

    internal static Task<JsonObject> RunAsync(
        string path,
        JsonObject args,
        CancellationToken cancellation = default)
    {
        // A declared run can be CPU-heavy before reaching its first await.
        // Keep that work on the thread pool even when launched from
        // the native window thread.
        return Task.Run(() => RunCoreAsync(path, args, cancellation), cancellation);
    }

    private static async Task<JsonObject> RunCoreAsync(
        string path,
        JsonObject args,
        CancellationToken cancellation)
    {
        var watch = Stopwatch.StartNew();
        var project = await BrasaRixProjectStore.InspectAsync(path);
        SimulationStudies.Check(project, args);
        var studyId = args["studyId"]!.GetValue<string>();
        var key = (Key(path), studyId);
        // A second run of the same project and study fails while the first is in progress. The
        // finally below frees the key even after a failure or cancellation.
        if (!Running.TryAdd(key, 0))
        {
            throw new InvalidOperationException("A simulation is already running.");
        }
        // A fresh random name gives each run its own shared-cache memory database. The finally
        // disposes it unless ownership passes to a cache entry.
        var storage = new StaticAssignmentSessionStorage(
            project.ProjectDirectory,
            "brasarix-session-" + Guid.NewGuid().ToString("N"));
        try
        {
            var (study, fingerprint) = StaticSimulationDefinitions.ReadSessionDefinition(
                project,
                studyId);
            // A missing expected fingerprint compares as null and is rejected.
            if (args["expectedStudyFingerprint"]?.GetValue<string>() != fingerprint)
            {
                throw new InvalidOperationException("The saved simulation changed. Select it again.");
            }
            // The clone keeps the settings added below out of the study object that is later
            // returned as raster["study"].
            var settings = study["settings"]!.DeepClone().AsObject();
            settings["projectPath"] = project.ProjectDirectory;
            settings["expectedProjectId"] = project.ProjectId;
            settings["expectedRevision"] = project.Revision;
            AssignmentMethods_GPT.RequireOperational_GPT(
                SimulationStudies.Element(settings));
            var supply = SignalSupplyStore_GPT.Read_GPT(project.ProjectDirectory);
            settings["expectedSupplyHash"] = supply.Hash;
            // RequireCurrent later checks against this same hash, so a supply edit during the run
            // rejects the result.
            settings["signalPlan"] = JsonSerializer.SerializeToNode(supply.Plan, SignalAssignment_GPT.SignalSettings_GPT.Json_GPT);
            study["sourceRevision"] = project.Revision;
            // This must happen before the runtime starts, because the memory database exists only
            // while a connection to it is open.
            storage.KeepOpen();
            // Measures the checks and setup before the assignment starts; elapsedSeconds below
            // covers everything up to watch.Stop.
            var launchSeconds = watch.Elapsed.TotalSeconds;
            var response = await SimulationActivity.RunAsync(
                "Private road assignment",
                () => Task.FromResult(AssignmentOdMemoryRuntime.Run(settings.ToJsonString(), storage, cancellation)));
            watch.Stop();
            // The project and study are read again after the run, and any change in id, revision
            // or fingerprint discards the result instead of caching it against stale inputs.
            var identity = await BrasaRixProjectStore.InspectAsync(path);
            var currentFingerprint = StaticSimulationDefinitions.ReadSessionDefinition(
                identity,
                studyId).Fingerprint;
            if (identity.ProjectId != project.ProjectId
                || identity.Revision != project.Revision
                || currentFingerprint != fingerprint)
            {
                throw new InvalidOperationException("The saved simulation changed. Select it again.");
            }
            SignalSupplyStore_GPT.RequireCurrent_GPT(project.ProjectDirectory, supply.Hash);
            var raw = JsonNode.Parse(response)!.AsObject();
            var assignment = raw["assignmentRunId"]!.GetValue<string>();
            var run = new JsonObject
            {
                ["id"] = assignment,
                ["assignmentRunId"] = assignment,
                ["state"] = "completed",
                ["sessionOnly"] = true,
                ["resultsCurrent"] = true,
                ["createdUtc"] = DateTime.UtcNow.ToString("O"),
                ["launchSeconds"] = launchSeconds,
                ["elapsedSeconds"] = watch.Elapsed.TotalSeconds,
            };
            JsonObject raster;
            // Makes this storage the ambient Current for code under PublishStaticAsync. Disposing
            // restores the previous value, also when publishing throws.
            using (storage.Enter())
            {
                var outcome = new JsonObject
                {
                    ["ok"] = true,
                    ["result"] = raw,
                };
                raster = await SimulationNativeTools.PublishStaticAsync(
                    path,
                    SimulationStudies.Element(outcome));
            }
            // Cancellation during publishing discards the result before it is cached, and the
            // finally then disposes the storage.
            cancellation.ThrowIfCancellationRequested();
            raster["study"] = study;
            raster["run"] = run;
            var entry = new Entry(project.Revision, fingerprint, assignment, raster, storage);
            // The new entry is stored before the previous one is released.
            Results.TryGetValue(key, out var previous);
            Results[key] = entry;
            if (previous is not null)
            {
                Dispose(path, previous);
            }
            // Ownership of the storage has moved to the cached entry, and nulling it stops the
            // finally from disposing it.
            storage = null;
            // Callers get a deep copy, so edits to the returned object leave the cached result
            // unchanged.
            return raster.DeepClone().AsObject();
        }
        finally
        {
            storage?.Dispose();
            Running.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// A newer run for the same study replaces the entry, so an older run id then returns null.
    /// </summary>
    internal static JsonObject? Read(string path, string studyId, string runId)
    {
        return Results.TryGetValue((Key(path), studyId), out var entry)
               && entry.Assignment == runId
            ? entry.Result.DeepClone().AsObject()
            : null;
    }

    /// <summary>
    /// Returns the run only when the cached entry matches the project's current revision and the
    /// given fingerprint, so an edited project or study reports no run.
    /// </summary>
    internal static JsonObject? RunFor(
        BrasaRixProjectIdentity project,
        string studyId,
        string fingerprint)
    {
        return Results.TryGetValue((Key(project.ProjectDirectory), studyId), out var entry)
               && entry.Revision == project.Revision
               && entry.Fingerprint == fingerprint
            ? entry.Result["run"]!.DeepClone().AsObject()
            : null;
    }

    /// <summary>
    /// Searches every study of the project by run id. With no match, the default pair has a null
    /// Value, so the result is null.
    /// </summary>
    internal static StaticAssignmentSessionStorage? StorageFor(string path, string runId)
    {
        var project = Key(path);
        return Results.FirstOrDefault(entry =>
            entry.Key.Project == project && entry.Value.Assignment == runId).Value?.Storage;
    }

    /// <summary>
    /// Removing an entry releases both the assignment results and its in-memory database.
    /// </summary>
    internal static void Remove(string path, string studyId)
    {
        if (Results.TryRemove((Key(path), studyId), out var entry))
        {
            Dispose(path, entry);
        }
    }

    /// <summary>
    /// Replaces the study and fingerprint but keeps the run. TryUpdate applies only if the entry is
    /// still the one read above, so a rename that races a new run is dropped.
    /// </summary>
    internal static void Rename(
        string path,
        string studyId,
        string fingerprint,
        JsonObject study)
    {
        var key = (Key(path), studyId);
        if (!Results.TryGetValue(key, out var current))
        {
            return;
        }
        var result = current.Result.DeepClone().AsObject();
        result["study"] = study.DeepClone();
        Results.TryUpdate(
            key,
            current with { Fingerprint = fingerprint, Result = result },
            current);
    }

    /// <summary>
    /// Results are released under the full path, not the upper-cased cache key.
    /// </summary>
    private static void Dispose(string path, Entry result)
    {
        AssignmentOdResults.Release(
            Path.GetFullPath(path),
            result.Revision,
            result.Assignment);
        result.Storage.Dispose();
    }
}

/// <summary>
/// Names one shared-cache in-memory SQLite database and holds the keeper connection that keeps it
/// alive. Connect hands out further connections to the same database, each with the project file
/// attached read-only.
/// </summary>
internal sealed class StaticAssignmentSessionStorage : IDisposable
{
    /// <summary>
    /// Puts back whatever ambient storage was active before Enter or Suspend, so nested scopes
    /// unwind in order.
    /// </summary>
    private sealed class Restore(StaticAssignmentSessionStorage? previous) : IDisposable
    {
        public void Dispose() => Ambient.Value = previous;
    }

    /// <summary>
    /// The value flows into awaited continuations and into tasks started inside a scope. An
    /// assignment made inside an async method does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<StaticAssignmentSessionStorage?> Ambient = new();
    private SqliteConnection? keeper;

    public StaticAssignmentSessionStorage(string project, string database)
    {
        Project = Path.GetFullPath(project);
        Database = database;
    }

    internal string Project { get; }
    internal string Database { get; }
    internal string? ExpectedSupplyHash { get; init; }
    internal Lazy<byte[]>? Checkpoint { get; set; }
    internal JsonObject? Demand { get; set; }
    internal static StaticAssignmentSessionStorage? Current => Ambient.Value;

    internal IDisposable Enter()
    {
        var previous = Ambient.Value;
        Ambient.Value = this;
        return new Restore(previous);
    }

    /// <summary>
    /// Inside this scope Current is null.
    /// </summary>
    internal static IDisposable Suspend()
    {
        var previous = Ambient.Value;
        Ambient.Value = null;
        return new Restore(previous);
    }

    internal void KeepOpen()
    {
        // Memory-only storage disappears with its last connection. This
        // keeper connection holds it open for the lifetime of the session.
        keeper = Connect();
        keeper.Open();
    }

    /// <summary>
    /// With pooling off, closing a connection really closes it. Connections opened in Memory mode
    /// with shared cache and the same DataSource name all see one database.
    /// </summary>
    internal SqliteConnection Connect()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Database,
            Mode = SqliteOpenMode.Memory,
            Cache = SqliteCacheMode.Shared,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        // Every opened connection attaches the project database read-only.
        connection.StateChange += (_, state) =>
        {
            if (state.CurrentState != System.Data.ConnectionState.Open)
            {
                return;
            }
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA temp_store=MEMORY; ATTACH DATABASE $file AS project;";
            var source = new Uri(Path.Combine(Project, "project.sqlite")).AbsoluteUri;
            command.Parameters.AddWithValue("$file", source + "?mode=ro");
            command.ExecuteNonQuery();
        };
        return connection;
    }

    /// <summary>
    /// Closing the keeper lets the memory database disappear once no other connection holds it.
    /// </summary>
    public void Dispose() => keeper?.Dispose();
}

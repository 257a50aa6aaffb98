/*
 * Serves the micro-simulation subnetwork commands of a project: listing, polygon selection,
 * saving, deleting, running and map output. Every call runs on a thread-pool task. Outside the
 * worker process, a single-slot semaphore serializes the calls, and run commands are forwarded to
 * MicroscopicWorker.DispatchAsync while that semaphore is held. The core handler checks the
 * client's expected project id and revision, ensures the ms_micro_subnetworks table exists, and
 * resolves a reference source (static assignment, dynamic GLTM study or legacy run) that supplies
 * the network input and time clock. Saved definitions carry a version for optimistic concurrency,
 * and each write re-checks the project revision inside a transaction. A finished run is stored as
 * latest_json together with a binding hash, which Status later recomputes to decide whether
 * results are still current.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BrasaRix.Desktop;
using BrasaRix.SignalSupply_GPT;

namespace BrasaRix.Desktop;

/// <summary>
/// Static entry point for the subnetwork commands; it holds no per-project state beyond the shared
/// gate.
/// </summary>
internal static class MicroscopicSubnetworks
{
    /// <summary>
    /// Single-slot gate that serializes command handling in this process. DispatchCoreAsync takes
    /// it only when not running as the worker, and DispatchAsync holds it for the whole forwarded
    /// run call. SemaphoreSlim is not reentrant, so code that already holds the gate must never
    /// wait on it again.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serialize
    /// the stored definition_json and the text hashed by Bound and the map identity, so a change
    /// here changes those hashes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Exact, case-sensitive match against the seven command names that DispatchCoreAsync
    /// understands; any other command string returns false.
    /// </summary>
    internal static bool Handles(string command) => command is
        "subnetwork_catalog" or "subnetwork_select" or "subnetwork_delete" or "subnetwork_save" or
        "subnetwork_area_save" or "subnetwork_run" or "subnetwork_map";
        
    /// <summary>
    /// Lets other classes raise the same localized subnetwork error that this class throws
    /// internally.
    /// </summary>
    internal static InvalidOperationException Failure(string key) => Error(key);
    /// <summary>
    /// The key is passed through StudioLocalization.Text, so the message shown to the user is the
    /// localized text for that key.
    /// </summary>
    private static InvalidOperationException Error(string key) => new SubnetworkException(StudioLocalization.Text(key));
    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the bytes, always 64 characters; used for source keys, run
    /// bindings and map cache identities.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Serializes a mutable node into a standalone JsonElement, so later edits to the node do not
    /// show up in the returned element.
    /// </summary>
    private static JsonElement Element(JsonNode value) => JsonSerializer.SerializeToElement(value, Json);
    /// <summary>
    /// Accepts only the "N" Guid format, which is 32 hex digits with no hyphens or braces, and
    /// returns the input string unchanged. A hyphenated Guid or an empty string raises the
    /// "unavailable" error.
    /// </summary>
    private static string Id(string value)
    {
        if (!Guid.TryParseExact(value, "N", out _)) throw Error("The selected subnetwork is unavailable.");
        return value;
    }

    /// <summary>
    /// Non-run commands, and every command inside the worker, go straight to DispatchCoreAsync,
    /// which takes the gate itself when needed. A run outside the worker instead holds the gate
    /// across the whole forwarded call, so no other command in this process can interleave with it.
    /// </summary>
    internal static Task<JsonElement> DispatchAsync(string path, string command, JsonElement args) => Task.Run(async () =>
    {
        // Inside the worker, IsWorker makes DispatchCoreAsync skip the gate, so a forwarded run
        // does not wait on a gate held elsewhere.
        if (command != "subnetwork_run" || MicroscopicWorker.IsWorker)
            return await DispatchCoreAsync(path, command, args).ConfigureAwait(false);
        await Gate.WaitAsync().ConfigureAwait(false);
        try { return await MicroscopicWorker.DispatchAsync(path, args).ConfigureAwait(false); }
        finally { Gate.Release(); }
    });

    /// <summary>
    /// Distinct subtype for the localized errors. It still derives from InvalidOperationException,
    /// so exception filters that catch that base type also catch these errors.
    /// </summary>
    private sealed class SubnetworkException : InvalidOperationException
    {
        public SubnetworkException(string message) : base(message) { }
    }

    /// <summary>
    /// Owns the parsed reference data for one request. For dynamic and legacy sources Data is set;
    /// for static sources Data is null and Static, PreparedInput and PreparationKey are set
    /// instead. Key is a content hash, Id is the reference id stored in definitions, and Clock
    /// holds the time boundaries in seconds, whose last entry is the longest allowed interval end.
    /// </summary>
    private sealed record Source(CorridorMicrosimulation.Source Data, string Key, string Id, string? Name,
        double[] Clock, JsonObject Reference, WithinDayStaticSource.Source? Static = null,
        JsonDocument? StaticInput = null, JsonElement? PreparedInput = null, string? PreparationKey = null)
        : IDisposable
    {
        /// <summary>
        /// For dynamic sources the input comes from Data. Otherwise PreparedInput is used, falling
        /// back to StaticInput. ReadSourceCore always fills PreparedInput for static sources.
        /// </summary>
        internal JsonElement Input => Data == null ? PreparedInput ?? StaticInput!.RootElement
            : Data.Input.RootElement;

        /// <summary>
        /// Disposes only the documents this record owns. The null-conditional calls cover static
        /// sources with no Data, and PreparedInput is a JsonElement, which is not disposed here.
        /// </summary>
        public void Dispose()
        {
            Data?.Input.Dispose();
            Data?.Output.Dispose();
            StaticInput?.Dispose();
        }
    }

    /// <summary>
    /// Handles one command end to end: identity check, schema creation, the delete path, source
    /// resolution, then the catalog, selection and save, map and run paths. Any
    /// InvalidDataException that escapes is rethrown as the localized polygon or GLTM
    /// incompatibility error.
    /// </summary>
    private static async Task<JsonElement> DispatchCoreAsync(string path, string command, JsonElement args)
    {
        // The worker process skips the gate, which leaves serialization of forwarded runs to the
        // gate held by DispatchAsync on the calling side.
        bool gated = !MicroscopicWorker.IsWorker;
        if (gated) await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Reads the project's current id, revision and paths from disk; no cancellation token
            // is used.
            BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path, default);
            // The client must send the id and revision it last saw. Any mismatch means its view is
            // stale, for example revision 7 expected while the project is at 8, and the user is
            // asked to refresh. A missing property throws from GetProperty.
            if (args.GetProperty("expectedProjectId").GetString() != project.ProjectId ||
                args.GetProperty("expectedRevision").GetInt64() != project.Revision)
                throw Error("The project changed. Refresh the subnetworks.");
            using SqliteConnection db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);
            // The connection is read-write because catalog, save, delete, legacy import and run
            // all write to ms_micro_subnetworks.
            db.Open();
            using (SqliteCommand schema = db.CreateCommand())
            {
                // Creates the table idempotently on every call. deleted is a soft-delete flag and
                // version is the optimistic-concurrency counter that both clients and UPDATE
                // predicates compare.
                schema.CommandText = """
                CREATE TABLE IF NOT EXISTS ms_micro_subnetworks(
                  id TEXT PRIMARY KEY,project_id TEXT NOT NULL,version INTEGER NOT NULL,
                  definition_json TEXT NOT NULL,latest_json TEXT,deleted INTEGER NOT NULL DEFAULT 0);
                """;
                schema.ExecuteNonQuery();
            }
            // Deletion is handled before any source is resolved, so a subnetwork can be removed
            // even when its reference results are missing or broken.
            if (command == "subnetwork_delete")
            {
                // Read throws if the row is absent or already deleted. CheckVersion gives an early
                // error for a stale client, and the version predicate in the UPDATE repeats that
                // check atomically.
                JsonObject definition = Read(db, project, Id(args.GetProperty("id").GetString()!));
                CheckVersion(definition, args);
                using SqliteTransaction transaction = db.BeginTransaction();
                // The project revision is re-read inside the transaction so that a project edit
                // made since InspectAsync aborts the delete.
                CheckRevision(db, transaction, project.Revision);
                using SqliteCommand delete = db.CreateCommand();
                // Soft delete that also increments the version, so any client still holding the
                // old version fails CheckVersion afterwards.
                delete.CommandText = """
                UPDATE ms_micro_subnetworks SET deleted=1,version=version+1
                WHERE id=$id AND project_id=$project AND version=$version AND deleted=0;
                """;
                delete.Transaction = transaction;
                delete.Parameters.AddWithValue("$id", definition["id"]!.GetValue<string>());
                delete.Parameters.AddWithValue("$project", project.ProjectId);
                delete.Parameters.AddWithValue("$version", definition["version"]!.GetValue<int>());
                // Zero affected rows means another writer changed or deleted the row between Read
                // and this UPDATE; the exception disposes the transaction without committing.
                if (delete.ExecuteNonQuery() != 1) throw Error("The subnetwork changed. Reload it before saving.");
                transaction.Commit();
                // Cached PDF reports for this subnetwork are invalidated only after the delete has
                // committed.
                ProjectPdfReports.Invalidate(path, project.ProjectId, "micro", definition["id"]!.ToString(), null, "deleted");
                return Element(new JsonObject { ["deleted"] = true });
            }
            // A failure to resolve the source is turned into sourceError instead of failing the
            // call. The catalog can still list definitions without a source, and every other
            // command throws at the next null check. Because SubnetworkException is an
            // InvalidOperationException, specific messages raised inside ReadSourceCore are
            // replaced by the generic one.
            Source? source = null;
            string? sourceError = null;
            // Only runs request the full temporal output. For explicit GLTM studies, the other
            // commands get a small clock-only document instead of parsing the whole result file.
            try { source = await ReadSourceCore(project, args, command == "subnetwork_run"); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
                or IOException or KeyNotFoundException or JsonException)
            { sourceError = StudioLocalization.Text("Saved reference results are missing or incompatible."); }
            // A using block with a null source is allowed and disposes nothing.
            using (source)
            {
                // The catalog combines the saved definitions, scoped areas, selectable sources and
                // a description of the active source.
                if (command == "subnetwork_catalog")
                {
                    // Legacy corridors are imported only when a source exists, because their
                    // members are recomputed from the polygon against the source input.
                    if (source != null) ImportLegacy(db, project, source);
                    // Scoped areas are tied to the source id, so with no source the list is empty.
                    JsonArray areas = source == null ? [] : SimulationSubnetworkCatalog.ScopedCatalog(db, project, "micro", source.Id);
                    JsonArray definitions = [];
                    using SqliteCommand query = db.CreateCommand();
                    // LIMIT 1001 lets the loop see one row past the 1000-entry cap without reading
                    // the whole table. When the 1001st row arrives, Count is already 1000 and the
                    // call fails.
                    query.CommandText = """
                    SELECT definition_json,latest_json FROM ms_micro_subnetworks
                    WHERE project_id=$project AND deleted=0 ORDER BY id LIMIT 1001;
                    """;
                    query.Parameters.AddWithValue("$project", project.ProjectId);
                    using SqliteDataReader rows = query.ExecuteReader();
                    while (rows.Read())
                    {
                        if (definitions.Count == 1000)
                            throw Error("The project has too many subnetworks to display.");
                        JsonObject definition = JsonNode.Parse(rows.GetString(0))!.AsObject();
                        JsonObject? run = rows.IsDBNull(1) ? null : JsonNode.Parse(rows.GetString(1))!.AsObject();
                        // Status is computed per definition against the current source. It handles
                        // a null source by reporting "stale", although the parameter is declared
                        // non-null.
                        definition["status"] = Status(project, definition, run, source);
                        // The raw latest run, or null, is exposed so the client can show the last
                        // result even when it is stale or failed.
                        definition["lastRun"] = run;
                        definitions.Add(definition);
                    }
                    var result = new JsonObject
                    {
                        ["projectId"] = project.ProjectId,
                        ["revision"] = project.Revision,
                        ["name"] = project.Name,
                        ["definitions"] = definitions,
                        ["areas"] = areas,
                        ["sources"] = await SourceChoices(project, db)
                    };
                    // When the source is unavailable, only the flag and the localized reason are
                    // returned. periodOriginSeconds takes the static origin if present, else the
                    // input's startTimeSeconds, else 0.
                    result["source"] = source == null
                        ? new JsonObject { ["available"] = false, ["reason"] = sourceError }
                        : new JsonObject
                        {
                            ["available"] = true,
                            ["key"] = source.Key,
                            ["id"] = source.Id,
                            ["name"] = source.Name,
                            ["reference"] = source.Reference.DeepClone(),
                            ["periodOriginSeconds"] = source.Static?.OriginSeconds ?? (source.Input.TryGetProperty("startTimeSeconds", out var origin) ? origin.GetDouble() : 0),
                            ["kind"] = source.Static == null ? "dynamic" : "static",
                            ["clock"] = JsonSerializer.SerializeToNode(source.Clock),
                            ["features"] = Features(project, source.Input)
                        };
                    return Element(result);
                }
                // Every command other than catalog and delete needs a resolved source.
                if (source == null)
                    throw Error("Saved reference results are missing or incompatible.");
                // The `is` pattern binds before &&, so the source-key check applies to these four
                // commands only, and only when the client sends expectedSourceKey. When it is
                // omitted, no check is made.
                if (command is "subnetwork_select" or "subnetwork_save" or
                    "subnetwork_area_save" or "subnetwork_run" &&
                    args.TryGetProperty("expectedSourceKey", out var expected) &&
                    expected.GetString() != source.Key)
                    throw Error(source.Static == null
                        ? "The GLTM source changed. Refresh the subnetworks."
                        : "The static source changed. Refresh the subnetworks.");
                // Select only returns the members, area-save delegates to the scoped catalog, and
                // save writes a versioned definition.
                if (command is "subnetwork_select" or "subnetwork_save" or "subnetwork_area_save")
                {
                    // If polygon is absent, the element stays default (Undefined), which Members
                    // and the definition treat as the whole network.
                    args.TryGetProperty("polygon", out JsonElement polygon);
                    int[] members = Members(project, source, polygon);
                    if (command == "subnetwork_select")
                        return Element(new JsonObject
                        {
                            ["members"] = JsonSerializer.SerializeToNode(members),
                            ["sourceKey"] = source.Key
                        });
                    // Area saves go to the scoped catalog and bypass this table's version and
                    // revision checks.
                    if (command == "subnetwork_area_save")
                        return SimulationSubnetworkCatalog.ScopedSave(db, project, args, polygon, members, "micro", source.Id);
                    // The name is trimmed first. A null name becomes empty and fails the 1–120
                    // check, which counts UTF-16 code units, and any control character is also
                    // rejected.
                    string name = args.GetProperty("name").GetString()?.Trim() ?? "";
                    if (name.Length is < 1 or > 120 || name.Any(char.IsControl))
                        throw Error("Enter a subnetwork name of 1–120 characters.");
                    double start = args.GetProperty("startSeconds").GetDouble();
                    double end = args.GetProperty("endSeconds").GetDouble();
                    // The interval must fit the current source clock; see ValidateInterval for the
                    // exact rules.
                    ValidateInterval(start, end, source.Clock[^1]);
                    // Only a string id means "update"; an absent or non-string id creates a new
                    // definition with a fresh Guid.
                    string? id = args.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String
                        ? Id(idElement.GetString()!) : null;
                    // A supplied id that does not match a live row throws "unavailable", so
                    // clients cannot create a definition under an id of their choosing.
                    JsonObject? previous = id == null ? null : Read(db, project, id);
                    if (previous != null) CheckVersion(previous, args);
                    // The definition is rebuilt in full on every save. The version is the previous
                    // version plus one, or 1 for a new row, and the polygon is copied as raw JSON,
                    // with wholeNetwork recording whether it was absent.
                    var definition = new JsonObject
                    {
                        ["id"] = id ?? Guid.NewGuid().ToString("N"),
                        ["name"] = name,
                        ["projectId"] = project.ProjectId,
                        ["sourceRevision"] = project.Revision,
                        ["version"] = (previous?["version"]?.GetValue<int>() ?? 0) + 1,
                        ["polygon"] = polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonNode.Parse(polygon.GetRawText()),
                        ["wholeNetwork"] = polygon.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null,
                        ["members"] = JsonSerializer.SerializeToNode(members),
                        ["startSeconds"] = start,
                        ["endSeconds"] = end,
                        ["savedUtc"] = DateTime.UtcNow.ToString("O")
                    };
                    // The conditional takes precedence last, so the order is: the argument if
                    // present, else the previous definition's value, else 5. A non-numeric
                    // argument throws from GetInt32.
                    definition["odIntervalMinutes"] = args.TryGetProperty("odIntervalMinutes", out var od)
                        ? od.GetInt32()
                        : previous?["odIntervalMinutes"]?.GetValue<int>() ?? 5;
                    // Zero or negative interval counts are rejected with the general time-band
                    // message.
                    if (definition["odIntervalMinutes"]!.GetValue<int>() < 1)
                        throw Error("Use contiguous time bands from the reference start to the simulation end, with a positive interval count and whole-second intervals.");
                    // Records the owning source; the map and run paths later refuse a definition
                    // whose sourceReferenceId differs from the active source.
                    definition["sourceReferenceId"] = source.Id;
                    definition["sourceReference"] = source.Reference.DeepClone();
                    // Called with the definition before it is serialized, so the saved JSON
                    // reflects the definition's state after this call.
                    SimulationSubnetworkCatalog.BindScopedSelection(
                        db, project, args, polygon, definition, "micro", source.Id);
                    // The revision check and the write share one transaction, so a concurrent
                    // project edit cannot slip between them.
                    using var transaction = db.BeginTransaction();
                    CheckRevision(db, transaction, project.Revision);
                    using var save = db.CreateCommand();
                    // INSERT is used only for a new Guid. UPDATE requires the row to be live and
                    // still at the version that was read, so lost updates are detected.
                    save.CommandText = previous == null
                        ? "INSERT INTO ms_micro_subnetworks(id,project_id,version,definition_json) VALUES($id,$project,$version,$definition)"
                        : """
                        UPDATE ms_micro_subnetworks SET version=$version,definition_json=$definition
                        WHERE id=$id AND project_id=$project AND deleted=0 AND version=$previous
                        """;
                    save.Transaction = transaction;
                    save.Parameters.AddWithValue("$id", definition["id"]!.GetValue<string>());
                    save.Parameters.AddWithValue("$project", project.ProjectId);
                    save.Parameters.AddWithValue("$version", definition["version"]!.GetValue<int>());
                    save.Parameters.AddWithValue("$definition", definition.ToJsonString(Json));
                    if (previous != null) save.Parameters.AddWithValue("$previous", previous["version"]!.GetValue<int>());
                    // Zero affected rows means a concurrent save or delete; the transaction is
                    // abandoned.
                    if (save.ExecuteNonQuery() != 1) throw Error("The subnetwork changed. Reload it before saving.");
                    transaction.Commit();
                    // Reports are invalidated only when an existing definition changes; a new one
                    // has none.
                    if (previous != null)
                        ProjectPdfReports.Invalidate(path, project.ProjectId, "micro", definition["id"]!.ToString(), null, "parameters-changed");
                    // latest_json is left in place. Its binding hash was computed from the old
                    // definition text, so Status reports it as "stale" on the next catalog call.
                    definition["status"] = "not_simulated";
                    return Element(definition);
                }
                // The remaining commands, map and run, act on one existing definition whose
                // version the client must still hold.
                JsonObject selected = Read(db, project, Id(args.GetProperty("id").GetString()!));
                CheckVersion(selected, args);
                // Definitions without sourceReferenceId are accepted for any source; those that
                // have one must match the active source id.
                JsonNode? ownerNode = selected["sourceReferenceId"];
                if (ownerNode != null && ownerNode.ToString() != source.Id)
                    throw Error("The selected subnetwork is unavailable.");
                // Latest filters by id only; ids are Guids, and Read has already confirmed the row
                // belongs to this project.
                JsonObject? latest = Latest(db, selected["id"]!.GetValue<string>());
                if (command == "subnetwork_map")
                {
                    // A map is produced only for "current" results. With no latest run Status
                    // returns "not_simulated", so latest is non-null after this check.
                    if (Status(project, selected, latest, source) != "current")
                        return Element(new JsonObject
                        {
                            ["available"] = false,
                            ["reason"] = StudioLocalization.Text("Simulate the selected subnetwork to update its results.")
                        });
                    // A cache identity exists only for static sources whose preparation key is
                    // stable. Dynamic sources have a null PreparationKey and get a null identity.
                    // The hash covers the project directory, id and revision, the definition, the
                    // latest run, the source key and the preparation key, so changing any of them
                    // misses the cache.
                    string? mapIdentity = source.PreparationKey != null &&
                        !source.PreparationKey.StartsWith("unstable:", StringComparison.Ordinal)
                        ? Hash(Encoding.UTF8.GetBytes($"{project.ProjectDirectory}:{project.ProjectId}:{project.Revision}:{selected.ToJsonString(Json)}:{latest!.ToJsonString(Json)}:{source.Key}:{source.PreparationKey}")) : null;
                    // On a hit, the cached element is returned without reading the playback entry.
                    if (MicroscopicMapCache.TryRead(project, mapIdentity, out var cached))
                        return cached;
                    // Loads the saved playback for the latest microscopic run.
                    JsonElement completed = SavedSimulationPlayback.ReadEntry_GPT(
                        project, Element(latest!), "microscopic");
                    // The centroid counts are copied into a mutable node so ClassifyRoads can
                    // annotate them without touching the playback document.
                    JsonObject visual = new()
                    {
                        ["centroidCounts"] = JsonNode.Parse(
                            completed.GetProperty("centroidCounts").GetRawText())
                    };
                    // Collects the ids of the roads present in the completed playback;
                    // ClassifyRoads receives these as the selected set.
                    HashSet<string> selectedIds = completed.GetProperty("features").EnumerateArray()
                        .Select(f => f.GetProperty("properties").GetProperty("id").GetString()!)
                        .ToHashSet(StringComparer.Ordinal);
                    // The fourth argument marks whole-network definitions, which have no saved
                    // polygon.
                    DynamicCentroidProjection.ClassifyRoads(
                        project, visual, source.Input, selected["polygon"] == null, selectedIds);
                    // Rewrites the playback object: every property is copied except centroidCounts
                    // and startTimeSeconds. Those two are written again with the classified counts
                    // and the source origin, and subnetworkId and the run summary are appended.
                    using var bytes = new MemoryStream();
                    using (var tagged = new Utf8JsonWriter(bytes))
                    {
                        tagged.WriteStartObject();
                        foreach (JsonProperty property in completed.EnumerateObject())
                            if (property.Name is not ("centroidCounts" or "startTimeSeconds"))
                                property.WriteTo(tagged);
                        // The same origin rule as the catalog: the static origin, else the input's
                        // startTimeSeconds, else 0.
                        tagged.WriteNumber("startTimeSeconds",
                            source.Static?.OriginSeconds ?? (source.Input.TryGetProperty("startTimeSeconds", out var gap) ? gap.GetDouble() : 0));
                        tagged.WritePropertyName("centroidCounts");
                        visual["centroidCounts"]!.WriteTo(tagged);
                        tagged.WriteString("subnetworkId", selected["id"]!.GetValue<string>());
                        tagged.WritePropertyName("summary");
                        latest["summary"]!.WriteTo(tagged);
                        tagged.WriteEndObject();
                    }
                    using JsonDocument document = JsonDocument.Parse(bytes.GetBuffer().AsMemory(0, (int)bytes.Length));
                    // Cloned because the document is disposed when the method returns.
                    JsonElement value = document.RootElement.Clone();
                    // Stores the result under the identity computed above.
                    MicroscopicMapCache.Remember(mapIdentity, value);
                    return value;
                }
                if (command == "subnetwork_run")
                {
                    // The saved interval is validated again, because the current source clock may
                    // end earlier than the one it was saved against.
                    double startSeconds = selected["startSeconds"]!.GetValue<double>();
                    double endSeconds = selected["endSeconds"]!.GetValue<double>();
                    ValidateInterval(startSeconds, endSeconds, source.Clock[^1]);
                    // Members are recomputed from the saved polygon against the current source
                    // input rather than taken from the stored members list.
                    int[] selectedMembers = Members(project, source,
                        selected["polygon"] == null ? default : Element(selected["polygon"]!));
                    JsonObject plan;
                    // Static sources extract the plan from the prepared static assignment. Dynamic
                    // sources use the full GLTM output, which is present because runs resolve the
                    // source temporally.
                    if (source.Static is { } staticSource)
                        plan = await MicroscopicStaticSource.ExtractAsync(
                            project, staticSource, selectedMembers);
                    else
                        plan = CorridorMicrosimulation.ExtractNative(source.Input, source.Data!.Output.RootElement,
                            selectedMembers, project.ProjectDirectory);
                    // Features for the selected ordinals, keyed by ordinal. Features throws if any
                    // selected road is missing, and ToDictionary throws on duplicate ordinals.
                    var selectedFeatures = Features(project, source.Input, selectedMembers)
                        .ToDictionary(f => f!["properties"]!["ordinal"]!.GetValue<int>());
                    // Each plan link takes geometry and lanes from the project road with its
                    // sourceOrdinal; an ordinal not among the selected features throws
                    // KeyNotFoundException.
                    foreach (JsonNode? link in plan["network"]!["links"]!.AsArray())
                    {
                        var feature = selectedFeatures[link!["sourceOrdinal"]!.GetValue<int>()];
                        link["geometry"] = feature["geometry"]!.DeepClone();
                        link["lanes"] = feature["properties"]!["lanes"]!.DeepClone();
                    }
                    // The signal snapshot read here is checked again by hash after the simulation,
                    // so results never pair with a signal plan edited during the run.
                    SignalSnapshot_GPT signalSnapshot = SignalSupplyStore_GPT.Read_GPT(project.ProjectDirectory);
                    MicroscopicMovementSignals movementSignals = MicroscopicMovementSignals.Freeze(plan, signalSnapshot, db);
                    // movementSignals is written only when at least one controller was frozen.
                    if (movementSignals.Controllers.Length != 0) plan["movementSignals"] = movementSignals.ToJson();
                    plan["startSeconds"] = startSeconds;
                    plan["endSeconds"] = endSeconds;
                    plan["subnetworkId"] = selected["id"]!.DeepClone();
                    plan["subnetworkVersion"] = selected["version"]!.DeepClone();
                    // Definitions without odIntervalMinutes, such as imported legacy corridors,
                    // run with 5.
                    plan["odIntervalMinutes"] = selected["odIntervalMinutes"]?.DeepClone()
                        ?? JsonValue.Create(5);
                    plan["startTimeSeconds"] = source.Static?.OriginSeconds ?? (source.Input.TryGetProperty("startTimeSeconds", out var gap) ? gap.GetDouble() : 0);
                    plan["projectId"] = project.ProjectId;
                    plan["sourceRevision"] = project.Revision;
                    plan["sourceRunId"] = source.Id;
                    plan["sourceReference"] = source.Reference.DeepClone();
                    plan["sourceKind"] = source.Static == null ? "dynamic" : "static";
                    // Static sources have no Data, so both hash fields carry the source key.
                    plan["sourceInputHash"] = source.Data?.InputHash ?? source.Key;
                    plan["sourceOutputHash"] = source.Data?.OutputHash ?? source.Key;
                    plan["polygon"] = selected["polygon"]?.DeepClone();
                    plan["wholeNetwork"] = selected["polygon"] == null;
                    // The binding is hashed from the definition as read here; Status recomputes it
                    // from the stored definition to decide whether this run is still current.
                    string bound = Bound(selected, source);
                    // Existing reports are invalidated before the run starts, so they are
                    // discarded even if the run later fails.
                    ProjectPdfReports.Invalidate(
                        path, project.ProjectId, "micro", selected["id"]!.ToString(), null, "rerun");
                    // Each run gets its own directory, reports/micro-subnetworks/<subnetwork
                    // id>/<run id>, under the project path.
                    string runId = Guid.NewGuid().ToString("N");
                    string directory = Path.Combine(path, "reports", "micro-subnetworks",
                        selected["id"]!.GetValue<string>(), runId);
                    Directory.CreateDirectory(directory);
                    NativeGltmMicro.RegisterDependency(plan, directory);
                    string input = Path.Combine(directory, "input.json");
                    // The worker reads this input file and writes result.json into the same
                    // directory.
                    File.WriteAllText(input, plan.ToJsonString(Json));
                    JsonObject result = await MicroscopicWorker.RunAsync(
                        path, input, Path.Combine(directory, "result.json"));
                    // Only a result with a zero conservation residual and a completed interval is
                    // accepted; a missing summary field throws instead.
                    if (result["summary"]!["conservationResidual"]!.GetValue<int>() != 0 ||
                        !result["summary"]!["intervalCompleted"]!.GetValue<bool>())
                        throw Error("The simulation did not complete the selected interval consistently.");
                    // The project and source are resolved again after the run. The original args
                    // go back through the microSource narrowing, so the same reference is compared
                    // by id, revision and content key.
                    BrasaRixProjectIdentity currentProject = await BrasaRixProjectStore.InspectAsync(path, default);
                    using Source currentSource = await ReadSource(currentProject, args);
                    if (currentProject.ProjectId != project.ProjectId ||
                        currentProject.Revision != project.Revision ||
                        currentSource.Key != source.Key)
                        throw Error("The GLTM source changed during simulation. Refresh and simulate again.");
                    // The signal-store lock stays held until the method returns, so the hash
                    // comparison and the database update below happen under it.
                    using var signalLock = SignalSupplyStore_GPT.Lock_GPT(project.ProjectDirectory);
                    if (SignalSupplyStore_GPT.Read_GPT(project.ProjectDirectory).Hash != signalSnapshot.Hash)
                        throw Error("The signal plan changed during Micro simulation. Run the simulation again.");
                    // The run record stored in latest_json. binding ties it to the definition and
                    // source, and the artifact entries let Status verify the files later.
                    var run = new JsonObject
                    {
                        ["id"] = runId,
                        ["name"] = selected["name"]!.DeepClone(),
                        ["kind"] = "microscopic",
                        ["binding"] = bound,
                        ["sourceRunId"] = source.Id,
                        ["scope"] = source.Static == null
                            ? "Selected saved dynamic interval; initialization replays preceding demand."
                            : "Selected static reference; steady hourly boundary rates; prefix initialization.",
                        ["input"] = Artifact("input.json", path, directory),
                        ["output"] = Artifact("result.json", path, directory),
                        ["linkOrdinals"] = plan["sourceOrdinals"]!.DeepClone(),
                        ["summary"] = result["summary"]!.DeepClone(),
                        ["completedUtc"] = DateTime.UtcNow.ToString("O")
                    };
                    run["indicatorState"] = result["indicatorState"]!.DeepClone();
                    // latest_json is written only if the definition is still live at the version
                    // that was run; a save or delete made during the simulation discards this
                    // result.
                    using var latestTransaction = db.BeginTransaction();
                    CheckRevision(db, latestTransaction, project.Revision);
                    using var update = db.CreateCommand();
                    update.CommandText = """
                    UPDATE ms_micro_subnetworks SET latest_json=$result
                    WHERE id=$id AND project_id=$project AND version=$version AND deleted=0
                    """;
                    update.Transaction = latestTransaction;
                    update.Parameters.AddWithValue("$result", run.ToJsonString(Json));
                    update.Parameters.AddWithValue("$id", selected["id"]!.GetValue<string>());
                    update.Parameters.AddWithValue("$project", project.ProjectId);
                    update.Parameters.AddWithValue("$version", selected["version"]!.GetValue<int>());
                    if (update.ExecuteNonQuery() != 1)
                        throw Error("The subnetwork changed during simulation. Reload and simulate again.");
                    latestTransaction.Commit();
                    // Result retention is updated only after the new latest run has been
                    // committed.
                    JsonObject retention = SimulationResultRetention.Replace(
                        path, project.ProjectId, selected["id"]!.ToString(), runId, null);
                    return Element(new JsonObject
                    {
                        ["id"] = selected["id"]!.DeepClone(),
                        ["status"] = "current",
                        ["run"] = run,
                        ["retention"] = retention
                    });
                }
                // Reached only for a command name that none of the branches above handles.
                throw Error("The selected subnetwork is unavailable.");
            }
        }
        catch (InvalidDataException) { throw Error("The polygon or saved GLTM data are incompatible with this subnetwork."); }
        finally { if (gated) Gate.Release(); }
    }
    /// <summary>
    /// Requires finite values, 0 ≤ start &lt; end ≤ maximum, and both values on a 0.1 s grid within
    /// 1e-7. Testing start + end also catches NaN and infinity in either value. For example, 12.3
    /// gives 123.0 and passes, while 12.34 gives 123.4 and fails.
    /// </summary>
    internal static void ValidateInterval(double start, double end, double maximum)
    {
        if (!double.IsFinite(start + end) || start < 0 || end <= start || end > maximum ||
            Math.Abs(start * 10 - Math.Round(start * 10)) > 1e-7 ||
            Math.Abs(end * 10 - Math.Round(end * 10)) > 1e-7)
            throw Error("Check the simulation parameters.");
    }

    /// <summary>
    /// Compares the client's version argument with the stored one; a missing argument throws from
    /// GetProperty.
    /// </summary>
    private static void CheckVersion(JsonObject definition, JsonElement args)
    {
        if (args.GetProperty("version").GetInt32() != definition["version"]!.GetValue<int>())
            throw Error("The subnetwork changed. Reload it before saving.");
    }

    /// <summary>
    /// Must run on the transaction that performs the write. A missing project_state row gives null,
    /// which Convert turns into 0, so the check then passes only for revision 0.
    /// </summary>
    private static void CheckRevision(SqliteConnection db, SqliteTransaction transaction, long revision)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT revision FROM project_state LIMIT 1";
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != revision)
            throw Error("The project changed. Refresh the subnetworks.");
    }

    /// <summary>
    /// Returns only a live row of this project. A missing row, a deleted row or a NULL value all
    /// give the "unavailable" error.
    /// </summary>
    private static JsonObject Read(SqliteConnection db, BrasaRixProjectIdentity project, string id)
    {
        using var command = db.CreateCommand();
        command.CommandText = """
        SELECT definition_json FROM ms_micro_subnetworks
        WHERE id=$id AND project_id=$project AND deleted=0
        """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$project", project.ProjectId);
        return command.ExecuteScalar() is not string json
            ? throw Error("The selected subnetwork is unavailable.")
            : JsonNode.Parse(json)!.AsObject();
    }

    /// <summary>
    /// Returns null when there is no row, the row is deleted, or latest_json is NULL, because
    /// DBNull is not a string.
    /// </summary>
    private static JsonObject? Latest(SqliteConnection db, string id)
    {
        using var command = db.CreateCommand();
        command.CommandText = "SELECT latest_json FROM ms_micro_subnetworks WHERE id=$id AND deleted=0";
        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteScalar() is string json ? JsonNode.Parse(json)!.AsObject() : null;
    }

    /// <summary>
    /// Copies corridors from the older ms_result_corridors table into this table. Ids already
    /// present here, including soft-deleted ones, are never imported again. All rows are read into
    /// memory first, so inserts do not run while the reader is open.
    /// </summary>
    private static void ImportLegacy(SqliteConnection db, BrasaRixProjectIdentity project, Source source)
    {
        using SqliteCommand table = db.CreateCommand();
        table.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_result_corridors'";
        // Projects without the older table have nothing to import.
        if (table.ExecuteScalar() == null) return;
        var legacy = new List<JsonObject>();
        using (var query = db.CreateCommand())
        {
            query.CommandText = """
            SELECT definition_json FROM ms_result_corridors
            WHERE project_id=$project AND id NOT IN (SELECT id FROM ms_micro_subnetworks) LIMIT 1000
            """;
            query.Parameters.AddWithValue("$project", project.ProjectId);
            using var rows = query.ExecuteReader();
            while (rows.Read())
                legacy.Add(JsonNode.Parse(rows.GetString(0))!.AsObject());
        }
        foreach (JsonObject item in legacy)
        {
            // Items without an object polygon or a valid "N" Guid id are skipped silently.
            if (item["polygon"] is not JsonObject polygon || !Guid.TryParseExact(item["id"]?.GetValue<string>(), "N", out _))
                continue;
            int[] members;
            // A polygon that cannot be matched against the current source is skipped instead of
            // failing the catalog.
            try { members = CorridorMicrosimulation.SelectPolygon(project, source.Input, Element(polygon)).Item1; }
            catch (InvalidDataException) { continue; }
            // Imported corridors start at version 1 and cover the whole source clock, from 0 to
            // its last entry; they have no odIntervalMinutes, so runs fall back to 5.
            var definition = new JsonObject
            {
                ["id"] = item["id"]!.DeepClone(),
                ["name"] = item["name"]!.DeepClone(),
                ["projectId"] = project.ProjectId,
                ["sourceRevision"] = project.Revision,
                ["version"] = 1,
                ["polygon"] = polygon.DeepClone(),
                ["members"] = JsonSerializer.SerializeToNode(members),
                ["startSeconds"] = 0,
                ["endSeconds"] = source.Clock[^1],
                ["sourceReferenceId"] = source.Id,
                ["sourceReference"] = source.Reference.DeepClone(),
                ["savedUtc"] = DateTime.UtcNow.ToString("O"),
                ["legacyCorridorId"] = item["id"]!.DeepClone()
            };
            // Each item has its own transaction. A revision change aborts the remaining imports,
            // and the exception propagates to the catalog call.
            using var transaction = db.BeginTransaction();
            CheckRevision(db, transaction, project.Revision);
            using var insert = db.CreateCommand();
            insert.Transaction = transaction;
            // INSERT OR IGNORE leaves an existing row untouched if another writer imported the
            // same id first.
            insert.CommandText = """
            INSERT OR IGNORE INTO ms_micro_subnetworks(
            id,project_id,version,definition_json) VALUES($id,$project,1,$definition)
            """;
            insert.Parameters.AddWithValue("$id", definition["id"]!.GetValue<string>());
            insert.Parameters.AddWithValue("$project", project.ProjectId);
            insert.Parameters.AddWithValue("$definition", definition.ToJsonString(Json));
            insert.ExecuteNonQuery();
            transaction.Commit();
        }
    }
    /// <summary>
    /// Any change to the serialized definition text or the source key yields a different binding,
    /// which makes an earlier run "stale".
    /// </summary>
    private static string Bound(JsonObject definition, Source source)
        => Hash(Encoding.UTF8.GetBytes(definition.ToJsonString(Json) + source.Key));
    /// <summary>
    /// Lists the references a subnetwork can use: non-stale static assignments, then dynamic
    /// within-day subnetwork runs. Their ids take the forms "static:&lt;run&gt;" and
    /// "&lt;study&gt;:&lt;execution&gt;", matching the Source.Id forms.
    /// </summary>
    private static async Task<JsonArray> SourceChoices(BrasaRixProjectIdentity project, SqliteConnection db)
    {
        var choices = new JsonArray();
        // An entry with no stale flag is left out, because null is not equal to false.
        foreach (JsonNode? item in (await WithinDayStaticSource.ChoicesAsync(project))
            .Where(r => r?["stale"]?.GetValue<bool>() == false))
        {
            string runId = item!["runId"]!.GetValue<string>();
            // Without a simulation name, the label is the method name, or the localized "Static
            // assignment", joined to the creation time with " · ".
            string name = item["simulationName"]?.GetValue<string>()
                ?? (item["method"]?["name"]?.ToString() ?? StudioLocalization.Text("Static assignment")) + " · " + item["createdUtc"];
            choices.Add(new JsonObject
            {
                ["id"] = "static:" + runId,
                ["kind"] = "static",
                ["name"] = name,
                ["completedUtc"] = item["createdUtc"]?.DeepClone(),
                ["reference"] = new JsonObject { ["kind"] = "static", ["runId"] = runId }
            });
        }
        using var table = db.CreateCommand();
        table.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='ms_within_day_subnetworks'";
        // Projects without the within-day table offer static choices only.
        if (table.ExecuteScalar() == null) return choices;
        using var query = db.CreateCommand();
        query.CommandText = """
        SELECT definition_json,latest_json FROM ms_within_day_subnetworks
        WHERE project_id=$project AND deleted=0 AND latest_json IS NOT NULL LIMIT 1000
        """;
        query.Parameters.AddWithValue("$project", project.ProjectId);
        using var rows = query.ExecuteReader();
        while (rows.Read())
        {
            JsonNode definition = JsonNode.Parse(rows.GetString(0))!;
            JsonNode run = JsonNode.Parse(rows.GetString(1))!;
            // A dynamic choice needs a definition at the current revision, a load that is not
            // marked incomplete, no interruption flag, and both study and execution ids. Missing
            // completion flags are accepted.
            if (definition["sourceRevision"]?.GetValue<long>() == project.Revision &&
                run["summary"]?["physicalLoadCompleted"]?.GetValue<bool>() != false &&
                run["summary"]?["calculationInterrupted"]?.GetValue<bool>() != true &&
                run["sourceStudyId"] is { } studyId && run["sourceExecutionId"] is { } executionId)
                choices.Add(new JsonObject
                {
                    ["id"] = studyId + ":" + executionId,
                    ["kind"] = "dynamic",
                    ["name"] = run["name"]?.DeepClone() ?? definition["name"]?.DeepClone(),
                    ["completedUtc"] = run["completedUtc"]?.DeepClone(),
                    ["reference"] = new JsonObject
                    {
                        ["kind"] = "dynamic",
                        ["studyId"] = studyId.DeepClone(),
                        ["executionId"] = executionId.DeepClone()
                    }
                });
        }
        return choices;
    }

    /// <summary>
    /// Returns "not_simulated" without a run, and "stale" without a source or when the binding
    /// differs. It returns "failed" when either artifact is over 2,000,000,000 bytes, does not
    /// match its stored hash, or raises an I/O error. Otherwise it returns "current".
    /// </summary>
    private static string Status(BrasaRixProjectIdentity project, JsonObject definition,
        JsonObject? run, Source source)
    {
        if (run == null) return "not_simulated";
        if (source == null || run["binding"]?.GetValue<string>() != Bound(definition, source)) return "stale";
        try
        {
            foreach (string key in new[] { "input", "output" })
            {
                JsonNode node = run[key]!;
                string file = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, node["path"]!.GetValue<string>());
                // A missing file makes FileInfo.Length throw FileNotFoundException, an
                // IOException, so it is reported as "failed".
                if (new FileInfo(file).Length > 2000000000 || SavedSimulationFiles.Hash(file) != node["sha256"]!.GetValue<string>()) return "failed";
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { return "failed"; }
        return "current";
    }

    /// <summary>
    /// Used after a run to re-resolve the source with full temporal output.
    /// </summary>
    private static async Task<Source> ReadSource(BrasaRixProjectIdentity project, JsonElement args)
        => await ReadSourceCore(project, args, true);

    /// <summary>
    /// Resolves the reference in priority order: a microSource reference, an explicit GLTM study
    /// and execution, an explicit legacy run id, and finally the run behind the current dynamic
    /// result map.
    /// </summary>
    private static async Task<Source> ReadSourceCore(
        BrasaRixProjectIdentity project, JsonElement args, bool temporal)
    {
        // A microSource reference either resolves a static source directly or is rewritten into
        // the plain study or legacy arguments used below.
        if (args.TryGetProperty("microSource", out JsonElement reference))
        {
            if (reference.GetProperty("kind").GetString() == "static")
            {
                string? runId = reference.GetProperty("runId").GetString();
                // Static run ids are free text limited to 1–120 characters with no control
                // characters.
                if (string.IsNullOrWhiteSpace(runId) || runId.Length > 120 || runId.Any(char.IsControl))
                    throw Error("The selected subnetwork is unavailable.");
                MicroscopicReferenceCache.Prepared prepared =
                    await MicroscopicReferenceCache.ReadPreparedStatic(project, runId);
                WithinDayStaticSource.Source data = prepared.Source;
                JsonNode? subnetwork = data.Runs.FirstOrDefault(r => r!["runId"]?.ToString() == runId);
                // Static sources span [0, PeriodSeconds]. Their input is the cached prepared
                // element, and the cache fingerprint becomes PreparationKey, which enables map
                // caching.
                return new Source(null!, data.Key, "static:" + runId,
                    subnetwork?["simulationName"]?.ToString(), [0, data.PeriodSeconds],
                    new JsonObject { ["kind"] = "static", ["runId"] = runId },
                    data, null, prepared.Input, prepared.Fingerprint);
            }
            // Works on a copy of args. "legacy" removes any study ids so the legacy branch is
            // taken, and "dynamic" overwrites the study and execution ids; each id must be an "N"
            // Guid.
            JsonObject narrowed = JsonNode.Parse(args.GetRawText())!.AsObject();
            switch (reference.GetProperty("kind").GetString())
            {
                case "legacy":
                    narrowed.Remove("sourceStudyId"); narrowed.Remove("sourceExecutionId");
                    narrowed["sourceLegacyRunId"] = Id(reference.GetProperty("runId").GetString()!); break;
                case "dynamic":
                    narrowed["sourceStudyId"] = Id(reference.GetProperty("studyId").GetString()!);
                    narrowed["sourceExecutionId"] = Id(reference.GetProperty("executionId").GetString()!); break;
                default: throw Error("The selected subnetwork is unavailable.");
            }
            // Only the local args changes; the caller's element still holds the original
            // microSource.
            args = Element(narrowed);
        }
        string? name = null;
        if (args.TryGetProperty("sourceStudyId", out JsonElement requestedStudy) &&
            requestedStudy.ValueKind == JsonValueKind.String)
        {
            // Variant: explicit GLTM study.
            string studyId = Id(requestedStudy.GetString()!);
            string executionId = Id(args.GetProperty("sourceExecutionId").GetString()!);
            // The bundle path is resolved through Contained_GPT relative to the project directory.
            string bundle = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,
                Path.Combine("studies", "simulations", studyId, "runs", executionId));
            JsonObject runIdentity = JsonNode.Parse(
                File.ReadAllBytes(Path.Combine(bundle, "run.json")))!.AsObject();
            JsonObject execution = StaticSimulationDefinitions.BindExecution(
                project.ProjectDirectory, studyId, executionId, new JsonObject(),
                SimulationStudies.Load(project.ProjectDirectory, studyId), runIdentity);
            // The study must be a dynamic GLTM study of this project at its current revision.
            if (execution["study"]!["kind"]!.GetValue<string>() != "dynamic" ||
                execution["study"]!["settings"]?["performanceModel"]?.GetValue<string>() != "gltm" ||
                execution["study"]!["projectId"]!.GetValue<string>() != project.ProjectId ||
                execution["study"]!["sourceRevision"]!.GetValue<long>() != project.Revision)
                throw Error("Saved GLTM data are missing or incompatible.");
            name = execution["study"]!["name"]?.GetValue<string>();
            string inputPath = Path.Combine(bundle, "input.json");
            string outputPath = Path.Combine(bundle, "result.json");
            // The files must hash to the values recorded in run.json, so a modified bundle is
            // refused.
            string inputHash = SavedSimulationFiles.Hash(inputPath), outputHash = SavedSimulationFiles.Hash(outputPath);
            if (runIdentity["inputSha256"]?.GetValue<string>() != inputHash ||
                runIdentity["resultSha256"]?.GetValue<string>() != outputHash)
                throw Error("The saved simulation could not be read.");
            using JsonDocument inputDocument = SavedSimulationFiles.Read(inputPath, inputHash);
            using JsonDocument outputDocument = temporal ? SavedSimulationFiles.Read(outputPath, outputHash)
                : JsonSerializer.SerializeToDocument(new
                {
                    timeDomainSeconds = SavedSimulationFiles.Clock(outputPath),
                    sourceRevision = project.Revision
                });
            JsonElement resultValue = outputDocument.RootElement;
            // Results may be wrapped in "response" and then "result"; each wrapper that exists is
            // unwrapped in turn.
            if (resultValue.TryGetProperty("response", out JsonElement response)) resultValue = response;
            if (resultValue.TryGetProperty("result", out JsonElement assignmentResult)) resultValue = assignmentResult;
            int[]? mapping = null;
            JsonElement inputValue = inputDocument.RootElement;
            // Inputs without sourceOrdinals are mapped by link id to the project's current link
            // ordinals, in the order of network.links. A link id absent from the project throws.
            if (!inputValue.TryGetProperty("sourceOrdinals", out JsonElement oldSources) || oldSources.ValueKind == JsonValueKind.Null)
            {
                Dictionary<string, int> currentMapping = [];
                using (SqliteConnection project_sqlite_links = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly))
                {
                    project_sqlite_links.Open();
                    using SqliteCommand mapCommand = project_sqlite_links.CreateCommand();
                    mapCommand.CommandText = "SELECT CAST(element_id AS TEXT),ordinal FROM links"; 
                    using SqliteDataReader map = mapCommand.ExecuteReader();
                    while (map.Read()) currentMapping[map.GetString(0)] = map.GetInt32(1);
                    inputValue = inputDocument.RootElement;
                    inputValue = inputValue.GetProperty("network");
                    inputValue = inputValue.GetProperty("links");
                    mapping = inputValue.EnumerateArray().Select((JsonElement link, int i) => {
                        if (!currentMapping.TryGetValue(link.GetProperty("id").GetString()!, out int oldOrdinal))
                            throw Error("A selected road is absent from the saved GLTM network.");
                        return oldOrdinal;
                    }).ToArray();
                }
            }
            // The compacted input carries the current revision and any new mapping. It is disposed
            // if the data record cannot be built; once built, the record owns it.
            JsonDocument isolatedInput = CompactSource(inputDocument.RootElement, project.Revision, mapping);
            CorridorMicrosimulation.Source data;
            try
            {
                data = new(isolatedInput, CompactSource(resultValue, project.Revision),
                    inputPath, outputPath, inputHash, outputHash);
            }
            catch { isolatedInput.Dispose(); throw; }
            // The study and execution pair is the Source.Id and matches the dynamic choice ids
            // from SourceChoices.
            string key = studyId + ":" + executionId;
            var dynamicReference = new JsonObject
            {
                ["kind"] = "dynamic",
                ["studyId"] = studyId,
                ["executionId"] = executionId
            };
            JsonElement timeElement;
            JsonElement animation;
            try {
                // Native archives store their clock as timeDomainSeconds; other outputs use
                // intervalBoundariesSeconds.
                timeElement = data.Output.RootElement.GetProperty(NativeGltmArchive.IsNative(data.Output.RootElement) ? "timeDomainSeconds" : "intervalBoundariesSeconds");
                double[] clock = timeElement.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                int count = clock.Length;
                // The clock needs 2 to 1001 finite, strictly increasing values, starting at 0 and
                // ending no later than 86400 s. For example, [0, 300, 600] passes, while [0, 300,
                // 300] fails.
                if (count is < 2 or > 1001 || clock[0] != 0 || clock[^1] > 86400 ||
                    clock.Where((v, i) => !double.IsFinite(v) || i > 0 && v <= clock[i - 1]).Any())
                    throw Error("Saved GLTM data are missing or incompatible.");
                // Non-native outputs used for runs must contain animation.turns.
                if (temporal && !NativeGltmArchive.IsNative(data.Output.RootElement)
                    && (!data.Output.RootElement.TryGetProperty("animation", out animation) ||
                        !animation.TryGetProperty("turns", out _)))
                    throw Error("Saved GLTM data are missing or incompatible.");
                // The key hashes the project id, revision, reference and both file hashes, so a
                // change to any of them changes the key and invalidates bindings and
                // expectedSourceKey checks.
                return new Source(data,
                    Hash(Encoding.UTF8.GetBytes($"{project.ProjectId}:{project.Revision}:{key}:{data.InputHash}:{data.OutputHash}")),
                    key, name, clock, dynamicReference);
            } catch { data.Input.Dispose(); data.Output.Dispose(); throw; }
        }
        // Legacy path: an explicit run id is validated as a Guid, while one taken from the result
        // map is used as returned.
        string legacyRunId;
        if (args.TryGetProperty("sourceLegacyRunId", out JsonElement legacy))
            legacyRunId = Id(legacy.GetString()!);
        else
        {
            // The run behind the current dynamic result map is used when no source is named.
            JsonElement currentResults = await DynamicResultMapStore.ReadAsync(project);
            if (!currentResults.GetProperty("available").GetBoolean())
                throw Error("Saved GLTM data are missing or incompatible.");
            legacyRunId = currentResults.GetProperty("sourceRunId").GetString()!;
        }
        // Reads the legacy run's input and output through CorridorMicrosimulation.
        CorridorMicrosimulation.Source dynamic = CorridorMicrosimulation.ReadSource(project, legacyRunId);
        var legacyReference = new JsonObject { ["kind"] = "legacy", ["runId"] = legacyRunId };
        JsonElement value;
        JsonElement turns;
        // The clock and animation rules are the same as for explicit studies; on any failure both
        // documents are disposed before rethrowing.
        try
        {
            value = dynamic.Output.RootElement.GetProperty(NativeGltmArchive.IsNative(dynamic.Output.RootElement) ? "timeDomainSeconds" : "intervalBoundariesSeconds");
            double[] clock = value.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            int count = clock.Length;
            if (count is < 2 or > 1001 || clock[0] != 0 || clock[^1] > 86400 ||
                clock.Where((v, i) => !double.IsFinite(v) || i > 0 && v <= clock[i - 1]).Any())
                throw Error("Saved GLTM data are missing or incompatible.");
            if (temporal && !NativeGltmArchive.IsNative(dynamic.Output.RootElement)
                && (!dynamic.Output.RootElement.TryGetProperty("animation", out JsonElement animation) ||
                    !animation.TryGetProperty("turns", out turns)))
                throw Error("Saved GLTM data are missing or incompatible.");
            // Legacy sources use the run id as Source.Id and have no display name.
            return new Source(dynamic,
                Hash(Encoding.UTF8.GetBytes($"{project.ProjectId}:{project.Revision}:{legacyRunId}:{dynamic.InputHash}:{dynamic.OutputHash}")),
                legacyRunId, name, clock, legacyReference);
        } catch { dynamic.Input.Dispose(); dynamic.Output.Dispose(); throw; }
    }

    /// <summary>
    /// Copies the root's top-level properties except sourceRevision, and except sourceOrdinals when
    /// new ordinals are given, then appends the current revision and the ordinals. For example,
    /// {"a":1,"sourceRevision":3} at revision 5 becomes {"a":1,"sourceRevision":5}. The caller owns
    /// the returned document.
    /// </summary>
    private static JsonDocument CompactSource(JsonElement root, long revision, int[]? ordinals = null)
    {
        using var bytes = new MemoryStream();
        using (var writer = new Utf8JsonWriter(bytes))
        {
            writer.WriteStartObject();
            foreach (JsonProperty p in root.EnumerateObject())
            {
                if (p.Name == "sourceRevision") continue;
                if (ordinals != null && p.Name == "sourceOrdinals") continue;
                p.WriteTo(writer);
            }
            writer.WriteNumber("sourceRevision", revision);
            if (ordinals != null) { writer.WritePropertyName("sourceOrdinals"); JsonSerializer.Serialize(writer, ordinals); }
            writer.WriteEndObject();
        }
        // The document is parsed from the written bytes, sliced to the stream length so the
        // buffer's unused tail is left out.
        return JsonDocument.Parse(bytes.GetBuffer().AsMemory(0, (int)bytes.Length));
    }

    /// <summary>
    /// With a polygon, members come from SelectPolygon. Without one, they are every non-negative
    /// source ordinal whose link is not a virtual connector, sorted ascending. sourceOrdinals and
    /// links are parallel arrays, so [7, -1, 3] gives [3, 7].
    /// </summary>
    private static int[] Members(BrasaRixProjectIdentity project, Source source, JsonElement polygon)
    {
        if (polygon.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            return CorridorMicrosimulation.SelectPolygon(project, source.Input, polygon).Item1;
        JsonElement input = source.Input;
        // The links may sit under a "network" object or directly on the input root.
        JsonElement network = input.TryGetProperty("network", out var nested) ? nested : input;
        JsonElement[] links = network.GetProperty("links").EnumerateArray().ToArray();
        return input.GetProperty("sourceOrdinals").EnumerateArray().Select((v, i) => (ordinal: v.GetInt32(), link: links[i]))
            .Where(p => p.ordinal >= 0 && (!p.link.TryGetProperty("sourceKind", out var k) || k.GetString() != "virtual-connector"))
            .Select(p => p.ordinal).Order().ToArray();
    }

    /// <summary>
    /// Builds GeoJSON LineString features for project links that appear in the source, optionally
    /// limited to selected ordinals. Duplicate source ordinals make ToDictionary throw, and when a
    /// selection is given, every selected ordinal must produce a feature.
    /// </summary>
    private static JsonArray Features(BrasaRixProjectIdentity project, JsonElement input, int[]? selected = null)
    {
        JsonElement network = input.TryGetProperty("network", out var nested) ? nested : input;
        JsonElement[] links = network.GetProperty("links").EnumerateArray().ToArray();
        var byOrdinal = input.GetProperty("sourceOrdinals").EnumerateArray()
            .Select(v => v.GetInt32()).ToArray()
            .Select((ordinal, index) => (ordinal, link: links[index]))
            .Where(p => p.ordinal >= 0 && (!p.link.TryGetProperty("sourceKind", out var k) ||
                k.GetString() != "virtual-connector"))
            .ToDictionary(p => p.ordinal, p => p.link);
        var features = new JsonArray();
        using SqliteConnection db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var types = new Dictionary<string, string>();
        using (var typeCommand = db.CreateCommand())
        {
            // Maps road-type element ids to display names; a null name falls back to the id
            // itself.
            typeCommand.CommandText = "SELECT CAST(element_id AS TEXT),name FROM ltyps WHERE element_id IS NOT NULL";
            using var reader = typeCommand.ExecuteReader();
            while (reader.Read()) types[reader.GetString(0)] = reader.IsDBNull(1) ? reader.GetString(0) : reader.GetValue(1).ToString()!;
        }
        using var command = db.CreateCommand();
        // Rows come in ordinal order, so the features are ordered by ordinal.
        command.CommandText = "SELECT ordinal," + BrasaRixProjectStore.EntityJsonExpression(db, "link", true) +
            " FROM links link ORDER BY ordinal";
        using var rows = command.ExecuteReader();
        while (rows.Read())
        {
            int ordinal = rows.GetInt32(0);
            // Project links absent from the source, unselected links and non-LineString geometries
            // are skipped; a skipped selected link triggers the count check at the end.
            if (!byOrdinal.TryGetValue(ordinal, out JsonElement record)) continue;
            if (selected != null && !selected.Contains(ordinal)) continue;
            JsonNode link = JsonNode.Parse(rows.GetString(1))!;
            if (link["geometry"]?["type"]?.GetValue<string>() != "LineString") continue;
            JsonNode properties = link["properties"]!;
            // The lane count comes from nlan, else lanes, parsed with the invariant culture.
            // Missing, unparsable or non-positive values become 1. For example, "2.0" gives 2, "0"
            // gives 1, and "2.5" or "9" is rejected.
            double lanes = double.TryParse(((JsonNode?)properties["nlan"] ?? properties["lanes"])?.ToString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double f) && f > 0 ? f : 1;
            if (lanes is < 1 or > 8 || lanes != Math.Floor(lanes))
                throw Error("The subnetwork contains unsupported lane counts.");
            // The road type comes from ltyp, else highway; its display name falls back to the raw
            // value.
            string type = ((JsonNode?)properties["ltyp"] ?? properties["highway"])?.ToString() ?? "";
            features.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = link["geometry"]!.DeepClone(),
                ["properties"] = new JsonObject
                {
                    ["ordinal"] = ordinal,
                    ["id"] = record.GetProperty("id").GetString(),
                    ["name"] = properties["name"]?.DeepClone(),
                    ["roadType"] = type,
                    ["roadTypeName"] = types.GetValueOrDefault(type, type),
                    ["lengthMetres"] = record.GetProperty("leng").GetDouble(),
                    ["lanes"] = (int)lanes,
                    ["directionKnown"] = false
                }
            });
        }
        // Fewer features than selected ordinals means a selected road is missing or has no
        // LineString geometry.
        if (selected != null && features.Count != selected.Length)
            throw Error("A selected road is absent from the saved GLTM network.");
        return features;
    }

    /// <summary>
    /// The stored path is relative to root and the hash comes from MicroscopicTrajectories.Hash;
    /// Status compares this pair against the file on disk.
    /// </summary>
    private static JsonObject Artifact(string file, string root, string directory) => new()
    {
        ["path"] = Path.GetRelativePath(root, Path.Combine(directory, file)),
        ["sha256"] = MicroscopicTrajectories.Hash(Path.Combine(directory, file))
    };
}

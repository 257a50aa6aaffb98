/*
 * Serves read-only snapshots of a project database and applies batches of entity changes to it.
 * Every snapshot reader opens the database read-only, begins a transaction and compares the stored
 * project id and revision with the caller's before reading, so each result comes from one
 * revision. The write path parses a JSON batch and lets optional preparation steps rewrite it. It
 * then applies each upsert or delete, removes line segments no transit route still references,
 * raises the revision by one and journals it, all in one transaction. Maintenance, search indexes
 * and the render cache run only after the commit. EditingIds is a cache shared across calls and
 * keyed by revision.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DynamicAssignment;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using SQLitePCL;
using StaticMultimodal.Equilibrium;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Runs SQLite's integrity check over a read-only connection and prints the elapsed seconds to
    /// the console; the method returns nothing and signals failure only by throwing.
    /// </summary>
    internal static async Task VerifyProjectIntegrityAsync(string projectPath, CancellationToken cancellationToken = default)
    {
        var paths = await InspectAsync(projectPath, cancellationToken);
        await using var connection = OpenConnection(paths.DatabasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        var total = Stopwatch.StartNew();
        Console.WriteLine("Running exhaustive project integrity verification...");
        // Every table and index B-tree is traversed.
        var result = (string)(await ExecuteScalarAsync(connection, "PRAGMA integrity_check;", cancellationToken))!;
        // ExecuteScalarAsync returns just the first row; when the check finds problems that row
        // holds a message instead of "ok", so any other value fails.
        if (result != "ok") throw new InvalidDataException("Project integrity verification failed.");
        Console.WriteLine($"Exhaustive integrity verification completed: {total.Elapsed.TotalSeconds:F2}s");
    }

    /// <summary>
    /// Returns the ids that must be edited together with one entity; only links and transit routes
    /// can expand beyond the given id, and only when paired is set.
    /// </summary>
    internal static async Task<string[]> ReadEditingIdsAsync(
        string projectPath, long revision, string collection, string id, bool paired, CancellationToken token)
    {
        // The layer is checked before the cache lookup, so an unknown layer always throws, even
        // for a key that could otherwise match.
        if (!EditableMapCollections.Contains(collection, StringComparer.Ordinal))
            throw new ArgumentException("Choose an editable map layer.");
        // The key includes the revision, so ids cached for an older revision are never returned
        // once the project moves on.
        var key = (projectPath, revision, collection, id, paired);
        if (EditingIds.TryGetValue(key, out string[] cached)) return cached;
        var ids = new[] { id };
        if (paired && collection is "links" or "transit_routes")
        {
            // The request names one collection with one id, for example {"links":["L7"]}, and the
            // context's entry for that same collection replaces the list.
            var nodes = JsonSerializer.SerializeToElement(
                new Dictionary<string, string[]> { [collection] = ids });
            var context = JsonSerializer.SerializeToElement(
                await ReadNetworkEditContextAsync(projectPath, revision, nodes, token));
            // JsonElement.ToString yields a string's value or a number's raw text, so numeric ids
            // become plain text such as "42".
            ids = context.GetProperty(collection).EnumerateArray()
                .Select(entity => entity.GetProperty("properties").GetProperty("id").ToString())
                .ToArray();
        }
        // The size estimate counts two bytes per UTF-16 character plus 32 per id; for ["L7","L8"]
        // that is (4+32)+(4+32)=72.
        EditingIds.Set(key, ids, new MemoryCacheEntryOptions
        {
            Size = ids.Sum(static value => (long)value.Length * 2L + 32L)
        });
        return ids;
    }

    // Saved assignments export their static inputs from durable project memory. The
    // database is opened read-only, and every lookup asserts the exact revision and
    // run identity.
    internal static async Task<JsonElement> ReadExternalitiesAssignmentAsync(BrasaRixProjectIdentity project, string runId)
    {
        // All reads share one read-only transaction, so the header and arc queries see the same
        // snapshot as the state check.
        await using var db = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        await using var tx = db.BeginTransaction();
        var state = await ReadStateAsync(db, CancellationToken.None, tx);
        if (state.ProjectId != project.ProjectId || state.Revision != project.Revision)
            throw new InvalidOperationException("The source project changed.");
        await using var header = db.CreateCommand();
        header.Transaction = tx;
        header.CommandText = """
        SELECT project_id,source_revision,period_start,period_end,period_hours,
               relative_gap,served_vehicle_rate,unserved_vehicle_rate,intrazonal_vehicle_rate,
               road_arcs,matrix_run_id FROM ms_assignment_runs WHERE run_id=$run
        """;
        header.Parameters.AddWithValue("$run", runId);
        // Header values are copied out before the reader closes so the arc query can reuse the
        // connection.
        string windowStart, windowEnd, matrixRun; double hours,gap,served,rejected,intrazonal;long arcCount;
        using (var r=header.ExecuteReader())
        {
            if(!await r.ReadAsync()) throw new InvalidDataException("Unknown saved assignment.");
            // A run saved against any other project or revision is refused; for example, a run
            // computed at revision 40 cannot be exported once the project is at 41.
            if(r.GetString(0)!=project.ProjectId||r.GetInt64(1)!=project.Revision)
                throw new InvalidOperationException("Assignment is stale or belongs to another project.");
            // Columns are read by position, so this order must match the SELECT list above.
            windowStart=r.GetString(2);windowEnd=r.GetString(3);hours=r.GetDouble(4);
            gap=r.GetDouble(5);served=r.GetDouble(6);rejected=r.GetDouble(7);intrazonal=r.GetDouble(8);
            arcCount=r.GetInt64(9);matrixRun=r.GetString(10);
        }
        // Called with the same connection, transaction and run id before the arc rows are read.
        StaticResultArchive.Use(db, tx, runId);
        await using var arcs = db.CreateCommand();
        arcs.Transaction = tx;
        // The LEFT JOIN keeps arcs whose link ordinal has no link row, so the loop below throws on
        // them instead of silently dropping them.
        arcs.CommandText = """
        SELECT arc.link_ordinal,link.internal_id,link.element_id,arc.flow_vehicles_per_hour,
               arc.travel_time_seconds FROM ms_assignment_arcs arc
        LEFT JOIN links link ON link.ordinal=arc.link_ordinal WHERE arc.run_id=$run ORDER BY arc.link_ordinal
        """;
        arcs.Parameters.AddWithValue("$run", runId);
        var arcList=new List<object>();
        using (var r=arcs.ExecuteReader())
        {
            while(await r.ReadAsync())
            {
                if(r.IsDBNull(1)) throw new InvalidDataException("Assignment road cannot be resolved in the source model.");
                arcList.Add(new
                {
                    ordinal=r.GetInt64(0),id=r.GetString(1),
                    elementId=r.IsDBNull(2)?r.GetString(1):r.GetString(2),
                    flowVehiclesPerHour=r.GetDouble(3),travelTimeSeconds=r.GetDouble(4)
                });
            }
        }
        // The arc count must equal the road_arcs total stored in the header; a header saying 500
        // with 498 rows read fails.
        if(arcList.Count!=arcCount) throw new InvalidDataException("Incomplete saved assignment road inventory.");
        return TerrainService.Json(new
        {
            definition="static_peak_car_assignment",
            projectId=project.ProjectId,sourceRevision=project.Revision,runId,matrixRunId=matrixRun,
            windowStart,windowEnd,
            periodSeconds=hours*3600d,assignmentPeriod="undated_representative_period",
            relativeGap=gap,servedVehicleRate=served,
            rejectedVehicleRate=rejected,intrazonalVehicleRate=intrazonal,roadArcs=arcList
        });
    }

    /// <summary>
    /// Writes buildings.jsonl and links.jsonl into the folder, one JSON object per line in ordinal
    /// order. It returns the number of lines written for each, such as
    /// {"buildings":1200,"links":340}.
    /// </summary>
    internal static async Task<object?> ExportExternalitiesSourceAsync(
        BrasaRixProjectIdentity project, string folder, CancellationToken token = default)
    {
        await using var db = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        await using var tx=db.BeginTransaction();
        var state=await ReadStateAsync(db,token,tx);
        if(state.ProjectId!=project.ProjectId||state.Revision!=project.Revision)
            throw new InvalidOperationException("The source project changed.");
        var counts=new Dictionary<string,long>(StringComparer.Ordinal);
        foreach (var collection in new[] { "buildings", "links" })
        {
            await using var query = db.CreateCommand();
            query.Transaction = tx;
            // The third column is an SQL expression yielding each entity's full JSON text, which
            // is parsed per row; collection names come from the fixed array above and are quoted.
            query.CommandText = $"SELECT internal_id,element_id,{EntityJsonExpression(db, "", forceFullJson: true)} FROM {QuoteIdentifier(collection)} ORDER BY ordinal";
            await using var reader = query.ExecuteReader();
            // Existing files are overwritten (append is false), and UTF8Encoding(false) writes no
            // byte-order mark.
            await using var writer = new StreamWriter(Path.Combine(folder, collection + ".jsonl"), false, new UTF8Encoding(false));
            long count=0;
            while(await reader.ReadAsync(token))
            {
                // Cancellation is checked per row as well as by ReadAsync, so a long table stops
                // between lines.
                token.ThrowIfCancellationRequested();
                using var feature=JsonDocument.Parse(reader.GetString(2));
                await writer.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    id=reader.IsDBNull(1)?reader.GetString(0):reader.GetString(1),
                    ordinal=reader.GetString(0),
                    properties=feature.RootElement
                }));
                count++;
            }
            counts[collection]=count;
        }
        return counts;
    }

    /// <summary>
    /// Returns one JSON object keyed by collection name, read at the given revision. With
    /// includeSupply it holds the network tables; otherwise it holds zones, buildings and nodes.
    /// </summary>
    internal static async Task<JsonElement> ReadFreightSourceAsync(
        string projectPath, long revision, CancellationToken token = default,
        string? expectedProjectId = null, bool includeSupply = true, string? projectId = null, bool includeOsm = false)
    {
        // When neither expectedProjectId nor projectId is given, only the revision is compared.
        expectedProjectId ??= projectId;
        var paths=await InspectAsync(projectPath);
        await using var db=OpenConnection(paths.DatabasePath,SqliteOpenMode.ReadOnly);
        db.Open();
        await using var tx=db.BeginTransaction();
        var state=await ReadStateAsync(db,token,tx);
        if(state.Revision!=revision||(expectedProjectId!=null&&state.ProjectId!=expectedProjectId))
            throw new InvalidOperationException("The project changed; refresh the freight study.");
        var root=new System.Text.Json.Nodes.JsonObject();
        foreach(var c in includeSupply
            ?new[]{"nodes","links","zones","ltyps","turns","restrictions"}
            :new[]{"zones","buildings","nodes"})
        {
            token.ThrowIfCancellationRequested();
            root[c]=await ReadCollectionAsync(db,c,ModelCollections[c],token,tx);
        }
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Applies a batch of upserts and deletes under an optimistic revision check and returns the
    /// changed collections, the change lists and the extent they touched. The flags select which
    /// preparation and validation steps run and which caches are refreshed after commit.
    /// </summary>
    internal static async Task<BrasaRixEntityMutationResult> ApplyEntityMutationsAsync(
        string projectPath,
        long expectedRevision,
        JsonElement mutations,
        IProgress<BrasaRixProjectWriteProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool interactiveEdit = false,
        bool networkEdit = false,
        bool mergeNodeLinks = false,
        bool editReverseGeometry = true,
        bool polygonTopology = false,
        bool avoidPolygonOverlap = false,
        bool? pairGeometry = null,
        bool rewriteArtifacts = true,
        bool prepareRenderCache = false,
        bool rebuildQueryIndex = true,
        bool prepareSearchIndexes = false)
    {
        // A geometry edit that names its pairing is an interactive edit, with or without the opposite direction.
        if (pairGeometry is { } paired) { interactiveEdit = true; editReverseGeometry = paired; }
        // The batch is parsed before the database is opened, so a malformed batch fails without
        // touching the file.
        var pending = ReadEntityMutations(mutations);
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
        await using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        if (!IsStructured(connection))
            throw new InvalidOperationException("Incremental entity changes require a schema-3 project.");

        var watch = Stopwatch.StartNew();
        // The default total reads pending when each report is made, and pending may be replaced
        // below; totals then follow the expanded list.
        void Report(string phase, string message, long completed, long? total = null, long? bytes = null, long? totalBytes = null) =>
            progress?.Report(new BrasaRixProjectWriteProgress(
                phase, message, completed, total ?? pending.Count, bytes, totalBytes, (long)watch.Elapsed.TotalMilliseconds));
        Report("preparing", "Preparing incremental project changes", 0);
        var changedCollections = new HashSet<string>(StringComparer.Ordinal);
        var renderChanges = new List<BrasaRixRenderEntityMutation>();
        var historyChanges = new List<BrasaRixRenderEntityMutation>();
        var geometryRepairs = new List<BrasaRixGeometryRepair>();
        // The bounds gather the old and new geometry of every touched entity, so both the vacated
        // and the new area count as changed.
        CoordinateBounds? dirtyBounds=null;
        await using (var transaction = connection.BeginTransaction())
        {
            try
            {
                // The revision is read inside the write transaction; if the caller expected 41 but
                // 42 is stored, nothing is written.
                var state = await ReadStateAsync(connection, cancellationToken, transaction);
                if (state.Revision != expectedRevision)
                    throw new InvalidOperationException($"The project changed from revision {expectedRevision} to {state.Revision}. Reload it before editing.");

                // Each step may replace the pending list, so the order matters: interactive
                // pairing, node merging, polygon preparation, then validation of the final list.
                if (interactiveEdit)
                    pending = await PrepareInteractiveEntityEditAsync(
                        connection, transaction, pending, cancellationToken, editReverseGeometry);
                if (networkEdit && mergeNodeLinks)
                    pending = await ExpandNodeChangesAsync(
                        connection, transaction, pending, cancellationToken);
                if (polygonTopology || avoidPolygonOverlap || interactiveEdit || networkEdit)
                    pending = await PreparePolygonEditsAsync(
                        connection, transaction, pending, avoidPolygonOverlap,
                        polygonTopology, geometryRepairs, cancellationToken);
                if (networkEdit)
                    await ValidateNetworkEditsAsync(
                        connection, transaction, pending, cancellationToken);
                // Segment ids listed by the routes before the edit are collected now, while the
                // saved route rows still hold the old lists.
                var previousSegments = new HashSet<string>(StringComparer.Ordinal);
                if (networkEdit || interactiveEdit)
                    foreach (var mutation in pending.Where(item =>
                        item.Collection == "transit_routes"))
                    {
                        var saved = await ReadMutationTargetAsync(
                            connection, transaction, "transit_routes",
                            mutation.ElementId, cancellationToken);
                        // A route with no saved row is new and contributes no previous segments.
                        if (saved is not { } target) continue;
                        using var oldRoute = JsonDocument.Parse(target.Json);
                        if (oldRoute.RootElement.GetProperty("properties")
                            .TryGetProperty("segments", out var oldIds))
                            foreach (var oldId in oldIds.EnumerateArray())
                                previousSegments.Add(oldId.ToString());
                    }

                // Each touched collection's search table is dropped inside the transaction, so a
                // rollback restores it; it can be rebuilt after commit when prepareSearchIndexes
                // is set.
                foreach (var searchCollection in pending
                    .Select(static item => item.Collection).Distinct(StringComparer.Ordinal))
                    await ExecuteNonQueryAsync(
                        connection, transaction,
                        "DROP TABLE IF EXISTS " + QuoteIdentifier(searchCollection + "_search") + ";",
                        cancellationToken);

                // A key may disappear from its prior collection earlier in the
                // same batch, so resolve each target immediately before that
                // operation.
                for (var index = 0; index < pending.Count; index++)
                {
                    var mutation = pending[index];
                    var saved = await ReadMutationTargetAsync(
                        connection, transaction, mutation.Collection, mutation.ElementId, cancellationToken);
                    // The saved geometry is added even for upserts, so moving an entity marks both
                    // its old and new place.
                    if (saved != null)
                        IncludeDirtyBounds(saved.Value.Json, ref dirtyBounds);
                    if (mutation.Operation == "delete")
                    {
                        // Deleting an entity that is already gone fails the whole batch rather
                        // than being skipped.
                        if (saved == null)
                            throw new InvalidOperationException($"{mutation.Collection} entity '{mutation.ElementId}' no longer exists.");
                        await DeleteMutationTargetAsync(connection, transaction, mutation.Collection, saved.Value.Ordinal, cancellationToken);
                        historyChanges.Add(new BrasaRixRenderEntityMutation(mutation.Collection, saved.Value.Json, null));
                        // The render list reuses the same history record rather than a copy.
                        if (BrasaRixRenderCache.Collections.Contains(
                            mutation.Collection, StringComparer.Ordinal))
                            renderChanges.Add(historyChanges[^1]);
                    }
                    else
                    {
                        var element = mutation.Entity!.Value;
                        // The entity's own id must equal the mutation's elementId, so a payload
                        // cannot be written under another key.
                        if (!string.Equals(ReadElementId(element), mutation.ElementId, StringComparison.Ordinal))
                            throw new InvalidDataException($"{mutation.Collection} entity identity does not match '{mutation.ElementId}'.");
                        IncludeDirtyBounds(element.GetRawText(), ref dirtyBounds);
                        await UpsertMutationTargetAsync(
                            connection, transaction, mutation, saved, cancellationToken);
                        // The old JSON is null for an insert, so history holds (old, null) for
                        // deletes, (null, new) for inserts and (old, new) for updates.
                        historyChanges.Add(new BrasaRixRenderEntityMutation(
                            mutation.Collection, saved?.Json, element.GetRawText()));
                        if (BrasaRixRenderCache.Collections.Contains(
                            mutation.Collection, StringComparer.Ordinal))
                            renderChanges.Add(historyChanges[^1]);
                    }
                    changedCollections.Add(mutation.Collection);
                    Report("writing", "Applying incremental project changes", index + 1);
                }

                // Drop a previous segment once no transit route references it.
                foreach (var segmentId in previousSegments)
                {
                    // The reference check runs after all writes, so it sees the new segment lists.
                    // If route A listed S3 and now lists only S4, and no other route lists S3,
                    // then S3 is deleted.
                    await using var reference = connection.CreateCommand();
                    reference.Transaction = transaction;
                    reference.CommandText = """
                        SELECT 1 FROM transit_routes route,
                        json_each(json_extract(route.json,'$.properties.segments')) segment
                        WHERE CAST(segment.value AS TEXT)=$id LIMIT 1
                        """;
                    reference.Parameters.AddWithValue("$id", segmentId);
                    if (await reference.ExecuteScalarAsync(cancellationToken) is not null)
                        continue;
                    var saved = await ReadMutationTargetAsync(
                        connection, transaction, "line_segments", segmentId, cancellationToken);
                    // A segment that no longer exists is skipped.
                    if (saved is null) continue;
                    await DeleteMutationTargetAsync(
                        connection, transaction, "line_segments", saved.Value.Ordinal,
                        cancellationToken);
                    IncludeDirtyBounds(saved.Value.Json, ref dirtyBounds);
                    var removal = new BrasaRixRenderEntityMutation(
                        "line_segments", saved.Value.Json, null);
                    renderChanges.Add(removal);
                    historyChanges.Add(removal);
                    changedCollections.Add("line_segments");
                }

                // These validations see the fully written state; any exception reaches the catch
                // below and rolls everything back.
                if (networkEdit)
                    ValidateCollaborationNetwork(connection, transaction);
                if (networkEdit || interactiveEdit)
                    await ValidateNetworkEndpointsAsync(
                        connection, transaction, pending, cancellationToken);

                foreach (var collection in changedCollections)
                {
                    // Inline map collections get no catalog entry or statistic.
                    if (InlineMapCollections.Contains(collection, StringComparer.Ordinal)) continue;
                    await EnsureCollectionCatalogEntryAsync(connection, transaction, collection, cancellationToken);
                    await RebuildCollectionStatisticAsync(connection, transaction, collection, cancellationToken);
                }

                // checked throws OverflowException at long.MaxValue instead of wrapping, which
                // rolls the batch back.
                var nextRevision = checked(state.Revision + 1);
                // The round-trip "O" format gives an ISO 8601 UTC timestamp shared by the state
                // row and the journal row.
                var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                await using (var update = connection.CreateCommand())
                {
                    update.Transaction = transaction;
                    update.CommandText = "UPDATE project_state SET revision=$revision,updated_utc=$updated WHERE singleton=1;";
                    update.Parameters.AddWithValue("$revision", nextRevision);
                    update.Parameters.AddWithValue("$updated", now);
                    await update.ExecuteNonQueryAsync(cancellationToken);
                }
                await using (var journal = connection.CreateCommand())
                {
                    journal.Transaction = transaction;
                    // Each applied batch adds one journal row tagged with the new revision.
                    journal.CommandText = "INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,'mutate_entities',$created);";
                    journal.Parameters.AddWithValue("$revision", nextRevision);
                    journal.Parameters.AddWithValue("$created", now);
                    await journal.ExecuteNonQueryAsync(cancellationToken);
                }
                Report("committing", "Publishing incremental project changes", pending.Count);
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rollback uses CancellationToken.None so a cancelled caller token cannot stop the
                // undo.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
            // Maintenance runs only after the commit; a warning it returns is reported but does
            // not undo the committed change.
            string? maintenanceWarning=await PostCommitMaintenance.RunAsync(
                () => CompleteCommittedMaintenanceAsync(
                    databasePath, transaction,
                    Path.Combine(projectDirectory, BackupDirectoryName),
                    cancellationToken));
            if(maintenanceWarning!=null)
                Report("checkpoint-warning",maintenanceWarning,pending.Count);
        }
        // Post-commit steps use CancellationToken.None, so once the change is committed the
        // caller's token cannot interrupt them.
        var paths = await InspectAsync(projectDirectory, CancellationToken.None);
        if (prepareSearchIndexes) await PrepareSearchIndexesAsync(projectDirectory, changedCollections, CancellationToken.None);
        if (prepareRenderCache && renderChanges.Count > 0)
            await BrasaRixRenderCache.PrepareIncrementalAsync(projectDirectory, expectedRevision, renderChanges, progress, CancellationToken.None);
        Report("completed", "Incremental project changes ready", pending.Count);
        // Collections are sorted ordinally, and the change count includes orphaned segment
        // removals. An extent is returned only when at least one coordinate was gathered.
        return new BrasaRixEntityMutationResult(
            paths, [.. changedCollections.Order(StringComparer.Ordinal)], historyChanges.Count,
            dirtyBounds?.HasCoordinate == true
                ? new BrasaRixSpatialExtent(dirtyBounds.West, dirtyBounds.South, dirtyBounds.East, dirtyBounds.North)
                : null,
            renderChanges, historyChanges, geometryRepairs);
    }

    /// <summary>
    /// Turns the JSON batch into mutation records, rejecting anything outside the accepted shape
    /// before any database work.
    /// </summary>
    private static List<PendingEntityMutation> ReadEntityMutations(JsonElement mutations)
    {
        if (mutations.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Incremental project changes must be an array.");
        // An empty array or one with 10,001 items is rejected.
        if (mutations.GetArrayLength() is < 1 or > 10_000)
            throw new InvalidDataException("Apply between 1 and 10,000 entity changes in one transaction.");
        var result = new List<PendingEntityMutation>(mutations.GetArrayLength());
        foreach (var mutation in mutations.EnumerateArray())
        {
            if (mutation.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Each incremental project change must be an object.");
            // GetProperty throws KeyNotFoundException when operation or collection is absent, and
            // GetString throws when a value is not a string or null.
            var operation = mutation.GetProperty("operation").GetString();
            var collection = mutation.GetProperty("collection").GetString();
            // Callers name the element "elementId", "id" or "entityId" and its value "entity" or
            // "feature".
            var elementId = (mutation.TryGetProperty("elementId", out var named) ? named : mutation.TryGetProperty("id", out named) ? named : mutation.GetProperty("entityId")).GetString();
            if (operation is not ("upsert" or "delete"))
                throw new InvalidDataException("Entity change operation must be 'upsert' or 'delete'.");
            // A collection must be a ModelCollections key or an inline map collection; null also
            // fails here.
            if (collection is null || (!ModelCollections.ContainsKey(collection) &&
                !InlineMapCollections.Contains(collection, StringComparer.Ordinal)))
                throw new InvalidDataException($"Unknown model collection '{collection}'.");
            if (string.IsNullOrWhiteSpace(elementId))
                throw new InvalidDataException("Entity change elementId is required.");
            JsonElement? entity = null;
            if (operation == "upsert")
            {
                // "entity" is tried before "feature", and the chosen value must be a JSON object.
                if (!(mutation.TryGetProperty("entity", out var value) || mutation.TryGetProperty("feature", out value)) || value.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("An upsert entity object is required.");
                // Clone detaches the element from the caller's document, so it stays valid after
                // that document is disposed.
                entity = value.Clone();
            }
            // Deletes carry a null entity; only upserts read it later.
            result.Add(new(operation, collection, elementId, entity));
        }
        return result;
    }
}

/*
 * Applies a batch of collaboration changes to the local SQLite project, downloads and verifies a
 * release package, and builds a bus road reference file from OSM PBF sources. For each change, the
 * collaboration code checks the collection name and the deletion fence, then sends it to one of
 * several handlers: project files, shared tables, study tables, project fields or model entities.
 * Each handler except project files and shared tables merges the stored value with the change's
 * "before" and "after" through MergeCollaborationValue, and every statement runs inside the
 * caller's transaction. Only the model-entity branch records its collection in changedCollections.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using BrasaRix.Models;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private static async Task ApplyCollaborationChangesAsync(
        System.Text.Json.Nodes.JsonArray changes,
        SqliteConnection db,
        SqliteTransaction tx,
        bool rejectResurrection,
        CollaborationFileBatch files,
        System.Collections.Generic.HashSet<string> changedCollections)
    {
        // Entries that are not JSON objects are skipped without error.
        foreach (var change in changes.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            // A change missing "collection" or "entity" throws here, because the null-forgiving
            // access is followed by GetValue.
            var collection = change["collection"]!.GetValue<string>();
            var entity = change["entity"]!.GetValue<string>();
            var after = change["after"];
            // Only a literal JSON true counts as a deletion, so a missing or false "deleted" is
            // treated as an edit.
            var deleted = change["deleted"]?.GetValue<bool>() == true;
            // Unknown collection names abort the whole batch before any statement for this change
            // runs.
            if (collection != "project_fields" && collection != "project_files" &&
                !collection.StartsWith("table/", StringComparison.Ordinal) &&
                !ModelCollections.ContainsKey(collection) &&
                !CollaborationStudyTables.Contains(collection))
                throw new InvalidDataException("Unknown synchronized collection.");
            // The fence query looks for a tombstone of this exact collection and entity pair in
            // ms_collaboration_deleted.
            using var fence = db.CreateCommand();
            fence.Transaction = tx;
            fence.CommandText = "SELECT 1 FROM ms_collaboration_deleted WHERE collection=$collection AND entity=$entity";
            fence.Parameters.AddWithValue("$collection", collection);
            fence.Parameters.AddWithValue("$entity", entity);
            // Resurrection is rejected only for non-deleting changes not marked "created"; because
            // of short-circuiting, the tombstone query runs only when both earlier tests pass.
            // Example: an edit without "created" to a tombstoned entity throws, but the same edit
            // with "created": true goes through.
            if (rejectResurrection && !deleted &&
                change["created"]?.GetValue<bool>() != true &&
                fence.ExecuteScalar() is not null)
                throw new InvalidDataException("The element was deleted. Restore it explicitly before editing it.");
            // File changes are handled by the batch object and do not mark any collection as
            // changed.
            if (collection == "project_files")
            {
                files.Apply(change, db, tx);
                continue;
            }
            if (collection.StartsWith("table/", StringComparison.Ordinal))
            {
                ApplySharedTableRow(db, tx, change);
                continue;
            }
            if (CollaborationStudyTables.Contains(collection))
            {
                // The stored study row is rebuilt as a JsonObject with the same keys the change
                // uses, so MergeCollaborationValue compares like with like.
                using var existingStudy = db.CreateCommand();
                existingStudy.Transaction = tx;
                existingStudy.CommandText = $"SELECT version,definition_json,latest_json,deleted,project_id FROM {QuoteIdentifier(collection)} WHERE id=$id";
                existingStudy.Parameters.AddWithValue("$id", entity);
                JsonObject? currentStudy = null;
                using (var reader = existingStudy.ExecuteReader()) if (reader.Read()) currentStudy = new(){
                    ["id"]=entity, ["version"]=reader.GetInt32(0),
                    ["definition_json"]=JsonNode.Parse(reader.GetString(1)),
                    ["latest_json"]=reader.IsDBNull(2)?null:JsonNode.Parse(reader.GetString(2)),
                    ["deleted"]=reader.GetInt32(3), ["project_id"]=reader.GetString(4)};
                // A null merge result means the study was removed, so its row is deleted rather
                // than upserted.
                var study = MergeCollaborationValue(currentStudy, change["before"], after) as JsonObject;
                if (study is null) ExecuteCollaboration(db, tx, $"DELETE FROM {QuoteIdentifier(collection)} WHERE id=$id", ("$id",entity));
                else {
                    if (study["id"]?.ToString() != entity) throw new InvalidDataException("Simulation identity changed.");
                    ExecuteCollaboration(db, tx, $$"""
                        INSERT INTO {{QuoteIdentifier(collection)}} VALUES($id,$project,$version,$definition,$latest,$deleted)
                        ON CONFLICT(id) DO UPDATE SET version=excluded.version,definition_json=excluded.definition_json,latest_json=excluded.latest_json,deleted=excluded.deleted
                        """, ("$id",entity),("$project",study["project_id"]!.ToString()),
                        ("$version",Math.Max((currentStudy?["version"]?.GetValue<int>() + 1)??1,study["version"]!.GetValue<int>())),
                        ("$definition",study["definition_json"]!.ToJsonString()),
                        ("$latest",study["latest_json"]?.ToJsonString()),("$deleted",study["deleted"]!.GetValue<int>()));
                }
                continue;
            }
            // Project fields are keyed by name, and the delete or keep decision follows the
            // "deleted" flag, not the merge result.
            if (collection == "project_fields")
            {
                using var existing = db.CreateCommand();
                existing.Transaction = tx;
                existing.CommandText = "SELECT json FROM project_fields WHERE name=$name";
                existing.Parameters.AddWithValue("$name", entity);
                var rawExisting = existing.ExecuteScalar() as string;
                var mergedField = MergeCollaborationValue(
                    rawExisting is null ? null : JsonNode.Parse(rawExisting), change["before"], after);
                if (deleted) ExecuteCollaboration(db, tx, "DELETE FROM project_fields WHERE name=$name", ("$name", entity));
                else ExecuteCollaboration(db, tx, """
                    INSERT INTO project_fields(name,ordinal,json) VALUES($name,(SELECT COALESCE(MAX(ordinal),-1)+1 FROM project_fields),$json)
                    ON CONFLICT(name) DO UPDATE SET json=excluded.json
                    """, ("$name", entity), ("$json", mergedField?.ToJsonString() ?? "null"));
                continue;
            }
            // Model entities are looked up first by their stable key through
            // ReadMutationTargetAsync.
            var current = await ReadMutationTargetAsync(
                db, tx, collection, entity);
            var touchCreatedRow = false;
            // When no row matches by key, older rows without an element_id are matched by
            // internal_id, and touchCreatedRow is set so the upsert treats the row as newly
            // created.
            if (current is null)
            {
                using var legacyCommand = db.CreateCommand();
                legacyCommand.Transaction = tx;
                legacyCommand.CommandText =
                    $"""
                    SELECT internal_id,ordinal,entity_revision,{EntityJsonExpression(db, "", true)}
                    FROM {QuoteIdentifier(collection)}
                    WHERE element_id IS NULL AND internal_id=$id
                    """;
                legacyCommand.Parameters.AddWithValue("$id", entity);
                using var legacyReader = legacyCommand.ExecuteReader();
                if (legacyReader.Read())
                {
                    // The tuple holds internal id, ordinal, entity revision and entity JSON, in
                    // the order the upsert expects.
                    current = (
                        legacyReader.GetString(0),
                        legacyReader.GetInt32(1),
                        legacyReader.GetInt64(2),
                        legacyReader.GetString(3));
                    touchCreatedRow = true;
                }
            }
            // Deleting an entity that has no row is a no-op, but the collection is still reported
            // as changed.
            if (deleted)
            {
                if (current is not null)
                    await DeleteMutationTargetAsync(
                        db,
                        tx,
                        collection,
                        current.Value.Item1);
                changedCollections.Add(collection);
                continue;
            }
            var currentJson = MergeCollaborationValue(
                current is null ? null : JsonNode.Parse(current.Value.Item4),
                change["before"], after);
            // The merged node is serialised and reparsed so that ReadElementId and the mutation
            // record can work on a JsonElement.
            using var merged = JsonDocument.Parse(currentJson!.ToJsonString());
            // A merged element whose own id disagrees with the change key is rejected, so one key
            // cannot overwrite another element.
            if (ReadElementId(merged.RootElement) is { } stableId && stableId != entity)
                throw new InvalidDataException("The synchronized element identity differs from its key.");
            // Merged JSON without an element id also forces created-row handling.
            touchCreatedRow |= ReadElementId(merged.RootElement) is null;
            await UpsertMutationTargetAsync(
                db,
                tx,
                new PendingEntityMutation("upsert", collection, entity, merged.RootElement),
                current,
                CancellationToken.None,
                touchCreatedRow);
            changedCollections.Add(collection);
        }
    }

    private static async Task DownloadUpdatePackageAsync(
        string destination,
        string url,
        CancellationToken cancellationToken,
        IProgress<BrasaRixProjectWriteProgress>? progress = null)
    {
        // Partial data lives in a ".download" sibling, and its length is the resume offset.
        var temp = destination + ".download";
        long existing = File.Exists(temp) ? new FileInfo(temp).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await HttpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // When resuming, a 200 reply means the server ignored the Range header and sent the whole
        // file. Appending it would corrupt the package, so the download stops.
        if (existing > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
            throw new InvalidDataException(
                "The update server removed the byte range needed to resume the package.");
        response.EnsureSuccessStatusCode();
        // Expected size is the resumed bytes plus the reply length. Example: 40 MB on disk and a
        // 60 MB reply give 100 MB, so 10 MB read reports 0.5. With no length, the total stays at
        // the resumed bytes, and progress is capped at 0.98 so it never reads as finished.
        long total = existing +
                     (response.Content.Headers.ContentLength ?? 0);
        // A resumed download appends to the partial file, while a fresh one truncates it.
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken); var output = new FileStream(temp, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        await using var disposeOutput = output; var completed = existing;
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            completed += read;
            progress?.Report(new BrasaRixProjectWriteProgress(
                BrasaRixProjectSaveStage.Finishing,
                total > 0 ? Math.Min(0.98, (double)completed / total) : double.NaN,
                "Downloading release package..."));
        }
        // Data is forced to disk and the stream is closed before the file is reread for hashing.
        output.Flush(flushToDisk: true);
        await output.DisposeAsync();
        // The expected hash comes from a ".sha256" file beside the destination, which must already
        // exist. It is compared as hex, ignoring case and surrounding whitespace.
        string? hash = await File.ReadAllTextAsync(destination + ".sha256", cancellationToken);
        if (!string.Equals(
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    await File.ReadAllBytesAsync(temp, cancellationToken))),
                hash?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // On mismatch the partial file is removed, so the next attempt starts from zero
            // instead of resuming bad bytes.
            File.Delete(temp);
            throw new InvalidDataException("The update package did not match its checksum.");
        }
        // Only a verified package replaces the destination, overwriting any earlier file.
        File.Move(temp, destination, true);
        progress?.Report(new BrasaRixProjectWriteProgress(
            BrasaRixProjectSaveStage.Finishing, 1, "Update verified and ready."));
    }

    private sealed partial class BusRoadReferenceBuild
    {
        internal (int Nodes,int Ways) WriteToTemporary() { return WriteReference(temporary); }
        /// <summary>
        /// Three passes are made over every source: nodes inside the windows, then qualifying ways
        /// and restriction relations, then the coordinates of every node those ways use. Window
        /// tuples are read as minimum longitude, minimum latitude, maximum longitude and maximum
        /// latitude.
        /// </summary>
        internal (int Nodes,int Ways) WriteReference(string output)
        {
            var inside = new System.Collections.Generic.List<long>();
            foreach (var source in sources) OsmPbfReader.Read(source,null,node=>{if(windows.Any(w=>node.Longitude>=w.Item1&&node.Longitude<=w.Item3&&node.Latitude>=w.Item2&&node.Latitude<=w.Item4))inside.Add(node.Id);if(inside.Count>8000000)throw new InvalidDataException("External bus acquisition windows exceed the compact node-index budget.");},nodeFilter:null,onProgress:settings.progress,cancellationToken:settings.token);
            // The ids are sorted so the way pass can test membership with BinarySearch.
            inside.Sort();
            var ways = new System.Collections.Generic.Dictionary<long,(System.Collections.Generic.IReadOnlyDictionary<string,string> Tags,long[] Refs)>(); var wanted = new System.Collections.Generic.HashSet<long>(); var nodes = new System.Collections.Generic.Dictionary<long,OsmPbfNode>(); var relations = new System.Collections.Generic.Dictionary<long,OsmPbfRelation>();
            // A way is kept if it has a highway tag, is not excluded by id, was not already seen
            // in an earlier source, has at least two references and has at least one reference
            // inside a window. All its node references become wanted.
            foreach (var source in sources) OsmPbfReader.Read(source,way=>{if(!way.Tags.ContainsKey("highway")||excluded.Contains(way.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))||ways.ContainsKey(way.Id))return;var refs=OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);if(refs.Length<2||!refs.Any(id=>inside.BinarySearch(id)>=0))return;ways.Add(way.Id,(way.Tags,refs));wanted.UnionWith(refs);if(ways.Count>150000||wanted.Count>500000)throw new InvalidDataException("External bus road reference exceeds the topology budget.");},nodeFilter:null,onNode:null,onProgress:settings.progress,cancellationToken:settings.token,onRelation:relation=>{var type=relation.Tags.GetValueOrDefault("type");if(type is "restriction"||(type?.StartsWith("restriction:",StringComparison.Ordinal)==true))relations.TryAdd(relation.Id,relation);});
            // Nodes repeated across sources must agree within 1e-8 degrees. The final count check
            // fails if any referenced node was absent from every source.
            foreach (var source in sources) OsmPbfReader.Read(source,null,node=>{if(nodes.TryGetValue(node.Id,out var previous)){if(Math.Abs(previous.Longitude-node.Longitude)>1e-8||Math.Abs(previous.Latitude-node.Latitude)>1e-8)throw new InvalidDataException("Neighbouring retained PBF sources disagree on a shared OSM node coordinate.");}else nodes.Add(node.Id,node);},wanted.Contains,settings.progress,cancellationToken:settings.token);if(nodes.Count!=wanted.Count)throw new InvalidDataException("External bus reference is missing original OSM nodes.");
            // CreateNew makes the write fail rather than overwrite an existing output file.
            using var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            // Nodes, ways and relations are written sorted by id. A restriction relation is kept
            // only when at least one of its way members survived the way filter.
            JsonSerializer.Serialize(stream,new{format="brasarix.bus-road-reference/1",authorities=identities,deltaMeters=10000d,corridors=JsonSerializer.Deserialize<JsonElement>(settings.corridors.GetRawText()),nodes=nodes.OrderBy(x=>x.Key).Select(x=>new{id=x.Key,longitude=x.Value.Longitude,latitude=x.Value.Latitude,tags=x.Value.Tags}),ways=ways.OrderBy(x=>x.Key).Select(x=>new{id=x.Key,references=x.Value.Refs,tags=x.Value.Tags}),relations=relations.Values.Where(r=>r.Members.Any(m=>m.Type=="way"&&ways.ContainsKey(m.Reference))).OrderBy(r=>r.Id).Select(r=>new{id=r.Id,tags=r.Tags,members=r.Members.Select(m=>new{type=m.Type,reference=m.Reference,role=m.Role})})});
            return(nodes.Count,ways.Count);
        }
    }
}

/*
 * Merges a collaboration copy received from another party into the local project database inside
 * one transaction, and pages back through the recorded history. The owner imports a participant's
 * outbox and applies, checks and accepts or rejects each operation. A participant takes the
 * owner's history instead: it first undoes its own unsent drafts and then replays the history in
 * order. Finally it reapplies the drafts that are still pending. Road-network checks,
 * per-operation savepoints and a file batch that rolls back alongside the database keep a rejected
 * operation from leaving partial edits. The shared-table helpers describe `ms_` tables and build
 * JSON expressions for their rows.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using StringComparer = System.StringComparer;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Throws InvalidDataException on the first broken reference it finds; each query stops at one
    /// row, so only whether any match exists counts. The caller's savepoint decides whether that
    /// rejects a single operation or aborts the whole merge.
    /// </summary>
    private static void ValidateCollaborationNetwork(SqliteConnection db, SqliteTransaction tx)
    {
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        // Structured databases keep endpoints in columns; otherwise they are read from the JSON,
        // top level first, then under `properties`.
        string tail = IsStructured(db) ? "l.tail" : "COALESCE(json_extract(l.json,'$.tail'),json_extract(l.json,'$.properties.tail'))";
        string head = IsStructured(db) ? "l.head" : "COALESCE(json_extract(l.json,'$.head'),json_extract(l.json,'$.properties.head'))";
        command.CommandText = "SELECT 1 FROM links l\nWHERE (" + tail + " IS NOT NULL AND NOT EXISTS(SELECT 1 FROM nodes n WHERE n.element_id=CAST(" + tail + " AS TEXT)))\n   OR (" + head + " IS NOT NULL AND NOT EXISTS(SELECT 1 FROM nodes n WHERE n.element_id=CAST(" + head + " AS TEXT)))\nLIMIT 1";
        if (command.ExecuteScalar() is not null)
            throw new InvalidDataException("The operation leaves a road connected to a missing node.");
        // json_each over a three-element array turns each turn's from, via and to into separate
        // rows, so a single NOT EXISTS checks all three endpoints.
        command.CommandText = """
SELECT 1 FROM turns t
JOIN json_each(json_array(
  COALESCE(json_extract(t.json,'$.from'),json_extract(t.json,'$.properties.from')),
  COALESCE(json_extract(t.json,'$.via'),json_extract(t.json,'$.properties.via')),
  COALESCE(json_extract(t.json,'$.to'),json_extract(t.json,'$.properties.to')))) endpoint
WHERE endpoint.value IS NOT NULL
  AND NOT EXISTS(SELECT 1 FROM nodes n WHERE n.element_id=CAST(endpoint.value AS TEXT))
LIMIT 1
""";
        if (command.ExecuteScalar() is not null)
            throw new InvalidDataException("The operation leaves a turn referring to a missing node.");
        string from = "COALESCE(json_extract(t.json,'$.from'),json_extract(t.json,'$.properties.from'))";
        string via = "COALESCE(json_extract(t.json,'$.via'),json_extract(t.json,'$.properties.via'))";
        string to = "COALESCE(json_extract(t.json,'$.to'),json_extract(t.json,'$.properties.to'))";
        // A turn from A via B to C needs a link with tail A and head B and another with tail B and
        // head C. Either pair is skipped when one of its ends is null. Values are cast to text so
        // numeric and string ids compare equal.
        command.CommandText = "SELECT 1 FROM turns t WHERE (" + from + " IS NOT NULL AND " + via + " IS NOT NULL AND NOT EXISTS(SELECT 1 FROM links l WHERE CAST(" + tail + " AS TEXT)=CAST(" + from + " AS TEXT) AND CAST(" + head + " AS TEXT)=CAST(" + via + " AS TEXT))) OR (" + via + " IS NOT NULL AND " + to + " IS NOT NULL AND NOT EXISTS(SELECT 1 FROM links l WHERE CAST(" + tail + " AS TEXT)=CAST(" + via + " AS TEXT) AND CAST(" + head + " AS TEXT)=CAST(" + to + " AS TEXT))) LIMIT 1";
        if (command.ExecuteScalar() is not null)
            throw new InvalidDataException("The operation leaves a turn without its directed road.");
        foreach (string table in new[] { "zones", "stops" })
        {
            // An empty-string node counts as no reference, just like null.
            string node = IsStructured(db) ? "item.node" : "COALESCE(json_extract(item.json,'$.node'),json_extract(item.json,'$.properties.node'))";
            command.CommandText = "SELECT 1 FROM " + QuoteIdentifier(table) + " item WHERE " + node
                + " IS NOT NULL AND CAST(" + node + " AS TEXT)<>'' AND NOT EXISTS(SELECT 1 FROM nodes n WHERE n.element_id=CAST(" + node + " AS TEXT)) LIMIT 1";
            if (command.ExecuteScalar() is not null)
                throw new InvalidDataException("The operation leaves a zone or stop referring to a missing node.");
        }
        // foreign_key_check yields one row per violation, so any returned value means a dangling
        // native reference.
        command.CommandText = "PRAGMA foreign_key_check";
        if (command.ExecuteScalar() is not null)
            throw new InvalidDataException("The operation leaves a missing native data reference.");
    }

    /// <summary>
    /// The owner-check pairing below means the owner accepts participants' submissions, while a
    /// participant accepts only the owner's copy. The returned revision and project id are read
    /// after the commit.
    /// </summary>
    internal static async Task<object> IntegrateCollaborationAsync(string path, string receivedPath, string sender, bool senderIsOwner)
    {
        await CaptureCollaborationAsync(path);
        using var source = OpenCollaboration(receivedPath);
        using var db = OpenCollaboration(path);
        using var tx = db.BeginTransaction();
        using var files = new CollaborationFileBatch(ResolveProjectDirectory(path), ResolveProjectDirectory(receivedPath));
        (string account, string owner) = ReadCollaborationIdentity(db, tx);
        if (senderIsOwner != (sender == owner) || (account != owner && sender != owner))
            throw new InvalidDataException("Updates must pass through the project owner.");
        using var query = source.CreateCommand();
        // The owner reads pending submissions in outbox insertion order. A participant reads the
        // owner's settled history in sequence order, with its outcome, reason and registration
        // time.
        query.CommandText = account == owner
            ? "SELECT id,author,created,changes,0 AS sequence,NULL AS registered,NULL AS outcome,NULL AS reason FROM ms_collaboration_outbox ORDER BY rowid"
            : "SELECT id,author,created,changes,sequence,registered,outcome,reason FROM ms_collaboration_history ORDER BY sequence";
        using var rows = query.ExecuteReader();
        var changed = new HashSet<string>(StringComparer.Ordinal);
        int accepted = 0;
        // Suppression stays on until just before commit and is meant to keep the writes below from
        // being recorded as new local edits.
        ExecuteCollaboration(db, tx, "UPDATE ms_collaboration_config SET suppressed=1");
        if (account != owner)
        {
            using var pending = db.CreateCommand();
            pending.Transaction = tx;
            // Newest draft first, and each draft's changes reversed, so undoing them unwinds the
            // local edits in exact reverse order.
            pending.CommandText = "SELECT changes FROM ms_collaboration_outbox ORDER BY rowid DESC";
            var rollbacks = new List<JsonArray>();
            using (var reader = pending.ExecuteReader())
            {
                while (reader.Read())
                {
                    var reversed = new JsonArray();
                    foreach (var change in JsonNode.Parse(reader.GetString(0))!.AsArray().OfType<JsonObject>().Reverse())
                    {
                        // Inverting swaps before with after and created with deleted; a change
                        // that created an entity becomes one that deletes it.
                        JsonObject value = (JsonObject)change.DeepClone();
                        value["before"] = change["after"]?.DeepClone();
                        value["after"] = change["before"]?.DeepClone();
                        value["deleted"] = change["created"]?.DeepClone() ?? false;
                        value["created"] = change["deleted"]?.DeepClone() ?? false;
                        reversed.Add(value);
                    }
                    rollbacks.Add(reversed);
                }
            }
            // Rollback file content comes from the local project directory; the source then
            // switches back to the received copy for the history replay.
            files.Source = ResolveProjectDirectory(path);
            foreach (JsonArray rollback in rollbacks) await ApplyCollaborationChangesAsync(db, tx, rollback, changed, false, files);
            files.Source = ResolveProjectDirectory(receivedPath);
        }
        while (rows.Read())
        {
            string id = rows.GetString(0), author = rows.GetString(1);
            if (account == owner && author != sender) throw new InvalidDataException("A participant cannot submit another author's edits.");
            using var pending = db.CreateCommand();
            pending.Transaction = tx;
            pending.CommandText = "SELECT 1 FROM ms_collaboration_history WHERE id=$id";
            pending.Parameters.AddWithValue("$id", id);
            // An id already in local history was merged earlier, so the same operation arriving
            // twice is skipped and not counted.
            if (pending.ExecuteScalar() is not null) continue;
            JsonArray changes = JsonNode.Parse(rows.GetString(3))!.AsArray();
            // Only the owner decides outcomes; a participant copies the owner's verdict and reason
            // as they are.
            string outcome = account == owner ? "applied" : rows.GetString(6);
            string? reason = account == owner || rows.IsDBNull(7) ? null : rows.GetString(7);
            // Each operation gets its own savepoint plus a file-batch mark, so one rejection
            // undoes only that operation's database and file changes.
            ExecuteCollaboration(db, tx, "SAVEPOINT collaboration_operation");
            int fileSavepoint = files.Savepoint;
            var operationCollections = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (outcome == "applied")
                {
                    await ApplyCollaborationChangesAsync(db, tx, changes, operationCollections, account == owner, files);
                    ValidateCollaborationNetwork(db, tx);
                    RecordCollaborationDeletions(db, tx, changes);
                }
                else if (account != owner && author == account)
                {
                    // The owner rejected this participant's own operation, and its drafts were
                    // already undone. Each touched entity is therefore forced to its state in the
                    // owner's copy, and a missing row or file becomes a deletion.
                    var forward = new JsonArray();
                    foreach (var change in changes.OfType<JsonObject>())
                    {
                        string collection = change["collection"]!.GetValue<string>();
                        string entity = change["entity"]!.GetValue<string>();
                        // Project files are matched by content hash as listed in the received
                        // copy, with no before value.
                        if (collection == "project_files")
                        {
                            using var file = source.CreateCommand();
                            file.CommandText = "SELECT hash FROM ms_collaboration_files WHERE path=$path";
                            file.Parameters.AddWithValue("$path", entity);
                            string? hash = file.ExecuteScalar() as string;
                            forward.Add(new JsonObject
                            {
                                ["collection"] = collection,
                                ["entity"] = entity,
                                ["before"] = null,
                                ["after"] = hash,
                                ["deleted"] = hash is null
                            });
                            continue;
                        }
                        // Shared-table changes carry their schema so the row can be written back;
                        // ReadSharedTableRow fetches the owner's current row.
                        if (collection.StartsWith("table/", StringComparison.Ordinal))
                        {
                            JsonNode? tableRow = ReadSharedTableRow(source, null, change);
                            forward.Add(new JsonObject
                            {
                                ["collection"] = collection,
                                ["entity"] = entity,
                                ["schema"] = change["schema"]!.DeepClone(),
                                ["before"] = null,
                                ["after"] = tableRow,
                                ["deleted"] = tableRow is null
                            });
                            continue;
                        }
                        // Other collections are read as entity JSON by element_id, except project
                        // fields, which are keyed by name.
                        using var record = source.CreateCommand();
                        record.CommandText = collection == "project_fields"
                            ? "SELECT json FROM project_fields WHERE name=$id"
                            : "SELECT " + EntityJsonExpression(source, "", true) + " FROM " + QuoteIdentifier(collection) + " WHERE element_id=$id";
                        record.Parameters.AddWithValue("$id", entity);
                        string? value = record.ExecuteScalar() as string;
                        forward.Add(new JsonObject
                        {
                            ["collection"] = collection,
                            ["entity"] = entity,
                            ["before"] = null,
                            ["after"] = value is null ? null : JsonNode.Parse(value),
                            ["deleted"] = value is null
                        });
                    }
                    await ApplyCollaborationChangesAsync(db, tx, forward, operationCollections, false, files);
                }
                // Collections are merged into the global set only after the release, so a rejected
                // operation adds none.
                ExecuteCollaboration(db, tx, "RELEASE collaboration_operation");
                changed.UnionWith(operationCollections);
            }
            catch (InvalidDataException exception) when (account == owner)
            {
                // Only the owner turns a failed check into a recorded rejection. For a participant
                // the exception escapes, the transaction is never committed, and the whole merge
                // is abandoned.
                ExecuteCollaboration(db, tx, "ROLLBACK TO collaboration_operation; RELEASE collaboration_operation");
                files.Rollback(fileSavepoint);
                outcome = "rejected";
                reason = exception.Message;
            }
            // The owner stamps registration time now, and passes NULL for sequence so the database
            // assigns one. Participants keep the owner's values, which keeps histories aligned.
            string registered = account == owner
                ? DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                : rows.GetString(5);
            string sequence = account == owner ? "NULL" : rows.GetInt64(4).ToString(System.Globalization.CultureInfo.InvariantCulture);
            ExecuteCollaboration(db, tx, "INSERT INTO ms_collaboration_history(sequence,id,author,created,registered,outcome,reason,changes) VALUES(" + sequence + ",$id,$author,$created,$registered,$outcome,$reason,$changes)",
                ("$id", id), ("$author", author), ("$created", rows.GetString(2)), ("$registered", registered), ("$outcome", outcome), ("$reason", reason), ("$changes", changes.ToJsonString()));
            // Deleting by id removes the owner's copy of a participant submission, or on a
            // participant the draft now settled by history. Drafts left in the outbox are replayed
            // below.
            ExecuteCollaboration(db, tx, "DELETE FROM ms_collaboration_outbox WHERE id=$id", ("$id", id));
            // Counts rejected operations too, since each adds a history row that triggers the
            // revision bump.
            accepted++;
        }
        if (account != owner)
        {
            using var pending = db.CreateCommand();
            pending.Transaction = tx;
            // Remaining drafts are reapplied oldest first on top of the merged state, with content
            // from the local directory.
            pending.CommandText = "SELECT changes FROM ms_collaboration_outbox ORDER BY rowid";
            var forwards = new List<JsonArray>();
            using (var reader = pending.ExecuteReader()) while (reader.Read()) forwards.Add(JsonNode.Parse(reader.GetString(0))!.AsArray());
            foreach (JsonArray forward in forwards)
            {
                ExecuteCollaboration(db, tx, "SAVEPOINT local_draft");
                int savepoint = files.Savepoint;
                try
                {
                    files.Source = ResolveProjectDirectory(path);
                    await ApplyCollaborationChangesAsync(db, tx, forward, changed, true, files);
                    ValidateCollaborationNetwork(db, tx);
                    ExecuteCollaboration(db, tx, "RELEASE local_draft");
                }
                catch (InvalidDataException)
                {
                    // A draft that no longer fits is rolled back silently; the merge still
                    // commits.
                    ExecuteCollaboration(db, tx, "ROLLBACK TO local_draft; RELEASE local_draft");
                    files.Rollback(savepoint);
                }
            }
        }
        // Each touched collection has its search table dropped and its catalog entry and
        // statistics rebuilt.
        foreach (string collection in changed)
        {
            ExecuteCollaboration(db, tx, "DROP TABLE IF EXISTS " + QuoteIdentifier(collection + "_search"));
            await EnsureCollectionCatalogEntryAsync(db, tx, collection, CancellationToken.None);
            await RebuildCollectionStatisticAsync(db, tx, collection, CancellationToken.None);
        }
        // One revision bump and one journal entry cover the whole sync. The project name is taken
        // from the `infos` field when present.
        if (accepted > 0)
            ExecuteCollaboration(db, tx, """
UPDATE project_state SET revision=revision+1,updated_utc=$now,
  name=COALESCE((SELECT json_extract(json,'$.name') FROM project_fields WHERE name='infos'),name);
INSERT INTO change_journal(revision,operation,created_utc)
  SELECT revision,'collaboration_sync',$now FROM project_state;
""", ("$now", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)));
        // Shared-table tracking is reinstalled before suppression ends, so tables created by the
        // merge are tracked from now on.
        InstallSharedTableTracking(db, tx, true);
        ExecuteCollaboration(db, tx, "UPDATE ms_collaboration_config SET suppressed=0");
        // File changes are staged before the database commit and finalized only after it succeeds.
        files.PrepareCommit(db, tx);
        tx.Commit();
        files.Complete();
        var project = await InspectAsync(path);
        return new { changed = accepted > 0, project.Revision, project.ProjectId };
    }

    /// <summary>
    /// Pages history newest first, 50 at a time; a cursor of zero or less starts from the latest
    /// sequence.
    /// </summary>
    internal static Task<object> ReadCollaborationHistoryAsync(string path, long beforeSequence) => Task.Run<object>(() =>
    {
        using var connection = OpenCollaboration(path);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT sequence,id,author,registered,outcome,reason,json_array_length(changes) FROM ms_collaboration_history WHERE sequence<$before ORDER BY sequence DESC LIMIT 50";
        command.Parameters.AddWithValue("$before", beforeSequence <= 0 ? long.MaxValue : beforeSequence);
        using var rows = command.ExecuteReader();
        var entries = new List<object>();
        while (rows.Read()) entries.Add(new
        {
            sequence = rows.GetInt64(0), id = rows.GetString(1), author = rows.GetString(2), registered = rows.GetString(3), outcome = rows.GetString(4),
            reason = rows.IsDBNull(5) ? null : rows.GetString(5), changes = rows.GetInt32(6)
        });
        return new { entries };
    });

    /// <summary>
    /// Pages one operation's changes 25 at a time in their original array order. `more` is true
    /// whenever a full page returns, so the final call may come back empty.
    /// </summary>
    internal static Task<object> ReadCollaborationChangesAsync(string path, string id, int offset) => Task.Run<object>(() =>
    {
        using var connection = OpenCollaboration(path);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT item.value FROM ms_collaboration_history h,json_each(h.changes) item\nWHERE h.id=$id ORDER BY CAST(item.key AS INTEGER) LIMIT 25 OFFSET $offset";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
        using var rows = command.ExecuteReader();
        var changes = new List<object>();
        while (rows.Read())
        {
            JsonNode change = JsonNode.Parse(rows.GetString(0))!;
            changes.Add(new
            {
                collection = change["collection"]!.GetValue<string>(),
                entity = change["entity"]!.GetValue<string>(),
                before = ParseMetadataRecord(change["before"]),
                after = ParseMetadataRecord(change["after"]),
                deleted = change["deleted"]?.GetValue<bool>() ?? false
            });
        }
        return new { changes, offset = offset + changes.Count, more = changes.Count == 25 };
    });

    /// <summary>
    /// A shared table is any `ms_` name of letters, digits and underscores, except collaboration
    /// bookkeeping tables and study tables.
    /// </summary>
    private static bool SharedTableName(string name) => Regex.IsMatch(name, @"\Ams_[A-Za-z0-9_]+\z")
        && !name.StartsWith("ms_collaboration_", StringComparison.Ordinal) && !CollaborationStudyTables.Contains(name);

    private static JsonObject DescribeSharedTable(SqliteConnection db, SqliteTransaction? tx, string table)
    {
        using SqliteCommand query = db.CreateCommand();
        query.Transaction = tx;
        query.CommandText = "PRAGMA table_info(" + QuoteIdentifier(table) + ")";
        using SqliteDataReader rows = query.ExecuteReader();
        JsonArray columns = new();
        // `key` is the column's position in the primary key, starting at 1, or 0 for a non-key
        // column.
        while (rows.Read()) columns.Add(new JsonObject
        {
            ["name"] = rows.GetString(1), ["type"] = rows.GetString(2), ["required"] = rows.GetInt32(3) != 0,
            ["default"] = rows.IsDBNull(4) ? null : rows.GetString(4), ["key"] = rows.GetInt32(5)
        });
        return new JsonObject { ["name"] = table, ["columns"] = columns };
    }

    /// <summary>
    /// Builds a SQL json_object over every column; with a prefix such as "r", each column is read
    /// as r followed by the quoted name.
    /// </summary>
    private static string SharedRowExpression(JsonObject schema, string prefix)
    {
        IEnumerable<string> entries = schema["columns"]!.AsArray().Select(column =>
        {
            string name = column!["name"]!.GetValue<string>();
            string value = (prefix.Length > 0 ? prefix + "." : "") + QuoteIdentifier(name);
            // Blobs cannot be stored in JSON directly, so they become an object holding their hex
            // text under `$bytes`, and other values pass through as they are.
            return "'" + name + "',CASE WHEN typeof(" + value + ")='blob' THEN json_object('$bytes',hex(" + value + ")) ELSE " + value + " END";
        });
        return "json_object(" + string.Join(',', entries) + ")";
    }

    /// <summary>
    /// Returns the primary-key columns in key order, which matters for composite keys; the result
    /// is empty when the table declares no primary key.
    /// </summary>
    private static JsonObject[] SharedKeyColumns(JsonObject schema)
        => schema["columns"]!.AsArray().OfType<JsonObject>().Where(column => column["key"]!.GetValue<int>() > 0).OrderBy(column => column["key"]!.GetValue<int>()).ToArray();
}

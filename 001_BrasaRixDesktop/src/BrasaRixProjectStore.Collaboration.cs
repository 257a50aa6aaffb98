/*
 * Keeps collaboration state for a project in its SQLite database. Enabling stores the account and
 * owner and installs triggers that record every tracked insert, update and delete in
 * ms_collaboration_pending while the config row is not suppressed. Capturing reads those records,
 * looks up the current values, adds the project files whose content changed since the last
 * capture, and writes the lot as one outbox entry while clearing pending in the same transaction.
 * The merge and deletion-fence helpers work on change objects of the shape capture writes:
 * collection, entity, before, after, deleted and created.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Collaboration bookkeeping: enabling tracking, capturing tracked changes and project files into
/// the outbox, three-way merges of synchronized values and the deletion fence.
/// </summary>
internal static partial class BrasaRixProjectStore
{
    /// <summary>Synchronized project files live under these folders of the project.</summary>
    private static readonly string[] CollaborationAssetFolders = ["sources", "objects", "studies", "reports", "results"];

    /// <summary>
    /// A null tx runs the statement outside any transaction, and the SQL may hold several
    /// statements. Null values are sent as DBNull.Value so SQLite stores NULL.
    /// </summary>
    private static void ExecuteCollaboration(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>A read-write connection on the project database with the collaboration tables present.</summary>
    private static SqliteConnection OpenCollaboration(string path)
    {
        // Blocks on the async inspection; the public entry points already run this inside
        // Task.Run.
        var identity = InspectAsync(path).GetAwaiter().GetResult();
        var connection = OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadWrite);
        connection.Open();
        // SQLite resets foreign_keys for each connection, so it is set on every open together with
        // the collaboration schema.
        ExecuteCollaboration(connection, null, "PRAGMA foreign_keys=ON;" + CollaborationSchema);
        return connection;
    }

    private static (string Account, string Owner) ReadCollaborationIdentity(SqliteConnection db, SqliteTransaction? tx)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT account, owner FROM ms_collaboration_config WHERE singleton=1";
        using var reader = command.ExecuteReader();
        // No singleton row means collaboration was never enabled.
        if (!reader.Read()) throw new InvalidDataException("Collaboration is not enabled for this project.");
        return (reader.GetString(0), reader.GetString(1));
    }

    /// <summary>A recorded value for display: JSON text is parsed, anything else is returned as it is.</summary>
    private static JsonNode? ParseMetadataRecord(JsonNode? value)
    {
        // Only strings starting with '{' or '[' are tried as JSON, so "[1,2]" becomes an array
        // while "abc" or a malformed "[x" comes back as the plain string; the result is cloned
        // because a JsonNode can have only one parent.
        if (value is JsonValue text && text.TryGetValue<string>(out var raw) && raw.Length > 0 && raw[0] is '{' or '[')
        {
            try { return JsonNode.Parse(raw); } catch (JsonException) { }
        }
        return value?.DeepClone();
    }

    /// <summary>Deleted entities are fenced against later edits; re-created ones leave the fence.</summary>
    private static void RecordCollaborationDeletions(SqliteConnection db, SqliteTransaction tx, JsonArray changes)
    {
        foreach (var change in changes.OfType<JsonObject>())
        {
            // A change without collection or entity throws here.
            var collection = change["collection"]!.GetValue<string>();
            var entity = change["entity"]!.GetValue<string>();
            // Deleted is tested first, so a change marked both created and deleted counts as a
            // deletion.
            if (change["deleted"]?.GetValue<bool>() == true)
                ExecuteCollaboration(db, tx, "INSERT OR IGNORE INTO ms_collaboration_deleted(collection,entity) VALUES($collection,$entity)", ("$collection", collection), ("$entity", entity));
            else if (change["created"]?.GetValue<bool>() == true)
                ExecuteCollaboration(db, tx, "DELETE FROM ms_collaboration_deleted WHERE collection=$collection AND entity=$entity", ("$collection", collection), ("$entity", entity));
        }
    }

    /// <summary>
    /// Three-way merge: what changed between before and after is applied to current. Object
    /// members merge one by one, so edits of different members both survive; when the same value
    /// changed on both sides the incoming one wins.
    /// </summary>
    private static JsonNode? MergeCollaborationValue(JsonNode? current, JsonNode? before, JsonNode? after)
    {
        // When current still equals before, only the incoming side changed and after is taken;
        // when before equals after, the incoming side changed nothing and current is kept.
        // Example: before 1, after 2, current 1 gives 2; before 1, after 1, current 3 gives 3.
        if (JsonNode.DeepEquals(current, before) || JsonNode.DeepEquals(before, after)) return (JsonNode.DeepEquals(before, after) ? current : after)?.DeepClone();
        // Both sides changed; only three objects merge member by member.
        if (current is JsonObject currentObject && before is JsonObject beforeObject && after is JsonObject afterObject)
        {
            var merged = (JsonObject)currentObject.DeepClone();
            // Names come from before and after only; members present only in current survive
            // untouched through the clone.
            foreach (var name in beforeObject.Select(p => p.Key).Union(afterObject.Select(p => p.Key)).ToArray())
            {
                beforeObject.TryGetPropertyValue(name, out var beforeValue);
                var present = afterObject.TryGetPropertyValue(name, out var afterValue);
                // TryGetPropertyValue yields null both for a missing member and for an explicit
                // null, so presence is compared too: before {"a":null} and after {} counts as a
                // removal.
                if (JsonNode.DeepEquals(beforeValue, afterValue) && present == beforeObject.ContainsKey(name)) continue;
                // A member removed by the incoming side is removed even if current edited it.
                if (!present) { merged.Remove(name); continue; }
                currentObject.TryGetPropertyValue(name, out var currentValue);
                // A member missing in current merges as null; for a member added by the incoming
                // side, current and before are both null, so after is taken.
                merged[name] = MergeCollaborationValue(currentValue, beforeValue, afterValue);
            }
            return merged;
        }
        // Both sides changed a non-object value, or the kinds differ: the incoming value wins.
        return after?.DeepClone();
    }

    /// <summary>Only project content folders are synchronized, never caches, peers or databases.</summary>
    private static bool CollaborationAssetFilesAllowed(string relative)
    {
        // A path that NativePeerContract.Relative refuses with InvalidDataException is never
        // synchronized.
        try { NativePeerContract.Relative(relative); } catch (InvalidDataException) { return false; }
        // The top folder is matched case-insensitively, so "Studies/a.json" is allowed.
        var first = relative.Split('/')[0];
        return CollaborationAssetFolders.Contains(first, StringComparer.OrdinalIgnoreCase) && !IsProjectRuntimeArtifact(Path.GetFileName(relative));
    }

    /// <summary>The content-addressed copy of a synchronized file inside a project.</summary>
    private static string AssetObject(string root, string hash)
        => NativePeerContract.Under(root, ".brasarix-peer/assets/" + NativePeerContract.Hash(hash)[..2] + "/" + hash);

    private static Task ApplyCollaborationChangesAsync(SqliteConnection db, SqliteTransaction tx, JsonArray changes, HashSet<string> changedCollections, bool rejectResurrection, CollaborationFileBatch files)
        => ApplyCollaborationChangesAsync(changes, db, tx, rejectResurrection, files, changedCollections);

    /// <summary>
    /// Turns on collaboration for a project: the bookkeeping tables, the account and owner, and
    /// change tracking on the model collections, project fields and shared tables.
    /// </summary>
    internal static Task<object> EnableCollaborationAsync(string path, string account, string owner) => Task.Run<object>(() =>
    {
        account = NativePeerContract.Id(account); owner = NativePeerContract.Id(owner);
        using var db = OpenCollaboration(path);
        CollaborationFileBatch.Recover(ResolveProjectDirectory(path), db);
        using var tx = db.BeginTransaction();
        // On re-enable the upsert changes only account and owner and leaves suppressed as it was;
        // a first enable starts unsuppressed so the triggers record.
        ExecuteCollaboration(db, tx, "INSERT INTO ms_collaboration_config(singleton,account,owner,suppressed) VALUES(1,$account,$owner,0) ON CONFLICT(singleton) DO UPDATE SET account=excluded.account,owner=excluded.owner",
            ("$account", account), ("$owner", owner));
        foreach (var collection in ModelCollections.Keys.Append("project_fields"))
        {
            foreach (var (operation, row) in new[] { ("INSERT", "new"), ("UPDATE", "new"), ("DELETE", "old") })
            {
                // Project fields are keyed by name, model rows by element_id falling back to
                // internal_id; DELETE triggers read the old row because no new row exists.
                var key = collection == "project_fields" ? row + ".name" : $"COALESCE({row}.element_id,{row}.internal_id)";
                var trigger = QuoteIdentifier("ms_collaboration_track_" + collection + "_" + operation);
                // Triggers are dropped first so enabling twice replaces them. Pending rows carry
                // only a 'changed' marker, or NULL for a delete; the conflict clause updates only
                // after_json, so an insert followed by a delete leaves a NULL after that capture
                // reads as a deletion.
                ExecuteCollaboration(db, tx, $@"DROP TRIGGER IF EXISTS {trigger};
CREATE TRIGGER {trigger} AFTER {operation} ON {QuoteIdentifier(collection)}
WHEN (SELECT suppressed FROM ms_collaboration_config WHERE singleton=1)=0
BEGIN
  INSERT INTO ms_collaboration_pending VALUES('{collection}',{key},NULL,{(operation == "DELETE" ? "NULL" : "'changed'")})
  ON CONFLICT(collection,entity) DO UPDATE SET after_json=excluded.after_json;
END;");
            }
        }
        // Shared-table tracking is installed in the same transaction, so enabling commits
        // completely or not at all.
        InstallSharedTableTracking(db, tx, true);
        tx.Commit();
        return new { enabled = true, account, owner };
    });

    /// <summary>
    /// Moves the tracked changes and the changed project files into one outbox entry. Returns the
    /// entry id, or null when nothing changed.
    /// </summary>
    internal static Task<object> CaptureCollaborationAsync(string path) => Task.Run<object>(() =>
    {
        var root = ResolveProjectDirectory(path);
        using var db = OpenCollaboration(path);
        using var tx = db.BeginTransaction();
        // Fails before any change when collaboration is not enabled; the account becomes the
        // outbox author.
        var (account, _) = ReadCollaborationIdentity(db, tx);
        var changes = new JsonArray();
        var pending = new List<(string Collection, string Entity, string? Before, string? After)>();
        using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            // Rows are read into a list in recording order so the reader is closed before the
            // per-row queries below run.
            read.CommandText = "SELECT collection, entity, before_json, after_json FROM ms_collaboration_pending ORDER BY rowid";
            using var reader = read.ExecuteReader();
            while (reader.Read()) pending.Add((reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        }
        foreach (var (collection, entity, before, after) in pending)
        {
            // Shared-table records hold their own before and after JSON, plus the table's stored
            // schema looked up by the name after the prefix ("table/stops" gives "stops").
            if (collection.StartsWith("table/", StringComparison.Ordinal))
            {
                using var schema = db.CreateCommand();
                schema.Transaction = tx;
                schema.CommandText = "SELECT definition FROM ms_collaboration_schemas WHERE name=$name";
                schema.Parameters.AddWithValue("$name", collection["table/".Length..]);
                changes.Add(new JsonObject
                {
                    ["collection"] = collection, ["entity"] = entity,
                    ["schema"] = schema.ExecuteScalar() is string definition ? JsonNode.Parse(definition) : null,
                    ["before"] = before is null ? null : JsonNode.Parse(before), ["after"] = after is null ? null : JsonNode.Parse(after),
                    ["deleted"] = after is null, ["created"] = before is null
                });
                continue;
            }
            // Model and field records hold only a marker, so the value is read as it is now;
            // several edits of one entity collapse into its latest state, and a missing row means
            // it was deleted.
            using var current = db.CreateCommand();
            current.Transaction = tx;
            current.CommandText = collection == "project_fields"
                ? "SELECT json FROM project_fields WHERE name=$id"
                : "SELECT " + EntityJsonExpression(db, "", true) + " FROM " + QuoteIdentifier(collection) + " WHERE element_id=$id OR internal_id=$id";
            current.Parameters.AddWithValue("$id", entity);
            var value = current.ExecuteScalar() as string;
            changes.Add(new JsonObject
            {
                ["collection"] = collection, ["entity"] = entity, ["before"] = null,
                ["after"] = value is null ? null : JsonNode.Parse(value), ["deleted"] = value is null, ["created"] = false
            });
        }
        foreach (var change in CaptureCollaborationFiles(root, db, tx)) changes.Add(change);
        // Pending is cleared inside the transaction, so a failed capture leaves it for the next
        // attempt.
        ExecuteCollaboration(db, tx, "DELETE FROM ms_collaboration_pending");
        string? id = null;
        // Nothing changed means no outbox entry and a null id.
        if (changes.Count > 0)
        {
            id = Guid.NewGuid().ToString("N");
            ExecuteCollaboration(db, tx, "INSERT INTO ms_collaboration_outbox(id,author,created,changes) VALUES($id,$author,$created,$changes)",
                ("$id", id), ("$author", account), ("$created", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)), ("$changes", changes.ToJsonString()));
        }
        tx.Commit();
        return new { id, changes = changes.Count };
    });

    /// <summary>Files added, changed (by size and write time) or removed since the last capture, stored by content hash.</summary>
    private static List<JsonObject> CaptureCollaborationFiles(string root, SqliteConnection db, SqliteTransaction tx)
    {
        // The path, stamp and hash recorded at the previous capture.
        var known = new Dictionary<string, (string Stamp, string Hash)>(StringComparer.Ordinal);
        using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT path, stamp, hash FROM ms_collaboration_files";
            using var reader = read.ExecuteReader();
            while (reader.Read()) known[reader.GetString(0)] = (reader.GetString(1), reader.GetString(2));
        }
        var changes = new List<JsonObject>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in CollaborationAssetFolders)
        {
            var directory = Path.Combine(root, folder);
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                // Forward slashes keep keys identical across platforms and match the split in
                // CollaborationAssetFilesAllowed.
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (!CollaborationAssetFilesAllowed(relative)) continue;
                seen.Add(relative);
                var info = new FileInfo(file);
                // The stamp joins size, last write ticks and the "-wal" sidecar's length from
                // LengthOrZero, for example "2048:<ticks>:0", so a write that only grows the
                // sidecar still counts as a change.
                var stamp = info.Length.ToString(CultureInfo.InvariantCulture) + ":" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + NativePeerFileInfo.LengthOrZero(new FileInfo(file + "-wal")).ToString(CultureInfo.InvariantCulture);
                // An unchanged stamp skips hashing.
                if (known.TryGetValue(relative, out var previous) && previous.Stamp == stamp) continue;
                string hash;
                // Lowercase hex SHA-256, 64 characters, names the asset copy.
                using (var stream = File.OpenRead(file)) hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                var asset = AssetObject(root, hash);
                // One copy is kept per content hash; an existing copy is reused.
                if (!File.Exists(asset)) { Directory.CreateDirectory(Path.GetDirectoryName(asset)!); File.Copy(file, asset); }
                ExecuteCollaboration(db, tx, "INSERT INTO ms_collaboration_files(path,stamp,hash) VALUES($path,$stamp,$hash) ON CONFLICT(path) DO UPDATE SET stamp=excluded.stamp,hash=excluded.hash",
                    ("$path", relative), ("$stamp", stamp), ("$hash", hash));
                // An unknown path has a null previous Hash and is reported as created; a new stamp
                // with identical content updates the row but reports nothing.
                if (previous.Hash != hash)
                    changes.Add(new JsonObject { ["collection"] = "project_files", ["entity"] = relative, ["before"] = previous.Hash, ["after"] = hash, ["deleted"] = false, ["created"] = previous.Hash is null });
            }
        }
        // Known paths not seen in this scan, including those in folders now missing or now
        // excluded, are reported as deleted.
        foreach (var (relative, previous) in known)
        {
            if (seen.Contains(relative)) continue;
            ExecuteCollaboration(db, tx, "DELETE FROM ms_collaboration_files WHERE path=$path", ("$path", relative));
            changes.Add(new JsonObject { ["collection"] = "project_files", ["entity"] = relative, ["before"] = previous.Hash, ["after"] = null, ["deleted"] = true, ["created"] = false });
        }
        return changes;
    }
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>The client release and update packages are fetched with.</summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(30) };
}

/*
 * Records layer-level changes made within one SQLite transaction by comparing the 'layers' JSON
 * object before and after an edit. A caller takes a snapshot with ReadLayers, makes its changes in
 * the same transaction, and then passes that snapshot to Record. Record reads the layers again and
 * writes one history row for each layer key whose described fields differ. Only name, source,
 * groupId and collectionName are compared, so changes to other layer properties produce no row.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>Durable layer add/remove/source mappings. Style edits are outside this table.</summary>
internal static class ProjectLayerHistory
{
    internal static JsonObject ReadLayers(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM project_fields WHERE name='layers'";
        // A missing row, a null json value, a JSON null or a root that is not an object all yield
        // an empty object, and Record then treats every layer on that side as absent.
        return JsonNode.Parse(command.ExecuteScalar() as string ?? "{}") as JsonObject ?? new JsonObject();
    }

    private static JsonObject Describe(JsonNode? layer)
    {
        var description = new JsonObject();
        if (layer is not JsonObject) return description;
        foreach (var key in new[] { "name", "source", "groupId", "collectionName" })
            if (layer?[key] is { } value) description[key] = value.DeepClone();
        return description;
    }

    internal static void Record(SqliteConnection connection, SqliteTransaction transaction, JsonObject before, long revision)
    {
        var after = ReadLayers(connection, transaction);
        foreach (var identity in before.Select(item => item.Key).Union(after.Select(item => item.Key)))
        {
            var oldValue = before[identity] is { } oldLayer ? Describe(oldLayer) : null;
            var newValue = after[identity] is { } newLayer ? Describe(newLayer) : null;
            // DeepEquals treats two nulls as equal and a null against a description as different,
            // so a key present on only one side always gets a row. For example, a layer whose only
            // change is its source gives two descriptions that differ in source, recorded as
            // layer_source_updated.
            if (JsonNode.DeepEquals(oldValue, newValue)) continue;
            using var writeCommand = connection.CreateCommand();
            writeCommand.Transaction = transaction;
            // The table is created inside the same transaction as the insert, so a rollback also
            // discards the history rows written by this call.
            writeCommand.CommandText = """
                CREATE TABLE IF NOT EXISTS ms_project_layer_history (
                    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
                    revision INTEGER NOT NULL, created_utc TEXT NOT NULL,
                    operation TEXT NOT NULL, layer_id TEXT NOT NULL,
                    before_json TEXT, after_json TEXT);
                INSERT INTO ms_project_layer_history(revision,created_utc,operation,layer_id,before_json,after_json)
                VALUES($revision,$utc,$operation,$id,$before,$after);
                """;
            writeCommand.Parameters.AddWithValue("$revision", revision); writeCommand.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
            writeCommand.Parameters.AddWithValue("$operation", oldValue == null ? "layer_added" : newValue == null ? "layer_removed" : "layer_source_updated");
            writeCommand.Parameters.AddWithValue("$id", identity); writeCommand.Parameters.AddWithValue("$before", (object?)oldValue?.ToJsonString() ?? DBNull.Value);
            writeCommand.Parameters.AddWithValue("$after", (object?)newValue?.ToJsonString() ?? DBNull.Value); writeCommand.ExecuteNonQuery();
        }
    }
}

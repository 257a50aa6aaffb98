using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace BrasaRix.Desktop;

/// <summary>
/// A whole-file replacement: the new database is built beside the live one, swapped in with the
/// old file kept as a backup, and the backup is released once the new file has been read back.
/// </summary>
internal static class BrasaRixPendingReplacement
{
    internal static (string TemporaryPath, string BackupPath) Prepare(string databasePath)
    {
        var token = Guid.NewGuid().ToString("N");
        return (databasePath + ".saving-" + token, databasePath + ".previous-" + token);
    }

    /// <summary>Swaps the staged file in; the current file, when there is one, becomes the backup.</summary>
    internal static void Stage(string temporaryPath, string backupPath, string databasePath)
    {
        RemoveSidecars(temporaryPath);
        if (File.Exists(databasePath)) File.Replace(temporaryPath, databasePath, backupPath, true);
        else File.Move(temporaryPath, databasePath);
        RemoveSidecars(databasePath);
    }

    internal static void Complete(string databasePath, string backupPath)
    {
        RemoveSidecars(backupPath);
        if (File.Exists(backupPath)) File.Delete(backupPath);
    }

    internal static void RemoveSidecars(string path)
    {
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            if (File.Exists(path + suffix)) File.Delete(path + suffix);
    }
}

/// <summary>The project's stored workspace state, kept as the "workspace" project field.</summary>
internal static class ProjectStateStore
{
    internal const string OriginalWorkspaceCollectionName = "workspace";

    internal static async Task<JsonNode?> ReadLocalNodeAsync(string projectDirectory, CancellationToken cancellationToken)
    {
        var databasePath = Path.Combine(projectDirectory, BrasaRixProjectStore.DatabaseFileName);
        if (!File.Exists(databasePath)) return null;
        await using var connection = BrasaRixProjectStore.OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM project_fields WHERE name=$name;";
        command.Parameters.AddWithValue("$name", OriginalWorkspaceCollectionName);
        return await command.ExecuteScalarAsync(cancellationToken) is string json ? JsonNode.Parse(json) : null;
    }
}

/// <summary>The ids of one model entity: its element id (properties.id, else id) and its row key.</summary>
internal readonly record struct BrasaRixProjectElementIdentity(string InternalId, string? ElementId)
{
    internal static BrasaRixProjectElementIdentity Read(ref JsonElement entity, string rawText, string collection)
    {
        string? elementId = null;
        if (entity.ValueKind == JsonValueKind.Object)
        {
            if (entity.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty("id", out var nested))
                elementId = IdText(nested);
            if (elementId is null && entity.TryGetProperty("id", out var top)) elementId = IdText(top);
        }
        // An entity without an id gets a fresh row key, so two equal anonymous entities never collide.
        return new BrasaRixProjectElementIdentity(elementId ?? collection + ":" + Guid.NewGuid().ToString("N"), elementId);
    }

    private static string? IdText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { Length: > 0 } text ? text : null,
        // Numbers and booleans keep their raw JSON text, as ReadScalarId does.
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
        _ => null
    };
}

/// <summary>
/// Whether a saved entity differs from the stored one only in presentation: style, visibility,
/// selection or label placement. Any other difference is a model change.
/// </summary>
internal static class BrasaRixPresentationOnlySave
{
    private static readonly string[] PresentationProperties = ["style", "color", "stroke", "fill", "opacity", "visible", "hidden", "selected", "labelPosition", "zIndex"];

    internal static bool Matches(string savedJson, string storedJson, string collection)
    {
        var saved = Strip(JsonNode.Parse(savedJson));
        var stored = Strip(JsonNode.Parse(storedJson));
        return JsonNode.DeepEquals(saved, stored);
    }

    private static JsonNode? Strip(JsonNode? node)
    {
        if (node is not JsonObject entity) return node;
        foreach (var key in PresentationProperties) entity.Remove(key);
        if (entity["properties"] is JsonObject properties) foreach (var key in PresentationProperties) properties.Remove(key);
        return entity;
    }
}

/// <summary>Object-collection entries carry no promoted fields; only their search text is indexed.</summary>
internal static class SupplementalCollectionIndexes
{
    internal static void BindObjectEntry(SqliteParameter[] parameters, string collection, JsonElement value)
    {
        parameters[0].Value = "{}";
        parameters[1].Value = BrasaRixRowCodec.BuildSearchText(value.GetRawText());
        for (var index = 2; index < BrasaRixRowCodec.Fields.Length + 3; index++) parameters[index].Value = DBNull.Value;
    }
}

internal static partial class BrasaRixProjectStore
{
    /// <summary>The project identity after a save, with the reloaded collections when there are any.</summary>
    private static async Task<BrasaRixProjectSnapshot> SavedSnapshotAsync(string projectDirectory, string databasePath, JsonObject? collections)
    {
        await using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(CancellationToken.None);
        var state = await ReadStateAsync(connection);
        return new BrasaRixProjectSnapshot(projectDirectory, databasePath, state.ProjectId, state.Name, state.Revision,
            collections is null ? default : JsonSerializer.SerializeToElement(collections));
    }

    /// <summary>
    /// Runs one statement on the connection's open transaction, if any, through the native handle,
    /// so helpers handed only the connection still write inside that transaction.
    /// </summary>
    private static void ExecuteOnHandle(SqliteConnection connection, string sql, params object?[] values)
    {
        var handle = connection.Handle ?? throw new InvalidOperationException("The connection is not open.");
        if (raw.sqlite3_prepare_v2(handle, sql, out sqlite3_stmt statement) != raw.SQLITE_OK)
            throw new SqliteException(raw.sqlite3_errmsg(handle).utf8_to_string(), raw.sqlite3_errcode(handle));
        using (statement)
        {
            for (var index = 0; index < values.Length; index++)
            {
                var result = values[index] switch
                {
                    null => raw.sqlite3_bind_null(statement, index + 1),
                    long number => raw.sqlite3_bind_int64(statement, index + 1, number),
                    int number => raw.sqlite3_bind_int64(statement, index + 1, number),
                    double number => raw.sqlite3_bind_double(statement, index + 1, number),
                    var other => raw.sqlite3_bind_text(statement, index + 1, Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture)!)
                };
                if (result != raw.SQLITE_OK) throw new SqliteException(raw.sqlite3_errmsg(handle).utf8_to_string(), result);
            }
            int step;
            while ((step = raw.sqlite3_step(statement)) == raw.SQLITE_ROW) { }
            if (step != raw.SQLITE_DONE) throw new SqliteException(raw.sqlite3_errmsg(handle).utf8_to_string(), step);
        }
    }
}

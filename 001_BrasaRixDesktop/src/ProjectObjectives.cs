/*
 * Reads and saves a project's objective and study-area texts, which are stored under
 * project_objectives inside the 'infos' project field. Read returns both strings, each empty when
 * absent. SaveAsync performs an optimistic-concurrency update: the caller supplies the project id,
 * the revision and the objectives it last saw. The save fails with InvalidOperationException if
 * any of these no longer match, and the id and revision are checked both before and inside the
 * write transaction. A real change raises the revision by one and adds a change_journal row; an
 * unchanged value commits without touching the revision.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ProjectObjectives
{
    /// <summary>
    /// Always yields both keys, so DeepEquals comparisons against validated input are not affected
    /// by missing fields or by extra stored properties.
    /// </summary>
    private static JsonObject Normalize(JsonNode? value) => new()
    {
        ["objective"] = value?["objective"]?.GetValue<string>() ?? "",
        ["studyArea"] = value?["studyArea"]?.GetValue<string>() ?? ""
    };

    internal static JsonObject Read(SqliteConnection db, SqliteTransaction transaction)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
        return Normalize(JsonNode.Parse((string?)command.ExecuteScalar() ?? "{}")?["project_objectives"]);
    }

    internal static async Task<JsonObject> SaveAsync(JsonElement args)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(args.GetProperty("projectPath").GetString()!);
        var expectedId = args.GetProperty("expectedProjectId").GetString();
        var expectedRevision = args.GetProperty("expectedRevision").GetInt64();
        // This first check uses the identity inspected outside any transaction; the same check is
        // repeated below under the transaction before anything is written.
        if (expectedId != identity.ProjectId || expectedRevision != identity.Revision)
            throw new InvalidOperationException("Project objectives changed.");
        var expected = Object("expectedObjectives", args);
        var desired = Object("objectives", args);
        using var db = BrasaRixProjectStore.OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadWrite);
        db.Open();
        using var transaction = db.BeginTransaction();
        // Check the revision in the same transaction as the JSON update.
        using (var checkCmd = db.CreateCommand()) { checkCmd.Transaction = transaction; checkCmd.CommandText = "SELECT project_id,revision FROM project_state WHERE singleton=1"; using var rdr = checkCmd.ExecuteReader(); if (!rdr.Read() || rdr.GetString(0) != expectedId || rdr.GetInt64(1) != expectedRevision) throw new InvalidOperationException("Project objectives changed."); }
        using var command = db.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "SELECT json FROM project_fields WHERE name='infos'";
        // Unlike Read, a missing infos row is treated as an error here.
        var infos = JsonNode.Parse((string?)command.ExecuteScalar() ?? throw new InvalidDataException("Missing project information."))!.AsObject();
        var current = Normalize(infos["project_objectives"]);
        // Comparing against the caller's expected value rejects saves based on stale objectives,
        // even when the revision matched.
        if (!JsonNode.DeepEquals(current, expected)) throw new InvalidOperationException("Project objectives changed.");
        if (!JsonNode.DeepEquals(current, desired))
        {
            // Starting from a clone keeps any other properties stored under project_objectives;
            // only the two fields are replaced.
            var updated = infos["project_objectives"]?.DeepClone().AsObject() ?? [];
            updated["objective"] = desired["objective"]?.DeepClone(); updated["studyArea"] = desired["studyArea"]?.DeepClone();
            infos["project_objectives"] = updated;
            // checked makes a revision at long.MaxValue throw instead of wrapping. For example,
            // expected revision 7 becomes 8, and the state row, the journal row and the response
            // all use 8.
            expectedRevision = checked(expectedRevision + 1L);
            using var write = db.CreateCommand(); write.Transaction = transaction;
            write.CommandText = """
                UPDATE project_fields SET json=$json WHERE name='infos';
                UPDATE project_state SET revision=$revision,updated_utc=$utc WHERE singleton=1;
                INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,'save_project_objectives',$utc);
                """;
            write.Parameters.AddWithValue("$json", infos.ToJsonString());
            write.Parameters.AddWithValue("$revision", expectedRevision);
            write.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            write.ExecuteNonQuery();
        }
        transaction.Commit();
        // When nothing changed, the returned revision is the unchanged expected one.
        return new() { ["ok"] = true, ["projectId"] = expectedId, ["revision"] = expectedRevision, ["objectives"] = desired };
    }

    private static JsonObject Object(string key, JsonElement args)
    {
        var value = args.GetProperty(key);
        // Both keys must hold strings, with at most 8000 characters for the objective and 1000 for
        // the study area; anything else throws InvalidDataException.
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("objective", out var objective) || !value.TryGetProperty("studyArea", out var area) || objective.ValueKind != JsonValueKind.String || area.ValueKind != JsonValueKind.String || objective.GetString()!.Length > 8000 || area.GetString()!.Length > 1000) throw new InvalidDataException("Invalid project objectives.");
        return new() { ["objective"] = objective.GetString(), ["studyArea"] = area.GetString() };
    }
}

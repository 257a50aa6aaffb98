/*
 * Gathers a project's identity, collection counts, construction report and history, and a capped
 * list of saved items into one JSON object. Every query runs in one deferred transaction on a
 * read-only connection, and the Database struct passed by ref carries the connection, the
 * transaction and the unavailable list. Saved items come first from the tables in SavedTables and
 * then from files under the content folders. Each item goes through Add, which attaches its open
 * target and stops at MaximumEntries. A table or file that cannot be read goes to Partial rather
 * than failing the whole read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// The project overview: identity, collection totals, construction history and report, and every
/// saved item (runs, studies, subnetworks, reports, transit inputs, modules) with its open target.
/// An item that cannot be read is listed as unavailable and marks the overview partial.
/// </summary>
internal static partial class ProjectOverview
{
    /// <summary>
    /// These tables are optional; ReadSavedTable skips any table the project lacks.
    /// </summary>
    private static readonly string[] SavedTables = ["ms_assignment_runs", "ms_matrix_runs", "ms_within_day_subnetworks", "ms_micro_subnetworks"];

    internal static JsonObject Read(string projectDirectory, string projectId)
    {
        var identity = BrasaRixProjectStore.InspectAsync(projectDirectory).GetAwaiter().GetResult();
        // An empty projectId skips this check; otherwise a mismatch means the directory now holds
        // a different project.
        if (projectId.Length > 0 && identity.ProjectId != projectId) throw new InvalidOperationException("The selected project changed.");
        using var connection = BrasaRixProjectStore.OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        // One transaction keeps the statistics, report, saved tables and history reads on a single
        // database snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        var db = new Database { db = connection, transaction = transaction, unavailable = new JsonArray(), inputMetadata = new(StringComparer.Ordinal), directory = identity.ProjectDirectory };
        var collections = new JsonObject();
        using (var command = Command("SELECT collection_name, entity_count FROM collection_statistics ORDER BY collection_name", ref db))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) collections[reader.GetString(0)] = reader.GetInt64(1);
        JsonNode? report = null;
        using (var command = Command("SELECT json_extract(json,'$.network_construction_report') FROM project_fields WHERE name='infos'", ref db))
            if (command.ExecuteScalar() is string text) report = ReadConstructionReport(text);
        var saved = new JsonArray();
        // Items past MaximumEntries are dropped here; the truncated field reports that the cap was
        // reached.
        void Add(JsonObject item) { if (saved.Count < MaximumEntries) { ProjectItemTargets.Attach(item); saved.Add(item); } }
        foreach (var table in SavedTables) ReadSavedTable(table, Add, ref db);
        foreach (var file in ProjectFiles(identity.ProjectDirectory))
        {
            if (saved.Count >= MaximumEntries) break;
            // Backslashes become '/' so the prefix checks and the stored path look the same on
            // every platform.
            var relative = Path.GetRelativePath(identity.ProjectDirectory, file).Replace('\\', '/');
            var parts = relative.Split('/');
            try
            {
                if (parts[0] == "reports" && relative.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    Add(new JsonObject { ["family"] = "reports", ["id"] = Path.GetFileNameWithoutExtension(file), ["name"] = Path.GetFileName(file), ["path"] = relative });
                else if (relative.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || relative.EndsWith(".msmodule", StringComparison.OrdinalIgnoreCase))
                {
                    using var document = JsonDocument.Parse(File.ReadAllBytes(file));
                    var meta = new Meta { data = document.RootElement, provenance = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("provenance", out var provenance) ? provenance : null };
                    // A JSON file whose root is not an object is skipped without being marked
                    // unavailable.
                    if (document.RootElement.ValueKind != JsonValueKind.Object) continue;
                    // The name falls back to the parent folder: studies/alpha/study.json with no
                    // name or studyName becomes "alpha".
                    var name = GetString("name", ref meta) ?? Provenance("studyName", ref meta) ?? parts[^2];
                    var item = new JsonObject { ["family"] = parts[0], ["id"] = GetString("id", ref meta) ?? parts[^2], ["name"] = name, ["path"] = relative, ["kind"] = GetString("kind", ref meta) };
                    if (parts[0] == "scenarios" && relative.StartsWith("scenarios/transit-inputs/", StringComparison.Ordinal))
                    {
                        var (mode, study) = InputMetadata(relative, ref db);
                        // For transit inputs, the study name from InputMetadata replaces the
                        // file's own name when it has one.
                        item["transitInput"] = true; item["mode"] = mode; item["name"] = study ?? name;
                    }
                    // The published flag is copied only when it is a JSON boolean.
                    if (parts[0] == "results" && document.RootElement.TryGetProperty("published", out var published) && published.ValueKind is JsonValueKind.True or JsonValueKind.False) item["published"] = published.GetBoolean();
                    if (parts[0] == "results" && GetString("mode", ref meta) is { } resultMode) item["mode"] = resultMode;
                    Add(item);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { Partial(relative, ref db); }
        }
        // Truncated is also true when exactly MaximumEntries items exist.
        return new JsonObject
        {
            ["ok"] = true, ["projectId"] = identity.ProjectId, ["name"] = identity.Name, ["revision"] = identity.Revision,
            ["collections"] = collections, ["constructionReport"] = report,
            ["history"] = ProjectConstructionHistory.Read(connection, transaction),
            ["saved"] = saved, ["truncated"] = saved.Count >= MaximumEntries,
            ["partial"] = db.@partial, ["unavailable"] = db.unavailable
        };
    }

    /// <summary>Live rows of one saved-item table, when the project has it.</summary>
    private static void ReadSavedTable(string table, Action<JsonObject> add, ref Database db)
    {
        var columns = new HashSet<string>(StringComparer.Ordinal);
        using (var info = Command("SELECT name FROM pragma_table_info($table)", ref db))
        {
            info.Parameters.AddWithValue("$table", table);
            using var reader = info.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(0));
        }
        if (!columns.Contains("id")) return;
        // Tables without a name column show their id as the name.
        var name = columns.Contains("name") ? "name" : "id";
        // Soft-deleted rows are filtered only when the table has a deleted column.
        var filter = columns.Contains("deleted") ? " WHERE deleted=0" : "";
        try
        {
            // Table and column names cannot be parameters, so they go through Quote; the LIMIT
            // keeps one table within the overall cap.
            using var command = Command($"SELECT id, {Quote(name)} FROM {Quote(table)}{filter} LIMIT {MaximumEntries}", ref db);
            using var reader = command.ExecuteReader();
            // Invariant culture makes numeric ids and names render the same under any locale; a
            // null name becomes "".
            while (reader.Read())
                add(new JsonObject { ["family"] = table, ["id"] = Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture), ["name"] = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) });
        }
        catch (SqliteException) { Partial(table, ref db); }
    }

    /// <summary>Saved files under the project's content folders, in a stable order.</summary>
    private static IEnumerable<string> ProjectFiles(string directory)
    {
        // The fixed folder order and the ordinal sort keep the item list, and the point where it
        // is truncated, stable between reads.
        foreach (var folder in new[] { "studies", "reports", "scenarios", "results", "modules" })
        {
            var root = Path.Combine(directory, folder);
            if (!Directory.Exists(root)) continue;
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(file);
                // A PDF outside reports/ is still yielded, but Read ignores it because only
                // reports/ PDFs and JSON or .msmodule files become items.
                if (name is "study.json" or "manifest.json" or "module.msmodule" || name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || file.Contains(Path.Combine("scenarios", "transit-inputs"), StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    yield return file;
            }
        }
    }
}

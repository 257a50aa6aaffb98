/*
 * Exercises the matrix store end to end in a new project folder. It creates a project with three
 * zones, begins a run, appends JSON row blocks and checks totals, windows, paging and search. It
 * then rewrites the database by direct SQL into a per-cell layout to check legacy reads. It also
 * checks migration on the next BeginAsync, rejection after a corrupted payload, and that abort
 * removes only its own run. Each step relies on the state left by the steps before it, so their
 * order matters.
 */
namespace BrasaRix.Desktop;

using System.IO;
using System.Text.Json;

/// <summary>Compact origin builder, reader and migration/abort boundary.</summary>
static class MatrixStoreRowsTests
{
    internal static async Task RunAsync(string parent)
    {
        // The GUID suffix gives each run its own folder; the folder is not deleted, and its path
        // is printed at the end.
        var path = Path.Combine(Path.GetFullPath(parent), "matrix-row-store-" + Guid.NewGuid().ToString("N"));
        var zones = JsonSerializer.SerializeToElement(
            new[] { new { id = "a", name = "Alpha" }, new { id = "b", name = "Beta" }, new { id = "c", name = "Gamma" } });
        var layers = JsonSerializer.SerializeToElement(new[] { new { id = "test", missing = "missing" } });
        var project = await BrasaRixProjectStore.CreateAsync(path, "matrix-row-test", "Matrix row test", JsonSerializer.SerializeToElement(new { zones }));
        string run = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        // Writes origins 0 and 1: a zero-status cell, 2.5 and -1.5, which the later totals and
        // sorts depend on.
        await Append("[{\"layerId\":\"test\",\"origin\":0,\"destination\":0,\"status\":\"zero\"},{\"layerId\":\"test\",\"origin\":1,\"destination\":1,\"value\":2.5},{\"layerId\":\"test\",\"origin\":0,\"destination\":1,\"value\":-1.5}]");
        // Writes origin 2, then repeats the already stored cell (0,0), so the whole block must
        // fail.
        await Reject(() => Append("[{\"layerId\":\"test\",\"origin\":2,\"destination\":2,\"value\":9},{\"layerId\":\"test\",\"origin\":0,\"destination\":0,\"status\":\"zero\"}]"));
        // Two rows means only origins 0 and 1 survived, so the origin 2 write from the failed
        // block was rolled back.
        Check(Sql("SELECT COUNT(*) FROM ms_matrix_rows") == "2", "A duplicate late in a multi-origin block rolls back earlier origin writes.");
        // Destination -1 with status complete closes each origin; this block also adds an
        // unavailable (2,2) and an explicit missing (0,2).
        await Append("[{\"layerId\":\"test\",\"origin\":2,\"destination\":2,\"status\":\"unavailable\"},{\"layerId\":\"test\",\"origin\":0,\"destination\":2,\"status\":\"missing\"},{\"layerId\":\"test\",\"origin\":0,\"destination\":-1,\"status\":\"complete\"},{\"layerId\":\"test\",\"origin\":1,\"destination\":-1,\"status\":\"complete\"},{\"layerId\":\"test\",\"origin\":2,\"destination\":-1,\"status\":\"complete\"}]");
        var done = await MatrixStore.CompleteAsync(path, run);
        var window = await MatrixStore.WindowAsync(path, run, "test", 0, 3, 0, 3);
        // Total is 2.5 + -1.5 = 1. Five cells are stored. Missing is 9 cells minus the four
        // non-missing ones (zero, 2.5, -1.5, unavailable) = 5, which counts both explicit and
        // implicit missing cells.
        Check(done.Layers[0].Total == 1 && done.Layers[0].StoredCells == 5 && done.Layers[0].MissingCells == 5 && done.Layers[0].UnavailableCells == 1, "Row storage preserves signs, explicit status and implicit missingness.");
        // Ordered by origin, the stored cells are (0,0),(0,1),(0,2),(1,1),(2,2). Start 2 with
        // length 2 yields (0,2) then (1,1) = 2.5, crossing from the origin 0 row into origin 1.
        var page = await MatrixStore.PairsAsync(path, run, "test", 2, 2, null, "origin", false);
        Check(page.RecordsFiltered == 5 && page.Rows[0].Origin == 0 && page.Rows[0].Destination == 2 && page.Rows[1].Value == 2.5, "Origin pages cross row boundaries exactly.");
        // Beta is zone index 1, so it matches (0,1) by destination and (1,1) by origin.
        var search = await MatrixStore.PairsAsync(path, run, "test", 0, 10, "Beta", "origin", false);
        Check(search.RecordsFiltered == 2 && search.Rows.Count == 2 && search.Rows[0].Value == -1.5 && search.Rows[1].Value == 2.5, "Search matches either axis without expanding implicit cells.");
        Check((await MatrixStore.PairsAsync(path, run, "test", 99, 10, null, "origin", false)).Rows.Count == 0, "Out-of-range page is empty.");
        // Inserts the same eight records one per cell, including the complete markers, then
        // empties the row table and drops storage_version.
        Sql("INSERT INTO ms_matrix_cells VALUES($run,'test',0,0,0,'zero'),($run,'test',0,1,-1.5,'value'),($run,'test',0,2,NULL,'missing'),\n  ($run,'test',1,1,2.5,'value'),($run,'test',2,2,NULL,'unavailable'),\n  ($run,'test',0,-1,NULL,'complete'),($run,'test',1,-1,NULL,'complete'),($run,'test',2,-1,NULL,'complete');\nDELETE FROM ms_matrix_rows; ALTER TABLE ms_matrix_runs DROP COLUMN storage_version;", run);
        Check((await MatrixStore.CatalogAsync(path)).Runs[0].StorageVersion == 1, "Legacy schema is read without mutation.");
        var legacy = await MatrixStore.WindowAsync(path, run, "test", 0, 3, 0, 3);
        Check(JsonElement.DeepEquals(JsonSerializer.SerializeToElement(window), JsonSerializer.SerializeToElement(legacy)), "Legacy and compact matrix windows match exactly.");
        // Sorting by value in descending order puts 2.5 first.
        Check((await MatrixStore.PairsAsync(path, run, "test", 0, 10, null, "value", true)).Rows[0].Value == 2.5, "Legacy global sorting remains available.");
        // Begins a second run, which migrates the schema; the legacy cells must still number eight
        // afterwards.
        string next = await MatrixStore.BeginAsync(path, project.Revision, zones, layers);
        Check(Sql("SELECT COUNT(*) FROM ms_matrix_cells") == "8", "Migration preserves legacy cell records.");
        await MatrixStore.AppendAsync(path, next, JsonSerializer.SerializeToElement(new[] { new { layerId = "test", origin = 0, destination = 0, value = 1 } }));
        // Replaces the new run's stored payload with 4096 zero bytes, so the next append to origin
        // 0 must fail.
        Sql("UPDATE ms_matrix_rows SET payload=zeroblob(4096) WHERE run_id=$run", next);
        await Reject(() => MatrixStore.AppendAsync(path, next, JsonSerializer.SerializeToElement(new[] { new { layerId = "test", origin = 0, destination = 1, value = 2 } })));
        await MatrixStore.AbortAsync(path, next);
        Check(Sql("SELECT COUNT(*) FROM ms_matrix_rows") == "0" && Sql("SELECT COUNT(*) FROM ms_matrix_cells") == "8", "Abort cascades only its own compact run.");
        Console.WriteLine($"Matrix compact origin checks passed. Fixture: {path}");

        async Task Append(string json)
        {
            using var document = JsonDocument.Parse(json);
            await MatrixStore.AppendAsync(path, run, document.RootElement);
        }

        string Sql(string sql, string? runId = null)
        {
            // With pooling off, each helper call opens and fully closes its own connection to the
            // project file. The first scalar comes back as an invariant string, or empty when
            // there is none.
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = Path.Combine(path, "project.sqlite"), Pooling = false };
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            if (runId != null) command.Parameters.AddWithValue("$run", runId);
            return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }
    static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Only these four exception types count as the expected rejection; any other exception
    /// propagates, and success throws.
    /// </summary>
    static async Task Reject(Func<Task> action) { try { await action(); } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException) { return; } throw new InvalidOperationException("The invalid compact matrix operation was accepted."); }
}

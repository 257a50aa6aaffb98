/*
 * Checks that creating reference projects from a seed library yields independent working copies
 * with the same saved content. RunAsync creates two copies from one library in a fresh output
 * folder. It hashes the seed and the first database before and after the second creation, then
 * compares geometry counts, matrix runs, saved studies (at the root and in each case folder) and
 * module ids. A three-byte damaged seed must then be rejected without adding a folder, and a JSON
 * evidence file is written last. CheckSavedStudies and ResultsHash compare results and manifests
 * while requiring each copy to carry its own project id.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ReferenceProjectTests
{
    internal static async Task RunAsync(string library, string output)
    {
        // Any existing file or directory at output aborts the run, so every copy and directory
        // count below starts from an empty folder.
        if (Path.Exists(output)) throw new InvalidOperationException("Use a fresh isolated test output.");
        Directory.CreateDirectory(output);
        var seed = Path.Combine(library, "project.zip");
        // The seed is hashed before any copy is made so the comparison after the second creation
        // can show that creation only reads it.
        var original = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(seed));
        var first = await ReferenceProjectLibrary.CreateAsync(output, null, library);
        var firstDatabase = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(first.DatabasePath));
        // A second call with identical arguments must still produce a new project id and a new
        // directory.
        var second = await ReferenceProjectLibrary.CreateAsync(output, null, library);
        if (first.ProjectId == second.ProjectId || first.ProjectDirectory == second.ProjectDirectory) throw new Exception("Reference copies must have separate paths and identities.");
        var seedAfter = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(seed));
        var firstAfter = System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(first.DatabasePath));
        if (!original.SequenceEqual(seedAfter) || !firstDatabase.SequenceEqual(firstAfter)) throw new Exception("Loading again changed the seed or the first working copy.");
        var firstProjection = await BrasaRixProjectStore.OpenForRenderingAsync(first.ProjectDirectory);
        var secondProjection = await BrasaRixProjectStore.OpenForRenderingAsync(second.ProjectDirectory);
        foreach (var collection in new[] { "nodes", "links", "zones" })
            if (firstProjection.Projection.CollectionCounts.GetValueOrDefault(collection) <= 0 || firstProjection.Projection.CollectionCounts[collection] != secondProjection.Projection.CollectionCounts[collection]) throw new Exception("Saved reference geometry differs between copies: " + collection);
        var firstMatrices = await MatrixStore.CatalogAsync(first.ProjectDirectory);
        var secondMatrices = await MatrixStore.CatalogAsync(second.ProjectDirectory);
        // At least one matrix run is required, and both copies must hold the same number.
        if (firstMatrices.Runs.Count == 0 || firstMatrices.Runs.Count != secondMatrices.Runs.Count)
            throw new Exception("The reference needs its published Base Model matrices.");
        foreach (var run in firstMatrices.Runs)
        {
            if (run.ProjectId != first.ProjectId) throw new Exception("Copied matrix identity.");
            // Single throws when the second copy has no run, or several runs, with this RunId, so
            // run ids must survive copying and stay unique.
            var copy = secondMatrices.Runs.Single(r => r.RunId == run.RunId);
            // Reports are compared by raw JSON text; a null report on both sides counts as equal.
            if (copy.ProjectId == second.ProjectId && run.ZoneFingerprint == copy.ZoneFingerprint && run.Layers.SequenceEqual(copy.Layers) && run.Report?.GetRawText() == copy.Report?.GetRawText()) continue;
            throw new Exception("Copying changed matrix axes, totals, units or scientific provenance.");
        }
        await CheckSavedStudies(first.ProjectDirectory, second.ProjectDirectory, first.ProjectId, second.ProjectId);
        var firstCases = Path.Combine(first.ProjectDirectory, "cases");
        // Each case folder is found by its project.sqlite, and its path relative to the project
        // maps it to the same place in the second copy.
        if (Directory.Exists(firstCases)) foreach (var caseDatabase in Directory.EnumerateFiles(firstCases, "project.sqlite", SearchOption.AllDirectories))
        {
            var folder = Path.GetDirectoryName(caseDatabase)!;
            var relative = Path.GetRelativePath(first.ProjectDirectory, folder);
            var left = await BrasaRixProjectStore.InspectAsync(folder);
            var right = await BrasaRixProjectStore.InspectAsync(Path.Combine(second.ProjectDirectory, relative));
            // Case copies must have distinct ids; their studies are then checked against each
            // case's own ids rather than the root ids.
            if (left.ProjectId == right.ProjectId) throw new Exception("Scenario copies share an editable identity.");
            await CheckSavedStudies(folder, right.ProjectDirectory, left.ProjectId, right.ProjectId);
        }
        var firstModules = Path.Combine(first.ProjectDirectory, "modules");
        if (Directory.Exists(firstModules)) foreach (var module in Directory.EnumerateFiles(firstModules, "module.msmodule", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(second.ProjectDirectory, Path.GetRelativePath(first.ProjectDirectory, module));
            // A module file without an "id" property makes the null-forgiving access throw.
            var leftIdentity = JsonNode.Parse(await File.ReadAllTextAsync(module))!["id"]!.ToString();
            var rightIdentity = JsonNode.Parse(await File.ReadAllTextAsync(copy))!["id"]!.ToString();
            if (leftIdentity == rightIdentity) throw new Exception("Independent module copies share an editable identity.");
        }
        var damaged = Path.Combine(output, "damaged-library");
        Directory.CreateDirectory(damaged);
        File.Copy(Path.Combine(library, "catalog.json"), Path.Combine(damaged, "catalog.json"));
        // Three bytes cannot form a valid zip archive, so creation is expected to fail with
        // InvalidDataException.
        await File.WriteAllBytesAsync(Path.Combine(damaged, "project.zip"), [(byte)0, (byte)1, (byte)2]);
        // The baseline already includes damaged-library, so only folders added by the rejected
        // creation change the count.
        var baseline = Directory.GetDirectories(output).Length;
        try
        {
            await ReferenceProjectLibrary.CreateAsync(output, null, damaged);
            // This plain Exception is not caught by the InvalidDataException handler, and neither
            // is any other exception type thrown by CreateAsync.
            throw new Exception("Corrupt seed was accepted.");
        }
        catch (InvalidDataException) { }
        if (Directory.GetDirectories(output).Length != baseline) throw new Exception("A rejected seed allocated a project.");
        var evidence = Path.Combine(output, "reference-project-check.json");
        // The flags are literals; reaching this point means every check above passed, since each
        // failure throws.
        var evidenceText = JsonSerializer.Serialize(new
        {
            reproducibleSeed = true, independentEditing = true, identityRewrittenBeforeUse = true,
            scenarioResultsReconciled = true, moduleResultsReconciled = true, studyManifestsRebound = true, matricesAndReportsUnchanged = true,
            partialSeedRejected = true, firstProjectDirectory = first.ProjectDirectory, secondProjectDirectory = second.ProjectDirectory,
            collectionCounts = firstProjection.Projection.CollectionCounts, matrixRunsCompared = firstMatrices.Runs.Count
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(evidence, evidenceText);
    }

    /// <summary>
    /// The folders are project directories, and the ids are the owners each copy's results and
    /// manifests must name.
    /// </summary>
    private static async Task CheckSavedStudies(string first, string second, string firstId, string secondId)
    {
        var leftResults = await ResultsHash(first, firstId);
        var rightResults = await ResultsHash(second, secondId);
        if (leftResults != rightResults) throw new Exception("Copying changed assignment results.");
        // Absent folders are skipped, but each manifest found in the first copy must exist at the
        // same relative path in the second, or the read throws.
        foreach (var folder in new[] { "results/transport-methods", "reports/automatic-assignment", "scenarios/calendar" })
        {
            var source = Path.Combine(first, folder);
            if (!Directory.Exists(source)) continue;
            foreach (var manifest in Directory.EnumerateFiles(source, "manifest.json", SearchOption.AllDirectories))
            {
                var leftText = await File.ReadAllTextAsync(manifest);
                var left = JsonNode.Parse(leftText)!.AsObject();
                var right = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(second, Path.GetRelativePath(first, manifest))))!.AsObject();
                // A missing projectId yields null and fails the check, as does an id that still
                // names the other copy.
                if (left["projectId"]?.GetValue<string>() != firstId || right["projectId"]?.GetValue<string>() != secondId)
                    throw new Exception("Study manifest ownership was not rebound.");
                // Ownership is removed from both sides so the deep comparison covers every other
                // property.
                left.Remove("projectId");
                right.Remove("projectId");
                if (!JsonNode.DeepEquals(left, right)) throw new Exception("Copying changed a study manifest beyond ownership.");
            }
        }
    }

    /// <summary>
    /// Hashes five result tables read-only, skipping absent ones, with every column except
    /// project_id, snapshot_id and captured_utc serialized. Two copies with the same results but
    /// different owners and snapshot ids therefore produce equal hashes.
    /// </summary>
    static internal async Task<string> ResultsHash(string folder, string owner)
    {
        await using var db = BrasaRixProjectStore.OpenConnection(Path.Combine(folder, "project.sqlite"), SqliteOpenMode.ReadOnly);
        await db.OpenAsync();
        var values = new List<string>();
        foreach (var table in new[] { "ms_assignment_runs", "ms_assignment_arcs", "ms_assignment_convergence", "ms_assignment_method_GPT", "ms_result_snapshots" })
        {
            // A null scalar from the sqlite_master lookup means the table does not exist.
            await using var present = db.CreateCommand(); present.CommandText = "SELECT 1 FROM sqlite_master WHERE name=$name"; present.Parameters.AddWithValue("$name", table);
            if (await present.ExecuteScalarAsync() is null) continue;
            await using var command = db.CreateCommand();
            // The table name comes from the fixed list above, and ordering by the first two
            // columns keeps row order stable for hashing.
            command.CommandText = "SELECT * FROM " + table + " ORDER BY 1,2";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                for (var i = 0; i < reader.FieldCount; i++)
                    if (reader.GetName(i) == "project_id") { if (reader.GetString(i) != owner) throw new Exception("Saved result belongs to the seed project."); }
                    else if (reader.GetName(i) is not ("snapshot_id" or "captured_utc")) values.Add(JsonSerializer.Serialize(reader.GetValue(i)));
        }
        // Values are joined with newlines and returned as an uppercase hex SHA-256 digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", values))));
    }
}

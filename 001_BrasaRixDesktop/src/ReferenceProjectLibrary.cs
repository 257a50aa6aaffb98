/*
 * Builds a disposable working copy of a reference project, either from the bundled example library
 * or from an existing project folder, and gives that copy fresh identities. CreateAsync validates
 * catalog.json, checks the archive's SHA-256, then extracts each listed entry into a hidden
 * staging folder under the working root, checking every path, the running size and each file's
 * hash. Both creation paths then re-identify the staged tree, write REFERENCE_PROJECT.json, and
 * move staging to a free destination name under a lock file. ReidentifyTreeAsync walks the root,
 * case databases, modules and the analysis snapshot, and ReidentifyAsync rewrites one database. A
 * failure deletes the staging folder and rethrows.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class ReferenceProjectLibrary
{
    /// <summary>
    /// Default library under the install directory, used by CreateAsync when no library path is
    /// passed.
    /// </summary>
    internal static string Library => Path.Combine(AppContext.BaseDirectory, "Examples", "ReferenceProject");

    /// <summary>
    /// Reports "example-verifying" once and then "example-copying" per archive entry; the result is
    /// the identity read back from the moved destination, not from staging.
    /// </summary>
    internal static async Task<BrasaRixProjectIdentity> CreateAsync(string workingDirectory, IProgress<BrasaRixProjectWriteProgress>? progress = null, string? library = null)
    {
        library = Path.GetFullPath(library ?? Library);
        string catalog = Path.Combine(library, "catalog.json");
        // The 1 MiB cap is checked before the whole catalog is read into memory as one string.
        if (!File.Exists(catalog) || new FileInfo(catalog).Length > 1_048_576)
            throw new InvalidDataException("Il progetto di esempio non è incluso in questa installazione.");
        // Web defaults give camelCase, case-insensitive property matching, so "version", "files"
        // and similar keys bind to Entry.
        var entry = JsonSerializer.Deserialize<Entry>(await File.ReadAllTextAsync(catalog), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Il catalogo del progetto di esempio non è valido.");
        // Name becomes a directory name, so rooted names, "." and "..", invalid file-name
        // characters and trailing spaces or dots are rejected; Files must list project.sqlite,
        // since that database is inspected and rewritten later.
        if (entry.Version != 1 || string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.Name)
            || entry.Name is "." or ".." || Path.IsPathRooted(entry.Name) || entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || entry.Name != entry.Name.TrimEnd(' ', '.')
            || entry.Archive != "project.zip" || entry.Files == null || entry.Files.Count == 0 || !entry.Files.ContainsKey("project.sqlite"))
            throw new InvalidDataException("Il pacchetto del progetto di esempio non è valido.");

        string archivePath = Path.Combine(library, entry.Archive);
        progress?.Report(new BrasaRixProjectWriteProgress("example-verifying", "Verifica del progetto di esempio", null, null, 0));
        // A missing Sha256 in the catalog never equals the computed hex, so it fails here like a
        // corrupted archive.
        if (!string.Equals(await HashAsync(archivePath), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Il progetto di esempio è incompleto o danneggiato. Reinstalla il pacchetto.");

        string root = ProjectWorkingDirectory.Validate(workingDirectory);
        // Refuses a root equal to or inside the install directory; appending the separator before
        // StartsWith keeps a sibling such as "App2" from matching a base of "App".
        if (root.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase) || root.StartsWith(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La copia di lavoro deve essere fuori dall’installazione.");
        Directory.CreateDirectory(root);
        // FileShare.None makes a second creation in the same root fail to open this file until it
        // is disposed at method exit, so name probing and the final move are not raced.
        await using var reservation = new FileStream(Path.Combine(root, ".project-creation.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        string name = entry.Name;
        string destination = Path.Combine(root, name);
        // Picks the first free name, e.g. "Sample", then "Sample 2", "Sample 3"; the lock above
        // keeps it free until Directory.Move.
        for (int index = 2; Path.Exists(destination); index++) destination = Path.Combine(root, $"{name} {index}");
        // Staging sits in the same root as the destination, so the final Directory.Move stays on
        // one volume.
        string staging = Path.Combine(root, ".reference-project-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            // Case-insensitive so two entries differing only in letter case, which would collide
            // on a case-insensitive file system, count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0; BrasaRixProjectIdentity copy;
            foreach (var item in archive.Entries)
            {
                string relative = item.FullName;
                // Entries must use forward slashes, have no empty, "." or ".." segments (which
                // also rejects folder entries ending in "/"), no drive colon, no Unix
                // symbolic-link type in the high 16 attribute bits, appear only once and be listed
                // in Files.
                if (relative.Contains('\\') || relative.Split('/').Any(part => part is "" or "." or "..") || Path.IsPathRooted(relative) || relative.Contains(':')
                    || ((item.ExternalAttributes >> 16) & 0xF000) == 0xA000 || !seen.Add(relative) || !entry.Files.TryGetValue(relative, out string? expected))
                    throw new InvalidDataException("Il pacchetto contiene un percorso non valido: " + relative);
                // Sums the declared uncompressed lengths; checked turns an overflow into an
                // exception before the 2 GiB limit is compared.
                total = checked(total + item.Length);
                if (total > 2_147_483_648) throw new InvalidDataException("Il progetto di esempio supera il limite di dimensione.");
                string target = Path.GetFullPath(Path.Combine(staging, relative));
                // Second guard after normalisation: the resolved target must lie strictly inside
                // staging.
                if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Il percorso non appartiene alla copia del progetto.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                progress?.Report(new BrasaRixProjectWriteProgress("example-copying", "Preparazione della copia di lavoro", seen.Count, entry.Files.Count, 0));
                await using (var input = item.Open())
                {
                    // CreateNew throws if the file already exists, so no extracted file overwrites
                    // another.
                    await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    await input.CopyToAsync(output);
                }
                // The written file, not the archive stream, is hashed and compared with the
                // catalog value for that path.
                if (!string.Equals(await HashAsync(target), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Un file del progetto di esempio è danneggiato: " + relative);
            }
            // Every entry was unique and listed, so equal counts mean no listed file was missing
            // from the archive.
            if (seen.Count != entry.Files.Count) throw new InvalidDataException("Mancano file del progetto di esempio.");
            // Inspected before re-identification so the manifest can record the source project's
            // id and revision.
            var seed = await BrasaRixProjectStore.InspectAsync(staging);
            // The copy is named after the final folder name, e.g. "Sample 2", not the catalog
            // name.
            copy = await ReidentifyTreeAsync(staging, Path.GetFileName(destination));
            string manifestPath = Path.Combine(staging, "REFERENCE_PROJECT.json");
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new
            {
                schema = 1,
                referenceId = entry.Id,
                sourceProjectId = seed.ProjectId,
                sourceRevision = seed.Revision,
                sourceArchiveSha256 = entry.Sha256,
                copyProjectId = copy.ProjectId,
                created = DateTimeOffset.UtcNow
            }, new JsonSerializerOptions { WriteIndented = true }));
            // Moved only after re-identification and the manifest, so the destination appears
            // complete in one step.
            Directory.Move(staging, destination);
            return await BrasaRixProjectStore.InspectAsync(destination);
        }
        catch
        {
            // Removes the half-built tree on any failure, including hash, path and size checks,
            // then rethrows the original exception.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }
    }

    internal static async Task<BrasaRixProjectIdentity> CreateFromProjectAsync(string source, string workingDirectory)
    {
        var seed = await BrasaRixProjectStore.InspectAsync(source);
        string root = ProjectWorkingDirectory.Validate(workingDirectory);
        Directory.CreateDirectory(root);
        await using var reservation = new FileStream(Path.Combine(root, ".project-creation.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        // Trimming the separator first makes "…\Proj\" give "Proj" instead of an empty name.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
        string destination = Path.Combine(root, name);
        for (int index = 2; Path.Exists(destination); index++) destination = Path.Combine(root, $"{name} {index}");
        string staging = Path.Combine(root, ".reference-project-" + Guid.NewGuid().ToString("N"));
        try
        {
            await ProjectPackageService.CopyAsync(source, seed.ProjectId, seed.Revision, staging);
            var copy = await ReidentifyTreeAsync(staging, Path.GetFileName(destination));
            await File.WriteAllTextAsync(Path.Combine(staging, "REFERENCE_PROJECT.json"), JsonSerializer.Serialize(new
            {
                schema = 1, sourceProjectId = seed.ProjectId, packagedSourceProjectId = seed.ProjectId,
                sourceRevision = seed.Revision, copyProjectId = copy.ProjectId, created = DateTimeOffset.UtcNow
            }));
            Directory.Move(staging, destination);
            return await BrasaRixProjectStore.InspectAsync(destination);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }
    }

    /// <summary>
    /// The root gets a "reference-" id and the destination name; each case database gets a
    /// "reference-case-" id but keeps its own name; each module manifest gets a new id; then the
    /// analysis snapshot and matrix runs are checked against the new root identity.
    /// </summary>
    private static async Task<BrasaRixProjectIdentity> ReidentifyTreeAsync(string staging, string name)
    {
        await ReidentifyAsync(staging, "reference-" + Guid.NewGuid().ToString("N"), name);
        string cases = Path.Combine(staging, "cases");
        if (Directory.Exists(cases))
            foreach (string caseDatabase in Directory.EnumerateFiles(cases, "project.sqlite", SearchOption.AllDirectories))
            {
                string folder = Path.GetDirectoryName(caseDatabase)!;
                var caseIdentity = await BrasaRixProjectStore.InspectAsync(folder);
                await ReidentifyAsync(folder, "reference-case-" + Guid.NewGuid().ToString("N"), caseIdentity.Name);
            }
        string modules = Path.Combine(staging, "modules");
        if (Directory.Exists(modules))
            foreach (string manifestPath in Directory.EnumerateFiles(modules, "module.msmodule", SearchOption.AllDirectories))
            {
                // A manifest that is not a JSON object throws here, which the caller's cleanup
                // handles.
                var manifest = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(manifestPath))!.AsObject();
                manifest["id"] = Guid.NewGuid().ToString("N");
                await File.WriteAllTextAsync(manifestPath, manifest.ToJsonString());
            }
        var copy = await BrasaRixProjectStore.InspectAsync(staging);
        string analysisPath = Path.Combine(staging, "REFERENCE_ANALYSIS.json");
        if (File.Exists(analysisPath))
        {
            // 512 KiB cap, checked before the file is read into memory.
            const int AnalysisLimit = 512 * 1024;
            if (new FileInfo(analysisPath).Length > AnalysisLimit) throw new InvalidDataException("The reference analysis exceeds the bounded Results snapshot.");
            var analysis = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(analysisPath))!.AsObject();
            if (analysis["schema"]?.GetValue<string>() != "brasarix.reference-analysis/1") throw new InvalidDataException("Unsupported reference analysis format.");
            // Rebinding the self-contained artefact here gives the disposable copy one
            // consistent identity before the destination directory is exposed.
            analysis["projectId"] = copy.ProjectId;
            analysis["projectRevision"] = copy.Revision;
            await ResultsStore.CaptureAnalysisAsync(staging, System.Text.Json.JsonSerializer.SerializeToElement(analysis));
        }
        // ReidentifyAsync rewrites ms_matrix_runs to the new id, so any run still carrying another
        // id means the staged tree is inconsistent.
        if ((await MatrixStore.CatalogAsync(staging)).Runs.Any(run => run.ProjectId != copy.ProjectId)) throw new InvalidDataException("Le matrici non appartengono alla copia del progetto.");
        return copy;
    }

    /// <summary>
    /// Rewrites one project database and its sidecar manifests from the old project id to the given
    /// id and name.
    /// </summary>
    private static async Task ReidentifyAsync(string directory, string id, string name)
    {
        // Read before any change so the old id can be matched in tables and sidecar manifests.
        var original = await BrasaRixProjectStore.InspectAsync(directory);
        await using var db = BrasaRixProjectStore.OpenConnection(Path.Combine(directory, "project.sqlite"), Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite);
        await db.OpenAsync();
        // All updates share one transaction; an exception before CommitAsync leaves the database
        // unchanged when the transaction is disposed.
        using var transaction = db.BeginTransaction();
        async Task Execute(string sql, params (string, object)[] parameters)
        {
            await using var command = db.CreateCommand();
            command.Transaction = transaction; command.CommandText = sql;
            foreach (var (key, value) in parameters) command.Parameters.AddWithValue(key, value);
            await command.ExecuteNonQueryAsync();
        }
        await Execute("UPDATE project_state SET project_id=$id,name=$name WHERE singleton=1", ("$id", id), ("$name", name));
        var fields = new Dictionary<string, System.Text.Json.Nodes.JsonNode?>();
        await using (var load = db.CreateCommand())
        {
            load.Transaction = transaction;
            // Only these four fields are loaded and written back; other rows are untouched.
            load.CommandText = "SELECT name,json FROM project_fields WHERE name IN ('id','name','infos','manifest')";
            await using var reader = await load.ExecuteReaderAsync();
            while (await reader.ReadAsync()) fields[reader.GetString(0)] = System.Text.Json.Nodes.JsonNode.Parse(reader.GetString(1));
        }
        foreach (var pair in fields)
        {
            string? key = pair.Key; System.Text.Json.Nodes.JsonNode? value = pair.Value;
            System.Text.Json.Nodes.JsonNode? replacement = value;
            // "id" and "name" are replaced outright, "infos" gets its name property set, another
            // object only has an existing project_id replaced, and everything else is written back
            // as loaded, with a JSON null stored as "null".
            if (key == "id") replacement = System.Text.Json.Nodes.JsonValue.Create(id);
            else if (key == "name") replacement = System.Text.Json.Nodes.JsonValue.Create(name);
            else if (value is System.Text.Json.Nodes.JsonObject fieldObject)
            {
                if (key == "infos") fieldObject["name"] = name;
                else if (fieldObject.ContainsKey("project_id")) fieldObject["project_id"] = id;
            }
            await Execute("UPDATE project_fields SET json=$json WHERE name=$key", ("$json", replacement?.ToJsonString() ?? "null"), ("$key", key));
        }
        // Each table is updated only if sqlite_master lists it; the interpolated name comes from
        // this fixed array, and only rows holding the old id change.
        foreach (string table in new[] { "ms_matrix_runs", "ms_assignment_runs", "ms_result_snapshots", "ms_result_corridors", "ms_transit_design_versions", "ms_micro_subnetworks", "ms_within_day_subnetworks", "ms_simulation_presentation", "ms_simulation_subnetworks" })
        {
            await using var exists = db.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name";
            exists.Parameters.AddWithValue("$name", table);
            if (await exists.ExecuteScalarAsync() != null) await Execute($"UPDATE {table} SET project_id=$id WHERE project_id=$old", ("$id", id), ("$old", original.ProjectId));
        }
        await transaction.CommitAsync();
        await using var checkpoint = db.CreateCommand();
        // A TRUNCATE checkpoint copies write-ahead-log content into project.sqlite and empties the
        // log, so the committed changes live in the database file before the folder is moved.
        checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await checkpoint.ExecuteNonQueryAsync();
        // Sidecar manifests are rewritten only where projectId equals the old id; others are left
        // alone.
        foreach (string sidecarName in new[] { "results/transport-methods", "reports/automatic-assignment", "scenarios/calendar" })
        {
            string sidecar = Path.Combine(directory, sidecarName);
            if (!Directory.Exists(sidecar)) continue;
            foreach (string file in Directory.EnumerateFiles(sidecar, "manifest.json", SearchOption.AllDirectories))
            {
                var manifest = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsObject();
                if (manifest["projectId"]?.GetValue<string>() != original.ProjectId) continue;
                manifest["projectId"] = id;
                await File.WriteAllTextAsync(file, manifest.ToJsonString());
            }
        }
    }

    /// <summary>
    /// Returns lowercase hex; callers compare it ignoring case, so the catalog may use either case.
    /// </summary>
    private static async Task<string> HashAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
    }

    /// <summary>
    /// Files maps each archive entry path, with forward slashes, to its expected SHA-256 hex.
    /// </summary>
    internal sealed record Entry(int Version, string Id, string Name, string Archive, string Sha256, Dictionary<string, string>? Files);
}

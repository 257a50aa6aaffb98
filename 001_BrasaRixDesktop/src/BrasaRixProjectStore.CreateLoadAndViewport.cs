/*
 * Resolves, creates and reads BrasaRix project databases, where each project is a folder holding
 * one SQLite file. Creation builds the whole database in a uniquely named temporary file inside
 * one transaction, checks it with SQLite's integrity check, and only then moves it into place.
 * Loading rebuilds the model JSON by merging scalar rows from project_fields with collection rows
 * listed in collection_catalog, ordered by their stored ordinal. The rendering open and the
 * viewport query read less: collection counts, lookup tables and bounded per-viewport feature
 * batches. Every read opens its own read-only connection and reads the project state first, so
 * callers can compare revisions.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrasaRix.TransitOperations;
using MacrozoneAssignment_GPT;
using Microsoft.Extensions.Caching.Memory;
using TransportData;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    /// <summary>
    /// Registers the bundled native SQLite provider once, before any member of this class can open
    /// a connection.
    /// </summary>
    static BrasaRixProjectStore() => SQLitePCL.Batteries_V2.Init();

    /// <summary>
    /// Accepts either a folder that holds the database file or a path to the database file itself.
    /// The file name is compared case-insensitively.
    /// </summary>
    internal static bool IsNativeProjectPath(string path) =>
        Directory.Exists(path)
            ? File.Exists(Path.Combine(path, DatabaseFileName))
            : File.Exists(path) && Path.GetFileName(path).Equals(DatabaseFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a normalized folder path for either accepted form, so "C:\p\" and "C:\p" resolve to
    /// the same string.
    /// </summary>
    internal static string ResolveProjectDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        // A folder is returned without checking that it holds the database file; opening the
        // connection later is what fails then.
        if (Directory.Exists(full)) return Path.TrimEndingDirectorySeparator(full);
        if (File.Exists(full) && Path.GetFileName(full).Equals(DatabaseFileName, StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(full) ?? throw new InvalidOperationException("The SQLite project has no parent directory.");
        throw new FileNotFoundException("Select a project folder containing project.sqlite.", full);
    }

    /// <summary>
    /// Runs creation on the thread pool. The token also goes to Task.Run, so a token that is
    /// already cancelled keeps the work from starting at all.
    /// </summary>
    internal static Task<BrasaRixProjectSnapshot> CreateAsync(string projectDirectory, string projectId, string projectName, JsonElement model,
        IProgress<BrasaRixProjectWriteProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => CreateNewProjectAsync(projectDirectory, projectId, projectName, model, progress, cancellationToken), cancellationToken);

    /// <summary>Creation through a validated temporary database file, without phase reports.</summary>
    private static Task<BrasaRixProjectSnapshot> CreateThroughTemporaryFileAsync(string projectDirectory, string projectId, string projectName, JsonElement model,
        IProgress<BrasaRixProjectWriteProgress>? progress = null, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        var directory = Path.GetFullPath(projectDirectory);
        var databasePath = Path.Combine(directory, DatabaseFileName);
        // The folder must be missing or have no entries, and there must be no database, WAL or
        // shared-memory file, so an existing project is never overwritten.
        var isEmpty = (!Directory.Exists(directory) || !Directory.EnumerateFileSystemEntries(directory).Any())
            && !File.Exists(databasePath) && !File.Exists(databasePath + "-wal")
            && !File.Exists(databasePath + "-shm");
        if (!isEmpty) throw new InvalidOperationException("Select an empty directory for a new BrasaRix project.");
        var createdDirectory = false;
        // The GUID suffix makes the temporary name unique to each call. Keeping it beside the
        // final path lets the later move or replace stay on the same volume.
        var temporaryPath = databasePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // The flag is set even when an empty folder already existed, so the cleanup after a
            // failure can remove that folder too.
            Directory.CreateDirectory(directory); createdDirectory = true;
            using (var source = await OpenConnectionAsync(temporaryPath, SqliteOpenMode.ReadWriteCreate, cancellationToken))
            {
                using (var writeDelayCommand = source.CreateCommand())
                {
                    // busy_timeout waits up to 15000 ms for locks, and WAL journaling is switched
                    // on. Automatic checkpoints are turned off for the bulk write, so the explicit
                    // checkpoint after commit is what moves the data into the main file.
                    writeDelayCommand.CommandText = "PRAGMA busy_timeout=15000;PRAGMA wal_autocheckpoint=0;PRAGMA cache_size=0;PRAGMA journal_mode=WAL;";
                    await writeDelayCommand.ExecuteNonQueryAsync(cancellationToken);
                }
                // Schema, model rows, imported sidecars, spatial indexes, road capacities and
                // fields all share this one transaction. Nothing becomes durable until the commit.
                using var transaction = source.BeginTransaction();
                await SchemaV1.ApplyAsync(source, transaction, cancellationToken);
                // The project revision starts at "0". The same list goes to the sidecar importer
                // before WriteFieldsAsync stores it.
                var fields = new List<(string Key, string Value)> { ("project_id", projectId), ("name", projectName), ("revision", "0") };
                // WriteModelAsync returns the collections it wrote, and the sidecar importer needs
                // them next.
                var collections = await WriteModelAsync(source, transaction, projectId, model, cancellationToken);
                await LegacySidecarImporter.ImportAsync(source, transaction, VisualizationSidecars.Paths(directory), collections, unchecked((long)model.GetRawText().Length), fields, cancellationToken);
                progress?.Report(new(7, 7, Path.GetFileName(databasePath), "Creating SQLite spatial indexes…"));
                await SpatialIndexBuilder.RebuildAsync(source, transaction, cancellationToken);
                await RefreshAutomaticRoadCapacitiesAsync(source);
                await WriteFieldsAsync(source, fields, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                using var wal = source.CreateCommand();
                // ANALYZE records statistics for the query planner. The TRUNCATE checkpoint copies
                // the WAL into the main file and empties the WAL, so the single temporary file
                // holds all the data before it is checked and moved.
                wal.CommandText = "ANALYZE;PRAGMA wal_checkpoint(TRUNCATE);";
                await wal.ExecuteNonQueryAsync(cancellationToken);
                await source.CloseAsync();
            }
            using (var validation = await OpenConnectionAsync(temporaryPath, SqliteOpenMode.ReadOnly, cancellationToken))
            using (var command = validation.CreateCommand())
            {
                // quick_check returns the single row "ok" when it passes; otherwise the first row
                // is an error message. Anything but an exact "ok" therefore fails creation.
                command.CommandText = "PRAGMA quick_check;";
                if (!String.Equals(await command.ExecuteScalarAsync(cancellationToken) as String, "ok", StringComparison.Ordinal))
                    throw new InvalidDataException("SQLite project validation failed.");
            }
            // The WAL and shared-memory files carry the temporary name, so they would be left
            // behind once the main file is renamed.
            foreach (var suffix in new[] { "-wal", "-shm" }) TryDelete(temporaryPath + suffix);
            // If a database appeared at the target since the emptiness check, it is replaced and
            // the old copy is kept as a ".bak" file.
            if (File.Exists(databasePath)) File.Replace(temporaryPath, databasePath, databasePath + ".bak", true);
            else File.Move(temporaryPath, databasePath);
            progress?.Report(new(8, 8, Path.GetFileName(databasePath), $"Project {projectId} saved"));
            // The snapshot is read back from the final file, so the returned model reflects what
            // SQLite stored rather than the caller's input element.
            using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(cancellationToken);
            return await ReadSnapshotAsync(connection, projectDirectory, databasePath, cancellationToken);
        }
        catch
        {
            // Only the temporary names are deleted. A failure after the move, for example while
            // reading the snapshot, leaves the new database in place, and the folder then isn't
            // empty, so it stays too.
            foreach (var suffix in new[] { "", "-wal", "-shm" }) TryDelete(temporaryPath + suffix);
            DeleteCreatedEmptyDirectory(directory, createdDirectory);
            throw;
        }
    }, cancellationToken);

    /// <summary>
    /// Removes the folder only if this call created it and it still has no entries.
    /// Directory.Delete is non-recursive, so a folder with contents would throw.
    /// </summary>
    private static void DeleteCreatedEmptyDirectory(string path, bool created)
    {
        if (!created || !Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any()) return;
        Directory.Delete(path);
    }

    /// <summary>
    /// EnsureCurrentSchemaAsync runs against the path before the read-only connection is opened.
    /// </summary>
    internal static Task<BrasaRixProjectSnapshot> LoadAsync(string projectPath, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        return await ReadSnapshotAsync(connection, projectDirectory, databasePath, cancellationToken);
    }, cancellationToken);
    /// <summary>
    /// Rebuilds the full model. Scalar values come from project_fields as JSON text, and each
    /// catalog entry is expanded by reading its whole collection.
    /// </summary>
    private static async Task<BrasaRixProjectSnapshot> ReadSnapshotAsync(
        SqliteConnection connection, string projectDirectory, string databasePath, CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(connection, cancellationToken);
        var properties = new List<(int Ordinal, string Name, JsonNode Value)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ordinal, name, json FROM project_fields ORDER BY ordinal, name;";
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                properties.Add((reader.GetInt32(0), reader.GetString(1), JsonNode.Parse(reader.GetString(2))!));
        }
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ordinal, name, value_kind FROM collection_catalog ORDER BY ordinal, name;";
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var ordinal = reader.GetInt32(0);
                var name = reader.GetString(1);
                var expectedKind = reader.GetString(2);
                // An unknown collection name, or a stored kind that differs from the expected one,
                // aborts the whole load instead of silently dropping data.
                if (!ModelCollections.TryGetValue(name, out var kind) || kind != expectedKind)
                    throw new InvalidDataException($"Unsupported BrasaRix collection '{name}' ({expectedKind}).");
                properties.Add((ordinal, name, await ReadCollectionAsync(connection, name, expectedKind, cancellationToken)));
            }
        }
        var model = new JsonObject();
        // Orders by ordinal, then by ordinal string comparison. For example, field (0, "name") and
        // collection (0, "links") place "links" first. If a field and a collection share a name,
        // the later one in this order overwrites the earlier.
        foreach (var item in properties.OrderBy(item => item.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal))
            model[item.Name] = item.Value;
        // The JsonObject is serialized and parsed again to get a JsonElement. Clone lets the
        // element outlive the document, which is disposed here.
        using var modelDocument = JsonDocument.Parse(model.ToJsonString());
        return new BrasaRixProjectSnapshot(projectDirectory, databasePath, state.ProjectId, state.Name, state.Revision, modelDocument.RootElement.Clone());
    }

    internal static Task<BrasaRixProjectIdentity> InspectAsync(
        string projectPath, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        // The disposable returned by Suspend is held for the whole method and disposed on exit,
        // including when an exception is thrown.
        using var databaseAccess = StaticAssignmentSessionStorage.Suspend();
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        var state = await ReadStateAsync(connection, cancellationToken);
        // Only state and the physical format version are read, never model rows, so inspection
        // stays cheap even for large projects.
        var physicalFormat = await ReadPhysicalVersionAsync(connection, cancellationToken);
        return new BrasaRixProjectIdentity(
            projectDirectory, databasePath, state.ProjectId, state.Name, state.Revision, physicalFormat);
    }, cancellationToken);

    /// <summary>
    /// Opens the project with a reduced model for the renderer. Features are fetched later per
    /// viewport, and the counts, spatial collection names and extent returned here describe what
    /// can be requested.
    /// </summary>
    internal static Task<BrasaRixRenderingSnapshot> OpenForRenderingAsync(
        string projectPath, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        var projectDirectory = ResolveProjectDirectory(projectPath);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        var state = await ReadStateAsync(connection, cancellationToken);
        var properties = new List<(int Ordinal, string Name, JsonNode Value)>();
        using (var command = connection.CreateCommand())
        {
            // OSM-derived selection polygons can be large; keep them out of the open response.
            command.CommandText =
                "SELECT ordinal, name, json FROM project_fields\r\n" +
                "WHERE name NOT IN ('osm_demand_features','osm_demand_cells','osm_demand_coarse_zones','osm_demand_disaggregated_zones')\r\n" +
                "ORDER BY ordinal, name;";
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                properties.Add((reader.GetInt32(0), reader.GetString(1), JsonNode.Parse(reader.GetString(2))!));
        }
        // The catalog is read fully before any collection queries run, so the reader is closed
        // before the same connection issues further commands.
        var catalog = new List<(int Ordinal, string Name, string Kind)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ordinal, name, value_kind FROM collection_catalog ORDER BY ordinal, name;";
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                catalog.Add((reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        }
        var collectionCounts = new Dictionary<string, long>(StringComparer.Ordinal);
        var spatialCollections = new List<string>();
        foreach (var item in catalog)
        {
            if (!ModelCollections.TryGetValue(item.Name, out var expectedKind) || expectedKind != item.Kind)
                throw new InvalidDataException($"Unsupported BrasaRix collection '{item.Name}' ({item.Kind}).");
            // The count is read for every catalog collection, including ones that stay empty in
            // the model.
            collectionCounts[item.Name] = await ReadCollectionCountAsync(connection, item.Name, cancellationToken);
            // Rendering needs lookup tables at bootstrap; other collections start empty.
            var value = RenderingMetadataCollections.Contains(item.Name)
                ? await ReadCollectionAsync(connection, item.Name, item.Kind, cancellationToken)
                : item.Kind == "array" ? (JsonNode)new JsonArray() : new JsonObject();
            properties.Add((item.Ordinal, item.Name, value));
            // Only array collections are tested for spatial entities, and only those with some are
            // listed for viewport loading.
            if (item.Kind == "array" && await HasSpatialEntitiesAsync(connection, item.Name, cancellationToken))
                spatialCollections.Add(item.Name);
        }
        var model = new JsonObject();
        foreach (var item in properties.OrderBy(item => item.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal))
            model[item.Name] = item.Value;
        var modelElement = CreateRenderingBootstrapModel(model);
        var extent = await ReadSpatialExtentAsync(connection, cancellationToken);
        var progressive = new BrasaRixRenderingProjection(collectionCounts, spatialCollections, extent, 100000);
        return new BrasaRixRenderingSnapshot(projectDirectory, databasePath, state.ProjectId, state.Name, state.Revision, modelElement, progressive);
    }, cancellationToken);

    /// <summary>
    /// Adds a default manifest and model_definition_version only when they are missing. A manifest
    /// that is already stored is left unchanged.
    /// </summary>
    private static JsonElement CreateRenderingBootstrapModel(JsonObject model)
    {
        if (!model.ContainsKey("manifest"))
            model["manifest"] = new JsonObject
            {
                ["format"] = TransportModelPackageFormat,
                ["version"] = 1,
                ["model_definition_version"] = TransportModelDefinitionVersion,
                ["osm_observation_storage"] = TransportModelOsmObservationStorage
            };
        if (!model.ContainsKey("model_definition_version"))
            model["model_definition_version"] = TransportModelDefinitionVersion;
        using var document = JsonDocument.Parse(model.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Buffers the whole streamed response in memory and parses it back into a typed result. The
    /// collections element is cloned because the document is disposed on return.
    /// </summary>
    internal static Task<BrasaRixViewportResult> QueryViewportAsync(
        string projectPath, BrasaRixViewportQuery query, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        using var buffer = new MemoryStream();
        await WriteViewportResponseAsync(projectPath, query, buffer, cancellationToken: cancellationToken);
        buffer.Position = 0;
        using var document = await JsonDocument.ParseAsync(buffer, cancellationToken: cancellationToken);
        var root = document.RootElement;
        return new BrasaRixViewportResult(
            root.GetProperty("revision").GetInt64(),
            root.GetProperty("collections").Clone(),
            root.GetProperty("truncatedCollections").EnumerateArray().Select(item => item.GetString()!).ToArray(),
            root.GetProperty("featureCount").GetInt32());
    }, cancellationToken);

    internal static Task WriteViewportResponseAsync(
        string projectPath, BrasaRixViewportQuery query, Stream output,
        long? expectedRevision = null, CancellationToken cancellationToken = default) => Task.Run(async () =>
    {
        // The query is validated and the output checked for null before the database is touched.
        ValidateViewportQuery(query);
        ArgumentNullException.ThrowIfNull(output);
        var databasePath = Path.Combine(ResolveProjectDirectory(projectPath), DatabaseFileName);
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        var state = await ReadStateAsync(connection, cancellationToken);
        // When a revision is expected and the project has moved on, nothing is written, so a
        // client cannot mix features from two revisions.
        if (expectedRevision is { } revision && revision != state.Revision)
            throw new InvalidOperationException($"The project changed from revision {revision} to {state.Revision}. Reload it before rendering.");
        // Keeps only known array collections and removes duplicates, keeping the first
        // occurrence's order. Unknown names are dropped silently.
        var requestedCollections = query.Collections
            .Where(name => ModelCollections.TryGetValue(name, out var kind) && kind == "array")
            .Distinct(StringComparer.Ordinal).ToArray();
        var truncated = new List<string>();
        var remaining = query.MaximumFeatures;
        var writer = new Utf8JsonWriter(output);
        writer.WriteStartObject();
        writer.WriteBoolean("ok", true);
        writer.WriteNumber("revision", state.Revision);
        writer.WritePropertyName("collections");
        writer.WriteStartObject();
        for (var index = 0; index < requestedCollections.Length; index++)
        {
            var collection = requestedCollections[index];
            // The remaining budget is split evenly over the collections not yet written, so budget
            // a collection leaves unused rolls forward. Example: 10 features over 3 collections
            // gives a share of 3. If only 1 comes back, 9 remain and the next share is 9/2 = 4.
            var share = remaining / (requestedCollections.Length - index);
            var count = 0;
            writer.WritePropertyName(collection);
            writer.WriteStartArray();
            // A share of 0 writes an empty array without querying, and that collection is not
            // listed as truncated.
            if (share > 0)
            {
                // Asking for one row more than the share means the arrival of that extra row
                // proves more features exist, without a separate COUNT query.
                using var statement = CreateViewportCommand(connection, collection, query, share + 1);
                using var reader = await statement.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    if (count == share) { truncated.Add(collection); break; }
                    // Each row's text is copied unchecked into the output, so stored rows must
                    // already be valid JSON.
                    writer.WriteRawValue(reader.GetString(0), skipInputValidation: true);
                    // Flushing every 256 features keeps the writer's buffer small for large
                    // batches.
                    if (++count % 256 == 0) await writer.FlushAsync(cancellationToken);
                }
            }
            writer.WriteEndArray();
            remaining -= count;
        }
        writer.WriteEndObject();
        writer.WritePropertyName("truncatedCollections");
        writer.WriteStartArray();
        foreach (var name in truncated) writer.WriteStringValue(name);
        writer.WriteEndArray();
        // The features written equal the original budget minus what is left.
        writer.WriteNumber("featureCount", query.MaximumFeatures - remaining);
        writer.WriteEndObject();
        await writer.FlushAsync(cancellationToken);
        // Pointing the writer at Stream.Null before disposing keeps disposal from touching the
        // caller's stream.
        writer.Reset(Stream.Null);
        writer.Dispose();
    }, cancellationToken);

    /// <summary>
    /// Counts links per link-type value for the given revision. Null types are skipped, and values
    /// are cast to text so they become dictionary keys.
    /// </summary>
    internal static Task<IReadOnlyDictionary<string, long>> ReadLinkTypeCountsAsync(string projectPath, long expectedRevision) => Task.Run(async () =>
    {
        var databasePath = Path.Combine(ResolveProjectDirectory(projectPath), DatabaseFileName);
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync();
        var state = await ReadStateAsync(connection, CancellationToken.None);
        if (state.Revision != expectedRevision)
            throw new InvalidOperationException("The project changed. Reload it before reading layer counts.");
        using var statement = connection.CreateCommand();
        // A CommandTimeout of 0 removes the time limit, because grouping every link can be slow on
        // large networks.
        statement.CommandTimeout = 0;
        statement.CommandText = """
            SELECT CAST(json_extract(json, '$.properties.ltyp') AS TEXT), COUNT(*)
            FROM links
            GROUP BY CAST(json_extract(json, '$.properties.ltyp') AS TEXT);
            """;
        // When IsStructured reports true for the connection, the ltyp column is grouped directly
        // instead of extracting the value from each row's JSON.
        if (IsStructured(connection)) statement.CommandText = "SELECT CAST(ltyp AS TEXT), COUNT(*) FROM links GROUP BY ltyp;";
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        using var reader = await statement.ExecuteReaderAsync();
        while (await reader.ReadAsync()) if (!reader.IsDBNull(0)) counts[reader.GetString(0)] = reader.GetInt64(1);
        return (IReadOnlyDictionary<string, long>)counts;
    });
}

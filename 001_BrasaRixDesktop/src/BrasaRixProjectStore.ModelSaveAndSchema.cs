/*
 * Saves a project model, a JSON object, into a SQLite project file and keeps that file's schema
 * current. A new project is built in a temporary database and moved into place. An existing one is
 * backed up into the temporary file, rewritten there, then swapped in through
 * BrasaRixPendingReplacement's Prepare, Stage and Complete calls. ReplaceModelAsync clears and
 * refills every collection table and project field, rebuilds statistics and indexes, and advances
 * the revision unless the save changes only presentation. The schema helpers create version 3
 * files, read versions 2 and 3, and upgrade version 1 to 2 before any save touches the data.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImplicitAssignment;
using Microsoft.Data.Sqlite;
using TransportData;
using StaticMultimodal;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{

    /// <summary>
    /// Returns the snapshot read back after the save, or SavedSnapshotAsync's result when
    /// reloadModel is false. expectedRevision gives optimistic concurrency: a mismatch with the
    /// stored revision throws before anything is written. All work runs on a thread-pool task, and
    /// the token is passed to Task.Run and to each step up to staging.
    /// </summary>
    internal static Task<BrasaRixProjectSnapshot> SaveModelAsync(
        string projectPath,
        JsonElement model,
        long? expectedRevision = null,
        IProgress<BrasaRixProjectWriteProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool deferSearchIndexes = false,
        bool reloadModel = true,
        bool deferMutableIndexes = false,
        bool createRecovery = false)
    {
        // Deferring the mutable indexes also defers the search indexes, so either flag alone takes
        // the deferred path below.
        deferSearchIndexes |= deferMutableIndexes;
        return Task.Run(async () =>
        {
            if (model.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("The project model must be a JSON object.");

            var projectDirectory = new DirectoryInfo(projectPath);
            var databasePath = Path.Combine(projectDirectory.FullName, DatabaseFileName);
            var fresh = !File.Exists(databasePath);
            // A recovery copy is made only for an existing file; a fresh save has nothing to
            // recover.
            if (createRecovery && !fresh) await CreateRecoveryCopyAsync(databasePath, cancellationToken);
            string projectId;
            string projectName;

            if (fresh)
            {
                // A fresh project takes a new id, and its name comes from the model's "name" text,
                // or else the folder name when that is blank.
                projectId = Guid.NewGuid().ToString("N");
                projectName = TextValue(model, "name");

                if (string.IsNullOrWhiteSpace(projectName))
                    projectName = projectDirectory.Name;
            }
            else
            {
                // The schema is upgraded before the state is read, so ReadStateAsync never meets a
                // version 1 file here.
                await EnsureCurrentSchemaAsync(databasePath, cancellationToken);
                using var currentConnection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
                await currentConnection.OpenAsync(cancellationToken);
                var current = await ReadStateAsync(currentConnection, cancellationToken);
                // This first revision check fails fast, before any copy is made; ReplaceModelAsync
                // repeats it on the copied database.
                if (expectedRevision.HasValue && expectedRevision.Value != current.Revision)
                    throw new InvalidOperationException($"The project changed from revision {expectedRevision.Value} to {current.Revision}. Reload it before saving.");

                projectId = current.ProjectId;
                // An existing project keeps its id; a "name" property must be a string and
                // replaces the stored name, and without one the stored name stays.
                projectName = model.TryGetProperty("name", out var nameElement) ? RequireString(nameElement, "name") : current.Name;
            }

            // The entity total is counted up front so every progress report can give a
            // denominator. The same kind rules as ReplaceModelAsync apply, so the final report
            // shows processed equal to total.
            var totalEntities = CountModelEntities(model);
            var (temporaryPath, backupPath) = BrasaRixPendingReplacement.Prepare(databasePath);
            // This stays true until the temporary file has been moved or staged. The finally block
            // then knows whether the temporary file's sidecars are still ours to remove.
            var cleanupPrivateTemporary = true;

            // Reports progress with the phase and message, filling in the model's entity total
            // when the caller gives none.
            void Report(string phase, string message, long? processed = null, long? total = null)
            {
                progress?.Report(new BrasaRixProjectWriteProgress(
                    phase,
                    message,
                    processed,
                    total ?? totalEntities));
            }

            try
            {
                if (fresh)
                {
                    Report("database", "Creating a new SQLite project");
                    using var connection = OpenConnection(
                        temporaryPath,
                        SqliteOpenMode.ReadWriteCreate);
                    await connection.OpenAsync(cancellationToken);
                    await InitializeSchemaAsync(
                        connection,
                        projectId,
                        projectName,
                        cancellationToken);
                    // A fresh database has no rows to compare, so ReplaceModelAsync is told
                    // fresh=true and given no expected revision.
                    await ReplaceModelAsync(
                        connection,
                        null,
                        model,
                        null,
                        deferSearchIndexes,
                        true,
                        totalEntities,
                        Report,
                        cancellationToken);
                    connection.Close();
                    // overwrite is false, so if a project file appeared at the target while this
                    // one was being built, the move throws and the finally block deletes the
                    // temporary file.
                    File.Move(temporaryPath, databasePath, overwrite: false);
                    cleanupPrivateTemporary = false;
                }
                else
                {
                    // The source is opened read-only with a shared cache, so the backup reads the
                    // live file without writing to it.
                    using (var sourceBackup = new SqliteConnection(
                               new SqliteConnectionStringBuilder
                               {
                                   DataSource = SqliteFilePath(databasePath),
                                   Mode = SqliteOpenMode.ReadOnly,
                                   Cache = SqliteCacheMode.Shared
                               }.ToString()))
                    using (var temporaryConnection = OpenConnection(
                               temporaryPath,
                               SqliteOpenMode.ReadWriteCreate))
                    {
                        await sourceBackup.OpenAsync(cancellationToken);
                        await temporaryConnection.OpenAsync(cancellationToken);
                        Report("copying", "Copying the database before changing pages");
                        // The online backup copies the whole current database into the temporary
                        // file, and all changes are then made on that copy.
                        sourceBackup.BackupDatabase(temporaryConnection);
                        await ExecuteNonQueryAsync(
                            sourceBackup,
                            "SELECT 1;",
                            cancellationToken);

                        Report("writing", "Replacing collections in the copied database");
                        // The copy is rewritten with the caller's expected revision, so the
                        // revision is checked again against the copied state.
                        await ReplaceModelAsync(
                            temporaryConnection,
                            null,
                            model,
                            expectedRevision,
                            deferSearchIndexes,
                            false,
                            totalEntities,
                            Report,
                            cancellationToken);
                    }

                    // Pools are cleared after both connections are disposed, so no pooled handle
                    // keeps the temporary or live file open while staging swaps them.
                    SqliteConnection.ClearAllPools();
                    BrasaRixPendingReplacement.Stage(temporaryPath, backupPath, databasePath);
                    cleanupPrivateTemporary = false;
                }

                // With deferred indexes, ReplaceModelAsync built only the navigation indexes, and
                // they are built again here on the live file after staging.
                if (deferSearchIndexes)
                {
                    Report("indexing", "Preparing the initial visualization");
                    using var indexConnection = OpenConnection(
                        databasePath,
                        SqliteOpenMode.ReadWrite);
                    await indexConnection.OpenAsync(cancellationToken);
                    await BuildStructuredNavigationIndexesAsync(
                        indexConnection,
                        null,
                        cancellationToken);
                }

                // savedCollections is non-null exactly when reloadModel is true, and it holds a
                // deep clone of the local workspace node under the original workspace collection
                // name. Below it only selects which result is returned.
                var savedCollections = reloadModel ? new Dictionary<string, JsonNode?> { [ProjectStateStore.OriginalWorkspaceCollectionName] = ((await ProjectStateStore.ReadLocalNodeAsync(projectDirectory.FullName, CancellationToken.None)) ?? new JsonObject()).DeepClone() } : null;
                BrasaRixProjectSnapshot? reloaded = null;
                if (reloadModel)
                {
                    // The read-back uses CancellationToken.None, so once the replacement is staged
                    // a cancellation cannot stop the snapshot from being built.
                    using var readConnection = OpenConnection(databasePath, SqliteOpenMode.ReadOnly);
                    await readConnection.OpenAsync(CancellationToken.None);
                    // The snapshot carries the saved model as LoadAsync reads it: project fields and
                    // collections in their stored order.
                    reloaded = await ReadSnapshotAsync(readConnection, projectDirectory.FullName, databasePath, CancellationToken.None);
                }

                // Completion comes after the read-back, and pools are cleared again so no
                // connection left open here keeps the file held.
                BrasaRixPendingReplacement.Complete(databasePath, backupPath);
                SqliteConnection.ClearAllPools();

                progress?.Report(new BrasaRixProjectWriteProgress(
                    "complete",
                    "Project saved",
                    totalEntities,
                    totalEntities));

                // When reloadModel is false, no snapshot was read, so SavedSnapshotAsync builds
                // the result instead.
                if (savedCollections is null)
                    return await SavedSnapshotAsync(projectDirectory.FullName, databasePath, null);
                return reloaded!;
            }
            finally
            {
                // The sidecars are removed only while the temporary file was never handed to
                // File.Move or Stage.
                if (cleanupPrivateTemporary)
                    BrasaRixPendingReplacement.RemoveSidecars(temporaryPath);
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                    // Delete failure must not mask the committed replacement or save error.
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Rewrites every collection and project field on the given connection, and the caller must
    /// pass fresh=true only for a database with no data rows. The revision rises by one, except for
    /// a presentation-only save, where it stays and the journal entry is named differently. Every
    /// stored collection table is emptied, including those the model omits, so a collection missing
    /// from the model ends up empty.
    /// </summary>
    private static async Task ReplaceModelAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        JsonElement model,
        long? expectedRevision,
        bool deferSearchIndexes,
        bool fresh,
        long totalEntities,
        Action<string, string, long?, long?> report,
        CancellationToken cancellationToken)
    {
        var writtenEntities = 0L;
        var state = await ReadStateAsync(connection, cancellationToken, transaction);
        if (expectedRevision.HasValue && expectedRevision.Value != state.Revision)
            throw new InvalidOperationException($"The project changed from revision {expectedRevision.Value} to {state.Revision}. Reload it before saving.");

        var existingIds = new Dictionary<string, ExistingEntityIds>(StringComparer.Ordinal);
        // Layer history is read before the tables are cleared, so ProjectLayerHistory.Record can
        // compare against the previous layers. A fresh database starts from an empty object.
        var previousLayers = fresh
            ? new JsonObject()
            : ProjectLayerHistory.ReadLayers(connection, transaction);
        // For a fresh database, only an empty model counts as presentation-only, so the revision
        // stays at 0; any property at all makes it 1.
        var presentationOnly = fresh && !model.EnumerateObject().Any();
        if (!fresh)
        {
            // The existing rows of each collection are loaded first, both for the presentation
            // check and for WriteCollectionAsync.
            foreach (var collection in ModelCollections.Keys)
                existingIds[collection] = await ReadExistingEntityIdsAsync(
                    connection,
                    transaction,
                    collection,
                    cancellationToken);
            // This check must run before the deletes below, because it compares the incoming
            // entities with the stored rows.
            presentationOnly = await IsPresentationOnlySaveAsync(
                connection,
                transaction,
                model,
                existingIds,
                cancellationToken);
            report("clearing", "Preparing the new database revision", null, null);
            // Derived structured indexes are dropped before the tables are cleared, and the steps
            // after writing rebuild them.
            if (IsStructured(connection))
                await DropStructuredDerivedIndexesAsync(
                    connection,
                    transaction,
                    cancellationToken);
            // The spatial and statistics tables are emptied along with the collections, because
            // they describe the rows about to be replaced; RebuildCollectionStatisticsAsync
            // refills statistics later.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                "DELETE FROM spatial_index; DELETE FROM spatial_entities; DELETE FROM collection_statistics;",
                cancellationToken);
            foreach (var collection in ModelCollections.Keys)
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    "DELETE FROM " + QuoteIdentifier(collection) + ";",
                    cancellationToken);
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                "DELETE FROM collection_catalog; DELETE FROM project_fields;",
                cancellationToken);
        }

        // One empty lookup serves every collection in a fresh save, since there are no stored rows
        // to match.
        var noExistingRows = new ExistingEntityIds(
            new Dictionary<string, ExistingEntity>(StringComparer.Ordinal),
            new Dictionary<int, ExistingEntity>());
        // The ordinal is shared by collections and project fields, so the model's property order
        // is kept across both tables. For {"name":"A","x":[...],"meta":1}, with x a known array
        // collection, name gets 0, x's catalog entry 1 and meta 2.
        var ordinal = 0;
        foreach (var property in model.EnumerateObject())
        {
            // A property is written as a collection only when its name is a known collection and
            // its JSON kind matches the declared kind. A known name with the wrong kind, such as
            // an object where an array is declared, is stored as a plain project field instead.
            if (ModelCollections.TryGetValue(
                    property.Name,
                    out var valueKind) &&
                ((valueKind == "array" &&
                  property.Value.ValueKind == JsonValueKind.Array) ||
                 (valueKind == "object" &&
                  property.Value.ValueKind == JsonValueKind.Object)))
            {
                // collectionStart turns each in-collection position into an overall count; after
                // 100 earlier entities, the 5th item reports 105.
                var collectionStart = writtenEntities;
                var written = await WriteCollectionAsync(
                    connection,
                    transaction,
                    property.Name,
                    valueKind,
                    ordinal,
                    property.Value,
                    fresh ? noExistingRows : existingIds[property.Name],
                    position => report(
                        "writing",
                        $"Writing {property.Name}",
                        collectionStart + position,
                        totalEntities),
                    cancellationToken);
                writtenEntities += written;
                report(
                    "writing",
                    $"Wrote {property.Name}",
                    writtenEntities,
                    totalEntities);
            }
            else
            {
                await InsertProjectFieldAsync(
                    connection,
                    transaction,
                    property.Name,
                    ordinal,
                    property.Value,
                    cancellationToken);
            }

            ordinal++;
        }

        report("statistics", "Rebuilding spatial and collection statistics", null, null);
        await RebuildCollectionStatisticsAsync(
            connection,
            transaction,
            cancellationToken,
            null);
        // Deferred saves build only the navigation indexes needed to open the project; full saves
        // build all structured indexes here.
        if (IsStructured(connection))
        {
            report(
                "indexing",
                deferSearchIndexes
                    ? "Building the indexes required to open the project"
                    : "Building searchable catalog indexes",
                null,
                null);
            if (deferSearchIndexes)
                await BuildStructuredNavigationIndexesAsync(
                    connection,
                    transaction,
                    cancellationToken);
            else
                await BuildStructuredIndexesAsync(connection, transaction, cancellationToken);
        }

        // Example: at stored revision 7, a presentation-only save writes revision 7 and journals
        // "save_model_presentation"; any other save writes 8 and journals
        // "replace_model_projection".
        var nextRevision = presentationOnly ? state.Revision : state.Revision + 1;
        ProjectLayerHistory.Record(
            connection,
            transaction,
            previousLayers,
            nextRevision);
        using (var revisionCommand = connection.CreateCommand())
        {
            revisionCommand.Transaction = transaction;
            revisionCommand.CommandText = "UPDATE project_state SET revision = $revision, updated_utc = $updated WHERE singleton = 1;";
            revisionCommand.Parameters.AddWithValue("$revision", nextRevision);
            revisionCommand.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await revisionCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        using (var journalCommand = connection.CreateCommand())
        {
            journalCommand.Transaction = transaction;
            journalCommand.CommandText = "INSERT INTO change_journal(revision, operation, created_utc) VALUES ($revision, $operation, $created);";
            journalCommand.Parameters.AddWithValue("$revision", nextRevision);
            journalCommand.Parameters.AddWithValue("$operation", presentationOnly
                ? "save_model_presentation"
                : "replace_model_projection");
            journalCommand.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await journalCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns true only when every incoming entity of every known collection matches a stored row
    /// with the same internal id under BrasaRixPresentationOnlySave.Matches, and each collection
    /// has exactly as many stored rows as distinct ids seen. Example: three stored rows and two
    /// matching incoming items give 3 against 2, so false. A new id or a changed entity returns
    /// false at once.
    /// </summary>
    private static async Task<bool> IsPresentationOnlySaveAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        JsonElement model,
        Dictionary<string, ExistingEntityIds> existing,
        CancellationToken cancellationToken)
    {
        // The seen sets hold distinct ids per collection, so an id repeated in the input counts
        // once in the final comparison.
        var seen = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var property in model.EnumerateObject())
        {
            // Unknown property names are project fields and play no part in the comparison.
            if (!ModelCollections.TryGetValue(property.Name, out var collectionKind))
                continue;

            if (collectionKind == "array")
            {
                // A collection whose JSON kind does not match is skipped here, so its stored rows
                // stay unseen and the count check below returns false.
                if (property.Value.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var item in property.Value.EnumerateArray())
                {
                    var reader = item;
                    // Array items carry their own identity, which is read from the element the
                    // same way WriteCollectionAsync reads it when writing.
                    var identity = BrasaRixProjectElementIdentity.Read(
                        ref reader,
                        item.GetRawText(),
                        property.Name);
                    if (!existing[property.Name].ByInternalId.TryGetValue(
                            identity.InternalId,
                            out var row)
                        || !BrasaRixPresentationOnlySave.Matches(
                            item.GetRawText(),
                            row.Json,
                            property.Name))
                        return false;
                    seen.GetOrAdd(property.Name, _ => []).Add(identity.InternalId);
                }
                continue;
            }

            if (collectionKind != "object"
                || property.Value.ValueKind != JsonValueKind.Object)
                continue;
            // Object entries are keyed by property name, which matches the internal id
            // WriteCollectionAsync stores for them.
            foreach (var entry in property.Value.EnumerateObject())
            {
                if (!existing[property.Name].ByInternalId.TryGetValue(
                        entry.Name,
                        out var row)
                    || !BrasaRixPresentationOnlySave.Matches(
                        entry.Value.GetRawText(),
                        row.Json,
                        property.Name))
                    return false;
                seen.GetOrAdd(property.Name, _ => []).Add(entry.Name);
            }
        }

        // The count check catches deletions: stored rows that no incoming entity mentioned make
        // the counts differ.
        foreach (var (collection, rows) in existing)
            if (rows.ByInternalId.Count != (seen.GetValueOrDefault(collection)?.Count ?? 0))
                return false;
        return true;
    }

    /// <summary>
    /// Compares a stored JSON text with an incoming element, first by exact raw text and then
    /// structurally. When ignoreVisibility is set and both sides are objects, a top-level "visible"
    /// property is dropped from each before the deep comparison.
    /// </summary>
    private static bool PresentationValueEqual(
        string stored,
        JsonElement incoming,
        bool ignoreVisibility = false)
    {
        if (stored == incoming.GetRawText())
            return true;
        if (ignoreVisibility)
        {
            var storedNode = JsonNode.Parse(stored);
            var incomingNode = JsonNode.Parse(incoming.GetRawText());
            if (storedNode is JsonObject storedObject)
                storedObject.Remove("visible");
            if (incomingNode is JsonObject incomingObject)
                incomingObject.Remove("visible");
            return JsonNode.DeepEquals(storedNode, incomingNode);
        }
        using var document = JsonDocument.Parse(stored);
        return JsonElement.DeepEquals(document.RootElement, incoming);
    }

    /// <summary>
    /// When a static assignment session is current and the path resolves to that session's project
    /// database, compared without case, the session supplies the connection. Any other path gets a
    /// fresh, unpooled, private-cache connection with foreign keys on. In both cases the row codec
    /// is registered before the caller opens it.
    /// </summary>
    internal static SqliteConnection OpenConnection(string databasePath, SqliteOpenMode mode)
    {
        var session = StaticAssignmentSessionStorage.Current;
        SqliteConnection connection;
        if (session is null ||
            !Path.GetFullPath(databasePath).Equals(
                Path.Combine(session.Project, DatabaseFileName),
                StringComparison.OrdinalIgnoreCase))
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = SqliteFilePath(databasePath),
                Mode = mode,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                ForeignKeys = true
            }.ToString());
        }
        else
            connection = session.Connect();
        BrasaRixRowCodec.Register(connection);
        return connection;
    }

    /// <summary>
    /// Windows paths of 248 characters or more get the extended-length prefix; other platforms,
    /// shorter paths and already-prefixed paths pass unchanged. A long "C:\a\..." path becomes
    /// "\\?\C:\a\...", and a UNC path "\\host\share\..." becomes "\\?\UNC\host\share\...", with the
    /// leading two backslashes dropped.
    /// </summary>
    internal static string SqliteFilePath(string path)
    {
        if (!OperatingSystem.IsWindows() || path.Length < 248
            || path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path;
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\" + fullPath;
        return @"\\?\UNC\" + fullPath[2..];
    }

    private static async Task InitializeSchemaAsync(
        SqliteConnection connection,
        string projectId,
        string projectName,
        CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(
            connection,
            "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA foreign_keys = ON;",
            cancellationToken);
        using var transaction = connection.BeginTransaction();
        await WriteNewSchemaAsync(
            connection,
            transaction,
            projectId,
            projectName,
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Creates the version 3 schema inside the caller's transaction. It adds the project tables,
    /// the rtree spatial index and one STRICT table per known collection, then inserts the single
    /// project_state row at revision 0. user_version and schema_version are both set to 3, and
    /// these two places must stay in step.
    /// </summary>
    private static async Task WriteNewSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string projectId,
        string projectName,
        CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(
            connection,
            transaction,
            $"PRAGMA user_version = {3};",
            cancellationToken);
        await ExecuteNonQueryAsync(connection, transaction, """
            CREATE TABLE project_state (
              singleton INTEGER NOT NULL PRIMARY KEY CHECK (singleton = 1),
              schema_version INTEGER NOT NULL,
              project_id TEXT NOT NULL,
              name TEXT NOT NULL,
              revision INTEGER NOT NULL,
              created_utc TEXT NOT NULL,
              updated_utc TEXT NOT NULL
            );
            CREATE TABLE project_fields (
              name TEXT NOT NULL PRIMARY KEY,
              ordinal INTEGER NOT NULL,
              json TEXT NOT NULL
            );
            CREATE TABLE collection_catalog (
              name TEXT NOT NULL PRIMARY KEY,
              ordinal INTEGER NOT NULL,
              value_kind TEXT NOT NULL CHECK (value_kind IN ('array', 'object'))
            );
            CREATE TABLE change_journal (
              sequence INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
              revision INTEGER NOT NULL,
              operation TEXT NOT NULL,
              created_utc TEXT NOT NULL
            );
            CREATE TABLE spatial_entities (
              spatial_id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
              collection_name TEXT NOT NULL,
              internal_id TEXT NOT NULL,
              UNIQUE(collection_name, internal_id)
            );
            CREATE INDEX ix_spatial_entities_collection
              ON spatial_entities(collection_name, spatial_id);
            CREATE VIRTUAL TABLE spatial_index USING rtree(
              spatial_id,
              min_x,
              max_x,
              min_y,
              max_y
            );
            CREATE TABLE collection_statistics (
              collection_name TEXT NOT NULL PRIMARY KEY,
              entity_count INTEGER NOT NULL,
              spatial_entity_count INTEGER NOT NULL,
              min_x REAL,
              min_y REAL,
              max_x REAL,
              max_y REAL
            );
            """, cancellationToken);

        // Each collection table requires unique ordinals. Its element_id index is partial, so any
        // number of rows may have a null element id, but non-null ones must be unique.
        foreach (var collection in ModelCollections.Keys)
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $$"""
                CREATE TABLE {{QuoteIdentifier(collection)}} (
                  internal_id TEXT NOT NULL PRIMARY KEY,
                  element_id TEXT,
                  ordinal INTEGER NOT NULL,
                  json TEXT NOT NULL,
                  entity_revision INTEGER NOT NULL DEFAULT 1,
                  {{BrasaRixRowCodec.ColumnDefinitions}}
                ) STRICT;
                CREATE UNIQUE INDEX {{QuoteIdentifier("ux_" + collection + "_element_id")}}
                  ON {{QuoteIdentifier(collection)}}(element_id) WHERE element_id IS NOT NULL;
                CREATE UNIQUE INDEX {{QuoteIdentifier("ux_" + collection + "_ordinal")}}
                  ON {{QuoteIdentifier(collection)}}(ordinal);
                """,
                cancellationToken);
        }

        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO project_state(singleton, schema_version, project_id, name, revision, created_utc, updated_utc)
            VALUES (1, $schemaVersion, $projectId, $name, 0, $created, $updated);
            """;
        command.Parameters.AddWithValue("$schemaVersion", 3);
        command.Parameters.AddWithValue("$projectId", projectId);
        command.Parameters.AddWithValue("$name", projectName);
        command.Parameters.AddWithValue("$created", now);
        command.Parameters.AddWithValue("$updated", now);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the single project_state row. A file without that row is rejected as not a project,
    /// and only schema versions 2 and 3 are accepted; others throw InvalidDataException.
    /// </summary>
    private static async Task<ProjectState> ReadStateAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken = default,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT schema_version, project_id, name, revision
            FROM project_state
            WHERE singleton = 1;
            """;
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidDataException("The SQLite file is not a BrasaRix project.");
        var schemaVersion = reader.GetInt32(0);
        if (schemaVersion is not (2 or 3))
            throw new InvalidDataException($"BrasaRix project schema {schemaVersion} is not supported by this application.");
        return new ProjectState(
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt64(3));
    }

    private static async Task EnsureCurrentSchemaAsync(string databasePath, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(cancellationToken);
        var version = Convert.ToInt32(
            await ExecuteScalarAsync(connection, "PRAGMA user_version;", cancellationToken),
            CultureInfo.InvariantCulture);
        if (version is 2 or 3)
        {
            await TransitHeadwayDefinition.MigrateAsync(connection, cancellationToken);
            return;
        }
        if (version != 1)
            throw new InvalidDataException($"BrasaRix project schema {version} is not supported by this application.");

        using var transaction = connection.BeginTransaction();
        try
        {
            await ExecuteNonQueryAsync(connection, transaction, """
                CREATE TABLE spatial_entities (
                  spatial_id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                  collection_name TEXT NOT NULL,
                  internal_id TEXT NOT NULL,
                  UNIQUE(collection_name, internal_id)
                );
                CREATE INDEX ix_spatial_entities_collection
                  ON spatial_entities(collection_name, spatial_id);
                CREATE VIRTUAL TABLE spatial_index USING rtree(
                  spatial_id,
                  min_x,
                  max_x,
                  min_y,
                  max_y
                );
                CREATE TABLE collection_statistics (
                  collection_name TEXT NOT NULL PRIMARY KEY,
                  entity_count INTEGER NOT NULL,
                  spatial_entity_count INTEGER NOT NULL,
                  min_x REAL,
                  min_y REAL,
                  max_x REAL,
                  max_y REAL
                );
                """,
                cancellationToken);
            // Only array-kind collections are rebuilt into the spatial tables during the upgrade;
            // object collections are left out.
            foreach (var collection in ModelCollections.Where(item => item.Value == "array").Select(item => item.Key))
                await RebuildSpatialCollectionAsync(connection, transaction, collection, cancellationToken);
            await RebuildCollectionStatisticsAsync(connection, transaction, cancellationToken);
            // Both the state row and user_version are set to 2 inside the transaction, so a
            // rollback leaves the file at version 1.
            await ExecuteNonQueryAsync(connection, transaction, """
                UPDATE project_state SET schema_version = 2 WHERE singleton = 1;
                PRAGMA user_version = 2;
                """,
                cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // The rollback undoes the partial upgrade, so a failed save leaves the file readable
            // as version 1 and a later save tries again.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        await TransitHeadwayDefinition.MigrateAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Rebuilds one collection as JSON in stored ordinal order. Arrays keep that order, and object
    /// collections are keyed by element_id. An object row with a null element_id throws, because it
    /// cannot become a property name.
    /// </summary>
    private static async Task<JsonNode> ReadCollectionAsync(
       SqliteConnection connection,
       string collection,
       string valueKind,
       CancellationToken cancellationToken = default,
       SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT element_id, {EntityJsonExpression(connection, "", true)} FROM {QuoteIdentifier(collection)} ORDER BY ordinal;";
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (valueKind == "array")
        {
            var result = new JsonArray();
            while (await reader.ReadAsync(cancellationToken))
                result.Add(JsonNode.Parse(reader.GetString(1)));
            return result;
        }

        var objectResult = new JsonObject();
        while (await reader.ReadAsync(cancellationToken))
        {
            if (reader.IsDBNull(0))
                throw new InvalidDataException($"Collection '{collection}' contains an object entry without a key.");
            objectResult[reader.GetString(0)] = JsonNode.Parse(reader.GetString(1));
        }
        return objectResult;
    }

    /// <summary>
    /// Inserts one collection's entities in input order and returns how many were written. Ordinals
    /// start at startOrdinal, and onProgress gets the count written so far. A duplicate internal
    /// id, or a duplicate non-null element id, breaks the table's key or unique index and makes the
    /// insert throw.
    /// </summary>
    private static async Task<int> WriteCollectionAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string collection,
        string valueKind,
        int propertyOrdinal,
        JsonElement value,
        ExistingEntityIds existingIds,
        Action<int>? onProgress = null,
        CancellationToken cancellationToken = default,
        int startOrdinal = 0,
        bool insertCatalog = true)
    {
        var ordinal = startOrdinal;
        // The catalog row records the collection's property ordinal and kind; ReplaceModelAsync
        // always lets it be inserted.
        if (insertCatalog)
        {
            using var catalogCommand = connection.CreateCommand();
            catalogCommand.Transaction = transaction;
            catalogCommand.CommandText = "INSERT INTO collection_catalog(name, ordinal, value_kind) VALUES ($name, $ordinal, $kind);";
            catalogCommand.Parameters.AddWithValue("$name", collection);
            catalogCommand.Parameters.AddWithValue("$ordinal", propertyOrdinal);
            catalogCommand.Parameters.AddWithValue("$kind", valueKind);
            await catalogCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // One prepared command is reused for every entity, with only its parameter values rebound
        // on each row.
        using var editions = connection.CreateCommand();
        editions.Transaction = transaction;
        editions.CommandText = $"INSERT INTO {QuoteIdentifier(collection)}(internal_id, element_id, ordinal, json, entity_revision, {BrasaRixRowCodec.ColumnNames}) VALUES ($id, $elementId, $ordinal, $json, 1, {BrasaRixRowCodec.ParameterNames});";
        var idParameter = editions.Parameters.Add("$id", SqliteType.Text);
        var elementParameter = editions.Parameters.Add("$elementId", SqliteType.Text);
        var orderParameter = editions.Parameters.Add("$ordinal", SqliteType.Integer);
        var jsonParameter = editions.Parameters.Add("$json", SqliteType.Text);
        // The codec's extra columns are bound through these parameters, in the order of its column
        // and parameter name lists.
        var rowParameters = BrasaRixRowCodec.CreateParameters(editions, SqliteType.Integer);

        if (valueKind == "array")
        {
            foreach (var item in value.EnumerateArray())
            {
                var jsonText = item.GetRawText();
                var rawItem = item;
                var identity = BrasaRixProjectElementIdentity.Read(
                    ref rawItem,
                    jsonText,
                    collection);
                var internalId = identity.InternalId;
                var elementId = identity.ElementId;
                idParameter.Value = internalId;
                elementParameter.Value = (object?)elementId ?? DBNull.Value;
                orderParameter.Value = ordinal;
                jsonParameter.Value = jsonText;
                BrasaRixRowCodec.Write(rowParameters, item, collection);
                await editions.ExecuteNonQueryAsync(cancellationToken);

                // Progress counts from startOrdinal, so with startOrdinal 10 the first item
                // reports 1, not 11.
                ordinal++;
                onProgress?.Invoke(ordinal - startOrdinal);
            }
        }
        else
        {
            foreach (var entry in value.EnumerateObject())
            {
                // Object entries use their key as both the internal id and the element id, which
                // is how the readers address them.
                idParameter.Value = entry.Name;
                elementParameter.Value = entry.Name;
                orderParameter.Value = ordinal;
                jsonParameter.Value = entry.Value.GetRawText();
                // Only this collection's object entries are bound by the row codec; every other
                // object collection binds its extra columns through SupplementalCollectionIndexes.
                if (collection == "deductibleRoutes") BrasaRixRowCodec.Write(rowParameters, entry.Value, collection);
                else SupplementalCollectionIndexes.BindObjectEntry(rowParameters, collection, entry.Value);
                await editions.ExecuteNonQueryAsync(cancellationToken);
                ordinal++;
                onProgress?.Invoke(ordinal - startOrdinal);
            }
        }

        return ordinal - startOrdinal;
    }

    /// <summary>
    /// Counts entities only for known collections whose JSON kind matches, the same test
    /// ReplaceModelAsync uses to write them. An array of 3 items plus an object of 2 entries gives
    /// 5, and mismatched or unknown properties add nothing.
    /// </summary>
    private static long CountModelEntities(JsonElement model)
    {
        var total = 0L;
        foreach (var property in model.EnumerateObject())
        {
            if (!ModelCollections.TryGetValue(property.Name, out var valueKind))
                continue;
            if (valueKind == "array" && property.Value.ValueKind == JsonValueKind.Array)
                total += property.Value.GetArrayLength();
            else if (valueKind == "object" && property.Value.ValueKind == JsonValueKind.Object)
                total += property.Value.EnumerateObject().LongCount();
        }
        return total;
    }
}

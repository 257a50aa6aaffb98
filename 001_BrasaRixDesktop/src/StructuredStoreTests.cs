/*
 * Runs an end-to-end check of the SQLite project store and its row codec, throwing
 * InvalidOperationException at the first expectation that fails. RunAsync first runs three sibling
 * suites and the layout check, then builds a 600-link model and creates a project from it. That
 * project goes through chunked replacement, rollback, search, entity reads, copy verification,
 * binary geometry round trips, schema-2 conversion, direct and streaming migration, cancellation
 * and rejection of bad targets. Later steps depend on earlier ones: they reuse `snapshot`,
 * `parsed` and the databases already written, and several of them deliberately change those
 * databases.
 */
namespace BrasaRix.Desktop;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

/// <summary>Exercises the SQLite project foundation without requiring a WPF interaction.</summary>
internal static class StructuredStoreTests
{
    /// <summary>Runs the structured-store serializer and SQLite project cycle in an isolated parent directory.</summary>
    /// <param name="parent">A preexisting empty or disposable test directory.</param>
    /// <returns>A task that completes when the project foundation verification has passed.</returns>
    internal static async Task RunAsync(string parent)
    {
        // The three sibling suites run before any fixture is built; the two asynchronous ones
        // share the same parent directory.
        CompactStoreSearchTests.Run();
        await SimulationReadinessTests.RunAsync(parent);
        await AutomaticTransitPayloadTests.RunAsync(parent);
        // Layout and search-text spelling are checked under a non-invariant culture before any
        // project is written.
        VerifyNativeFeatureLayout();
        // The cases cover non-object roots, null promoted fields, integers past 2^53, negative
        // zero, "1.00" spelling, extra members, promoted fields holding objects or arrays, and
        // non-ASCII text with surrogate pairs and escapes.
        foreach (string exactJson in new[]
                 {
                     "null", "17", "[]",
                     "{\"name\":null,\"properties\":{\"name\":null}}",
                     "{\"name\":\"root\",\"properties\":{\"name\":\"nested\",\"sped\":0.12345678901234567,\"capa\":9007199254740993,\"extra\":true},\"leng\":1.00,\"geometry\":null}",
                     "{\"sped\":-0.0,\"name\":false,\"tail\":true,\"extra\":{\"name\":\"unchanged\"},\"properties\":{\"name\":null}}",
                     "{\"name\":{\"nested\":[1,2]},\"properties\":{\"tail\":[3],\"head\":\"AB\uD83D\uDE00é\\\"_ %[]\"}}",
                 })
        {
            // A mismatch here means the codec's shortcut search text differs from the text rebuilt
            // from restored JSON.
            AssertSearchTextMatchesLegacy(exactJson);
        }

        // Each of the 600 links is named "Città {index}" and carries the same high-precision
        // numbers, so search counts follow from the index alone.
        var links = new JsonArray();
        for (int index = 0; index < 600; index++)
        {
            links.Add(JsonNode.Parse(
                $"{{\"type\":\"Feature\",\"properties\":{{\"id\":\"link-{index}\",\"name\":\"Città {index}\",\"ltyp\":\"road\",\"tail\":\"n1\",\"head\":\"n2\",\"leng\":12.123456789012345,\"sped\":0.12345678901234567,\"capa\":9007199254740993,\"extra\":{{\"flag\":true}}}},\"geometry\":{{\"type\":\"LineString\",\"coordinates\":[[9.123456789012345,45.2,1],[9.223456789012345,45.3,2]]}}}}")!);
        }

        // The \r\n inside the source is insignificant JSON whitespace. Links and manifest are
        // added afterwards, so the key order is nodes, zones, odmxs, links, manifest, which
        // matches the ordinals 0 to 4 used by the chunked writes below.
        JsonObject model = JsonNode.Parse(
            "{\"nodes\":[],\"zones\":[{\"properties\":{\"id\":\"z1\"}},{\"properties\":{\"id\":\"z2\"}}],\r\n " +
            "\"odmxs\":{\"morning\":{\"name\":\"Morning\",\"pairs\":[{\"orig\":\"z1\",\"dest\":\"z2\",\"flow\":15}]}}}")!.AsObject();
        // Adds the 600 generated link features to the model under the "links" key.
        model["links"] = links;
        // The manifest is added last, so it follows links in the model's key order.
        model["manifest"] = new JsonObject
        {
            ["format"] = "evteria_transport_model_package",
            ["version"] = 1,
            ["model_definition_version"] = "transit-routes-1",
            ["osm_observation_storage"] = "sparse-2",
            ["hreg_definition"] = "coefficient-of-variation",
        };
        using JsonDocument parsed = JsonDocument.Parse(model.ToJsonString());
        // Every link is also checked in its exact serialized form, which is the text the project
        // store receives.
        foreach (JsonElement link in parsed.RootElement.GetProperty("links").EnumerateArray())
        {
            AssertSearchTextMatchesLegacy(link.GetRawText());
        }

        // The list records every progress report in the order it was made, because InlineProgress
        // calls Add on the reporting thread.
        var writeProgress = new List<BrasaRixProjectWriteProgress>();
        BrasaRixProjectSnapshot snapshot = await BrasaRixProjectStore.CreateAsync(
            Path.Combine(parent, "Structured source"),
            "structured-test",
            "Structured",
            parsed.RootElement,
            new InlineProgress<BrasaRixProjectWriteProgress>(writeProgress.Add));
        // Each of the seven phases must appear at least once, and the last report must read 603 of
        // 603. That is the 600 links plus 2 zones plus the single odmxs entry in the fixture. No
        // report may carry a negative elapsed time.
        if (writeProgress.All(item => item.Phase != "initializing") || writeProgress.All(item => item.Phase != "writing")
            || writeProgress.All(item => item.Phase != "statistics") || writeProgress.All(item => item.Phase != "indexing")
            || writeProgress.All(item => item.Phase != "committing") || writeProgress.All(item => item.Phase != "loading")
            || writeProgress.All(item => item.Phase != "completed")
            || writeProgress[^1].Completed != 603 || writeProgress[^1].Total != 603
            || writeProgress.Any(item => item.ElapsedSeconds < 0))
        {
            throw new InvalidOperationException("Project creation must report bounded database phases, counts and elapsed time.");
        }

        using JsonDocument emptyDocument = JsonDocument.Parse("{}");
        // An empty project is created first so the chunked session below replaces a real revision
        // rather than creating one.
        BrasaRixProjectSnapshot chunkedSource = await BrasaRixProjectStore.CreateAsync(
            Path.Combine(parent, "Chunked structured source"), "chunked-test", "Chunked",
            emptyDocument.RootElement);
        // 603L is the same total that the single-shot creation reported, and the session is tied
        // to the empty project's current revision.
        await using (BrasaRixProjectStore.BrasaRixProjectReplaceSession session =
                         await BrasaRixProjectStore.BeginChunkedReplaceAsync(
                                 chunkedSource.ProjectDirectory, chunkedSource.Revision, 603L))
        {
            using JsonDocument firstLinks = JsonDocument.Parse(new JsonArray(links
                .Take(300).Select(value => value?.DeepClone()).ToArray()).ToJsonString());
            using JsonDocument secondLinks = JsonDocument.Parse(new JsonArray(links
                .Skip(300).Select(value => value?.DeepClone()).ToArray()).ToJsonString());
            // The arguments are key, container kind, ordinal, start offset, element and a flag.
            // Empty nodes, the zones, odmxs and the manifest each go in a single write.
            await session.WriteCollectionChunkAsync("nodes", "array", 0, 0, parsed.RootElement.GetProperty("nodes"), true);
            await session.WriteCollectionChunkAsync("zones", "array", 1, 0, parsed.RootElement.GetProperty("zones"), true);
            await session.WriteCollectionChunkAsync("odmxs", "object", 2, 0, parsed.RootElement.GetProperty("odmxs"), true);
            // Links are written as two chunks at offsets 0 and 300; only the first passes true.
            await session.WriteCollectionChunkAsync("links", "array", 3, 0, firstLinks.RootElement, true);
            await session.WriteCollectionChunkAsync("links", "array", 3, 300, secondLinks.RootElement, false);
            await session.WriteFieldAsync("manifest", 4, parsed.RootElement.GetProperty("manifest"));
            // Without CompleteAsync the session is only disposed, which is the case exercised
            // next.
            await session.CompleteAsync();
        }

        BrasaRixProjectSnapshot chunkedSnapshot = await BrasaRixProjectStore.LoadAsync(chunkedSource.ProjectDirectory);
        // The chunked result must equal the single-shot source, key order and all, as
        // JsonElement.DeepEquals judges it.
        if (!JsonElement.DeepEquals(chunkedSnapshot.Model, parsed.RootElement))
        {
            throw new InvalidOperationException("Chunked native replacement must preserve the complete logical model.");
        }
        // This session writes one chunk and is disposed without CompleteAsync.
        await using (BrasaRixProjectStore.BrasaRixProjectReplaceSession interrupted =
                         await BrasaRixProjectStore.BeginChunkedReplaceAsync(
                                 chunkedSnapshot.ProjectDirectory, chunkedSnapshot.Revision, 1L))
        {
            using JsonDocument changedLinks = JsonDocument.Parse(new JsonArray(links[0]?.DeepClone()).ToJsonString());
            await interrupted.WriteCollectionChunkAsync("links", "array", 0, 0, changedLinks.RootElement, true);
        }
        // The project must reload at the old revision with the old model, so the partial link
        // write must not be visible.
        BrasaRixProjectSnapshot afterRollback = await BrasaRixProjectStore.LoadAsync(
            chunkedSnapshot.ProjectDirectory);
        if (afterRollback.Revision != chunkedSnapshot.Revision || !JsonElement.DeepEquals(afterRollback.Model, parsed.RootElement))
        {
            throw new InvalidOperationException("Interrupted chunked native replacement must roll back atomically.");
        }

        // "tà 59" matches "Città 59" and "Città 590" through "Città 599": 1 + 10 = 11 rows. Only
        // the first page of 25 is requested, but RecordsFiltered counts every match.
        BrasaRixTableResult initialSearch = await BrasaRixProjectStore.QueryTableAsync(
            chunkedSnapshot.ProjectDirectory,
            new BrasaRixTableQuery("links", 0, 25, "tà 59"),
            1,
            chunkedSnapshot.Revision);
        // This runs before PrepareSearchIndexesAsync, so search must not depend on those indexes.
        if (initialSearch.RecordsFiltered != 11)
        {
            throw new InvalidOperationException("Fresh-project search must work before optional text indexing.");
        }
        // Runs against the chunked project while it is still at the revision just verified.
        await VerifyIdentityInspectionDoesNotBlockCallerAsync(
                chunkedSnapshot.ProjectDirectory, chunkedSnapshot.DatabasePath);
        // Indexes are prepared only after the unindexed search has passed, then the whole project
        // is checked.
        await BrasaRixProjectStore.PrepareSearchIndexesAsync(chunkedSnapshot.ProjectDirectory);
        await BrasaRixProjectStore.VerifyProjectIntegrityAsync(chunkedSnapshot.ProjectDirectory);
        // The source was created in the current structured form, so this migration copies a
        // project that needs no conversion.
        BrasaRixProjectIdentity migration = await BrasaRixProjectStore.MigrateProjectAsync(
            snapshot.ProjectDirectory, Path.Combine(parent, "Already structured copy"));
        // A write-ahead log may be missing or empty, but it must hold no pages that the copied
        // database still lacks.
        if (File.Exists(migration.DatabasePath + "-wal") && new FileInfo(migration.DatabasePath + "-wal").Length != 0)
        {
            throw new InvalidOperationException("An already structured copy must be checkpointed before publication.");
        }
        await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migration.ProjectDirectory);
        using (SqliteConnection mutate = BrasaRixProjectStore.OpenConnection(migration.DatabasePath))
        {
            mutate.Open();
            using SqliteCommand command = mutate.CreateCommand();
            // Both timestamp tables are rewritten in the copy only, so the data rows still match
            // the source.
            command.CommandText = "UPDATE project_state SET updated_utc='2000-01-01T00:00:00Z'; UPDATE change_journal SET created_utc='2000-01-01T00:00:00Z';";
            command.ExecuteNonQuery();
        }

        bool timestampWasRejected = false;
        try
        {
            // Without the third argument, verification compares timestamps and must raise
            // InvalidDataException.
            await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migration.ProjectDirectory);
        }
        catch (InvalidDataException)
        {
            timestampWasRejected = true;
        }

        if (!timestampWasRejected)
        {
            throw new InvalidOperationException("Strict copy verification must still reject changed timestamps.");
        }

        // Passing true lets the same timestamp-only difference pass.
        await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migration.ProjectDirectory, true);

        using (SqliteConnection mutate = BrasaRixProjectStore.OpenConnection(migration.DatabasePath))
        {
            mutate.Open();
            using SqliteCommand command = mutate.CreateCommand();
            // The stored search_text of one row is corrupted in the copy while its attributes stay
            // the same.
            command.CommandText = "UPDATE links SET search_text='incorrect search payload' WHERE element_id='link-1';";
            command.ExecuteNonQuery();
        }

        bool searchTextWasRejected = false;
        try
        {
            // Even with timestamps relaxed, a search_text difference must still raise
            // InvalidDataException.
            await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migration.ProjectDirectory, true);
        }
        catch (InvalidDataException)
        {
            searchTextWasRejected = true;
        }

        if (!searchTextWasRejected)
        {
            throw new InvalidOperationException("Structured comparison must reject changed search text.");
        }

        // Looked up by its stable element_id, the last link must come back with exactly the source
        // attributes and geometry.
        JsonElement? entity = await BrasaRixProjectStore.ReadEntityAsync(snapshot.ProjectDirectory, "links", "link-599", snapshot.Revision);
        if (entity is not { } selectedEntity || !JsonElement.DeepEquals(selectedEntity, parsed.RootElement.GetProperty("links")[599]))
        {
            throw new InvalidOperationException("Stable-ID fetch must return exact source attributes and geometry.");
        }

        // An unknown identity must yield null rather than some other row.
        JsonElement? missingEntity = await BrasaRixProjectStore.ReadEntityAsync(snapshot.ProjectDirectory, "links", "missing", snapshot.Revision);
        if (missingEntity is not null)
        {
            throw new InvalidOperationException("Missing identity must not select a different row.");
        }

        bool staleRevisionWasRejected = false;
        try
        {
            // Asking for a revision one past the current one must throw InvalidOperationException
            // instead of reading.
            _ = await BrasaRixProjectStore.ReadEntityAsync(snapshot.ProjectDirectory, "links", "link-1", snapshot.Revision + 1);
        }
        catch (InvalidOperationException)
        {
            staleRevisionWasRejected = true;
        }

        if (!staleRevisionWasRejected)
        {
            throw new InvalidOperationException("Stable-ID selection must reject stale revisions.");
        }

        // Only four terms have asserted counts. Both spellings of "Città" must match all 600 rows,
        // showing case-insensitive matching outside ASCII. "tà 59" must match 11, and the
        // quote-and-comment text must match nothing, so it is treated as literal text. "road",
        // "flag", "C" and "99" are only run through the query.
        foreach (string searchText in new[] { "Città", "CITTÀ", "tà 59", "road", "flag", "C", "99", "' OR 1=1--" })
        {
            BrasaRixTableResult result = await BrasaRixProjectStore.QueryTableAsync(
                snapshot.ProjectDirectory,
                new BrasaRixTableQuery("links", 0, 25, searchText),
                1,
                snapshot.Revision);
            if ((searchText is "Città" or "CITTÀ") && result.RecordsFiltered != 600
                || (searchText == "tà 59" && result.RecordsFiltered != 11)
                || (searchText == "' OR 1=1--" && result.RecordsFiltered != 0))
            {
                throw new InvalidOperationException("Catalog search must preserve literal UTF-8 text and safe parameters.");
            }
        }

        // Reads the stored row directly to confirm which values live in native columns and which
        // stay in the residual JSON.
        using (SqliteConnection database = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath))
        {
            database.Open();
            using SqliteCommand storedRow = database.CreateCommand();
            storedRow.CommandText = "SELECT json,typeof(geometry),name,typeof(leng) FROM links WHERE element_id='link-1';";
            using SqliteDataReader reader = storedRow.ExecuteReader();
            reader.Read();
            using JsonDocument residual = JsonDocument.Parse(reader.GetString(0));
            JsonElement residualRoot = residual.RootElement;
            // Geometry and properties.name must be gone from the json column. SQLite must report
            // the geometry column as blob, the name as "Città 1" and leng as real.
            if (residualRoot.TryGetProperty("geometry", out _)
                || residualRoot.GetProperty("properties").TryGetProperty("name", out _)
                || reader.GetString(1) != "blob" || reader.GetString(2) != "Città 1" || reader.GetString(3) != "real")
            {
                throw new InvalidOperationException("Core fields and geometry must leave the residual JSON payload.");
            }
        }

        // The split row's native value is replaced with 2^53 while its JSON keeps 2^53 + 1;
        // Restore must take the native value.
        BrasaRixRowCodec.Row largeInteger = BrasaRixRowCodec.Split("{\"name\":9007199254740993}");
        using JsonDocument integerDocument = JsonDocument.Parse(BrasaRixRowCodec.Restore(
            largeInteger.Json, largeInteger.Layout, "{\"name\":9007199254740992}"));
        if (integerDocument.RootElement.GetProperty("name").GetInt64() != 9007199254740992)
        {
            throw new InvalidOperationException("Native integers beyond binary64 precision must remain authoritative.");
        }

        // The collection holds a number beyond double range, 2^53 + 1, "1.00", negative zero, a
        // nested polygon and a non-geometry member, all of which must survive encoding.
        JsonNode decimalGeometry = JsonNode.Parse(
            "{\"type\":\"GeometryCollection\",\"geometries\":[{\"type\":\"Point\",\"coordinates\":[1e1000,9007199254740993,1.00,-0.0]},{\"type\":\"Polygon\",\"coordinates\":[[[1,2],[2,3],[1,2]]]}],\"extra\":\"à\"}")!;
        byte[] geometryBlob = BrasaRixRowCodec.EncodeGeometry(decimalGeometry);
        using JsonDocument decimalOriginal = JsonDocument.Parse(decimalGeometry.ToJsonString());
        using JsonDocument decimalRound = JsonDocument.Parse(BrasaRixRowCodec.DecodeGeometry(geometryBlob).ToJsonString());
        if (!JsonElement.DeepEquals(decimalOriginal.RootElement, decimalRound.RootElement))
        {
            throw new InvalidOperationException("Binary geometry must preserve every value.");
        }

        // "coordinates" comes before "type" here, so decoding must not rely on member order. The
        // second line must read back exactly as (10.5, 46.6), (10.7, 46.8).
        BrasaRixRowCodec.RenderGeometry renderLine = BrasaRixRowCodec.DecodeRenderGeometry(
            BrasaRixRowCodec.EncodeGeometry(JsonNode.Parse("{\"coordinates\":[[[9.1,45.2],[9.3,45.4]],[[10.5,46.6],[10.7,46.8]]],\"type\":\"MultiLineString\"}")!));
        if (renderLine.Type != "MultiLineString" || renderLine.Point is not null || renderLine.Lines.Count != 2
            || renderLine.Lines[1][0] != (10.5, 46.6) || renderLine.Lines[1][1] != (10.7, 46.8))
        {
            throw new InvalidOperationException("The native render decoder must read type-independent coordinate order exactly.");
        }

        // Cuts of 0 bytes, 3 bytes and one byte short of the full blob must each throw
        // EndOfStreamException or InvalidDataException. Any other exception type propagates and
        // ends the run.
        foreach (int cut in new[] { 0, 3, geometryBlob.Length - 1 })
        {
            bool isRejected = false;
            try
            {
                _ = BrasaRixRowCodec.DecodeGeometry(geometryBlob[..cut]);
            }
            catch (Exception exception) when (exception is EndOfStreamException or InvalidDataException)
            {
                isRejected = true;
            }

            if (!isRejected)
            {
                throw new InvalidOperationException("Truncated geometry must fail explicitly.");
            }
        }

        // Rewrites the first project's tables into schema-2 form, then runs ANALYZE on them before
        // reloading.
        await ConvertFixtureToSchema2Async(snapshot.DatabasePath);
        using (SqliteConnection analyze = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath))
        {
            analyze.Open();
            using SqliteCommand command = analyze.CreateCommand();
            command.CommandText = "ANALYZE;";
            command.ExecuteNonQuery();
        }

        // The schema-2 form must still load as the same model.
        BrasaRixProjectSnapshot converted = await BrasaRixProjectStore.LoadAsync(snapshot.ProjectDirectory);
        if (!JsonElement.DeepEquals(converted.Model, parsed.RootElement))
        {
            throw new InvalidOperationException("Legacy fixture conversion must preserve its model.");
        }

        // The render cache must prepare version 11 from all 600 source features of the schema-2
        // project.
        BrasaRixRenderCache.RenderManifest legacyPreparation = await BrasaRixRenderCache.PrepareAsync(
            snapshot.ProjectDirectory);
        if (legacyPreparation.Version != 11 || legacyPreparation.SourceFeatures != 600)
        {
            throw new InvalidOperationException("Schema-2 projects must retain render-cache preparation through the JSON compatibility path.");
        }

        // This hash of the schema-2 database is compared after each direct migration and after the
        // streaming migration, to prove that the source file is never written.
        byte[] before = await File.ReadAllBytesAsync(snapshot.DatabasePath);
        byte[] sourceHash = SHA256.HashData(before);
        string invalidPageSizeDestination = Path.Combine(parent, "Invalid page size");
        bool invalidPageSizeWasRejected = false;
        try
        {
            // The last argument 3 must throw ArgumentOutOfRangeException before any destination
            // directory is created; 4 and 16 are accepted elsewhere.
            _ = await BrasaRixProjectStore.MigrateProjectDirectAsync(
                snapshot.ProjectDirectory, invalidPageSizeDestination, default, 128, false, 3);
        }
        catch (ArgumentOutOfRangeException)
        {
            invalidPageSizeWasRejected = true;
        }
        if (!invalidPageSizeWasRejected || Directory.Exists(invalidPageSizeDestination))
        {
            throw new InvalidOperationException("Invalid page sizes must be rejected before creating a target.");
        }

        // Direct migration from schema 2 must produce a copy that verification accepts against the
        // source.
        BrasaRixProjectIdentity direct = await BrasaRixProjectStore.MigrateProjectDirectAsync(
            snapshot.ProjectDirectory, Path.Combine(parent, "Direct migrated"), default, 128, true, 16);
        await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, direct.ProjectDirectory);
        // The trailing true selects the rollback bulk path. Its output is verified against the
        // first direct copy rather than the source.
        BrasaRixProjectIdentity directBulkNormal = await BrasaRixProjectStore.MigrateProjectDirectAsync(
            snapshot.ProjectDirectory, Path.Combine(parent, "Rollback bulk migrated"), default, 128, true, 16, true);
        await BrasaRixProjectStore.VerifyProjectCopyAsync(direct.ProjectDirectory, directBulkNormal.ProjectDirectory);
        // Read-only open is enough to query the journal mode left in the published file.
        using (SqliteConnection inspectMode = BrasaRixProjectStore.OpenConnection(
                   directBulkNormal.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            inspectMode.Open();
            using SqliteCommand modeCommand = inspectMode.CreateCommand();
            modeCommand.CommandText = "PRAGMA journal_mode;";
            // ExecuteScalar returns the mode name as a string, compared case-insensitively with
            // "wal".
            if (!string.Equals(modeCommand.ExecuteScalar() as string, "wal", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Rollback bulk output must restore runtime WAL before publication.");
            }
        }
        // The source bytes must hash the same after both direct migrations.
        byte[] directSource = await File.ReadAllBytesAsync(snapshot.DatabasePath);
        if (!sourceHash.SequenceEqual(SHA256.HashData(directSource)))
        {
            throw new InvalidOperationException("Direct migration must preserve source bytes.");
        }

        // Case-insensitive search for "CITTÀ" must match all 600 links in the directly migrated
        // copy.
        BrasaRixTableResult directSearch = await BrasaRixProjectStore.QueryTableAsync(
            direct.ProjectDirectory,
            new BrasaRixTableQuery("links", 0, 25, "CITTÀ"),
            1,
            snapshot.Revision);
        if (directSearch.RecordsFiltered != 600)
        {
            throw new InvalidOperationException("Direct migration must create working catalog indexes.");
        }

        string cancelledDirectDestination = Path.Combine(parent, "Direct cancelled");
        try
        {
            // The token is already cancelled. An OperationCanceledException is swallowed, and only
            // the absence of the destination is checked.
            _ = await BrasaRixProjectStore.MigrateProjectDirectAsync(
                snapshot.ProjectDirectory, cancelledDirectDestination, new CancellationToken(true), 128, false, 4);
        }
        catch (OperationCanceledException)
        {
        }
        if (Directory.Exists(cancelledDirectDestination))
        {
            throw new InvalidOperationException("Cancelled direct migration must not publish.");
        }

        bool directNestedWasRejected = false;
        try
        {
            // A destination inside the source project must throw IOException.
            _ = await BrasaRixProjectStore.MigrateProjectDirectAsync(
                snapshot.ProjectDirectory, Path.Combine(snapshot.ProjectDirectory, "nested"), default, 128, false, 4);
        }
        catch (IOException)
        {
            directNestedWasRejected = true;
        }
        if (!directNestedWasRejected)
        {
            throw new InvalidOperationException("Direct migration must reject overlapping destinations.");
        }

        string migratedDestination = Path.Combine(parent, "Structured migrated");
        // Streaming migration from the schema-2 fixture must reach schema 3, keep the revision and
        // the full model, and leave the source bytes untouched.
        BrasaRixProjectIdentity migrated = await BrasaRixProjectStore.MigrateProjectAsync(
            snapshot.ProjectDirectory,
            migratedDestination);
        // As for the first copy, the log beside the published database must be absent or empty.
        if (File.Exists(migrated.DatabasePath + "-wal") && new FileInfo(migrated.DatabasePath + "-wal").Length != 0)
        {
            throw new InvalidOperationException("Migration must finish its checkpoint before publication.");
        }
        BrasaRixProjectSnapshot migratedSnapshot = await BrasaRixProjectStore.LoadAsync(migratedDestination);
        byte[] after = await File.ReadAllBytesAsync(snapshot.DatabasePath);
        byte[] afterHash = SHA256.HashData(after);
        if (migrated.SchemaVersion != 3 || migrated.Revision != snapshot.Revision
            || !JsonElement.DeepEquals(migratedSnapshot.Model, parsed.RootElement)
            || !sourceHash.SequenceEqual(afterHash))
        {
            throw new InvalidOperationException("Migration must preserve source bytes, revision and complete model content.");
        }
        // The untouched copy must pass before it is mutated below.
        await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migratedDestination);
        using (SqliteConnection mutate = BrasaRixProjectStore.OpenConnection(migrated.DatabasePath))
        {
            mutate.Open();
            using SqliteCommand command = mutate.CreateCommand();
            // Only a native name column changes, so the verification must compare native
            // attributes, not just the residual JSON.
            command.CommandText = "UPDATE links SET name='Changed by verification regression' WHERE element_id='link-599';";
            command.ExecuteNonQuery();
        }
        searchTextWasRejected = false;
        try
        {
            await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migratedDestination);
        }
        catch (InvalidDataException)
        {
            searchTextWasRejected = true;
        }

        if (!searchTextWasRejected)
        {
            throw new InvalidOperationException("Streaming verification must reject changed native attributes.");
        }

        using (SqliteConnection mutate = BrasaRixProjectStore.OpenConnection(migrated.DatabasePath))
        {
            mutate.Open();
            using SqliteCommand command = mutate.CreateCommand();
            // The name goes back to its source value "Città 599" through a parameter, so only
            // created_utc differs and the failure must come from project metadata.
            command.CommandText = "UPDATE links SET name=$name WHERE element_id='link-599'; UPDATE project_state SET created_utc='changed';";
            command.Parameters.AddWithValue("$name", "Città 599");
            command.ExecuteNonQuery();
        }
        searchTextWasRejected = false;
        try
        {
            await BrasaRixProjectStore.VerifyProjectCopyAsync(snapshot.ProjectDirectory, migratedDestination);
        }
        catch (InvalidDataException)
        {
            searchTextWasRejected = true;
        }

        if (!searchTextWasRejected)
        {
            throw new InvalidOperationException("Streaming verification must reject changed project metadata.");
        }

        string cancelledDestination = Path.Combine(parent, "Cancelled migration");
        try
        {
            // A pre-cancelled streaming migration must leave no destination directory, whether or
            // not it throws.
            _ = await BrasaRixProjectStore.MigrateProjectAsync(
                    snapshot.ProjectDirectory, cancelledDestination, new CancellationToken(true));
        }
        catch (OperationCanceledException)
        {
        }
        if (Directory.Exists(cancelledDestination))
        {
            throw new InvalidOperationException("Cancelled migration must not publish a project.");
        }

        bool nestedWasRejected = false;
        try
        {
            // As with direct migration, a destination nested in the source must throw IOException.
            _ = await BrasaRixProjectStore.MigrateProjectAsync(
                snapshot.ProjectDirectory,
                Path.Combine(snapshot.ProjectDirectory, "nested"));
        }
        catch (IOException)
        {
            nestedWasRejected = true;
        }

        if (!nestedWasRejected)
        {
            throw new InvalidOperationException("Nested migration destinations must be rejected.");
        }

        // Mixed-case names show the runtime-artifact check is case-insensitive. The database file,
        // its WAL, SHM and journal sidecars, and the Cache directory all count as runtime
        // artifacts.
        foreach (string artifact in new[] { "project.sqlite", "PROJECT.SQLITE-WAL", "project.sqlite-shm", "PROJECT.SQLITE-JOURNAL", "Cache" })
        {
            if (!BrasaRixProjectStore.IsProjectRuntimeArtifact(artifact))
            {
                throw new InvalidOperationException("Recovery sidecars and derived caches must never be copied into a migrated project.");
            }
        }
        // An ordinary project file must not be classified as a runtime artifact.
        if (BrasaRixProjectStore.IsProjectRuntimeArtifact("project-notes.txt"))
        {
            throw new InvalidOperationException("Project artifacts must remain eligible for migration.");
        }

        using (SqliteConnection extension = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath))
        {
            extension.Open();
            using SqliteCommand command = extension.CreateCommand();
            // An extra table the store does not know is added to the source.
            command.CommandText = "CREATE TABLE custom_extension(value TEXT);";
            command.ExecuteNonQuery();
        }

        string unknownSchemaDestination = Path.Combine(parent, "Unknown direct schema");
        bool unknownSchemaWasRejected = false;
        try
        {
            // With that table present, direct migration must throw InvalidDataException and create
            // no destination.
            _ = await BrasaRixProjectStore.MigrateProjectDirectAsync(
                snapshot.ProjectDirectory, unknownSchemaDestination, default, 128, false, 4);
        }
        catch (InvalidDataException)
        {
            unknownSchemaWasRejected = true;
        }
        if (!unknownSchemaWasRejected || Directory.Exists(unknownSchemaDestination))
        {
            throw new InvalidOperationException("Direct migration must not silently drop extension tables.");
        }

        using (SqliteConnection identity = BrasaRixProjectStore.OpenConnection(snapshot.DatabasePath))
        {
            identity.Open();
            using SqliteCommand command = identity.CreateCommand();
            // The extension table is dropped so only the encoding failure remains. Link-599's
            // residual JSON gets a number beyond double range.
            command.CommandText = "DROP TABLE custom_extension; UPDATE links SET json='{\"name\":1e1000}' WHERE element_id='link-599';";
            command.ExecuteNonQuery();
        }

        string failedDestination = Path.Combine(parent, "Failed direct encoding");
        bool encodingWasRejected = false;
        try
        {
            // The trailing true selects the bulk path, which may surface the failure wrapped in an
            // AggregateException.
            _ = await BrasaRixProjectStore.MigrateProjectDirectAsync(
                snapshot.ProjectDirectory, failedDestination, default, 128, false, 4, true);
        }
        catch (Exception exception) when (exception is InvalidDataException or AggregateException)
        {
            encodingWasRejected = true;
        }

        // Neither the final directory nor any "Failed direct encoding.building-*" staging
        // directory may remain afterwards.
        if (!encodingWasRejected || Directory.Exists(failedDestination)
            || Directory.EnumerateDirectories(parent, "Failed direct encoding.building-*").Any())
        {
            throw new InvalidOperationException("A handled direct encoding failure must remove only its unpublished target.");
        }
    }

    /// <summary>
    /// Verifies that, while another connection holds an exclusive write transaction in rollback-journal
    /// mode, all four project-inspection calls return control to the caller without blocking.
    /// </summary>
    /// <param name="project">Project directory containing the live database.</param>
    /// <param name="database">Path of the live project database.</param>
    /// <returns>A task that completes when the writer and every inspection have finished.</returns>
    private static async Task VerifyIdentityInspectionDoesNotBlockCallerAsync(string project, string database)
    {
        // Holds the writer's exclusive transaction open until the inspections have been started.
        using var release = new ManualResetEventSlim();
        // Continuations run asynchronously so that TrySetResult returns straight to the writer
        // thread, which then waits on `release`. Otherwise the inspections would run on the writer
        // thread while it holds the lock.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task writer = Task.Run(() =>
        {
            try
            {
                using SqliteConnection connection = BrasaRixProjectStore.OpenConnection(database);
                connection.Open();
                using SqliteCommand command = connection.CreateCommand();
                // In WAL mode readers are not blocked by a writer. Switching to DELETE makes BEGIN
                // EXCLUSIVE block other connections from reading.
                command.CommandText = "PRAGMA journal_mode=DELETE;";
                command.ExecuteScalar();
                command.CommandText = "BEGIN EXCLUSIVE;";
                command.ExecuteNonQuery();
                ready.TrySetResult();
                // The 5 second cap lets the writer commit and restore WAL even if `release` is
                // never set.
                _ = release.Wait(TimeSpan.FromSeconds(5));
                command.CommandText = "COMMIT;";
                command.ExecuteNonQuery();
                // The writer restores WAL mode after its commit.
                command.CommandText = "PRAGMA journal_mode=WAL;";
                command.ExecuteScalar();
            }
            catch (Exception exception)
            {
                // Faults the ready signal so the caller stops waiting early, then rethrows so
                // `writer` also faults.
                _ = ready.TrySetException(exception);
                throw;
            }
        });

        var inspections = new List<Task>();
        double invocationMilliseconds;
        try
        {
            // Waits up to 10 seconds for the writer to hold the lock, and fails with a timeout
            // otherwise.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Only the time to start the four calls is measured; their completion is awaited
            // later, after the lock is released.
            var timer = Stopwatch.StartNew();
            inspections.Add(BrasaRixProjectStore.InspectAsync(project));
            inspections.Add(BrasaRixProjectStore.LoadAsync(project));
            inspections.Add(BrasaRixProjectStore.OpenForRenderingAsync(project));
            inspections.Add(BrasaRixProjectStore.ReadSimulationReadinessAsync(project));
            invocationMilliseconds = timer.Elapsed.TotalMilliseconds;
        }
        finally
        {
            // The lock is released even if waiting or starting a call threw, so the writer can
            // finish.
            release.Set();
        }

        // The writer must finish first, then all four inspections, each within 10 seconds.
        await writer.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.WhenAll(inspections).WaitAsync(TimeSpan.FromSeconds(10));
        // Half a second is the most the four calls may take to return their tasks while the
        // database is locked.
        if (invocationMilliseconds > 500)
        {
            throw new InvalidOperationException($"Project storage calls blocked their caller for {invocationMilliseconds:F0} ms.");
        }
    }

    /// <summary>Verifies the internal owner-typed feature layout and native decimal spelling contract.</summary>
    private static void VerifyNativeFeatureLayout()
    {
        // The scalars cover null, a string needing escapes, both booleans, long extremes, negative
        // zero, a 17-digit double, a large exponent and a decimal.
        object?[] scalars =
        [
            null, "Città 😀 \" \\ \n", true, false, 0L, long.MaxValue,
            -0.0, 1.2345678901234567, 1.0E+100, 0.125m,
        ];
        CultureInfo originalCulture = CultureInfo.CurrentCulture;
        try
        {
            // Italian culture uses a comma as decimal separator, so any culture-sensitive number
            // formatting in the codec would change the layout text.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("it-IT");
            foreach (object? value in scalars)
            {
                // Every field of `BrasaRixRowCodec.Fields` gets the same scalar.
                Dictionary<string, object?> feature = BrasaRixRowCodec.Fields.ToDictionary(
                    field => field,
                    _ => value);
                byte[] geometry = BrasaRixRowCodec.EncodePointGeometry(9.123456789012344, 45.123456789012344);
                BrasaRixRowCodec.Row row = BrasaRixRowCodec.CreateFeatureRow(
                    "{\"type\":\"Feature\",\"properties\":{}}", feature, geometry);
                // Every non-null, non-string, non-boolean scalar is expected to be laid out as a
                // JSON number.
                JsonValueKind expectedKind = value switch
                {
                    null => JsonValueKind.Null,
                    string => JsonValueKind.String,
                    bool boolean => boolean ? JsonValueKind.True : JsonValueKind.False,
                    _ => JsonValueKind.Number,
                };
                var expectedLayout = new JsonObject();
                for (int index = 0; index < BrasaRixRowCodec.Fields.Length; index++)
                {
                    // For 1.0E+100 the expected spelling is the invariant Convert.ToString of the
                    // stored value, for example "1E+100". Non-numbers carry null instead of a
                    // spelling.
                    string? number = expectedKind is JsonValueKind.Number
                        ? Convert.ToString(row.Values[index], CultureInfo.InvariantCulture)
                        : null;
                    // Each layout entry is [1, JsonValueKind as an integer, spelling], in Fields
                    // order.
                    expectedLayout[BrasaRixRowCodec.Fields[index]] = new JsonArray(
                        1, (int)expectedKind, number);
                }

                // Byte arrays compare by reference here, so the row must keep the exact geometry
                // array it was given.
                if (row.Layout != expectedLayout.ToJsonString()
                    || row.Geometry != geometry)
                {
                    throw new InvalidOperationException("Native layout encoding changed field order, numeric spelling or geometry.");
                }

                // Search text must already be lower-cased with invariant rules, including the
                // promoted string values.
                if (row.SearchText != row.SearchText.ToLowerInvariant())
                {
                    throw new InvalidOperationException("Native search text must normalize promoted values as well as residual metadata.");
                }
            }

            // Only "lon" is supplied. Its layout must be [1, 4, "9"], with 4 being
            // JsonValueKind.Number and 9.0 spelled "9", and every other value must be DBNull.
            BrasaRixRowCodec.Row sparse = BrasaRixRowCodec.CreateFeatureRow(
                "{}", new Dictionary<string, object?> { ["lon"] = 9.0 }, []);
            if (sparse.Layout != "{\"lon\":[1,4,\"9\"]}"
                || sparse.Values.Count(value => value is not DBNull) != 1)
            {
                throw new InvalidOperationException("Native layout encoding lost sparse-field semantics.");
            }

            BrasaRixRowCodec.Row promoted = BrasaRixRowCodec.CreateFeatureRow(
                "{}", new Dictionary<string, object?> { ["name"] = "Karl-Straße ÀÉ" }, []);
            // The search text is the residual JSON, the field name and the lower-cased value
            // joined by newlines. Invariant lower-casing leaves "ß" as it is.
            if (promoted.SearchText != "{}\nname\nkarl-straße àé")
            {
                throw new InvalidOperationException("Native promoted names must be searchable with invariant Unicode casing.");
            }
        }
        finally
        {
            // Restores the caller's culture whether or not a check threw.
            CultureInfo.CurrentCulture = originalCulture;
        }
    }

    /// <summary>Compares native search text with the search text rebuilt from the restored JSON row.</summary>
    private static void AssertSearchTextMatchesLegacy(string json)
    {
        // Split separates promoted field values from the residual JSON and records their layout
        // and search text.
        BrasaRixRowCodec.Row native = BrasaRixRowCodec.Split(json);
        var value = new JsonObject();
        for (int index = 0; index < BrasaRixRowCodec.Fields.Length; index++)
        {
            // DBNull means the field is absent from the source. Other values are serialized back
            // to JSON for Restore.
            value[BrasaRixRowCodec.Fields[index]] = native.Values[index] is DBNull
                ? null
                : JsonSerializer.SerializeToNode(native.Values[index]);
        }

        // The rebuilt search text comes from the fully restored JSON, so it must equal the one
        // Split computed without restoring.
        string restored = BrasaRixRowCodec.Restore(native.Json, native.Layout, value.ToJsonString());
        string expected = BrasaRixRowCodec.BuildSearchText(restored);
        if (native.SearchText != expected)
        {
            throw new InvalidOperationException("Optimized codec must preserve exact search text, including field order and numeric spelling.");
        }
    }

    /// <summary>
    /// Simple progress reporter used only by the manual structured-storage verification.
    /// Reports synchronously on the calling thread, avoiding threadpool/dispatcher round-trips.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Report calls the delegate on the reporting thread, so reports reach the list in the
        /// order they were made.
        /// </summary>
        public void Report(T value) => report(value);
    }

    /// <summary>Converts only the table and column metadata, preserving the existing payload rows.</summary>
    /// <param name="databasePath">Path to the project database.</param>
    private static async Task ConvertFixtureToSchema2Async(string databasePath)
    {
        using SqliteConnection db = BrasaRixProjectStore.OpenConnection(databasePath);
        // All conversions and the version change share one transaction, so they commit together.
        db.Open();
        using SqliteTransaction transaction = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = transaction;
        // Tables whose stored definition mentions field_layout are the structured entity tables to
        // convert.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND sql LIKE '%field_layout%';";
        var tables = new List<string>();
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Names are collected first because the reader must be closed before the same
                // command runs DDL.
                tables.Add(reader.GetString(0));
            }
        }

        foreach (string table in tables)
        {
            // Each table is copied into a single-json-column table built with
            // EntityJsonExpression. Its _search companion and the original are then dropped, the
            // copy is renamed, and the element_id and ordinal unique indexes are recreated.
            command.CommandText =
                $"CREATE TABLE \"{table}_legacy\"(internal_id TEXT NOT NULL PRIMARY KEY,element_id TEXT,ordinal INTEGER NOT NULL,json TEXT NOT NULL,entity_revision INTEGER NOT NULL);\r\n" +
                $"INSERT INTO \"{table}_legacy\" SELECT internal_id,element_id,ordinal,{BrasaRixProjectStore.EntityJsonExpression(db, "", true)},entity_revision FROM \"{table}\";\r\n" +
                $"DROP TABLE \"{table}_search\";\r\nDROP TABLE \"{table}\";\r\nALTER TABLE \"{table}_legacy\" RENAME TO \"{table}\";\r\n" +
                $"CREATE UNIQUE INDEX \"ux_{table}_element_id\" ON \"{table}\"(element_id) WHERE element_id IS NOT NULL;\r\n" +
                $"CREATE UNIQUE INDEX \"ux_{table}_ordinal\" ON \"{table}\"(ordinal);";
            await command.ExecuteNonQueryAsync();
        }

        // Both the project_state row and SQLite's user_version are set to 2.
        command.CommandText = "UPDATE project_state SET schema_version=2; PRAGMA user_version=2;";
        await command.ExecuteNonQueryAsync();
        transaction.Commit();
    }
}

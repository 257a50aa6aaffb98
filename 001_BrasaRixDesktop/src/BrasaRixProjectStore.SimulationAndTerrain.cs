/*
 * Reads one project database and one terrain raster to produce derived outputs: a streamed JSON
 * snapshot, per-collection terrain coverage counts, committed or reverted elevation edits, and
 * road features for a map viewport. Each project operation opens its own connection and
 * transaction. Before any other query it compares the stored project id and revision with the
 * caller's identity and throws if they differ. Applying elevation edits bumps the revision by one
 * and journals an "assign_terrain_z:" entry keyed by the change id. A restore must match that
 * entry exactly, so it can only undo the edit that produced the current revision.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using MicroscopicSimulation;
using MicroscopicSimulation.HighPerformance;
using StaticMultimodal.GravityGPT;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    // Snapshot state through read-only SQLite transactions while this method owns no project mutation.
    internal static Task WriteSimulationSnapshotAsync(BrasaRixProjectIdentity identity, string target, CancellationToken token = default)
        => Task.Run(async () =>
        {
            // The connection opens read-only, and every query below runs in one transaction, so
            // fields, catalog and collection rows come from the same database state.
            using var db = OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly);
            db.Open();
            using var transaction = db.BeginTransaction();
            ProjectState state = await ReadStateAsync(db, token, transaction);
            // This check runs before the output file is created, so a stale identity leaves no
            // partial snapshot behind.
            if (state.ProjectId != identity.ProjectId || state.Revision != identity.Revision)
            {
                throw new InvalidOperationException("Project changed before snapshot.");
            }
            // CreateNew throws if the target already exists, so an existing snapshot is never
            // overwritten.
            using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new Utf8JsonWriter(destination);
            writer.WriteStartObject();
            using (var fieldsCommand = db.CreateCommand())
            {
                fieldsCommand.Transaction = transaction;
                fieldsCommand.CommandText = "SELECT name,json FROM project_fields ORDER BY ordinal,name";
                using var reader = fieldsCommand.ExecuteReader();
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    writer.WritePropertyName(reader.GetString(0));
                    // Each stored field value is already JSON text and is copied into the snapshot
                    // unchanged under its field name.
                    writer.WriteRawValue(reader.GetString(1));
                    writer.Flush();
                }
            }
            // The catalog is read into a list first, so its reader is closed before each
            // collection opens its own reader on the same connection.
            var collections = new List<(string Name, string Kind)>();
            using (var catalog = db.CreateCommand())
            {
                catalog.Transaction = transaction;
                catalog.CommandText = "SELECT name,value_kind FROM collection_catalog ORDER BY ordinal,name";
                using var reader = catalog.ExecuteReader();
                while (reader.Read()) collections.Add((reader.GetString(0), reader.GetString(1)));
            }
            foreach ((string name, string kind) in collections)
            {
                // Each catalog entry must name a known model collection with the kind registered
                // for it. Any other entry aborts the snapshot, so the table name below only ever
                // comes from that known set.
                if (!ModelCollections.TryGetValue(name, out string? expected) || expected != kind)
                {
                    throw new InvalidDataException("Unsupported snapshot collection.");
                }
                writer.WritePropertyName(name);
                // An "array" collection is written as a JSON array of row values. Any other kind
                // becomes an object keyed by element_id, which is written on the line that
                // follows.
                if (kind == "array") writer.WriteStartArray(); else writer.WriteStartObject();
                using var command = db.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = $"SELECT element_id,{EntityJsonExpression(db, "", true)} FROM {QuoteIdentifier(name)} ORDER BY ordinal";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    if (kind != "array") writer.WritePropertyName(reader.GetString(0));
                    writer.WriteRawValue(reader.GetString(1));
                    // Rows are flushed only after more than 1 MiB is pending, which bounds the
                    // writer's buffer on large collections. The project fields above are flushed
                    // one at a time.
                    if (writer.BytesPending > 1048576) writer.Flush();
                }
                if (kind == "array") writer.WriteEndArray(); else writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.Flush();
        }, token);

    // Readiness is read by the one consistent reader (BrasaRixProjectStore.SimulationReadinessReader.cs).
    internal static Task<SimulationReadiness> ReadSimulationReadinessAsync(string path, CancellationToken token = default) => new SimulationReadinessReader { path = path, token = token }.ReadAsync();

    /// <summary>
    /// Returns on the first object whose flow, taken from "flow" or else from "properties.flow", is
    /// true or parses as a number above zero. For example,
    /// [{"flow":"0"},{"properties":{"flow":2.5}}] gives (true, true), while [{"flow":0}] gives
    /// (true, false) and [] gives (false, false). Elements that are not objects are skipped but
    /// still count toward Present.
    /// </summary>
    private static (bool Present, bool Reachable) PairFacts(JsonElement pairs, CancellationToken token)
    {
        foreach (JsonElement pair in pairs.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            if (pair.ValueKind != JsonValueKind.Object) continue;
            if (!pair.TryGetProperty("flow", out JsonElement flow)) flow = default;
            // The nested properties.flow is used only when the top-level flow is absent or null. A
            // top-level false or 0 is kept and not overridden.
            if (flow.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null && pair.TryGetProperty("properties", out JsonElement properties) && properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty("flow", out JsonElement nested))
            {
                flow = nested;
            }
            if (flow.ValueKind == JsonValueKind.True || (flow.ValueKind is JsonValueKind.Number or JsonValueKind.String && double.TryParse(flow.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0))
            {
                return (true, true);
            }
        }
        return (pairs.GetArrayLength() > 0, false);
    }
    // Measure the requested raster fixed-point in the .NET process, then let SQL join raster and project geometry.
    internal static async Task<JsonElement> MeasureTerrainCoverageAsync(BrasaRixProjectIdentity project, string terrainPath)
    {
        await using var terrain = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = terrainPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
        await terrain.OpenAsync();
        var format = await TerrainContractService.TerrainBands(terrain);
        var companions = await TerrainContractService.ReadCompanions(Path.GetDirectoryName(terrainPath)!, terrainPath);
        // The tile window spans the whole band in Mercator units. Its width and height are clamped
        // to at least 1e-7, so a degenerate band still gives a positive extent. This read cannot
        // be cancelled.
        var tile = await TerrainService.ReadTileAsync(terrain, (float)MercatorX(format.WestLongitude), (float)MercatorY(format.NorthLatitude), (float)Math.Max(Math.Abs(MercatorX(format.EastLongitude) - MercatorX(format.WestLongitude)), 1e-7), (float)Math.Max(Math.Abs(MercatorY(format.NorthLatitude) - MercatorY(format.SouthLatitude)), 1e-7), false, TerrainTileLimits.MaximumSourceDecodeBytes, CancellationToken.None);
        // The cell indexing in the other overload assumes the tile arrays have exactly the band's
        // width and height. A mismatch stops the measurement here.
        if (tile is null || tile.Width != format.Width || tile.Height != format.Height)
        {
            throw new InvalidOperationException("The terrain source and model-scale sampling disagree.");
        }
        using SHA256 digest = SHA256.Create();
        // The digest covers the elevation integers as their in-memory bytes, followed by the
        // observation bytes. It is returned as lowercase hex.
        digest.TransformBlock(System.Runtime.InteropServices.MemoryMarshal.AsBytes(tile.Elevations.AsSpan()).ToArray(), 0, tile.Elevations.Length * sizeof(int), null, 0);
        digest.TransformFinalBlock(tile.DtmObservations, 0, tile.DtmObservations.Length);
        return await MeasureTerrainCoverageAsync(project, format, companions, tile.Elevations, tile.DtmObservations, Convert.ToHexString(digest.Hash!).ToLowerInvariant());
    }

    // Each node and link vertex is placed on the measured raster: covered when its cell holds a
    // DTM observation, missing when the cell has none, outside when it falls beyond the band.
    internal static async Task<JsonElement> MeasureTerrainCoverageAsync(BrasaRixProjectIdentity project, TerrainBandFormat format, string[] companions, int[] elevations, byte[] observations, string digest)
    {
        using var db = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        using var tx = db.BeginTransaction();
        var state = await ReadStateAsync(db, CancellationToken.None, tx);
        // This is the same identity guard as the snapshot. Coverage is only reported against the
        // revision the caller holds.
        if (state.ProjectId != project.ProjectId || state.Revision != project.Revision) throw new InvalidOperationException("The project changed. Refresh terrain before measuring coverage.");
        double west = MercatorX(format.WestLongitude), north = MercatorY(format.NorthLatitude);
        // Cell size is the band extent divided by the cell count. For example, a Mercator width of
        // 0.01 over 100 columns gives cellWidth 0.0001.
        double cellWidth = Math.Max(Math.Abs(MercatorX(format.EastLongitude) - west), 1e-7) / format.Width, cellHeight = Math.Max(Math.Abs(MercatorY(format.SouthLatitude) - north), 1e-7) / format.Height;
        var collections = new List<object>();
        foreach (var collection in new[] { "nodes", "links" })
        {
            long vertices = 0, covered = 0, missing = 0, outside = 0;
            using var query = db.CreateCommand();
            query.Transaction = tx;
            query.CommandText = $"SELECT {EntityJsonExpression(db, "", forceFullJson: true)} FROM {QuoteIdentifier(collection)} ORDER BY ordinal";
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                using var entity = JsonDocument.Parse(reader.GetString(0));
                // Entities without an object geometry that has coordinates add nothing to any
                // counter.
                if (entity.RootElement.TryGetProperty("geometry", out var geometry) && geometry.ValueKind == JsonValueKind.Object && geometry.TryGetProperty("coordinates", out var coordinates)) Visit(coordinates);
            }
            collections.Add(new { collection, vertices, covered, missing, outside });

            // This descends through nested coordinate arrays until it reaches an array whose first
            // element is a number, which it treats as one vertex. Points, lines and polygons all
            // reduce to their vertices this way.
            void Visit(JsonElement position)
            {
                if (position.ValueKind != JsonValueKind.Array || position.GetArrayLength() == 0) return;
                if (position[0].ValueKind != JsonValueKind.Number) { foreach (var inner in position.EnumerateArray()) Visit(inner); return; }
                vertices++;
                // With west 0.5 and cellWidth 0.0001, a vertex at Mercator x 0.50025 lands in
                // column floor(2.5) = 2. Rows use the same formula measured from north.
                int column = (int)Math.Floor((MercatorX(position[0].GetDouble()) - west) / cellWidth), row = (int)Math.Floor((MercatorY(position[1].GetDouble()) - north) / cellHeight);
                if (column < 0 || row < 0 || column >= format.Width || row >= format.Height) outside++;
                else if (observations[row * format.Width + column] > 0) covered++;
                else missing++;
            }
        }
        // Only cells with a nonzero observation byte count toward coverage and elevation range.
        // Elevations are reported as the stored integer divided by 1000, and both are null when no
        // cell is observed.
        var observed = Enumerable.Range(0, observations.Length).Where(i => observations[i] > 0).ToArray();
        return TerrainService.Json(new
        {
            projectId = project.ProjectId, revision = project.Revision, digest, companions, format,
            rasterCoverage = observations.Length == 0 ? 0 : (double)observed.Length / observations.Length,
            minElevation = observed.Length == 0 ? (double?)null : observed.Min(i => elevations[i]) / 1000d,
            maxElevation = observed.Length == 0 ? (double?)null : observed.Max(i => elevations[i]) / 1000d,
            collections
        });
    }

    /// <summary>
    /// A feature counts as a structure when bridge or tunnel holds any value other than "no",
    /// "false" or "0", compared case-insensitively. Otherwise it counts when layer parses to a
    /// nonzero number. For example, bridge "yes" or layer "-1" gives true, while tunnel "No" alone
    /// gives false.
    /// </summary>
    internal static bool IsTerrainStructure(JsonNode feature)
    {
        if (feature is not JsonObject) return false;
        // Tags are read from the properties object when there is one, otherwise from the feature
        // itself.
        JsonNode properties = feature["properties"] as JsonObject ?? feature;
        JsonObject? osm = properties["osm"] as JsonObject;
        foreach (string key in new[] { "bridge", "tunnel" })
        {
            // An osm sub-object value wins over a plain property of the same key. An osm "no"
            // therefore hides a plain "yes".
            string? value = (osm?[key] ?? properties[key])?.ToString().ToLowerInvariant();
            if (!string.IsNullOrEmpty(value) && value is not ("no" or "false" or "0")) return true;
        }
        return double.TryParse((osm?["layer"] ?? properties["layer"])?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double layer) && layer != 0;
    }

    internal static async Task<JsonElement> EnrichTerrainAsync(BrasaRixProjectIdentity project, JsonElement args, Action<JsonElement>? progress, CancellationToken token)
    {
        // Without a path the run's own terrain.sqlite is measured, as terrain_coverage does.
        string terrainPath = args.TryGetProperty("path", out JsonElement pathValue) && pathValue.GetString() is { } given ? given
            : Path.Combine(TerrainService.RunPath(project, TerrainService.Required(args, "runId")), "terrain.sqlite");
        // The coverage result is discarded. The call still throws if the raster does not match its
        // band or the project revision moved, which stops the worker from starting.
        await MeasureTerrainCoverageAsync(project, terrainPath);
        return await AssignTerrainWithWorker(args, project, token, progress ?? (_ => { }));
    }

    /// <summary>
    /// Recovery reads a staged elevation file from the run directory and writes its original JSON
    /// back to the project.
    /// </summary>
    internal static async Task<JsonElement> RestoreTerrainAsync(BrasaRixProjectIdentity project, JsonElement args)
    {
        string runDirectory = TerrainService.RunPath(project, TerrainService.Required(args, "runId"));
        string changeId = TerrainService.Required(args, "changeId");
        // Requiring a 32-hex-digit "N" Guid keeps the change id safe to splice into the staged
        // file name below.
        if (!Guid.TryParseExact(changeId, "N", out _)) throw new InvalidDataException("Invalid change identifier.");
        string source = Path.Combine(runDirectory, $"elevation-{changeId}.sqlite");
        var builder = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly };
        using var stage = new SqliteConnection(builder.ToString());
        stage.Open();
        using var query = stage.CreateCommand();
        query.CommandText = "SELECT value FROM metadata WHERE key='appliedRevision'";
        // The staged file must record that it was applied at exactly the current revision. After
        // any later edit, recovery is refused.
        if (Convert.ToString(query.ExecuteScalar(), CultureInfo.InvariantCulture) != project.Revision.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("Recovery is only automatic immediately after that elevation revision. Later edits must be preserved.");
        }
        return TerrainService.Json(new { revision = await ApplyTerrainChangesAsync(project, stage, true, changeId, CancellationToken.None), ok = true, restored = true });
    }

    /// <summary>
    /// This publishes staged entity JSON in one transaction and returns the new revision. When no
    /// rows are staged it returns the unchanged revision.
    /// </summary>
    private static async Task<long> ApplyTerrainChangesAsync(BrasaRixProjectIdentity project, SqliteConnection staged, bool restore, string changeId, CancellationToken token)
    {
        using var db = OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite);
        db.Open();
        using var tx = db.BeginTransaction();
        ProjectState state = await ReadStateAsync(db, token, tx);
        if (state.ProjectId != project.ProjectId || state.Revision != project.Revision)
        {
            throw new InvalidOperationException("Project changed during terrain preparation. No Z values were published.");
        }
        if (restore)
        {
            // A restore also requires the journal entry at the current revision to be this
            // change's assign operation, which ApplyTerrainChangesAsync writes when it commits.
            using var proof = db.CreateCommand(); proof.Transaction = tx;
            proof.CommandText = "SELECT operation FROM change_journal WHERE revision=$revision";
            proof.Parameters.AddWithValue("$revision", project.Revision);
            if (proof.ExecuteScalar()?.ToString() != "assign_terrain_z:" + changeId) throw new InvalidOperationException("This recovery file does not own the current model revision.");
        }
        var collections = new HashSet<string>(StringComparer.Ordinal);
        bool spatialChanged = false;
        using var query = staged.CreateCommand();
        // Column order is swapped for a restore, so column 2 is always the JSON being written and
        // column 3 the JSON being replaced.
        query.CommandText = "SELECT collection,internal_id," + (restore
            ? "original_json,updated_json" : "updated_json,original_json") + " FROM changes ORDER BY collection,internal_id";
        using var rows = query.ExecuteReader();
        while (rows.Read())
        {
            token.ThrowIfCancellationRequested();
            string collection = rows.GetString(0);
            if (!ModelCollections.ContainsKey(collection)) throw new InvalidDataException("Unknown elevation collection.");
            // Each touched collection's search table is dropped once, when that collection is
            // first seen. It is rebuilt after all rows are applied.
            if (collections.Add(collection)) await ExecuteNonQueryAsync(db, tx, $"DROP TABLE IF EXISTS {QuoteIdentifier(collection + "_search")};", token);
            BrasaRixRowCodec.Row row = BrasaRixRowCodec.Split(rows.GetString(2));
            using var update = db.CreateCommand();
            update.Transaction = tx;
            update.CommandText = $"UPDATE {QuoteIdentifier(collection)} SET json=$json,field_layout=$layout,geometry=$geometry,search_text=$search,entity_revision=entity_revision+1 WHERE internal_id=$id";
            update.Parameters.AddWithValue("$json", row.Json);
            update.Parameters.AddWithValue("$layout", row.Layout);
            update.Parameters.AddWithValue("$geometry", (object?)row.Geometry ?? DBNull.Value);
            update.Parameters.AddWithValue("$search", row.SearchText);
            update.Parameters.AddWithValue("$id", rows.GetString(1));
            // Exactly one row must match each staged id. Otherwise the exception leaves the
            // transaction uncommitted, so no rows are published.
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("An elevation target disappeared.");
            using JsonDocument before = JsonDocument.Parse(rows.GetString(3));
            using JsonDocument after = JsonDocument.Parse(rows.GetString(2));
            bool beforeHasBounds = TryReadSpatialBounds(before.RootElement, out BrasaRixSpatialExtent beforeBounds);
            bool afterHasBounds = TryReadSpatialBounds(after.RootElement, out BrasaRixSpatialExtent afterBounds);
            // The spatial index is touched only when the presence of bounds or the bounds
            // themselves differ between the old and new JSON.
            if (beforeHasBounds == afterHasBounds && (!beforeHasBounds || beforeBounds == afterBounds)) continue;
            using var remove = db.CreateCommand();
            remove.Transaction = tx;
            remove.CommandText = "DELETE FROM spatial_index WHERE spatial_id IN (SELECT spatial_id FROM spatial_entities WHERE collection_name=$collection AND internal_id=$id); DELETE FROM spatial_entities WHERE collection_name=$collection AND internal_id=$id;";
            remove.Parameters.AddWithValue("$collection", collection);
            remove.Parameters.AddWithValue("$id", rows.GetString(1));
            remove.ExecuteNonQuery();
            // The old spatial rows are always removed. New ones are inserted only if the new JSON
            // still has bounds.
            if (afterHasBounds) await InsertSpatialEntityAsync(db, tx, collection, rows.GetString(1), afterBounds, token);
            spatialChanged = true;
        }
        // With no staged rows, nothing is journaled and the revision stays as it was.
        if (collections.Count == 0) { tx.Rollback(); return project.Revision; }
        foreach (string collection in collections) await BuildStructuredSearchIndexAsync(db, tx, collection, token, false);
        // A chunk can replace the z-range of an existing spatial row. Rebuild only these bounded statistics after such
        // changes; coordinate-only chunks retain the existing profiles and spatial rows.
        if (spatialChanged)
        {
            await ExecuteNonQueryAsync(db, tx, "DELETE FROM collection_statistics", token);
            await RebuildCollectionStatisticsAsync(db, tx, token);
        }
        // The revision bump and its journal entry are committed together with the row updates. The
        // "assign_terrain_z:" entry is what a later restore checks against.
        long revision = project.Revision + 1;
        using (var command = db.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "UPDATE project_state SET revision=$revision,updated_utc=$utc WHERE singleton=1; INSERT INTO change_journal(revision,operation,created_utc) VALUES($revision,$operation,$utc);";
            command.Parameters.AddWithValue("$revision", revision);
            command.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$operation", (restore ? "restore_terrain_z:" : "assign_terrain_z:") + changeId);
            command.ExecuteNonQuery();
        }
        // This is the last point where cancellation can abort. After the commit the change is
        // published.
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return revision;
    }

    /// <summary>
    /// Looks a link up by element_id first. Failing that, an id made of the reserved prefix
    /// followed by a non-negative integer is read as an ordinal and matched only among links with
    /// no element_id. Those are the ids RoadFeatureIdentity generates.
    /// </summary>
    internal static (int Ordinal, JsonElement Road)? ReadTransitRoad(SqliteConnection db, SqliteTransaction tx, string id)
    {
        using var q = db.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT ordinal,element_id," + EntityJsonExpression(db, "", true) + " FROM links WHERE element_id=$id";
        q.Parameters.AddWithValue("$id", id);
        (int Ordinal, JsonElement Road)? read()
        {
            // Each call executes the command as it currently stands, so the same command can be
            // reused after its text changes for the ordinal fallback.
            using var r = q.ExecuteReader();
            return !r.Read() ? null : (r.GetInt32(0), ReadFeature(r.GetString(2)));
        }
        (int Ordinal, JsonElement Road)? value = read();
        if (value is not null) return value;
        if (!id.StartsWith(TransitRoadOrdinalPrefix, StringComparison.Ordinal) || !int.TryParse(id.AsSpan(TransitRoadOrdinalPrefix.Length), out int ordinal) || ordinal < 0) return null;
        q.CommandText = "SELECT ordinal,element_id," + EntityJsonExpression(db, "", true) + " FROM links WHERE ordinal=$ordinal AND (element_id IS NULL OR element_id='')";
        q.Parameters.AddWithValue("$ordinal", ordinal);
        return read();
    }

    /// <summary>
    /// Returns a road that already has an id unchanged, unless that id uses the reserved prefix,
    /// which would collide with generated ids. A road without an id is copied, and prefix plus
    /// ordinal is written into properties.id along with nativeRoadOrdinal.
    /// </summary>
    private static JsonElement RoadFeatureIdentity(JsonElement feature, string? id, long ordinal)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            if (id.StartsWith(TransitRoadOrdinalPrefix, StringComparison.Ordinal)) throw new InvalidDataException("A source road ID conflicts with the reserved native ordinal prefix.");
            return feature;
        }
        var draft = JsonNode.Parse(feature.GetRawText())!.AsObject();
        JsonObject properties = draft["properties"]?.AsObject() ?? throw new InvalidDataException("Road feature properties are missing.");
        properties["id"] = TransitRoadOrdinalPrefix + ordinal.ToString(CultureInfo.InvariantCulture);
        properties["nativeRoadOrdinal"] = ordinal;
        return JsonSerializer.SerializeToElement(draft);
    }

    // Answer native public road requests without returning the bounded transit editor's 2000-feature envelope.
    private static JsonElement TransitRoadViewport(SqliteConnection db, SqliteTransaction tx, JsonElement args, Func<string, string, JsonElement?> source)
    {
        // Selected links are loaded first, and every one must exist. Viewport roads fill the
        // remaining room, up to 2000 roads and 6,000,000 characters of raw JSON in total.
        JsonElement bounds = args.GetProperty("bounds");
        var query = new BrasaRixViewportQuery(bounds.GetProperty("west").GetDouble(), bounds.GetProperty("south").GetDouble(), bounds.GetProperty("east").GetDouble(), bounds.GetProperty("north").GetDouble(), ["links"], 2000);
        ValidateViewportQuery(query);
        string[] selected = args.TryGetProperty("linkIds", out JsonElement ids) ? JsonSerializer.Deserialize<string[]>(ids) ?? [] : [];
        // This accepts at most 5000 selected ids, each non-blank and no longer than 300
        // characters. Duplicates are dropped before lookup.
        if (selected.Length > 5000 || selected.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 300)) throw new InvalidDataException("Invalid selected road sequence.");
        var roads = new Dictionary<string, JsonElement>();
        int bytes = 0;
        bool truncated = false;
        foreach (string id in selected.Distinct())
        {
            JsonElement road = source("links", id) ?? throw new InvalidDataException("Missing selected network link: " + id);
            bytes += road.GetRawText().Length;
            if (bytes > 6_000_000) throw new InvalidDataException("Selected path exceeds the map editor geometry budget.");
            roads.Add(id, road);
        }
        // Requesting 2001 rows lets the loop detect that more than 2000 roads fall in the
        // viewport.
        using var q = CreateViewportCommand(db, "links", query, 2001);
        q.Transaction = tx;
        // This text rewrite adds element_id and ordinal as columns 1 and 2. It depends on the
        // generated viewport SQL containing that exact FROM fragment.
        q.CommandText = q.CommandText.Replace("FROM spatial_index AS spatial", ",entity.element_id,entity.ordinal FROM spatial_index AS spatial");
        using var r = q.ExecuteReader();
        int viewportRoads = 0;
        while (r.Read())
        {
            string raw = r.GetString(0);
            // The budget is counted in string characters and checked before a road is added. For
            // example, 5,990,000 characters already used plus a 20,000-character road marks the
            // result truncated.
            if (++viewportRoads > 2000 || bytes + raw.Length > 6_000_000) { truncated = true; break; }
            using var doc = JsonDocument.Parse(raw);
            // A road ID is native metadata, not necessarily a source FeatureService identity. Source GeoJSON may carry
            // neither an ID nor OBJECTID. Inject a deterministic native-ordinal identity so hover, selection, and manual
            // path persistence can work without silently collapsing distinct roads into an empty identifier.
            string? identity = r.IsDBNull(1) ? null : r.GetString(1);
            JsonElement road = RoadFeatureIdentity(doc.RootElement, identity, r.GetInt64(2));
            // Selected roads keep precedence: a viewport road with an id already present is
            // skipped and adds nothing to the budget. Cloning is required because the parsed
            // document is disposed at the end of each iteration.
            if (roads.TryAdd(TransitDesignDrawing.Id(road), road.Clone()))
            {
                bytes += raw.Length;
            }
        }
        return TransitDesignModel.Json(new
        {
            features = roads.Values.Select(road =>
            {
                // Each output feature is a fresh mutable copy that gains a transitBusAllowed
                // property.
                JsonNode clone = JsonNode.Parse(road.GetRawText())!;
                clone["properties"]!["transitBusAllowed"] = JsonSerializer.SerializeToNode(TransitBusAccess.Source(road));
                return clone;
            }),
            truncated, viewportFeatureLimit = 2000
        });
    }
}

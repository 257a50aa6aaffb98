/*
 * Supports the project store with small helper types and the routine that creates a new project.
 * TransitReferenceScope resolves references from a cache, then from local features, then from
 * storage, and records an issue for each miss. RailReferenceBuilder gathers railway ways, tram
 * route members and node coordinates from OSM data, then streams each link as a GeoJSON feature
 * through a shared Utf8JsonWriter. CreateNewProjectAsync reserves the database file and writes the
 * schema and model in one transaction. It then commits and reads the result back, and on any
 * failure it deletes the database and the directories it created.
 */
using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.Common;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrasaRix.TransitOperations;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace BrasaRix.Desktop;

internal static partial class BrasaRixProjectStore
{
    private sealed partial class TransitReferenceScope
    {
        /// <summary>
        /// Checks the snapshot cache first, then localFeatures, and only then storage. Only a found
        /// value is cached, so asking again for a missing key repeats the lookup and adds another
        /// issue.
        /// </summary>
        internal JsonElement? Resolve(string collection, string id)
        {
            // The key joins collection and id with a slash; for example "stops" and "S1" give
            // "stops/S1".
            var key = collection + "/" + id;
            if (snapshot.TryGetValue(key, out var cached)) return cached;
            JsonElement? resolved = localFeatures.TryGetValue(key, out var local) ? local : ResolveStored(collection, id);
            if (resolved.HasValue) snapshot[key] = resolved.GetValueOrDefault();
            else issues.Add(new TransitDesignIssue("missing_reference", id, "error", "Missing " + collection + " reference: " + id));
            return resolved;
        }
    }

    private sealed class AllowedFieldFilter
    {
        public HashSet<string> allowed = null!;

        /// <summary>
        /// A field is dropped only when its name is in allowed and its value is a JSON object. With
        /// "geometry" allowed, an object geometry is dropped but a string geometry is kept.
        /// </summary>
        internal bool Keep(JsonProperty field) =>
            !allowed.Contains(field.Name) || field.Value.ValueKind != JsonValueKind.Object;
    }

    private sealed class EntityWriteScope
    {
        public IProgress<BrasaRixProjectWriteProgress>? progress;
        public CancellationToken cancellationToken;
        public List<PendingEntityMutation> pending = null!;
        public Stopwatch timer = null!;
        public SqliteConnection connection = null!;

        /// <summary>
        /// The total is the current pending.Count and the elapsed seconds come from the shared
        /// timer.
        /// </summary>
        internal void Report(string phase, string message, long completed) =>
            progress?.Report(new BrasaRixProjectWriteProgress(phase, message, completed, pending.Count, timer.Elapsed.TotalSeconds));

        /// <summary>
        /// A passive checkpoint copies WAL frames it can without waiting on other readers or
        /// writers.
        /// </summary>
        internal Task CheckpointAsync() =>
            ExecuteNonQueryAsync(connection, "PRAGMA wal_checkpoint(PASSIVE);", cancellationToken);
    }

    private sealed class ElementIdMatcher
    {
        public string elementId = null!;

        /// <summary>
        /// An item matches on either properties.id or a top-level id. Null-conditional access makes
        /// a missing node compare as null, which never equals the non-null elementId.
        /// </summary>
        internal bool Matches(JsonNode? item) =>
            item?["properties"]?["id"]?.ToString() == elementId || item?["id"]?.ToString() == elementId;
    }

    private sealed class PendingMutationMatcher
    {
        public PendingEntityMutation edit = null!;

        /// <summary>
        /// Two mutations are the same target when collection and element id both agree; other
        /// fields are ignored.
        /// </summary>
        internal bool Matches(PendingEntityMutation item) =>
            item.Collection == edit.Collection && item.ElementId == edit.ElementId;
    }

    private sealed class RailReferenceBuilder
    {
        public IProgress<BrasaRixProjectWriteProgress>? progress;
        public List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes)> ways = null!;
        public HashSet<long> wanted = null!;
        public HashSet<long> tramRouteWays = null!;
        public Dictionary<long, (double Longitude, double Latitude)> coordinates = null!;
        public HashSet<long> junctions = null!;
        public int links;
        public Utf8JsonWriter json = null!;

        internal void ReportProgress(string phase, long completed, long total) =>
            progress?.Report(new BrasaRixProjectWriteProgress(phase, "Preparing public transport sources", completed, total, 0));

        internal void AddWay(OsmPbfWay way)
        {
            // Passing true tests the way as if it belonged to a tram route, so tram candidates
            // survive here. IsNotRailway later repeats the test with the way's real membership in
            // tramRouteWays.
            if (AutomaticRailwayModes(way.Tags, true).Length == 0) return;
            var nodes = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            // A way needs at least two nodes to form a segment.
            if (nodes.Length < 2) return;
            ways.Add((way.Id, way.Tags, nodes));
            wanted.UnionWith(nodes);
            // The budget is checked after the union, so one way's nodes can push the count past
            // 2,000,000 before the throw.
            if (wanted.Count > 2_000_000)
                throw new InvalidDataException("Regional railway reference exceeds the supported node budget.");
        }

        internal void ReportWayProgress(long completed, long total) => ReportProgress("rail-reference-ways", completed, total);

        internal void AddTramRoute(OsmPbfRelation relation)
        {
            if (relation.Tags.GetValueOrDefault("type") != "route" || relation.Tags.GetValueOrDefault("route") != "tram") return;
            foreach (var member in relation.Members)
            {
                // Only way members with an empty, forward or backward role count as track; other
                // roles and member types are skipped.
                if (member.Type == "way" && member.Role is "" or "forward" or "backward")
                    tramRouteWays.Add(member.Reference);
            }
        }

        internal bool IsNotRailway((long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes) way) =>
            AutomaticRailwayModes(way.Tags, tramRouteWays.Contains(way.Id)).Length == 0;

        internal void AddNode(OsmPbfNode node)
        {
            // Nodes with non-finite coordinates are left out. Dictionary.Add throws if the same
            // node id arrives twice.
            if (double.IsFinite(node.Longitude) && double.IsFinite(node.Latitude))
                coordinates.Add(node.Id, (node.Longitude, node.Latitude));
        }

        internal void ReportNodeProgress(long completed, long total) => ReportProgress("rail-reference-nodes", completed, total);

        internal bool IsJunction(KeyValuePair<long, (double Longitude, double Latitude)> entry) => junctions.Contains(entry.Key);

        internal void WriteLink(long[] ids, string direction, double metres,
            (long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes) way, string type, string[] modes, int segment)
        {
            // The pre-increment counts this link first, so the 4,000,001st link throws before
            // anything is written for it.
            if (++links > 4_000_000)
                throw new InvalidDataException("Regional railway reference exceeds the supported link budget.");
            json.WriteStartObject();
            json.WriteString("type", "Feature");
            json.WriteStartObject("geometry");
            json.WriteString("type", "LineString");
            json.WriteStartArray("coordinates");
            foreach (var id in ids)
            {
                json.WriteStartArray();
                // The indexer throws if a node in ids has no stored coordinate.
                WritePoint(coordinates[id]);
                json.WriteEndArray();
            }
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteStartObject("properties");
            // For way 42, segment 3 and direction "f", the id is "rail:osm:" plus
            // OsmWayIdentifier(42), then ":3:f".
            json.WriteString("id", $"rail:osm:{OsmWayIdentifier(way.Id)}:{segment}:{direction}");
            json.WriteString("tail", OsmNodeIdentifier(ids[0]));
            json.WriteString("head", OsmNodeIdentifier(ids[^1]));
            json.WriteString("ltyp", type);
            json.WriteNumber("leng", metres);
            json.WriteBoolean("automatic_rail_reference", true);
            json.WriteStartObject("access");
            // Every mode in this fixed list is written as true or false, and modes outside the
            // list are not written.
            foreach (var mode in new[] { "train", "tram", "metro", "car", "walk", "bike", "bus" })
                json.WriteBoolean(mode, modes.Contains(mode));
            json.WriteEndObject();
            json.WriteStartObject("osm");
            // Sorting the tags by key gives the same output for the same way. The id and direction
            // entries follow the tags.
            foreach (var tag in way.Tags.OrderBy(x => x.Key))
                json.WriteString(tag.Key, tag.Value);
            json.WriteString("id", OsmWayIdentifier(way.Id));
            // Any direction other than "f" is written as backward.
            json.WriteString("direction", direction == "f" ? "forward" : "backward");
            json.WriteEndObject();
            json.WriteEndObject();
            json.WriteEndObject();
        }

        /// <summary>
        /// With no second point, the coordinates array holds one flat longitude and latitude pair.
        /// With two points, it holds two nested positions.
        /// </summary>
        internal void WriteGeometry(string type, (double Longitude, double Latitude) first, (double Longitude, double Latitude)? second)
        {
            json.WriteStartObject("geometry");
            json.WriteString("type", type);
            json.WriteStartArray("coordinates");
            if (!second.HasValue) WritePoint(first);
            else
            {
                json.WriteStartArray();
                WritePoint(first);
                json.WriteEndArray();
                json.WriteStartArray();
                WritePoint(second.Value);
                json.WriteEndArray();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        internal void WritePoint((double Longitude, double Latitude) point)
        {
            // Positions are written longitude first, as GeoJSON requires.
            json.WriteNumberValue(point.Longitude);
            json.WriteNumberValue(point.Latitude);
        }
    }

    public async static Task<BrasaRixProjectSnapshot> CreateNewProjectAsync(
        string projectDirectory,
        string projectId,
        string projectName,
        JsonElement model,
        IProgress<BrasaRixProjectWriteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Normalising to a full path without a trailing separator makes the Path.Combine results
        // below consistent.
        projectDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDirectory));
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentException("Project id is required.", nameof(projectId));
        if (string.IsNullOrWhiteSpace(projectName)) throw new ArgumentException("Project name is required.", nameof(projectName));
        if (model.ValueKind != JsonValueKind.Object) throw new ArgumentException("The project model must be a JSON object.", nameof(model));

        // Remembers whether the folder existed so cleanup only targets directories this call
        // created.
        var createdDirectory = !Directory.Exists(projectDirectory);
        if (!createdDirectory && Directory.EnumerateFileSystemEntries(projectDirectory).Any())
            throw new InvalidOperationException("The selected project folder is not empty.");
        Directory.CreateDirectory(projectDirectory);
        var objectsDirectory = Path.Combine(projectDirectory, "objects");
        var cacheDirectory = Path.Combine(projectDirectory, "cache");
        var createdObjectsDirectory = !Directory.Exists(objectsDirectory);
        var createdCacheDirectory = !Directory.Exists(cacheDirectory);
        var databasePath = Path.Combine(projectDirectory, DatabaseFileName);
        // A file created by someone else after this check is caught by CreateNewMode below.
        if (File.Exists(databasePath)) throw new InvalidOperationException("The selected folder already contains a BrasaRix project.");
        try
        {
            // FileMode.CreateNew fails if the file already exists, so the database file is claimed
            // without a race. The stream is closed at once.
            using (var _ = new FileStream(databasePath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        }
        catch (IOException) when (File.Exists(databasePath))
        {
            throw new InvalidOperationException("The selected project folder is not empty.");
        }
        try
        {
            progress?.Report(new BrasaRixProjectWriteProgress("initializing", "Creating the project database", null, null, 0));
            Directory.CreateDirectory(objectsDirectory); Directory.CreateDirectory(cacheDirectory);
            // The connection and transaction live inside the try block, so they are disposed
            // before the catch deletes the files.
            await using var connection = OpenConnection(databasePath, SqliteOpenMode.ReadWrite);
            await connection.OpenAsync(cancellationToken);
            // WAL with FULL synchronous makes each commit durable.
            await ExecuteNonQueryAsync(connection, "PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL;", cancellationToken);
            // Schema and model share one transaction, so the model either lands whole or not at
            // all.
            using var transaction = connection.BeginTransaction();
            await WriteNewSchemaAsync(connection, transaction, projectId.Trim(), projectName.Trim(), cancellationToken);
            // The clock starts after schema creation, so reported seconds cover only the model
            // write and later steps.
            var clock = Stopwatch.StartNew();
            void Report(string phase, string message, long? completed, long? count) =>
                progress?.Report(new BrasaRixProjectWriteProgress(phase, message, completed, count, clock.Elapsed.TotalSeconds));
            // Entities are counted up front so progress reports have a fixed total.
            var total = CountModelEntities(model);
            await ReplaceModelAsync(connection, transaction, model, 0, false,
                true,
                total, Report, cancellationToken);
            Report("committing", "Publishing the durable database revision", null, null);
            await transaction.CommitAsync(cancellationToken);
            Report("loading", "Validating the completed project", null, null);
            // CancellationToken.None keeps a late cancellation from failing the read after commit,
            // which would send a committed project to the cleanup below.
            var result = await ReadSnapshotAsync(connection, projectDirectory, databasePath, CancellationToken.None);
            Report("completed", "Project database ready", total, total);
            return result;
        }
        catch
        {
            // The database files go first, then the children before the project folder, so the
            // parent can be empty when its turn comes.
            DeleteDatabaseFiles(databasePath);
            DeleteCreatedEmptyDirectory(cacheDirectory, createdCacheDirectory);
            DeleteCreatedEmptyDirectory(objectsDirectory, createdObjectsDirectory);
            DeleteCreatedEmptyDirectory(projectDirectory, createdDirectory);
            throw;
        }
    }
}

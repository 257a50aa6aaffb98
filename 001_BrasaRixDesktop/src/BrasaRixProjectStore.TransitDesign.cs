/*
 * Dispatches transit design commands against a project's SQLite database inside one transaction,
 * read-only for every command except save. Catalog and load list or return stored design versions
 * and flag those built on an older project revision. Search, road view, drawing, road-path and
 * route-import commands read transit features for the editor. The remaining commands parse a plan,
 * resolve every stop, segment, link and route it references into a sorted snapshot, evaluate it
 * and hash the snapshot; check returns that report, while save also requires a structurally valid
 * plan and appends it as a new version row before committing.
 */
using System;using System.Collections.Concurrent;using System.Collections.Generic;using System.ComponentModel;using System.Data;using System.Data.Common;using System.Diagnostics;using System.Diagnostics.CodeAnalysis;using System.Globalization;using System.IO;using System.IO.Compression;using System.IO.Pipes;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Http.Headers;using System.Net.Http.Json;using System.Net.Sockets;using System.Reflection;using System.Runtime.CompilerServices;using System.Runtime.InteropServices;using System.Runtime.Loader;using System.Security.Cryptography;using System.Text;using System.Text.Encodings.Web;using System.Text.Json;using System.Text.Json.Nodes;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using Microsoft.Data.Sqlite;using MicroscopicSimulation;using ParkingDesign;using SignalDesign;using SQLitePCL;using JsonElement=System.Text.Json.JsonElement;

namespace BrasaRix.Desktop;
internal static partial class BrasaRixProjectStore {
    /// <summary>
    /// Unknown commands are rejected before the project is inspected or any connection is opened.
    /// </summary>
    internal static async Task<JsonElement> TransitDesignAsync(string command, JsonElement args) {
        if (!TransitDesignService.Handles(command)) {
            throw new InvalidDataException("Unknown transit design operation.");
        }
        BrasaRixProjectIdentity project = await InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        // Only save writes; every other branch returns before the insert, so its transaction is
        // disposed without a commit.
        bool write = string.Equals(command, "transit_design_save", StringComparison.Ordinal);
        using SqliteConnection db = OpenConnection(project.DatabasePath, write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly);
        // The argument is the deferred flag, so reads take a deferred transaction while save
        // starts one that takes its write lock at once, keeping the revision read next valid until
        // the insert commits.
        db.Open(); using SqliteTransaction tx = db.BeginTransaction(!write);
        // State is read in the same transaction as every later query, so revision checks and
        // feature reads see one consistent database.
        ProjectState state = await ReadStateAsync(db, CancellationToken.None, tx);
        // Both local functions close over this connection and transaction, so helpers handed
        // LoadFeature read features in the same snapshot; versions are looked up within the
        // current project ID.
        JsonElement? LoadFeature(string collection, string id) => ReadTransitFeature(db, tx, collection, id);
        JsonElement LoadVersion(string versionId) => ReadTransitDesignVersion(db, tx, state.ProjectId, versionId);
        // Catalog and load are exempt because they report staleness instead; every other command,
        // search and drawing included, must send the project ID and revision it last saw. Example:
        // a client that opened at revision 7 while the project is now at 8 gets this error.
        if (!string.Equals(command, "transit_design_catalog", StringComparison.Ordinal)
            && !string.Equals(command, "transit_design_load", StringComparison.Ordinal)
            && (!string.Equals(MatrixNativeCommands.Required(args, "expectedProjectId"), state.ProjectId, StringComparison.Ordinal) || args.GetProperty("expectedRevision").GetInt64() != state.Revision)) {
            throw new InvalidOperationException("The project changed. Reopen the design against the current project before editing.");
        }
        using SqliteCommand probe = db.CreateCommand(); probe.Transaction = tx;
        // The versions table is only created by the first save, so its absence means an empty
        // catalog rather than a failed query.
        probe.CommandText = "SELECT 1 FROM sqlite_master WHERE name='ms_transit_design_versions'";
        bool hasVersions = probe.ExecuteScalar() != null;
        if (command == "transit_design_catalog") {
            var versions = new List<object>();
            // The offset defaults to 0 and a negative value is rejected before it reaches the
            // query.
            int offset = args.TryGetProperty("offset", out var rawOffset) ? rawOffset.GetInt32() : 0;
            if (offset < 0) throw new InvalidDataException("Invalid catalog offset.");
            if (hasVersions) {
                using var query = db.CreateCommand(); query.Transaction = tx;
                // One row beyond the page size is fetched to learn whether another page exists
                // without a count query; ordering by id after the timestamp keeps paging stable
                // when timestamps tie.
                query.CommandText = "SELECT id,parent_id,name,source_revision,created_utc FROM ms_transit_design_versions WHERE project_id=$p ORDER BY created_utc DESC,id LIMIT 101 OFFSET $o"; query.Parameters.AddWithValue("$p", state.ProjectId); query.Parameters.AddWithValue("$o", offset);
                // A version is stale when the revision it was built from differs from the
                // project's current revision.
                using var r = query.ExecuteReader(); while (r.Read()) versions.Add(new { id = r.GetString(0), parentId = r.IsDBNull(1) ? null : r.GetString(1), name = r.GetString(2), sourceRevision = r.GetInt64(3), createdUtc = r.GetString(4), stale = r.GetInt64(3) != state.Revision });
            }
            // Example: offset 200 returning 101 rows yields 100 versions and nextOffset 300;
            // returning 40 rows yields nextOffset null.
            return V(new { projectId = state.ProjectId, revision = state.Revision, projectName = project.Name, versions = versions.Take(100), nextOffset = versions.Count > 100 ? offset + 100 : (int?)null });
        }
        if (command == "transit_design_load") {
            var loadedVersion = LoadVersion(MatrixNativeCommands.Required(args, "versionId"));
            // A stale document is still returned; the current revision and project ID let the
            // caller decide whether to reopen it.
            return V(new { document = loadedVersion, stale = loadedVersion.GetProperty("sourceRevision").GetInt64() != state.Revision, currentRevision = state.Revision, currentProjectId = state.ProjectId });
        }
        if (command == "transit_design_search") {
            string collection = MatrixNativeCommands.Required(args, "collection");
            // The collection name is placed into the SQL text as a table name, so only these four
            // names are accepted; the search text itself stays a bound parameter.
            if (collection is not ("transit_routes" or "stops" or "line_segments" or "links")) throw new InvalidDataException("Unsupported transit collection.");
            string search = args.TryGetProperty("search", out var rawSearch) ? rawSearch.GetString() ?? "" : "";
            if (search.Length > 300) throw new InvalidDataException("Search is too long.");
            // Keyset paging: after is the last ordinal of the previous page, and -1 when absent,
            // so the query starts at rows with ordinal above -1.
            long after = args.TryGetProperty("after", out var afterElement) ? afterElement.GetInt64() : -1;
            using var cmd = db.CreateCommand(); cmd.Transaction = tx;
            // Matching is a case-insensitive substring test on the element ID or the name
            // property; SQLite's instr returns 1 for an empty needle, so an empty search matches
            // every row.
            string json = EntityJsonExpression(db, "", false); cmd.CommandText = $"SELECT ordinal,element_id,{json} FROM {QuoteIdentifier(collection)} WHERE ordinal>$after AND (instr(lower(COALESCE(element_id,'')),lower($s))>0 OR instr(lower(COALESCE(json_extract({json},'$.properties.name'),'')),lower($s))>0) ORDER BY ordinal LIMIT 101";
            cmd.Parameters.AddWithValue("$after", after); cmd.Parameters.AddWithValue("$s", search);
            // A non-empty tail narrows a links search to links starting at that node.
            if (collection == "links" && args.TryGetProperty("tail", out var tail) && tail.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(tail.GetString())) {
                // Structured databases keep tail as a column; otherwise it is read from
                // properties.tail, falling back to a top-level tail.
                string tailValue = IsStructured(db) ? "tail" : "COALESCE(json_extract(json,'$.properties.tail'),json_extract(json,'$.tail'))";
                // The tail test is spliced in front of the ordinal condition so it is ANDed with
                // the existing filters.
                cmd.CommandText = cmd.CommandText.Replace("WHERE ordinal>$after", $"WHERE CAST({tailValue} AS TEXT)=$tail AND ordinal>$after", StringComparison.Ordinal); cmd.Parameters.AddWithValue("$tail", tail.GetString());
            }
            var items = new List<object>(); long last = after; bool more = false;
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                // Reading a 101st row only sets more and stops, so last stays the ordinal of the
                // hundredth returned item and becomes nextAfter.
                if (items.Count == 100) { more = true; break; }
                last = r.GetInt64(0); using var doc = JsonDocument.Parse(r.GetString(2)); var properties = Properties(doc.RootElement);
                items.Add(new {
                    id = r.IsDBNull(1) || string.IsNullOrWhiteSpace(r.GetString(1))
                        ? collection == "links" ? TransitRoadOrdinalPrefix + last : ""
                        : r.GetString(1),
                    name = Field(properties, "name"), tail = Field(properties, "tail"), head = Field(properties, "head"),
                    allowsBus = collection == "links" ? TransitBusAccess.Source(properties) : null
                });
            }
            return V(new { items, nextAfter = more ? last : (long?)null, revision = state.Revision });
        }
        if (command == "transit_design_road_view") return TransitRoadViewport(db, tx, args, LoadFeature);
        if (command is "transit_design_drawing_source" or "transit_design_accept_drawing" or "transit_design_road_path") {
            // All three pattern commands need a pattern whose ID is non-blank and at most 200
            // characters.
            var pattern = JsonSerializer.Deserialize<TransitDesignPattern>(args.GetProperty("pattern"), TransitDesignModel.Options) ?? throw new InvalidDataException("Pattern required.");
            if (string.IsNullOrWhiteSpace(pattern.Id) || pattern.Id.Length > 200) throw new InvalidDataException("Invalid pattern ID.");
            if (command == "transit_design_road_path") return BuildTransitRoadPath(pattern, args, LoadFeature);
            return command == "transit_design_drawing_source" ? TransitDesignDrawing.Source(pattern, LoadFeature) : V(new { pattern = TransitDesignDrawing.Accept(pattern, args.GetProperty("drawing"), LoadFeature) });
        }
        if (command == "transit_design_import_route") {
            string routeId = MatrixNativeCommands.Required(args, "routeId");
            if (LoadFeature("transit_routes", routeId) is not { } route) throw new InvalidDataException("Unknown source route.");
            var p = Properties(route);
            // Array properties are read as strings in order; a missing or non-array property gives
            // an empty list.
            string[] RouteIds(string key) => p.TryGetProperty(key, out var values) && values.ValueKind == JsonValueKind.Array ? values.EnumerateArray().Select(value => value.ToString()).ToArray() : [];
            // The pattern gets a fresh random ID, and the route ID serves as its name when the
            // route has no name.
            string patternId = Guid.NewGuid().ToString("N"), name = Field(p, "name").Length == 0 ? routeId : Field(p, "name");
            // Only stop order and segment order are copied; service day, frequencies, vehicle type
            // and timings stay empty or unknown for the user to set.
            var pattern = new TransitDesignPattern(patternId, name, routeId, RouteIds("stops"), RouteIds("segments"), "", null, null, null, "unknown", "", new Dictionary<string, double>(), null, null, null);
            return V(new { pattern, source = route, message = "Only route structure is imported. Choose the service day, period frequencies, vehicle type and running times explicitly; GTFS schedules are not converted into assumed frequencies." });
        }
        var plan = TransitDesignModel.Parse(args.GetProperty("plan")); var issues = new List<TransitDesignIssue>(); var travel = new Dictionary<string, double?>();
        // Ordinal key order makes the serialized snapshot, and so the hash, depend on which
        // features were resolved rather than the order of resolution.
        var snapshot = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        // Drawn stops and segments are keyed "collection/id" so references to features that exist
        // only in the plan's drawings can be resolved; a key repeated across patterns makes
        // ToDictionary throw.
        var localFeatures = plan.Patterns.SelectMany(p => (p.Drawing?.Stops ?? Array.Empty<JsonElement>()).Select(f => ("stops/" + TransitDesignDrawing.Id(f), f)).Concat((p.Drawing?.Segments ?? Array.Empty<JsonElement>()).Select(f => ("line_segments/" + TransitDesignDrawing.Id(f), f)))).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);
        var scope = new TransitReferenceScope(db, tx, snapshot, localFeatures, issues);
        JsonElement? RequireFeature(string collection, string id) => scope.Resolve(collection, id);
        // Protected stops and bus-access override keys are resolved only for the reference check
        // and the snapshot; their values are unused.
        foreach (var value in plan.ProtectedStopIds) RequireFeature("stops", value);
        foreach (var value in plan.BusAccess?.Keys ?? Enumerable.Empty<string>()) RequireFeature("links", value);
        var referencedGeometry = new List<object>();
        foreach (var pattern in plan.Patterns) {
            // Road links come from each drawn segment's roadLinkIds and from the road alignment,
            // deduplicated; a link barred to buses is an error, and unknown access is an error for
            // reviewed patterns and otherwise a warning.
            foreach (var road in (pattern.Drawing?.Segments ?? Array.Empty<JsonElement>()).SelectMany(s => s.GetProperty("properties").TryGetProperty("roadLinkIds", out var ids) ? JsonSerializer.Deserialize<string[]>(ids) ?? Array.Empty<string>() : Array.Empty<string>()).Concat(pattern.RoadAlignment?.LinkIds ?? Array.Empty<string>()).Distinct()) { if (RequireFeature("links", road) is { } raw) { bool? allowed = TransitBusAccess.Allowed(road, raw, plan.BusAccess); if (allowed == false) issues.Add(new TransitDesignIssue("bus_access_denied", pattern.Id, "error", "Arco non percorribile dai bus: " + road)); if (allowed == null) issues.Add(new TransitDesignIssue("bus_access_unknown", pattern.Id, pattern.EngineeringStatus == "reviewed" ? "error" : "warning", "Percorribilità bus da indicare: " + road)); } }
            if (pattern.SourceRouteId is not null) RequireFeature("transit_routes", pattern.SourceRouteId);
            foreach (var stop in pattern.StopIds) RequireFeature("stops", stop);
            // The total is nullable: once any segment is unresolved or lacks a usable length, it
            // becomes null and stays null, since adding to null yields null.
            double? minutes = 0;
            for (int i = 0; i < pattern.SegmentIds.Length; i++) {
                // An unresolved segment skips the direction and geometry checks for that position.
                if (RequireFeature("line_segments", pattern.SegmentIds[i]) is not { } segment) { minutes = null; continue; }
                // Segment i must run from stop i to stop i+1; with stops A, B, C, segment 1 needs
                // tail B and head C.
                var p = Properties(segment); if (Field(p, "tail") != pattern.StopIds[i] || Field(p, "head") != pattern.StopIds[i + 1]) issues.Add(new TransitDesignIssue("segment_direction", pattern.Id, "error", $"Segment {pattern.SegmentIds[i]} does not connect its ordered stop pair in the requested direction."));
                // Only a finite, non-negative numeric leng adds to the total; anything else makes
                // it null.
                if (p.TryGetProperty("leng", out var len) && len.ValueKind == JsonValueKind.Number && len.TryGetDouble(out double meters) && double.IsFinite(meters) && meters >= 0) minutes += meters / 1000;
                else minutes = null;
                if (segment.TryGetProperty("geometry", out var geometry)) referencedGeometry.Add(new { segmentId = pattern.SegmentIds[i], geometry });
            }
            travel[pattern.Id] = minutes;
        }
        // The snapshot is serialized and hashed with SHA-256 as lowercase hex, and only resolved
        // stops are returned as referenced features.
        var evaluation = TransitDesignModel.Evaluate(plan, travel, issues); string sourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot)))).ToLowerInvariant(); var referenced = snapshot.Where(x => x.Key.StartsWith("stops/", StringComparison.Ordinal)).Select(x => x.Value).ToArray();
        // Checking stops here and returns the report without writing anything.
        if (!write) return V(new { report = evaluation, referencedGeometry, referencedFeatures = referenced, sourceHash, revision = state.Revision });
        if (!evaluation.GetProperty("structurallyValid").GetBoolean()) throw new InvalidDataException("Fix missing references and directed-segment errors before saving. Use Check plan for details.");
        string? parent = args.TryGetProperty("parentId", out var parentElement) && parentElement.ValueKind != JsonValueKind.Null ? parentElement.GetString() : null;
        // A parent version built on another revision is refused because its references may no
        // longer match the current model.
        if (parent is not null && LoadVersion(parent).GetProperty("sourceRevision").GetInt64() != state.Revision) throw new InvalidOperationException("The parent design belongs to a different model revision; create a new plan after reviewing source references.");
        string id = Guid.NewGuid().ToString("N"), created = DateTimeOffset.UtcNow.ToString("O");
        // Format 2 marks documents in which at least one pattern carries a drawing; otherwise
        // format 1.
        var version = V(new { formatVersion = plan.Patterns.Any(p => p.Drawing is not null) ? 2 : 1, versionId = id, parentId = parent, projectId = state.ProjectId, sourceRevision = state.Revision, createdUtc = created, sourceHash, plan, report = evaluation, referencedGeometry, referencedFeatures = referenced });
        // The table is created by the first save; the insert relies on column position, so the
        // value order must match the column list.
        using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = "CREATE TABLE IF NOT EXISTS ms_transit_design_versions (\r\n    id TEXT PRIMARY KEY, parent_id TEXT, project_id TEXT NOT NULL,\r\n    source_revision INTEGER NOT NULL, name TEXT NOT NULL,\r\n    created_utc TEXT NOT NULL, document TEXT NOT NULL);\r\nINSERT INTO ms_transit_design_versions VALUES($id,$parent,$project,$revision,$name,$created,$document);";
        // The commit follows the insert and is the method's only commit, so any earlier exception
        // leaves the database unchanged.
        c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$parent", parent ?? (object)DBNull.Value); c.Parameters.AddWithValue("$project", state.ProjectId); c.Parameters.AddWithValue("$revision", state.Revision); c.Parameters.AddWithValue("$name", plan.Name); c.Parameters.AddWithValue("$created", created); c.Parameters.AddWithValue("$document", version.GetRawText()); c.ExecuteNonQuery(); tx.Commit(); return V(new { saved = true, document = version });
    }
    /// <summary>
    /// A feature without a properties object is treated as its own property bag.
    /// </summary>
    private static JsonElement Properties(JsonElement feature) => feature.TryGetProperty("properties", out var p) ? p : feature;
    /// <summary>
    /// A missing field yields an empty string; a present value is converted with ToString, so
    /// strings come back unquoted and numbers as text.
    /// </summary>
    private static string Field(JsonElement properties, string name) => properties.TryGetProperty(name, out var value) ? value.ToString() : "";
    private static JsonNode ReverseTransitGeometry(JsonNode geometry) { var clone = geometry.DeepClone(); var coordinates = geometry["coordinates"]!.AsArray(); clone["coordinates"] = geometry["type"]!.ToString() == "LineString" ? new JsonArray(coordinates.Reverse().Select(point => point!.DeepClone()).ToArray()) : new JsonArray(coordinates.Reverse().Select(path => new JsonArray(path!.AsArray().Reverse().Select(point => point!.DeepClone()).ToArray())).ToArray()); return clone; }
}

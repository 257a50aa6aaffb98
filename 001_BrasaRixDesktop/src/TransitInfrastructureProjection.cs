/*
 * Builds a mapping ("infrastructureSupport" in the input's provenance) that places transit service
 * segments on road-network links, and uses it to redraw transit lines along those links.
 * EnsureForDisplayAsync finds the mapping in a fixed order: one already in the input, a stored
 * artifact, a frozen copy of the native design version made by FreezeNative, or, for GTFS input,
 * an external preparation step fed by ReadNetwork whose result is cached per run on disk. Project
 * then splits each geometry line at cut points shared across all mapped intervals, using Slice to
 * cut the link coordinates. MarkUnresolved labels every line unresolved.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class TransitInfrastructureProjection
{
    /// <summary>
    /// Written into every mapping and synthesized supportPath here and checked by Project; it is
    /// also part of the cache binding, so changing it makes existing cache files miss.
    /// </summary>
    internal const string Schema = "netw.transit-support/1";
    /// <summary>
    /// Static, so every EnsureForDisplayAsync call in the process takes turns at GTFS recovery, and
    /// only one preparation or cache write runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim RecoveryGate = new(1, 1);
    /// <summary>
    /// Reads the stored network for the preparation step: links in ordinal order with element_id
    /// copied into properties.id when not null and the ordinal into sourceOrdinal, ltyps keyed by
    /// element_id, and routes and turns in ordinal order; nodes is left empty.
    /// </summary>
    internal static JsonObject ReadNetwork(BrasaRixProjectIdentity project)
    {
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        var links = new JsonArray();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT element_id,ordinal," + BrasaRixProjectStore.EntityJsonExpression(db) + " FROM links ORDER BY ordinal";
            using var read = cmd.ExecuteReader();
            while (read.Read())
            {
                // A link whose entity JSON has no properties object fails at the next assignment.
                JsonNode l = JsonNode.Parse(read.GetString(2))!, p = l["properties"]!;
                if (!read.IsDBNull(0)) p["id"] = read.GetString(0);
                p["sourceOrdinal"] = read.GetInt64(1);
                links.Add(l);
            }
        }
        var ltyps = new JsonObject();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT element_id,json FROM ltyps";
            using var read = cmd.ExecuteReader();
            while (read.Read()) ltyps[read.GetString(0)] = JsonNode.Parse(read.GetString(1));
        }
        var runs = new JsonArray();
        var turns = new JsonArray();
        // Both tables use the same query shape, so each tuple pairs a table name with the array
        // its rows fill.
        foreach (var (table, output) in new[] { ("transit_routes", runs), ("turns", turns) })
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + BrasaRixProjectStore.EntityJsonExpression(db) + " FROM " + table + " ORDER BY ordinal";
            using var read = cmd.ExecuteReader();
            while (read.Read()) output.Add(JsonNode.Parse(read.GetString(0)));
        }
        return new JsonObject
        {
            ["nodes"] = new JsonArray(),
            ["links"] = links,
            ["ltyps"] = ltyps,
            ["turns"] = turns,
            ["transit_routes"] = runs
        };
    }

    /// <summary>
    /// Copies, from the design version stored for this project id and revision, what is needed to
    /// draw its patterns: segments, the road links they run on, one run per pattern and a
    /// run-to-route binding. Input without nativeSource is left unchanged; a version saved under
    /// another revision yields no row and throws.
    /// </summary>
    internal static void FreezeNative(BrasaRixProjectIdentity project, JsonObject input)
    {
        var source = input["nativeSource"] as JsonObject;
        if (source == null) return;
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$project AND source_revision=$revision";
        cmd.Parameters.AddWithValue("$id", source["versionId"]!.ToString());
        cmd.Parameters.AddWithValue("$project", project.ProjectId);
        cmd.Parameters.AddWithValue("$revision", project.Revision);
        var plan = JsonNode.Parse(cmd.ExecuteScalar() as string ?? throw new InvalidDataException("Source changed: save a new simulation."))!["plan"]!;
        var segments = new Dictionary<string, JsonNode>();
        var links = new Dictionary<string, JsonNode>();
        var runs = new JsonArray();
        var bindings = new JsonArray();
        foreach (var pattern in plan["patterns"]!.AsArray())
        {
            var id = pattern!["id"]!.ToString();
            var drawing = pattern["drawing"]?["segments"]?.AsArray() ?? new JsonArray();
            var drawn = pattern["segmentIds"]!.AsArray();
            foreach (var segmentId in drawn.Select(v => v!.ToString()))
            {
                // Matches on properties.id, falling back to a top-level id, and deep-clones so the
                // supportPath written below does not change the plan; otherwise the segment is
                // read from the line_segments table, and if both fail it is skipped.
                var segment = drawing.FirstOrDefault(s => (s?["properties"]?["id"] ?? s?["id"])?.ToString() == segmentId)?.DeepClone()
                    ?? Native(db, "line_segments", segmentId);
                if (segment == null) continue;
                var properties = segment["properties"]!.AsObject();
                // Segments with road link ids but no path get one covering each link whole; for
                // example roadLinkIds ["a","b"] becomes links a and b, each with from 0 and to 1.
                if (properties["supportPath"] == null && properties["roadLinkIds"] is JsonArray roadLinks)
                    properties["supportPath"] = new JsonObject { ["schema"] = Schema, ["status"] = "mapped", ["links"] = new JsonArray(roadLinks.Select(r => (JsonNode)new JsonObject { ["id"] = r!.ToString(), ["from"] = 0d, ["to"] = 1d }).ToArray()) };
                // One segment id used by several patterns must resolve to identical JSON every
                // time.
                if (segments.TryGetValue(segmentId, out var old) && !JsonNode.DeepEquals(old, segment)) throw new InvalidDataException("Conflicting native service segment identities.");
                segments[segmentId] = segment;
                foreach (var link in properties["supportPath"]?["links"]?.AsArray() ?? new JsonArray())
                {
                    var linkId = link!["id"]!.ToString();
                    // Each road link is read only once; ids with no row in the links table are
                    // left out.
                    if (!links.ContainsKey(linkId) && Native(db, "links", linkId) is { } road) links[linkId] = road;
                }
            }
            // Run and route share the pattern id, so each binding maps a run to itself.
            runs.Add(new JsonObject { ["properties"] = new JsonObject { ["id"] = id, ["segments"] = drawn.DeepClone(), ["stops"] = pattern["stopIds"]!.DeepClone() } });
            bindings.Add(new JsonObject { ["run"] = id, ["route"] = id });
        }
        // Creates provenance when absent so the mapping has a parent to attach to.
        input["provenance"] ??= new JsonObject();
        input["provenance"]!["infrastructureSupport"] = new JsonObject { ["schema"] = Schema, ["links"] = new JsonArray(links.Values.Select(v => v.DeepClone()).ToArray()), ["line_segments"] = new JsonArray(segments.Values.Select(v => v.DeepClone()).ToArray()), ["transit_routes"] = runs, ["bindings"] = bindings };
    }

    /// <summary>
    /// Leaves the input without a mapping when no source applies, and Project then returns false.
    /// </summary>
    internal static async Task EnsureForDisplayAsync(BrasaRixProjectIdentity project, JsonObject input, string runId)
    {
        if (input["provenance"]?["infrastructureSupport"] is JsonObject) return;
        if (await TransitInfrastructureArtifact.ReadAsync(project, input) is { } artifactMapping)
        {
            input["provenance"]!["infrastructureSupport"] = artifactMapping;
            return;
        }
        if (input["nativeSource"] != null)
        {
            FreezeNative(project, input);
            // The frozen native copy is flagged, and Project passes the flag into supportCoverage.
            input["provenance"]!["infrastructureSupport"]!["legacyDisplayDerived"] = true;
            return;
        }
        // Only GTFS provenance with a source artifact goes on, and runId must be 32 hex digits
        // (Guid "N" format) because it becomes a folder name in the cache path below.
        if (input["provenance"]?["kind"]?.ToString() != "gtfs" || input["provenance"]?["sourceArtifact"] is not { } artifact || !Guid.TryParseExact(runId, "N", out _)) return;
        var source = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, artifact.ToString());
        // Hashes the whole serialized input, so any change to it produces a new binding and a
        // cache miss.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input.ToJsonString())));
        var cacheFile = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, "results/transport-methods/" + runId + "/infrastructure-support-v1.json");
        // A cached file is accepted only when its cacheBinding equals this string exactly, tying
        // it to project, revision, input hash and schema.
        var binding = project.ProjectId + "/" + project.Revision + "/" + hash + "/" + Schema + "/network-route-1";
        // Acquired before the try, so the Release in finally only runs after the gate is held.
        await RecoveryGate.WaitAsync();
        var activity = "transit-support:" + hash;
        try
        {
            // Files over 128,000,000 bytes are not read and are rebuilt; malformed or unreadable
            // cache files are logged and treated as a miss.
            if (File.Exists(cacheFile) && new FileInfo(cacheFile).Length <= 128_000_000)
            {
                try
                {
                    using var stream = File.OpenRead(cacheFile);
                    if (await JsonSerializer.DeserializeAsync<JsonObject>(stream) is { } cached && cached["cacheBinding"]?.ToString() == binding)
                    {
                        input["provenance"]!["infrastructureSupport"] = cached;
                        return;
                    }
                }
                catch (Exception ex) when (ex is JsonException or IOException) { Trace.WriteLine(ex.Message); }
            }
            // With the GTFS file gone, returns with no mapping; finally still reports Ready and
            // releases the gate.
            if (!File.Exists(source)) return;
            StudioActivityStatus.Report(activity, StudioLocalization.Text("Public transport"), StudioLocalization.Text("Preparing"), false);
            // The preparation step gets a trimmed input: mode, run ids with trip ids, the source
            // hash and patternTrips.
            var support = new JsonObject
            {
                ["model"] = new JsonObject { ["mode"] = input["model"]!["mode"]!.DeepClone(), ["runs"] = new JsonArray((input["model"]?["runs"]?.AsArray() ?? new JsonArray()).Select(r => (JsonNode)new JsonObject { ["id"] = r!["id"]!.DeepClone(), ["tripId"] = r["tripId"]?.DeepClone() }).ToArray()) },
                ["provenance"] = new JsonObject { ["sourceSha256"] = input["provenance"]!["sourceSha256"]!.DeepClone(), ["patternTrips"] = input["provenance"]?["patternTrips"]?.DeepClone() }
            };
            var preparationFolder = Path.Combine(Path.GetDirectoryName(cacheFile)!, "support-preparation");
            Directory.CreateDirectory(preparationFolder);
            // Runs without cancellation, while holding the gate.
            var snapshot = await TransitPreparation_GPT.Node_GPT(preparationFolder, new JsonObject { ["gtfsZip"] = source, ["infrastructureNetwork"] = ReadNetwork(project), ["frozenInput"] = support }, "support", CancellationToken.None);
            // Inspects the project again after the long preparation; if it was revised in the
            // meantime, throws instead of caching a result under a stale binding.
            var current = await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory);
            if (current.ProjectId != project.ProjectId || current.Revision != project.Revision) throw new InvalidOperationException("Source changed: save a new simulation.");
            snapshot["cacheBinding"] = binding;
            snapshot["legacyDisplayDerived"] = true;
            // Writes to a uniquely named temp file and then moves it over the cache, so readers
            // see the old file or the complete new one; finally deletes the temp file if the move
            // did not happen.
            var pending = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(pending, snapshot.ToJsonString());
                File.Move(pending, cacheFile, true);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
            input["provenance"]!["infrastructureSupport"] = snapshot;
        }
        catch
        {
            // Reports failure and rethrows.
            StudioActivityStatus.Finish(activity, StudioLocalization.Text("Failed"), failed: true);
            throw;
        }
        finally
        {
            StudioActivityStatus.Finish(activity, StudioLocalization.Text("Ready"));
            RecoveryGate.Release();
        }
    }

    /// <summary>
    /// Labels every line unresolved without changing its geometry; run "r1" with occurrence 3 gets
    /// arcKey unresolved:["r1","3"]. Each line needs run and occurrence.
    /// </summary>
    internal static void MarkUnresolved(JsonObject geometry)
    {
        foreach (var line in geometry["lines"]!.AsArray())
        {
            var p = line!["properties"]!;
            p["arcKey"] = "unresolved:" + JsonSerializer.Serialize(new[] { p["run"]!.ToString(), p["occurrence"]!.ToString() });
            p["supportStatus"] = "unresolved";
        }
        var total = geometry["lines"]!.AsArray().Count;
        geometry["supportCoverage"] = new JsonObject { ["mapped"] = 0, ["unresolved"] = total, ["total"] = total, ["reconstructed"] = 0 };
    }

    /// <summary>
    /// Returns false and changes nothing when the input has no mapping; otherwise replaces
    /// geometry["lines"] with projected pieces. With physicalArcs false, segments that carry their
    /// own geometry are drawn whole.
    /// </summary>
    internal static bool Project(JsonObject geometry, JsonObject input, bool physicalArcs = true)
    {
        var support = input["provenance"]?["infrastructureSupport"] as JsonObject;
        if (support == null) return false;
        if (support["schema"]?.ToString() != Schema) throw new InvalidDataException("Unsupported transit support mapping.");
        // ToDictionary throws on duplicate ids.
        var links = support["links"]!.AsArray().ToDictionary(l => l!["properties"]!["id"]!.ToString(), l => l!);
        var segments = support["line_segments"]!.AsArray().ToDictionary(s => s!["properties"]!["id"]!.ToString(), s => s!);
        var routes = support["transit_routes"]!.AsArray().ToDictionary(r => r!["properties"]!["id"]!.ToString(), r => r!["properties"]!);
        var bindings = support["bindings"]!.AsArray().ToDictionary(b => b!["run"]!.ToString(), b => b!["route"]!.ToString());
        // Goes through JSON text so integer and floating-point nodes both read as double.
        double Number(JsonNode od) => JsonSerializer.Deserialize<double>(od.ToJsonString());
        var cutPoints = new Dictionary<string, SortedSet<double>>();
        // Cut points come from every mapped segment, not only those drawn now, so pieces on one
        // link line up across services. For example, intervals [0,0.5] and [0.3,1] on link L give
        // cuts {0,0.3,0.5,1}, and both services emit the same [0.3,0.5] piece with one arcKey.
        foreach (var original in segments.Values.Where(segment => physicalArcs || segment["geometry"] == null))
        {
            if (original!["properties"]?["supportPath"] is not JsonObject directedSegment || directedSegment["status"]?.ToString() != "mapped") continue;
            if (directedSegment["schema"]?.ToString() != Schema) throw new InvalidDataException("Unsupported transit support mapping.");
            foreach (var cap in directedSegment["links"]!.AsArray())
            {
                var id = cap!["id"]!.ToString();
                var from = Number(cap["from"]!);
                var to = Number(cap["to"]!);
                // Each interval must be finite, lie within 0..1 with from below to, and name a
                // link in the mapping.
                if (!double.IsFinite(from + to) || from < 0 || to > 1 || to <= from || !links.ContainsKey(id)) throw new InvalidDataException("Invalid directed transit support interval.");
                // Every link's cut set starts with both ends, 0 and 1; rounding to 7 decimals
                // makes nearly equal values from different segments collapse into one cut.
                if (!cutPoints.TryGetValue(id, out var split)) cutPoints[id] = split = new SortedSet<double> { 0, 1 };
                split.Add(Math.Round(from, 7));
                split.Add(Math.Round(to, 7));
            }
        }
        var output = new JsonArray();
        int mapped = 0, unresolved = 0, reconstructed = 0;
        foreach (var line in geometry["lines"]!.AsArray())
        {
            var p0 = line!["properties"]; var run = p0!["run"]!.ToString(); var occurrence = p0["occurrence"]!.GetValue<int>();
            JsonNode? original = null;
            // Occurrence is a 1-based position in the bound route's segment list; out of range
            // leaves original null.
            if (bindings.TryGetValue(run, out var rid) && routes.TryGetValue(rid, out var route) && occurrence > 0 && occurrence <= route["segments"]!.AsArray().Count) segments.TryGetValue(route["segments"]![occurrence - 1]!.ToString(), out original);
            // Missing segment, unmapped path or empty link list gives one unresolved line, drawn
            // with the segment's own geometry when it has one.
            if (original?["properties"]?["supportPath"] is not JsonObject path || path["status"]?.ToString() != "mapped" || path["links"]!.AsArray().Count == 0)
            {
                var fallback = line.DeepClone(); fallback["properties"]!["arcKey"] = "unresolved:" + JsonSerializer.Serialize(new[] { run, occurrence.ToString() });
                fallback["properties"]!["supportStatus"] = "unresolved"; if (original?["geometry"] is { } segmentGeometry) fallback["geometry"] = segmentGeometry.DeepClone(); output.Add(fallback); unresolved++; continue;
            }
            mapped++;
            if (path["reconstruction"] != null) reconstructed++;
            // Drawn as one feature keyed by segment id instead of per-link pieces.
            if (!physicalArcs && original?["geometry"] is { } physical)
            {
                var whole = line.DeepClone();
                whole["geometry"] = physical.DeepClone();
                whole["properties"]!["supportStatus"] = "mapped";
                whole["properties"]!["arcKey"] = "segment:" + original["properties"]!["id"]!.ToString();
                output.Add(whole);
                continue;
            }
            foreach (var cap in path["links"]!.AsArray())
            {
                var linkId = cap!["id"]!.ToString();
                var from = Math.Round(Number(cap["from"]!), 7);
                var to = Math.Round(Number(cap["to"]!), 7);
                // The set is sorted, so these are the ascending cuts inside this interval, ends
                // included, and consecutive pairs form the pieces.
                var points = cutPoints[linkId].Where(v => v >= from && v <= to).ToArray();
                for (int c = 1; c < points.Length; c++)
                {
                    if (points[c] <= points[c - 1]) continue;
                    var part = line.DeepClone(); var p = part["properties"]!;
                    // The key depends only on link and fractions, so identical pieces from
                    // different lines share it.
                    p["arcKey"] = "netw:" + JsonSerializer.Serialize(new { l = linkId, a = points[c - 1], b = points[c] });
                    p["supportLinkId"] = linkId;
                    p["supportStatus"] = "mapped";
                    if (path["reconstruction"] is { } projection) p["supportReconstruction"] = projection.DeepClone();
                    p["supportFrom"] = points[c - 1];
                    p["supportTo"] = points[c];
                    part["geometry"] = new JsonObject { ["type"] = "LineString", ["coordinates"] = Slice(links[linkId]["geometry"]!["coordinates"]!.AsArray(), points[c - 1], points[c]) };
                    output.Add(part);
                }
            }
        }
        geometry["lines"] = output;
        // Counts are per input line, not per output piece.
        geometry["supportCoverage"] = new JsonObject { ["mapped"] = mapped, ["unresolved"] = unresolved, ["total"] = mapped + unresolved, ["reconstructed"] = reconstructed, ["legacyDisplayDerived"] = support["legacyDisplayDerived"]?.DeepClone() };
        return true;
    }

    /// <summary>
    /// Returns the part of a polyline between two length fractions. Length uses a flat
    /// approximation: longitude differences are scaled by the cosine of the mean latitude, with
    /// degrees converted to radians through π/360 on the sum of the two latitudes. Throws for fewer
    /// than two points, non-finite values or zero length.
    /// </summary>
    internal static JsonArray Slice(JsonArray line, double from, double to)
    {
        // Keeps only the first two values of each coordinate.
        var points = line.Select(p => p!.AsArray().Take(2).Select(v => JsonSerializer.Deserialize<double>(v!.ToJsonString())).ToArray()).ToArray();
        if (points.Length < 2 || points.Any(p => p.Length != 2 || p.Any(v => !double.IsFinite(v)))) throw new InvalidDataException("Invalid transit infrastructure geometry.");
        var distance = new double[points.Length];
        for (int i = 1; i < points.Length; i++)
            distance[i] = distance[i - 1] + double.Hypot((points[i][0] - points[i - 1][0]) * Math.Cos((points[i][1] + points[i - 1][1]) * Math.PI / 360), points[i][1] - points[i - 1][1]);
        if (distance[^1] <= 0) throw new InvalidDataException("Empty transit infrastructure geometry.");
        JsonArray At(double position)
        {
            if (position == 0) return new JsonArray(points[0][0], points[0][1]);
            if (position == 1) return new JsonArray(points[^1][0], points[^1][1]);
            // Finds the first vertex whose running distance reaches the target and interpolates
            // from the vertex before it. Example: points (0,0),(1,0),(2,0) have distances 0,1,2,
            // so 0.25 gives target 0.5, n=1, w=0.5, and (0.5,0).
            var target = position * distance[^1]; int n = 1; while (n < distance.Length - 1 && distance[n] < target) n++;
            var span = distance[n] - distance[n - 1]; var w = span > 0 ? (target - distance[n - 1]) / span : 0;
            return new JsonArray(points[n - 1][0] + w * (points[n][0] - points[n - 1][0]), points[n - 1][1] + w * (points[n][1] - points[n - 1][1]));
        }
        var output = new JsonArray(At(from));
        // Keeps only interior vertices strictly between the cuts; with the example points, from
        // 0.25 to 1 gives (0.5,0),(1,0),(2,0).
        for (int i = 1; i < points.Length - 1; i++) if (distance[i] > from * distance[^1] && distance[i] < to * distance[^1]) output.Add(new JsonArray(points[i][0], points[i][1]));
        output.Add(At(to));
        return output;
    }

    /// <summary>
    /// Returns the entity JSON of the row with this element id, or null when there is none. The
    /// table name is concatenated into the SQL, and callers here pass fixed names.
    /// </summary>
    private static JsonNode? Native(SqliteConnection db, string table, string id)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT " + BrasaRixProjectStore.EntityJsonExpression(db) + " FROM " + table + " WHERE element_id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string json ? JsonNode.Parse(json) : null;
    }
}

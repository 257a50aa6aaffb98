/*
 * Checks the tile geometry that the render cache stores for a small set of roads, zoom by zoom
 * from 0 to 14. Each curve is written forward and reversed into a model, saved as a project and
 * prepared into a render cache. The test then opens the cache's SQLite file read-only and checks
 * the manifest. For every tile it checks that decoded segments stay inside their tile. Across all
 * tiles, each source curve's segments must lie on the curve's simplified line and cover every
 * simplified edge from end to end with no gaps or overlaps.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class RenderCacheShapeTests
{
    internal static async Task RunAsync(string parentPath)
    {
        // Most curves are given in normalized Mercator units (0..1) and converted to degrees by
        // Unproject, so their tile crossings are easy to reason about. The dateline curve is given
        // directly in degrees and crosses from +179.9 to -179.9 longitude.
        var curves = new Dictionary<string, double[][]>
        {
            ["short"] = [Unproject(0.4991, 0.4991), Unproject(0.49910007, 0.49910007)],
            ["small-loop"] = [Unproject(0.4992, 0.4992), Unproject(0.49920007, 0.4992), Unproject(0.49920007, 0.49920007), Unproject(0.4992, 0.4992)],
            ["oblique"] = [Unproject(0.4990, 0.4990), Unproject(0.5010, 0.5010), Unproject(0.5020, 0.5013)],
            ["dateline"] = [[179.9, 1.1], [-179.9, 1.2], [-179.8, 1.25]],
        };
        // Each curve becomes two links, one forward and one reversed, with ids such as "short0"
        // and "short1" but a shared ltyp. Both directions therefore land in the same "links:short"
        // channel, and the reverse-direction check further down depends on this.
        var links = curves.SelectMany(pair => new[] { pair.Value, pair.Value.Reverse().ToArray() }.Select((coordinates, index) => new
        {
            properties = new { id = pair.Key + index, ltyp = pair.Key },
            geometry = new { type = "LineString", coordinates },
        })).Cast<object>().Concat(
        [
            new { properties = new { id = "oneway", ltyp = "oneway" }, geometry = new { type = "LineString", coordinates = new[] { new double[] { 12.9, 42.4 }, new double[] { 12.899, 42.4 } } } },
            new { properties = new { id = "foot", ltyp = "foot", bidirectional = true }, geometry = new { type = "LineString", coordinates = new[] { new double[] { 12.9, 42.41 }, new double[] { 12.899, 42.41 } } } },
        ]).ToArray();
        // Serializing and then parsing turns the anonymous objects into a JsonElement, which is
        // the form CreateAsync takes.
        using var model = JsonDocument.Parse(JsonSerializer.Serialize(new { links }));

        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(parentPath, "Shape boundaries"), "shape-boundaries", "Shape boundaries", model.RootElement);
        await BrasaRixRenderCache.PrepareAsync(project.ProjectDirectory);
        // Pooling=False means disposing the connection releases the cache file rather than leaving
        // a pooled handle open.
        using var connection = new SqliteConnection($"Data Source={BrasaRixRenderCache.CachePath(project.ProjectDirectory, project.Revision)};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT json FROM manifest;";
            var manifest = JsonSerializer.Deserialize<BrasaRixRenderCache.RenderManifest>((string)command.ExecuteScalar()!)!;
            if (manifest.OriginalGeometryMinimumZoom != 11)
                throw new InvalidOperationException("The renderer manifest must publish the first zoom containing original geometry.");
        }

        // Zoom 14 is the last zoom checked, and the one-way and pedestrian checks run only there.
        for (var zoom = 0; zoom <= 14; zoom++)
        {
            var rendered = new Dictionary<string, List<BrasaRixRenderCache.Segment>>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT x,y,data FROM tiles WHERE z=$z;";
                command.Parameters.AddWithValue("$z", zoom);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    foreach (var pair in BrasaRixRenderCache.Decode((byte[])reader[2]))
                    {
                        // Tile bounds are in normalized units. For example, at zoom 2 the scale is
                        // 4, so tile x=1 spans 0.25..0.5.
                        var scale = 1 << zoom;
                        var left = reader.GetInt32(0) / (double)scale;
                        var right = left + 1d / scale;
                        var top = reader.GetInt32(1) / (double)scale;
                        var bottom = top + 1d / scale;
                        foreach (var segment in pair.Value)
                            foreach (var point in new[] { Project(segment.X1, segment.Y1), Project(segment.X2, segment.Y2) })
                            {
                                // Stored segments are in degrees, so they are projected before the
                                // check. The 1e-12 slack allows for rounding on endpoints that
                                // were clipped exactly onto a tile edge.
                                if (point.X < left - 1e-12 || point.X > right + 1e-12 || point.Y < top - 1e-12 || point.Y > bottom + 1e-12)
                                    throw new InvalidOperationException("A clipped segment was stored outside its owning tile.");
                            }
                        if (!rendered.TryGetValue(pair.Key, out var currentChannel))
                            rendered[pair.Key] = currentChannel = [];
                        currentChannel.AddRange(pair.Value);
                    }
                }
                if (zoom == 14)
                {
                    // The one-way road is drawn from longitude 12.9 to 12.899, so every stored
                    // segment must keep X1 > X2. A segment flipped during clipping or
                    // deduplication would fail this check.
                    var oneWaySegments = rendered.GetValueOrDefault("links:oneway") ?? [];
                    if (oneWaySegments.Count == 0 || oneWaySegments.Any(segment => segment.X1 <= segment.X2))
                        throw new InvalidOperationException("One-way rendering reversed the canonical travel direction.");
                    // Each pedestrian segment must be marked Bidirectional, and its reversed copy,
                    // also marked Bidirectional, must be in the same set.
                    var pedestrianSegments = rendered.GetValueOrDefault("links:foot")?.ToHashSet() ?? [];
                    if (pedestrianSegments.Count == 0 || pedestrianSegments.Any(segment =>
                        segment.Direction != BrasaRixRenderCache.TravelDirection.Bidirectional ||
                        !pedestrianSegments.Contains(new(segment.X2, segment.Y2, segment.X1, segment.Y1, segment.Direction))))
                        throw new InvalidOperationException("Explicit bidirectional pedestrian geometry lost a travel direction.");
                }

                foreach (var (id, coordinates) in curves)
                {
                    var source = coordinates.Select(point => Project(point[0], point[1])).ToArray();
                    // Longitude 179.9 projects to about 0.99972 and -179.9 to about 0.00028.
                    // Adding 1 to every point after the first moves the latter to about 1.00028,
                    // which keeps the reference line continuous across the seam.
                    if (id == "dateline")
                        for (var shifted = 1; shifted < source.Length; shifted++) source[shifted].X += 1;
                    // SimplifyLine gives the expected shape at this zoom. Stored segments are
                    // matched against its edges, not against the raw source points.
                    var simplified = BrasaRixRenderCache.SimplifyLine(source, zoom);
                    if (!rendered.TryGetValue("links:" + id, out var segments) || segments.Count == 0)
                        throw new InvalidOperationException("A source road disappeared at a rendering zoom: " + id + "/" + zoom);
                    var directedSegments = segments.ToHashSet();
                    // The forward and reversed source links mean that every stored segment needs
                    // its reverse present as a OneWay segment.
                    if (segments.Any(segment => !directedSegments.Contains(new(segment.X2, segment.Y2, segment.X1, segment.Y1, BrasaRixRenderCache.TravelDirection.OneWay))))
                        throw new InvalidOperationException("Clipping or deduplication lost a reverse road direction.");
                    // Each segment is turned so that X rises, or Y rises when X is equal. Distinct
                    // then merges the forward and reverse copies, so each piece of road is counted
                    // once in the coverage check.
                    var traversed = segments
                        .Select(segment => segment.X1 > segment.X2 || (segment.X1 == segment.X2 && segment.Y1 > segment.Y2) ? segment with
                        {
                            X1 = segment.X2,
                            Y1 = segment.Y2,
                            X2 = segment.X1,
                            Y2 = segment.Y1,
                            Direction = BrasaRixRenderCache.TravelDirection.OneWay,
                        } : segment)
                        .Distinct()
                        .ToList();
                    // There is one list per simplified edge. Each list collects parameter
                    // intervals (0 = edge start, 1 = edge end) covered by stored segments.
                    var remaining = Enumerable.Range(0, Math.Max(0, simplified.Length - 1)).Select(_ => new List<(double Start, double End)>()).ToArray();
                    foreach (var segment in traversed)
                    {
                        var first = Project(segment.X1, segment.Y1);
                        var second = Project(segment.X2, segment.Y2);
                        if (id == "dateline")
                        {
                            // Stored dateline segments use raw degrees, so pieces east of the seam
                            // project near 0. Adding 1 moves them into the same shifted frame as
                            // the reference line.
                            if (first.X < 0.5) first.X += 1;
                            if (second.X < 0.5) second.X += 1;
                        }
                        // A clipped piece wider than 0.01 of the world means it was joined across
                        // the seam instead of split there.
                        if (Math.Abs(first.X - second.X) > 0.01 || Math.Abs(first.Y - second.Y) > 0.01)
                            throw new InvalidOperationException("Clipping created a globe-spanning segment.");
                        var matched = false;
                        for (var index = 1; index < simplified.Length; index++)
                        {
                            (double X, double Y) start = simplified[index - 1];
                            (double X, double Y) end = simplified[index];
                            var delta = (X: end.X - start.X, Y: end.Y - start.Y);
                            var length = delta.X * delta.X + delta.Y * delta.Y;
                            // This projects an endpoint onto the edge's line as a fraction of the
                            // edge. For example, a point halfway along the edge gives 0.5.
                            var parameter = ((first.X - start.X) * delta.X + (first.Y - start.Y) * delta.Y) / length;
                            var secondParameter = ((second.X - start.X) * delta.X + (second.Y - start.Y) * delta.Y) / length;
                            // Both endpoints must lie on the same edge. The first edge that holds
                            // both takes the interval.
                            if (!OnCurve(first, parameter, start, delta) || !OnCurve(second, secondParameter, start, delta)) continue;
                            remaining[index - 1].Add((Math.Min(parameter, secondParameter), Math.Max(parameter, secondParameter)));
                            matched = true;
                            break;
                        }
                        if (!matched) throw new InvalidOperationException("Tile clipping moved a segment away from its source curve.");
                    }
                    foreach (var pieces in remaining)
                    {
                        // The sorted intervals must chain from 0 to 1. For example, (0, 0.4) and
                        // (0.4, 1) move the cursor 0 → 0.4 → 1 and pass, while (0, 0.4) and (0.5,
                        // 1) leave a gap.
                        var cursor = 0d;
                        foreach (var piece in pieces.OrderBy(interval => interval.Start))
                        {
                            if (Math.Abs(piece.Start - cursor) > 1e-8)
                                throw new InvalidOperationException("Tile boundaries created a gap or overlapping duplicate.");
                            cursor = piece.End;
                        }
                        // A cursor that ends short of 1 means the last piece of the edge, up to
                        // its source endpoint, is missing.
                        if (Math.Abs(cursor - 1) > 1e-8) throw new InvalidOperationException("Tile boundaries lost a source endpoint.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// This is the inverse of Project. It turns normalized Mercator x/y into [longitude, latitude]
    /// in degrees, and x = 0.5 gives longitude 0.
    /// </summary>
    private static double[] Unproject(double x, double y)
        => [x * 360d - 180d, Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI];

    /// <summary>
    /// This converts degrees to normalized Web Mercator, with x running 0..1 west to east and y
    /// running 0..1 north to south.
    /// </summary>
    private static (double X, double Y) Project(double longitude, double latitude)
        => ((longitude + 180) / 360, (1 - Math.Asinh(Math.Tan(latitude * Math.PI / 180)) / Math.PI) / 2);

    /// <summary>
    /// The point must fall within the edge's span, with 1e-9 slack, and lie within 1e-12 of the
    /// line in both axes.
    /// </summary>
    private static bool OnCurve((double X, double Y) point, double t, (double X, double Y) start, (double X, double Y) delta)
        => t is >= -1e-9 and <= 1 + 1e-9 &&
           Math.Abs(point.X - start.X - t * delta.X) < 1e-12 &&
           Math.Abs(point.Y - start.Y - t * delta.Y) < 1e-12;
}

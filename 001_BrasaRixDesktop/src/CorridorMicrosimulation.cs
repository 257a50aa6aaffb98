/*
 * Selects a corridor of roads from a saved within-day traffic loading, turns it into a
 * self-contained plan, and simulates it vehicle by vehicle. A selection is either a drawn GeoJSON
 * polygon, matched against the road geometries stored in the project SQLite database, or an
 * explicit list of road ordinals, and SaveArea stores it only if the project revision is
 * unchanged. ReadSource finds the saved loading through the playback catalog or the latest
 * automatic-assignment job and checks its hashes or run id. ExtractNative cuts the chosen roads
 * out of that loading and turns saved entry and exit volumes and turning shares into demand
 * entering from outside the area. Simulate runs such a plan in a 0.1 s time-step simulator and
 * samples frames, SimulateNative hands it to the native subnetwork simulator with a trajectory
 * file, and Publish records a finished run in the catalog that ReadSource reads back.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MicroscopicSimulation;
using MicroscopicSimulation.HighPerformance;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;

internal static partial class CorridorMicrosimulation
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The four corridor commands; any other command name is not handled here.
    /// </summary>
    internal static bool Handles(string command) => command is "corridor_prepare" or "corridor_run" or "corridor_select" or "corridor_save";
    /// <summary>
    /// For a handled command, result is the task from DispatchAsync and the method returns true;
    /// otherwise result is null and it returns false.
    /// </summary>
    internal static bool TryDispatch(string path, string command, JsonElement args, out Task<JsonElement> result)
    {
        result = Handles(command) ? DispatchAsync(path, command, args) : null;
        return Handles(command);
    }
    /// <summary>
    /// Accepts a GeoJSON Polygon with exactly one ring and no holes. The ring must be closed (first
    /// position equals last) and have 4 to 201 positions. Each position must be a finite
    /// [longitude, latitude] pair within ±180 and ±90. The ring must enclose a non-zero area and
    /// must not cross itself.
    /// </summary>
    internal static double[][] ReadPolygon(JsonElement polygon)
    {
        if (polygon.GetProperty("type").GetString() != "Polygon" || polygon.GetProperty("coordinates").GetArrayLength() != 1) throw new InvalidDataException("Draw one polygon without holes.");
        double[][] ring = [.. polygon.GetProperty("coordinates")[0].EnumerateArray().Select(p => p.EnumerateArray().Select(v => v.GetDouble()).ToArray())];
        // The sum p[0] + p[1] is finite only when both coordinates are finite, so one test covers
        // NaN and infinity in either one.
        if (ring.Length is < 4 or > 201 || ring.Any(p => p.Length != 2 || !double.IsFinite(p[0] + p[1]) || Math.Abs(p[0]) > 180 || Math.Abs(p[1]) > 90) || !ring[0].SequenceEqual(ring[^1])) throw new InvalidDataException("Invalid selection polygon.");
        double area = 0;
        // Shoelace sum, which gives twice the signed area. For the unit square
        // (0,0),(1,0),(1,1),(0,1),(0,0) the terms are 0, 1, 1 and 0, so area is 2. Only its size
        // is tested, so both windings are accepted.
        for (int i = 0; i < ring.Length - 1; i++) area += ring[i][0] * ring[i + 1][1] - ring[i + 1][0] * ring[i][1];
        if (Math.Abs(area) < 1e-12) throw new InvalidDataException("The polygon must enclose an area.");
        // Compares every pair of edges except neighbours, which always share a vertex. Edge 0 and
        // the last edge (index Length-2) are also neighbours through the closing vertex. For a
        // square's four edges, only the pairs (0,2) and (1,3) are tested.
        for (int i = 0; i < ring.Length - 1; i++) for (int j = i + 1; j < ring.Length - 1; j++) if (j != i + 1 && (i != 0 || j != ring.Length - 2) && Crosses(ring[i], ring[i + 1], ring[j], ring[j + 1])) throw new InvalidDataException("The selection polygon crosses itself.");
        return ring;
    }
    /// <summary>
    /// Twice the signed area of triangle a, b, p: positive when p lies left of the direction a→b,
    /// zero when the three points are collinear.
    /// </summary>
    private static double Side(double[] a, double[] b, double[] p) => (b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]);
    /// <summary>
    /// True when p is collinear with a–b (within 1e-12) and inside the segment's bounding box
    /// widened by the same tolerance, so endpoints count as on the segment.
    /// </summary>
    private static bool OnSegment(double[] a, double[] b, double[] p) => Math.Abs(Side(a, b, p)) < 1e-12 && p[0] >= Math.Min(a[0], b[0]) - 1e-12 && p[0] <= Math.Max(a[0], b[0]) + 1e-12 && p[1] >= Math.Min(a[1], b[1]) - 1e-12 && p[1] <= Math.Max(a[1], b[1]) + 1e-12;
    /// <summary>
    /// Touching counts as crossing: an endpoint lying on the other segment returns true first.
    /// Otherwise &amp;&amp; binds tighter than ||, so the segments cross only when each one's
    /// endpoints fall on opposite sides of the other.
    /// </summary>
    private static bool Crosses(double[] a, double[] b, double[] c, double[] d) => OnSegment(a, b, c) || OnSegment(a, b, d) || OnSegment(c, d, a) || OnSegment(c, d, b) || (Side(a, b, c) > 0) != (Side(a, b, d) > 0) && (Side(c, d, a) > 0) != (Side(c, d, b) > 0);
    /// <summary>
    /// True when the polyline touches the polygon in any way: a vertex inside the ring or on its
    /// boundary, or any line segment crossing or touching any ring edge. The segment test catches a
    /// road that passes straight through with both ends outside.
    /// </summary>
    internal static bool Intersects(double[][] ring, double[][] line)
    {
        // Even-odd ray casting for each line vertex. An edge flips inside when it straddles the
        // horizontal through p and meets it to the right of p. The straddle test guarantees a[1]
        // != b[1], so the division cannot be by zero. A vertex on an edge returns true at once.
        if (line.Any(p => { bool inside = false; for (int i = 0; i < ring.Length - 1; i++) { double[] a = ring[i], b = ring[i + 1]; if (OnSegment(a, b, p)) return true; if (a[1] > p[1] != b[1] > p[1] && p[0] < (b[0] - a[0]) * (p[1] - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside; } return inside; })) return true;
        for (int i = 1; i < line.Length; i++) for (int j = 1; j < ring.Length; j++) if (Crosses(line[i - 1], line[i], ring[j - 1], ring[j])) return true;
        return false;
    }
    /// <summary>
    /// Returns the ordinals of the selected roads in ascending order, together with GeoJSON
    /// features for display. Roads come either from an explicit "LinkSelection" list or from the
    /// polygon test, and are limited to physical roads in both the loading input and the project
    /// database.
    /// </summary>
    internal static (int[] Members, JsonArray Features) SelectPolygon(BrasaRixProjectIdentity project, JsonElement input, JsonElement polygon)
    {
        bool manual = polygon.TryGetProperty("type", out JsonElement kind) && kind.GetString() == "LinkSelection";
        HashSet<int> explicitMembers = null;
        if (manual)
        {
            // An explicit selection needs a non-empty array of integer ordinals. The HashSet count
            // differs from the array length when ids repeat, so duplicates are rejected, as are
            // negative ids.
            if (!polygon.TryGetProperty("members", out JsonElement ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() == 0) throw new InvalidDataException("Select at least one road.");
            explicitMembers = [.. ids.EnumerateArray().Select(id => id.GetInt32())];
            if (explicitMembers.Count != ids.GetArrayLength() || explicitMembers.Any(id => id < 0)) throw new InvalidDataException("Invalid road selection.");
        }
        // ring stays null in manual mode; it is only dereferenced when explicitMembers is null, so
        // the two modes never mix.
        double[][] ring = manual ? null : ReadPolygon(polygon);
        // The loading input may hold the network under "network" or be the network object itself.
        JsonElement network = input.TryGetProperty("network", out JsonElement child) ? child : input;
        JsonElement[] links = [.. network.GetProperty("links").EnumerateArray()];
        int[] ordinals = [.. input.GetProperty("sourceOrdinals").EnumerateArray().Select(v => v.GetInt32())];
        // sourceOrdinals is matched by position to links: the i-th ordinal names the i-th link.
        // Virtual connectors are left out so they can never be selected. ToDictionary throws if an
        // ordinal appears twice.
        Dictionary<int, JsonElement> roads = ordinals.Select((ordinal, i) => (ordinal, link: links[i]))
            .Where(p => !p.link.TryGetProperty("sourceKind", out JsonElement kind) || kind.GetString() != "virtual-connector")
            .ToDictionary(p => p.ordinal, p => p.link);
        if (explicitMembers != null && explicitMembers.Any(id => !roads.ContainsKey(id))) throw new InvalidDataException("The selected road is outside the saved reference network.");
        JsonArray features = [];
        List<int> members = [];
        using SqliteConnection connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Rows are read in ordinal order, so members comes out ascending.
        command.CommandText = "SELECT ordinal," + BrasaRixProjectStore.EntityJsonExpression(connection, "link", true) + " FROM links link ORDER BY ordinal";
        using SqliteDataReader rows = command.ExecuteReader();
        while (rows.Read())
        {
            int ordinal = rows.GetInt32(0);
            // Database links that are not physical roads of the loading are skipped.
            if (!roads.TryGetValue(ordinal, out JsonElement road)) continue;
            JsonNode item = JsonNode.Parse(rows.GetString(1))!;
            JsonNode geometry = item["geometry"]!;
            // Only LineString geometries can be tested or displayed; other geometry types are
            // skipped. In manual mode this later triggers the "unavailable" error.
            if (geometry["type"]?.GetValue<string>() != "LineString") continue;
            // Only the first two values of each position are kept, dropping any elevation, to
            // match the 2-D polygon test.
            double[][] line = [.. geometry["coordinates"]!.AsArray().Select(p => p.AsArray().Take(2).Select(v => v!.GetValue<double>()).ToArray())];
            if (line.Length < 2 || (explicitMembers != null ? !explicitMembers.Contains(ordinal) : !Intersects(ring, line))) continue;
            members.Add(ordinal);
            // Each feature copies the stored geometry and joins its name with the loading's id,
            // endpoints and length. directionKnown is always written as false.
            features.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = geometry.DeepClone(), ["properties"] = new JsonObject { ["ordinal"] = ordinal, ["id"] = road.GetProperty("id").GetString(), ["name"] = item["properties"]?["name"]?.DeepClone(), ["tail"] = road.GetProperty("tail").GetString(), ["head"] = road.GetProperty("head").GetString(), ["lengthMetres"] = road.GetProperty("leng").GetDouble(), ["directionKnown"] = false } });
        }
        // Every explicitly chosen road must have produced a usable feature; one that was missing,
        // not a LineString, or had fewer than two points makes the counts differ.
        if (explicitMembers != null && members.Count != explicitMembers.Count) throw new InvalidDataException("The selected road geometry is unavailable.");
        if (members.Count == 0) throw new InvalidDataException("The polygon contains no roads from the saved loading.");
        return ([.. members], features);
    }
    /// <summary>
    /// Stores a named area definition in ms_result_corridors, creating the table on first use. The
    /// row is only written if project_state still holds the revision the caller loaded.
    /// </summary>
    private static JsonElement SaveArea(BrasaRixProjectIdentity project, JsonElement args, int[] members, JsonElement polygon, string sourceId)
    {
        string name = args.GetProperty("name").GetString()?.Trim() ?? "";
        // The name is trimmed first; a result of 1 to 120 characters with no control characters is
        // required.
        if (name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw new InvalidDataException("Use an area name of 1–120 characters.");
        // Each save gets a fresh 32-hex-digit id, so saving the same selection twice creates two
        // rows.
        JsonElement area = JsonSerializer.SerializeToElement(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = name, ["sourceRevision"] = project.Revision, ["projectId"] = project.ProjectId, ["members"] = new JsonArray(members.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()), ["polygon"] = JsonNode.Parse(polygon.GetRawText()), ["selectionKind"] = "polygon", ["sourceRunId"] = sourceId, ["turnPermissionsValidated"] = false }, Json);
        using (SqliteConnection connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadWrite))
        {
            connection.Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            // The revision check runs inside the same transaction as the insert. If it throws, the
            // transaction is disposed without Commit and nothing is written.
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = "SELECT revision FROM project_state LIMIT 1";
                if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) != project.Revision) throw new InvalidOperationException("The project revision changed.");
            }
            using (SqliteCommand create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                create.CommandText = "CREATE TABLE IF NOT EXISTS ms_result_corridors (id TEXT PRIMARY KEY,project_id TEXT NOT NULL,source_revision INTEGER NOT NULL,name TEXT NOT NULL,definition_json TEXT NOT NULL)";
                create.ExecuteNonQuery();
            }
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO ms_result_corridors VALUES ($id,$project,$revision,$name,$json)";
            command.Parameters.AddWithValue("$id", area.GetProperty("id").GetString());
            command.Parameters.AddWithValue("$project", project.ProjectId);
            command.Parameters.AddWithValue("$revision", project.Revision);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$json", area.GetRawText());
            command.ExecuteNonQuery();
            // Commit happens only after the insert succeeds; an exception before this point leaves
            // the database unchanged.
            transaction.Commit();
            return area;
        }
    }
    /// <summary>
    /// The two parsed documents belong to whoever receives the record and must be disposed by them.
    /// The hashes are computed from the files on disk.
    /// </summary>
    internal sealed record Source(JsonDocument Input, JsonDocument Output, string InputPath, string OutputPath, string InputHash, string OutputHash);
    /// <summary>
    /// Loads the loading input and output for sourceId. It first looks for a "dynamic" entry in the
    /// playback catalog and verifies that entry's SHA-256 hashes. If the catalog is missing or has
    /// no matching entry, it falls back to the latest automatic-assignment job, where the output's
    /// sourceAssignmentRunId must equal sourceId. A catalog whose revision differs throws instead
    /// of falling back.
    /// </summary>
    internal static Source ReadSource(BrasaRixProjectIdentity project, string sourceId)
    {
        string catalog = System.IO.Path.Combine(project.ProjectDirectory, "reports", "simulation-playback", "manifest.json");
        if (File.Exists(catalog))
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(catalog)))
            {
                if (document.RootElement.GetProperty("sourceRevision").GetInt64() != project.Revision) throw new InvalidDataException("The saved playback belongs to another network revision.");
                // Entries are searched newest first, so the most recently published entry with a
                // given id wins.
                foreach (JsonElement entry in document.RootElement.GetProperty("entries").EnumerateArray().Reverse()) if (entry.GetProperty("kind").GetString() == "dynamic" && entry.GetProperty("id").GetString() == sourceId)
                    {
                        // Catalog paths are relative to the project and are resolved through
                        // Contained, so an entry cannot point outside the project directory.
                        string input = Contained(project.ProjectDirectory, entry.GetProperty("input").GetProperty("path").GetString()), output = Contained(project.ProjectDirectory, entry.GetProperty("output").GetProperty("path").GetString());
                        Source source = Load(input, output);
                        // Hashes are compared ignoring case. On mismatch both documents are
                        // disposed before throwing, because the caller never receives them.
                        if (!source.InputHash.Equals(entry.GetProperty("input").GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase) || !source.OutputHash.Equals(entry.GetProperty("output").GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                        {
                            source.Input.Dispose();
                            source.Output.Dispose();
                            throw new InvalidDataException("The saved loading checksum changed.");
                        }
                        // An input without sourceOrdinals gets the catalog entry's linkOrdinals
                        // added. Corridor selection and extraction both need it to map link
                        // positions to road ordinals. The document is rebuilt because JsonDocument
                        // is read-only.
                        if (!source.Input.RootElement.TryGetProperty("sourceOrdinals", out _))
                        {
                            JsonNode node = JsonNode.Parse(source.Input.RootElement.GetRawText())!;
                            node["sourceOrdinals"] = JsonNode.Parse(entry.GetProperty("linkOrdinals").GetRawText());
                            source.Input.Dispose();
                            return source with { Input = JsonDocument.Parse(node.ToJsonString()) };
                        }
                        return source;
                    }
            }
        string root = System.IO.Path.Combine(project.ProjectDirectory, "reports", "automatic-assignment");
        using (JsonDocument latest = JsonDocument.Parse(File.ReadAllBytes(System.IO.Path.Combine(root, "latest.json"))))
        {
            string id = latest.RootElement.GetProperty("jobId").GetString();
            // The job id must be a 32-hex-digit GUID in "N" form. This keeps it a single plain
            // folder name before it is combined into a path.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid saved loading identifier.");
            string directory = System.IO.Path.Combine(root, id);
            Source source = Load(System.IO.Path.Combine(directory, "gltm-input.json"), System.IO.Path.Combine(directory, "gltm.json"));
            // Even the newest job is rejected if it came from a different assignment run than the
            // one requested.
            if (source.Output.RootElement.GetProperty("sourceAssignmentRunId").GetString() != sourceId)
            {
                source.Input.Dispose();
                source.Output.Dispose();
                throw new InvalidDataException("The selected loading source changed.");
            }
            return source;
        }
    }
    /// <summary>
    /// Reads both files and their hashes; if reading the output or hashing throws, the already
    /// parsed input document is disposed before rethrowing.
    /// </summary>
    private static Source Load(string input, string output)
    {
        JsonDocument document = SavedSimulationFiles.Read(input, null);
        try { return new Source(document, SavedSimulationFiles.Read(output, null), input, output, SavedSimulationFiles.Hash(input), SavedSimulationFiles.Hash(output)); }
        catch { document.Dispose(); throw; }
    }
    /// <summary>
    /// Resolves a catalog-relative path and requires it to stay inside root. Paths that leave the
    /// root, such as "..\x", are rejected. The trailing separator in boundary stops a sibling like
    /// "C:\p2" from matching root "C:\p". The prefix comparison ignores case.
    /// </summary>
    private static string Contained(string root, string relative)
    {
        string boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(root, relative));
        if (!fullPath.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The source is outside the project.");
        // Walks up from the file through each parent directory and rejects any symbolic link or
        // junction on the way. The walk stops at the first name shorter than boundary, which is
        // the root's own path without its trailing separator.
        for (FileSystemInfo path = new FileInfo(fullPath); path != null && path.FullName.Length >= boundary.Length; path = path is FileInfo file ? file.Directory : ((DirectoryInfo)path).Parent) if ((path.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked corridor source paths are unsupported.");
        return fullPath;
    }
    /// <summary>
    /// Managed extraction only: with no project directory passed, native archives still go to
    /// NativeGltmMicro.
    /// </summary>
    internal static JsonObject Extract(JsonElement input, JsonElement output, int[] members) => ExtractNative(input, output, members, null);
    /// <summary>
    /// Builds a corridor plan from the selected road ordinals. For each road it records its
    /// attributes, saved per-bin entry and exit volumes, mean travel times, and the turning shares
    /// that lead into other selected roads. It then works out how much of each road's entry comes
    /// from outside the area. Native archives are handed off before any of this validation runs.
    /// </summary>
    internal static JsonObject ExtractNative(JsonElement input, JsonElement output, int[] members, string projectDirectory)
    {
        if (NativeGltmArchive.IsNative(output)) return NativeGltmMicro.Extract(input, output, members, projectDirectory);
        if (members.Length < 1 || members.Distinct().Count() != members.Length || members.Any(v => v < 0)) throw new InvalidDataException("Select distinct roads from the saved source.");
        // Sorting makes member positions, and so the plan link ids "0", "1", …, follow ascending
        // ordinal order whatever order the caller used.
        members = [.. members.Order()];
        if (input.GetProperty("sourceRevision").GetInt64() != output.GetProperty("sourceRevision").GetInt64()) throw new InvalidDataException("The loading revisions differ.");
        JsonElement network = input.TryGetProperty("network", out JsonElement child) ? child : input;
        JsonElement[] links = [.. network.GetProperty("links").EnumerateArray()];
        int[] ordinals = [.. input.GetProperty("sourceOrdinals").EnumerateArray().Select(v => v.GetInt32())];
        if (ordinals.Length != links.Length) throw new InvalidDataException("Invalid loading road mapping.");
        // indexes[m] is the position in links of the m-th sorted member; IndexOf returns -1 for an
        // ordinal absent from the loading.
        int[] indexes = [.. members.Select(v => System.Array.IndexOf(ordinals, v))];
        if (indexes.Any(v => v < 0)) throw new InvalidDataException("A selected road is absent from the loading.");
        double[] clock = [.. output.GetProperty("intervalBoundariesSeconds").EnumerateArray().Select(v => v.GetDouble())];
        // The clock needs 2 to 1001 strictly increasing, finite boundaries (1 to 1000 bins),
        // starting at 0 and ending no later than 86,400 s (one day).
        if (clock.Length is < 2 or > 1001 || clock[0] != 0 || clock[^1] > 86400 || clock.Where((v, i) => !double.IsFinite(v) || i > 0 && v <= clock[i - 1]).Any()) throw new InvalidDataException("Invalid within-day clock.");
        int bins = clock.Length - 1;
        // Arc results are keyed by position in links, not by ordinal. A repeated linkIndex makes
        // ToDictionary throw.
        Dictionary<int, JsonElement> results = output.GetProperty("arcResults").EnumerateArray().ToDictionary(a => a.GetProperty("linkIndex").GetInt32());
        Dictionary<string, JsonElement> turns = output.GetProperty("animation").GetProperty("turns").EnumerateArray().ToDictionary(t => t.GetProperty("incoming").GetString()!);
        // Maps each selected link id to its member position, so turning choices can be resolved to
        // plan roads.
        Dictionary<string, int> selected = indexes.Select((i, j) => (links[i].GetProperty("id").GetString()!, j)).ToDictionary(p => p.Item1, p => p.j);
        JsonArray planLinks = [], flows = [];
        // boundary starts as a copy of each road's entry volumes and is later reduced by the flow
        // that arrives from other selected roads. inflow holds each road's exit volumes, which
        // feed its downstream members.
        double[][] boundary = new double[indexes.Length][], inflow = new double[indexes.Length][];
        JsonArray turning = [];
        // Every profile must have exactly one value per bin, each finite and non-negative.
        double[] Numbers(JsonElement arc, string key) { double[] values = [.. arc.GetProperty(key).EnumerateArray().Select(v => v.GetDouble())]; if (values.Length != bins || values.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException("Invalid flow profile."); return values; }
        for (int member = 0; member < indexes.Length; member++)
        {
            JsonElement link = links[indexes[member]];
            string sourceId = link.GetProperty("id").GetString()!;
            if (link.TryGetProperty("sourceKind", out JsonElement kind) && kind.GetString() == "virtual-connector") throw new InvalidDataException("Select physical roads only.");
            double[] entry = Numbers(results[indexes[member]], "entryVolumes");
            inflow[member] = Numbers(results[indexes[member]], "exitVolumes");
            boundary[member] = (double[])entry.Clone();
            // The turns entry for this road must list choices for every bin.
            if (!turns.TryGetValue(sourceId, out JsonElement choices) || choices.GetProperty("choices").GetArrayLength() != bins) throw new InvalidDataException("Missing temporal turning shares.");
            JsonArray routeBins = new();
            double[] carried = new double[bins];
            for (int bin = 0; bin < bins; bin++)
            {
                double sum = 0;
                JsonArray choicesForBin = new();
                HashSet<int> used = [];
                // All choices count toward sum, but only those with a positive share into another
                // selected road are kept. Any share not kept represents flow leaving the area.
                foreach (JsonElement choice in choices.GetProperty("choices")[bin].EnumerateArray())
                {
                    double share = choice.GetProperty("share").GetDouble();
                    if (!double.IsFinite(share) || share < 0 || share > 1) throw new InvalidDataException("Invalid turning share.");
                    sum += share;
                    if (selected.TryGetValue(choice.GetProperty("arc").GetString()!, out int destination) && share > 0)
                    {
                        // A kept turn must start at this road's head node, and each destination
                        // may appear at most once per bin.
                        if (links[indexes[destination]].GetProperty("tail").GetString() != link.GetProperty("head").GetString() || !used.Add(destination)) throw new InvalidDataException("Invalid turning connection.");
                        choicesForBin.Add(new JsonObject { ["road"] = destination, ["share"] = share });
                        // carried[bin] is the share of this road's exit flow that stays inside the
                        // area in that bin.
                        carried[bin] += share;
                    }
                }
                // A tolerance of 1e-7 allows for rounding in stored shares; a bin's total share
                // above that means more flow than exists.
                if (sum > 1.0000001) throw new InvalidDataException("Turning shares exceed available flow.");
                routeBins.Add(choicesForBin);
            }
            turning.Add(routeBins);
            // sped is a speed that Simulate divides by 3.6 to get metres per second, so it is
            // taken as km/h. Both values must be positive and finite; the negated comparisons also
            // reject NaN.
            double length = link.GetProperty("leng").GetDouble(), speed = link.GetProperty("sped").GetDouble();
            if (!(length > 0) || !(speed > 0) || !double.IsFinite(length + speed)) throw new InvalidDataException("Invalid road length or speed.");
            // Every plan road gets a single lane, and its id is its member position as a string.
            planLinks.Add(new JsonObject { ["id"] = member.ToString(System.Globalization.CultureInfo.InvariantCulture), ["sourceId"] = sourceId, ["sourceOrdinal"] = members[member], ["tail"] = link.GetProperty("tail").GetString(), ["head"] = link.GetProperty("head").GetString(), ["leng"] = length, ["sped"] = speed, ["lanes"] = 1 });
            flows.Add(new JsonObject { ["entryVolumes"] = Array(entry), ["exitVolumes"] = Array(inflow[member]), ["continuation"] = Array(carried), ["meanTravelTimeSeconds"] = JsonNode.Parse(results[indexes[member]].GetProperty("meanTravelTimeSeconds").GetRawText()) });
        }
        // Removes flow that reaches a road from inside the area. For example, if road 0 exits 100
        // vehicles in a bin and 30 % turn into road 1 with entry 50, road 1's boundary becomes 50
        // − 30 = 20 vehicles entering from outside.
        for (int member = 0; member < indexes.Length; member++)
            for (int bin = 0; bin < bins; bin++)
                foreach (JsonNode choice in turning[member][bin].AsArray())
                    boundary[choice!["road"]!.GetValue<int>()][bin] -= inflow[member][bin] * choice["share"]!.GetValue<double>();
        for (int member = 0; member < indexes.Length; member++) for (int bin = 0; bin < bins; bin++)
            {
                // A small negative result from rounding is allowed and clamped to zero. The
                // allowance is the larger of 1e-6 and 1e-7 of the entry volume, so 1e-4 for an
                // entry of 1000. Anything below it means the saved turning flows exceed what the
                // road received.
                if (boundary[member][bin] < -Math.Max(1e-6, flows[member]["entryVolumes"]![bin]!.GetValue<double>() * 1e-7)) throw new InvalidDataException("Saved turning flows do not conserve area inflow.");
                boundary[member][bin] = Math.Max(0, boundary[member][bin]);
            }
        // The total boundary demand over all roads and bins limits simulation size; above 50,000
        // vehicles the selection is refused.
        double vehicles = boundary.Sum(a => a.Sum());
        if (vehicles > 50000) throw new InvalidDataException("Select a smaller area: at most 50,000 boundary vehicles are supported.");
        // Only nodes at either end of a selected road are copied into the plan network.
        HashSet<string> nodes = [.. planLinks.SelectMany(l => new[] { l!["tail"]!.GetValue<string>(), l["head"]!.GetValue<string>() })];
        JsonObject plan = new() { ["schema"] = "brasarix.corridor-micro/2", ["sourceRevision"] = input.GetProperty("sourceRevision").GetInt64(), ["network"] = new JsonObject { ["nodes"] = new JsonArray([.. network.GetProperty("nodes").EnumerateArray().Where(n => nodes.Contains(n.GetProperty("id").GetString())).Select(n => JsonNode.Parse(n.GetRawText())!)]), ["links"] = planLinks }, ["sourceOrdinals"] = new JsonArray([.. members.Select(v => (JsonNode)JsonValue.Create(v)!)]), ["clock"] = Array(clock), ["turns"] = turning, ["boundaryVolumes"] = new JsonArray([.. boundary.Select(a => (JsonNode)Array(a))]), ["flows"] = flows, ["boundaryVehicles"] = vehicles, ["assumptions"] = "Whole roads intersecting the polygon; saved boundary flows and turning shares; uniform arrivals; deterministic rounding; unconstrained lane connections; no imported signals." };
        return plan;
    }
    /// <summary>
    /// Sets the plan's time window to the full clock, creates a fresh run folder under
    /// reports/corridor-native, and has the native simulator write trajectories to a binary file
    /// there. Complete is called on the writer before the file is described in the result.
    /// </summary>
    private static JsonObject SimulateNative(JsonObject plan, string project)
    {
        plan["startSeconds"] = 0d; plan["endSeconds"] = plan["clock"]!.AsArray()[^1]!.DeepClone();
        string directory = System.IO.Path.Combine(project, "reports", "corridor-native", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        NativeGltmMicro.RegisterDependency(plan, directory);
        string binary = System.IO.Path.Combine(directory, "trajectories.bin");
        using MicroscopicTrajectories.Writer trajectory = new(binary);
        JsonObject result = MicroscopicSubnetworkSimulation.SimulateNative(plan, trajectory, project);
        trajectory.Complete(); result["trajectory"] = MicroscopicTrajectories.Describe(project, binary);
        return result;
    }
    /// <summary>
    /// Runs the plan as a managed microsimulation. It builds lanes and connections, turns boundary
    /// volumes into vehicle release times, and samples each vehicle's route up front from the
    /// turning shares. It then steps a 0.1 s simulator until all demand is served or the time limit
    /// is reached, and collects snapshots along the way.
    /// </summary>
    internal static JsonObject Simulate(JsonObject plan)
    {
        JsonArray links = plan["network"]!["links"]!.AsArray();
        double[] clock = Numbers(plan["clock"]!);
        int bins = clock.Length - 1;
        List<LaneSegment> lanes = [];
        List<LaneConnection> connections = [];
        for (int road = 0; road < links.Count; road++)
        {
            JsonNode link = links[road]!;
            int count = link["lanes"]!.GetValue<int>();
            // Lane ids take the form "road:lane"; speeds are converted from km/h to m/s.
            for (int lane = 0; lane < count; lane++) lanes.Add(new LaneSegment($"{road}:{lane}", road.ToString(System.Globalization.CultureInfo.InvariantCulture), lane, link["leng"]!.GetValue<double>(), link["sped"]!.GetValue<double>() / 3.6));
        }
        for (int from = 0; from < links.Count; from++)
            foreach (int to in plan["turns"]![from]!.AsArray().SelectMany(a => a!.AsArray()).Select(c => c!["road"]!.GetValue<int>()).Distinct())
                for (int lane = 0; lane < links[from]!["lanes"]!.GetValue<int>(); lane++) for (int target = 0; target < links[to]!["lanes"]!.GetValue<int>(); target++) connections.Add(new LaneConnection($"{from}:{lane}", $"{to}:{target}"));
        CompactTimeStepSimulator simulator = new(new MicroscopicNetwork(lanes, connections), .1, new CompactSimulationOptions { EnableParallelLaneUpdates = false });
        List<(double Time, int Road, int Index)> schedule = [];
        int scheduled = 0;
        for (int road = 0; road < links.Count; road++)
        {
            // Releases vehicle k when cumulative demand reaches k, interpolated linearly inside
            // the bin. With bins 0–900 and 900–1800 s and demand 1.5 in each, vehicles leave at
            // 600, 1200 and 1800 s. A fractional remainder at the end is never released.
            double[] demand = Numbers(plan["boundaryVolumes"]![road]!); double cumulative = 0; int emitted = 0;
            for (int bin = 0; bin < bins; bin++)
            {
                // The 1e-9 allowance lets a cumulative value such as 2.9999999999 count as 3
                // vehicles.
                double previous = cumulative; cumulative += demand[bin]; int reach = (int)Math.Floor(cumulative + 1e-9);
                while (emitted < reach) { emitted++; double fraction = demand[bin] > 0 ? (emitted - previous) / demand[bin] : 1; schedule.Add((clock[bin] + Math.Clamp(fraction, 0, 1) * (clock[bin + 1] - clock[bin]), road, scheduled++)); }
            }
        }
        // Ties in time are broken by creation order, so the schedule is deterministic.
        schedule.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : a.Index.CompareTo(b.Index));
        // Vehicles that are due but could not yet be placed wait per entry road, in order.
        Queue<VehicleState>[] waiting = [.. Enumerable.Range(0, links.Count).Select(_ => new Queue<VehicleState>())];
        // Maps a time to its bin: an exact boundary hit gives that index, otherwise ~i − 1 is the
        // bin that started before it. With clock [0, 900, 1800], times 900 and 1000 give bin 1.
        // Clamping sends 1800 and later times to the last bin.
        int Bin(double value) { int i = System.Array.BinarySearch(clock, value); return Math.Clamp(i >= 0 ? i : ~i - 1, 0, bins - 1); }
        JsonArray frames = [];
        const int MaximumMicroscopicFrames = 18000;
        const double MaximumMicroscopicFrameSeconds = 90000;
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew(); long exported = 0;
        // Simulation runs at most one hour past the clock's end and never beyond 90,000 s.
        double end = Math.Min(clock[^1] + 3600, MaximumMicroscopicFrameSeconds);
        // The frame spacing keeps the frame count near 18,000. A clock ending at 86,400 s gives
        // end 90,000 and a 5 s spacing; a clock ending at 3,600 s gives the 1 s minimum.
        double frame = Math.Max(1, Math.Ceiling(end / MaximumMicroscopicFrames));
        int next = 0, admitted = 0;
        double nextFrame = 0;
        // A fixed seed makes the same plan sample the same routes on every run.
        Random random = new(1741);
        while (simulator.Time < end)
        {
            // Wall-clock limit: five minutes of processing aborts the run.
            if (watch.Elapsed.TotalMinutes > 5) throw new InvalidDataException("Corridor microsimulation exceeded five minutes.");
            while (next < schedule.Count && schedule[next].Time <= simulator.Time + 1e-8)
            {
                (double injected, int road, int _) = schedule[next++];
                List<string> route = []; double time = injected; int current = road;
                // Walks downstream from the entry road. Time advances by the road's saved mean
                // travel time for the current bin, or by free-flow time (length × 3.6 / speed)
                // when that value is missing or not positive. The next road is drawn from the
                // shares in the bin at the time of leaving the current road.
                for (int route_step = 0; ; route_step++)
                {
                    // Turning shares can form cycles, so a route that would keep going is cut off
                    // after 10,000 roads.
                    if (route_step >= 10000) throw new InvalidDataException("A sampled route does not leave the selected area within 10,000 roads.");
                    route.Add(current.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    int routeBin = Bin(time);
                    JsonNode travelTime = plan["flows"]![current]!["meanTravelTimeSeconds"]![routeBin]!;
                    time += ReadNumber(travelTime, links[current]!["leng"]!.GetValue<double>() * 3.6 / links[current]!["sped"]!.GetValue<double>());
                    double draw = random.NextDouble(); int chosen = -1;
                    foreach (JsonNode choice in plan["turns"]![current]![Bin(time)]!.AsArray()) { draw -= choice!["share"]!.GetValue<double>(); if (draw < 0) { chosen = choice["road"]!.GetValue<int>(); break; } }
                    // If the draw is larger than the total kept share, the leftover probability
                    // means leaving the area, and the route ends on the current road.
                    if (chosen < 0) break;
                    current = chosen;
                }
                double desired = links[road]!["sped"]!.GetValue<double>() / 3.6;
                // Vehicles start at rest on lane 0 of their entry road. Their desired speed is the
                // entry road's speed in m/s, and their id repeats the schedule index.
                waiting[road].Enqueue(new VehicleState("corridor-" + schedule[next - 1].Index, "car", new DriverProfile { DesiredSpeed = desired }, route, $"{road}:0", 0, 0, 4.5));
            }
            // At most one waiting vehicle per road is placed per step. Its lane is moved through
            // each lane in turn until the simulator accepts it.
            for (int road = 0; road < waiting.Length; road++)
                if (waiting[road].TryPeek(out VehicleState vehicle)) for (int lane = 0; lane < links[road]!["lanes"]!.GetValue<int>(); lane++)
                    {
                        vehicle.LaneId = $"{road}:{lane}";
                        if (simulator.TryAddVehicle(vehicle)) { waiting[road].Dequeue(); admitted++; break; }
                    }
            // A frame is taken whenever simulated time reaches the next frame time; exported adds
            // up vehicle positions across all frames.
            if (simulator.Time >= nextFrame - 1e-7)
            {
                exported += simulator.VehicleCount;
                // The playback size limit is 500,000 vehicle positions in total.
                if (exported > 500_000) throw new InvalidDataException("Corridor playback exceeds 500,000 retained vehicle positions.");
                frames.Add(Frame(simulator)); nextFrame += frame;
            }
            // Stops early only once every scheduled vehicle has been released, placed and has
            // left, and the clock's end has been reached.
            if (next == schedule.Count && simulator.VehicleCount == 0 && waiting.All(q => q.Count == 0) && simulator.Time >= clock[^1]) break;
            simulator.StepSimulation();
        }
        // A final frame is always added, showing the state at the moment the run stopped.
        frames.Add(Frame(simulator));
        // Completed vehicles are those placed and no longer in the simulator; vehicles never
        // placed count as waiting.
        int waitingVehicles = waiting.Sum(q => q.Count), completed = admitted - simulator.VehicleCount;
        // roundingResidual is the fractional boundary demand that was never turned into a vehicle,
        // such as 0.4 for 3.4 vehicles of demand.
        return new JsonObject { ["model"] = "IDM/MOBIL corridor", ["duration"] = simulator.Time, ["frames"] = frames, ["summary"] = new JsonObject { ["sourceBoundaryVehicles"] = plan["boundaryVehicles"]!.DeepClone(), ["scheduledVehicles"] = schedule.Count, ["admittedVehicles"] = admitted, ["completedVehicles"] = completed, ["remainingVehicles"] = simulator.VehicleCount, ["waitingVehicles"] = waitingVehicles, ["complete"] = waitingVehicles + simulator.VehicleCount == 0, ["stepSeconds"] = .1, ["frameStepSeconds"] = frame, ["roundingResidual"] = plan["boundaryVehicles"]!.GetValue<double>() - schedule.Count } };
    }
    /// <summary>
    /// Copies the simulator's current snapshot into JSON: the time plus each vehicle's id, group,
    /// link, lane, position and speed.
    /// </summary>
    private static JsonObject Frame(CompactTimeStepSimulator simulator)
    {
        SimulationFrame source = simulator.CreateFrame();
        JsonArray vehicles = [];
        foreach (VehicleSnapshot v in source.Vehicles) vehicles.Add(new JsonObject { ["vehicleId"] = v.VehicleId, ["userGroupId"] = v.UserGroupId, ["linkId"] = v.LinkId, ["laneIndex"] = v.LaneIndex, ["position"] = v.Position, ["speed"] = v.Speed });
        return new JsonObject { ["time"] = source.Time, ["vehicles"] = vehicles };
    }
    /// <summary>
    /// Adds a saved run to the playback catalogue: a corridor run as "microscopic", a within-day
    /// loading as "dynamic" (the corridor's sources).
    /// </summary>
    internal static void Publish(BrasaRixProjectIdentity project, string directory, string id, JsonObject plan, JsonObject result, string kind = "microscopic", string name = "Microsimulazione corridoio", string? scope = "Saved within-day boundary demand; IDM/MOBIL; unconstrained lane connections; signal plans not inferred.")
    {
        // Paths are stored relative to the project, and hashes are written as lowercase hex
        // SHA-256 of the file bytes; ReadSource checks both when it reads an entry back.
        JsonObject FileEntry(string name) => new() { ["path"] = Path.GetRelativePath(project.ProjectDirectory, System.IO.Path.Combine(directory, name)), ["sha256"] = Hash(File.ReadAllBytes(System.IO.Path.Combine(directory, name))) };
        string catalog = System.IO.Path.Combine(project.ProjectDirectory, "reports", "simulation-playback", "manifest.json");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(catalog)!);
        // A missing catalog gives saved as null.
        JsonObject? saved = File.Exists(catalog) ? JsonNode.Parse(File.ReadAllBytes(catalog))!.AsObject() : null;
        // The catalog is bound to one revision: an older one is replaced (nothing reads its
        // entries any more), a newer one refuses the write.
        JsonObject envelope = saved?["sourceRevision"]!.GetValue<long>() >= project.Revision ? saved! : new JsonObject { ["schema"] = "brasarix.simulation-playback/1", ["sourceRevision"] = project.Revision, ["entries"] = new JsonArray() };
        // With saved null the lifted comparison is false, so a fresh envelope is built. Only a
        // catalog at exactly the current revision gets the new entry.
        JsonObject root = envelope; if (root["sourceRevision"]!.GetValue<long>() != project.Revision) throw new InvalidOperationException("The playback catalog changed; refresh before publishing.");
        // The run folder must already hold input.json and result.json. linkOrdinals is what
        // ReadSource adds to an input that lacks sourceOrdinals. The run id is taken from
        // sourceRunId, or from sourceStaticRunId when that is absent.
        root["entries"]!.AsArray().Add(new JsonObject { ["id"] = id, ["kind"] = kind, ["name"] = name, ["scope"] = scope, ["input"] = FileEntry("input.json"), ["output"] = FileEntry("result.json"), ["linkOrdinals"] = plan["sourceOrdinals"]!.DeepClone(), ["sourceRunId"] = (plan["sourceRunId"] ?? plan["sourceStaticRunId"])!.DeepClone(), ["summary"] = result["summary"]!.DeepClone() });
        // The catalog is written to a temporary file named after the entry id and then moved over
        // the old one. It is replaced whole rather than rewritten in place.
        string temporary = catalog + "." + id + ".tmp"; File.WriteAllText(temporary, root.ToJsonString(Json)); File.Move(temporary, catalog, true);
    }
    /// <summary>
    /// Lowercase hex, which matches the hashes written into catalog entries.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Wraps numbers as a JSON array of values.
    /// </summary>
    private static JsonArray Array(IEnumerable<double> values) => new([.. values.Select(v => (JsonNode)JsonValue.Create(v)!)]);
    /// <summary>
    /// Reads a JSON array of numbers; a null or non-numeric element throws.
    /// </summary>
    private static double[] Numbers(JsonNode values) => [.. values.AsArray().Select(v => v!.GetValue<double>())];
    /// <summary>
    /// Returns value only when it is a finite positive number; a missing, null, non-numeric, zero
    /// or negative value gives the fallback.
    /// </summary>
    private static double ReadNumber(JsonNode value, double fallback)
    {
        if (value is not JsonValue scalar || !scalar.TryGetValue(out double result) || !double.IsFinite(result) || result <= 0) return fallback;
        return result;
    }
    /// <summary>
    /// Web serialiser defaults, used when serialising area definitions and writing the playback
    /// catalog.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

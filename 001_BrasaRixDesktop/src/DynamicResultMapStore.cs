/*
 * Loads the latest saved GLTM result for a project, checks that it still matches the current
 * network revision, and builds one JSON payload for the map: a LineString feature per simulated
 * arc with its per-interval entry and exit series, plus a congestion summary. Control runs from
 * latest.json to the job's manifest and gltm.json, then to a SQLite check of the source assignment
 * run, then to either the whole-network reader or the regional path that validates intervals and
 * arcs and joins each arc to its link geometry. Missing or stale results go through Unavailable,
 * while malformed content throws InvalidDataException. One read-only connection serves the run
 * check and every geometry query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;
// Validates the cartography of a saved automatic-assignment run.
internal static class DynamicResultMapStore
{
    /// <summary>
    /// Web defaults, so the camelCase names of the anonymous payloads pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns either the regional map payload or whatever Unavailable yields; throws
    /// InvalidDataException when saved files are present but break the shape rules checked below.
    /// </summary>
    internal static async Task<JsonElement> ReadAsync(BrasaRixProjectIdentity project)
    {
        string root = Path.Combine(project.ProjectDirectory, "reports", "automatic-assignment");
        string latest = Path.Combine(root, "latest.json");
        if (!File.Exists(latest)) return Unavailable("Nessun risultato GLTM regionale salvato per questo progetto.");
        using JsonDocument served = JsonDocument.Parse(File.ReadAllText(latest));
        string jobId = served.RootElement.GetProperty("jobId").GetString() ?? "";
        // The "N" format admits only 32 hex digits, so the id can be joined into a directory path
        // with no separators or dots.
        if (!Guid.TryParseExact(jobId, "N", out _)) throw new InvalidDataException("Invalid automatic-assignment result identifier.");
        string directory = Path.Combine(root, jobId);
        string manifestPath = Path.Combine(directory, "manifest.json");
        string gltmPath = Path.Combine(directory, "gltm.json");
        // A job directory can exist before the calculation has written both files; that case
        // counts as not ready rather than as an error.
        if (!File.Exists(manifestPath) || !File.Exists(gltmPath)) return Unavailable("Il calcolo GLTM non ha ancora prodotto fotogrammi cartografici.");
        // The byte limit is checked before gltm.json is read.
        if (new FileInfo(gltmPath).Length > 2_000_000_000L) throw new InvalidDataException("The GLTM map result exceeds the supported size.");
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        JsonElement identity = manifest.RootElement;
        // The manifest must name this project and exactly its current revision; any edit to the
        // network makes an older result stale.
        if (identity.GetProperty("projectId").GetString() != project.ProjectId || identity.GetProperty("sourceRevision").GetInt64() != project.Revision) return Unavailable("Il GLTM salvato appartiene a un'altra revisione della rete.");
        using JsonDocument copy = SavedSimulationFiles.Read(gltmPath, null);
        JsonElement result = copy.RootElement;
        // Only the schema family is checked; any version suffix after the slash is accepted.
        if (!result.GetProperty("schema").GetString()!.StartsWith("brasarix.automatic-gltm/", StringComparison.Ordinal)) throw new InvalidDataException("Unsupported GLTM map result schema.");
        string sourceRun = result.GetProperty("sourceAssignmentRunId").GetString() ?? "";
        if (!Guid.TryParseExact(sourceRun, "N", out _)) throw new InvalidDataException("Invalid source assignment run.");
        using SqliteConnection connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        // The assignment run the GLTM was built from must still exist for this project at the same
        // revision; a missing row or a different revision falls back to Unavailable.
        using (SqliteCommand query = connection.CreateCommand()) { query.CommandText = "SELECT source_revision FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project"; query.Parameters.AddWithValue("$run", sourceRun); query.Parameters.AddWithValue("$project", project.ProjectId); object? revision = query.ExecuteScalar(); if (revision == null || Convert.ToInt64(revision, CultureInfo.InvariantCulture) != project.Revision) return Unavailable("Il run stradale sorgente del GLTM non è più compatibile con la rete corrente."); }
        // Results flagged as whole-network skip all regional validation below and are handed over
        // with the job directory.
        if (result.TryGetProperty("wholeNetwork", out JsonElement wholeNetwork) && wholeNetwork.ValueKind == JsonValueKind.True) return SavedSimulationPlayback.ReadWholeNetwork_GPT(project, directory, result);
        double[] clock = result.GetProperty("intervalBoundariesSeconds").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // Boundaries delimit intervals, so n boundaries give n-1 intervals; [0, 900, 1800] gives
        // 2.
        int intervals = clock.Length - 1;
        // Needs 1 to 500 intervals, a non-negative start, finite values and strictly increasing
        // times; [0, 900, 900] fails because 900 is not above 900.
        if (intervals < 1 || intervals > 500 || clock[0] < 0 || clock.Where((value, index) => !double.IsFinite(value) || (index > 0 && value <= clock[index - 1])).Any()) throw new InvalidDataException("Invalid GLTM interval boundaries.");
        // The animation block is kept only for the particle schema; Clone makes it independent of
        // the copy document, which is disposed when the method returns.
        JsonElement? artifact = null; if (result.TryGetProperty("animation", out JsonElement animation) && animation.ValueKind == JsonValueKind.Object && animation.TryGetProperty("schema", out JsonElement schema) && schema.GetString() == "brasarix.dynamic-particles/1") artifact = animation.Clone();
        Dictionary<int, (double[] Entries, double[] Exits)> temporal = new(); Dictionary<int, double?[]> speedSeries = new();
        // Each arc needs one entry and one exit per interval, all finite and not below -1e-7, and
        // a link ordinal not seen before, or TryAdd fails and it throws. The optional speed series
        // has the same length, allows nulls and rejects negative or non-finite numbers.
        foreach (JsonElement element in result.GetProperty("arcs").EnumerateArray()) { int arcLink = element.GetProperty("linkOrdinal").GetInt32(); double[] arcEntries = element.GetProperty("entries").EnumerateArray().Select(v => v.GetDouble()).ToArray(), arcExits = element.GetProperty("exits").EnumerateArray().Select(v => v.GetDouble()).ToArray(); if (arcEntries.Length != intervals || arcExits.Length != intervals || arcEntries.Concat(arcExits).Any(v => !double.IsFinite(v) || v < -1e-7) || !temporal.TryAdd(arcLink, (arcEntries, arcExits))) throw new InvalidDataException("Invalid GLTM arc series."); if (element.TryGetProperty("travelSpeedKph", out JsonElement speed)) { double?[] values = speed.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Null ? null : (double?)v.GetDouble()).ToArray(); if (values.Length != intervals || values.Any(v => v is double number && (!double.IsFinite(number) || number < 0))) throw new InvalidDataException("Invalid GLTM speed series."); speedSeries.Add(arcLink, values); } }
        // Between 1 and 2000 distinct arcs are required.
        if (temporal.Count is < 1 or > 2000) throw new InvalidDataException("Invalid GLTM area size.");
        List<object?> features = []; int skippedGeometries = 0;
        // Arcs are visited in ascending ordinal order. An arc is counted in skippedGeometries, not
        // thrown on, when its link row is missing, its geometry is not a LineString of at least
        // two points, or any point lacks finite lon/lat within ±180/±90. Orientation compares
        // endpoints with the tail and head node coordinates by summed absolute degree difference;
        // a missing node coordinate gives infinity. If the better match is under 0.0001, the line
        // is oriented, and it is reversed when the last point sits on the tail. Oneway is set only
        // for oriented arcs whose source properties give direction 1.
        foreach (int link in temporal.Keys.Order()) { await using SqliteCommand geometry = connection.CreateCommand(); geometry.CommandText = $"SELECT link.element_id,link.tail,link.head,link.name,{BrasaRixProjectStore.EntityJsonExpression(connection, "link", true)},tail.lon,tail.lat,head.lon,head.lat,link.leng,link.sped FROM links link LEFT JOIN nodes tail ON tail.element_id=CAST(link.tail AS TEXT) LEFT JOIN nodes head ON head.element_id=CAST(link.head AS TEXT) WHERE link.ordinal=$ordinal"; geometry.Parameters.AddWithValue("$ordinal", link); await using SqliteDataReader row = await geometry.ExecuteReaderAsync(); double? ReadDouble(int index) => row.IsDBNull(index) ? null : Convert.ToDouble(row.GetValue(index), CultureInfo.InvariantCulture); if (!await row.ReadAsync()) { skippedGeometries++; continue; } string properties = row.GetString(4); using JsonDocument geometryDocument = JsonDocument.Parse(properties); if (!geometryDocument.RootElement.TryGetProperty("geometry", out JsonElement geometryObject) || !geometryObject.TryGetProperty("type", out JsonElement geometryType) || geometryType.GetString() != "LineString" || !geometryObject.TryGetProperty("coordinates", out JsonElement coordinates) || coordinates.GetArrayLength() < 2) { skippedGeometries++; continue; } double[][] coordinatesValues = coordinates.EnumerateArray().Select(point => point.EnumerateArray().Take(2).Select(v => v.GetDouble()).ToArray()).ToArray(); if (coordinatesValues.Any(p => p.Length != 2 || !double.IsFinite(p[0]) || !double.IsFinite(p[1]) || Math.Abs(p[0]) > 180 || Math.Abs(p[1]) > 90)) { skippedGeometries++; continue; } double? tailLon = ReadDouble(5), tailLat = ReadDouble(6), headLon = ReadDouble(7), headLat = ReadDouble(8); double directDistance = Distance(coordinatesValues[0], tailLon, tailLat) + Distance(coordinatesValues[^1], headLon, headLat); double reverseDistance = Distance(coordinatesValues[^1], tailLon, tailLat) + Distance(coordinatesValues[0], headLon, headLat); bool oriented = Math.Min(directDistance, reverseDistance) < .0001; if (oriented && reverseDistance < directDistance) Array.Reverse(coordinatesValues); var arc = temporal[link]; features.Add(new { type = "Feature", geometry = new { type = "LineString", coordinates = coordinatesValues }, properties = new { linkOrdinal = link, id = row.IsDBNull(0) ? null : row.GetString(0), tailElementId = Convert.ToString(row.GetValue(1), CultureInfo.InvariantCulture), headElementId = Convert.ToString(row.GetValue(2), CultureInfo.InvariantCulture), label = row.IsDBNull(3) ? $"Arco {link}" : row.GetString(3), directionOriented = oriented, oneway = oriented && geometryDocument.RootElement.TryGetProperty("properties", out JsonElement sourceProperties) && BrasaRixRenderCache.SourceDirection(JsonNode.Parse(sourceProperties.GetRawText())) == 1, lengthMeters = ReadDouble(9), speedKph = ReadDouble(10), travelSpeedKph = speedSeries.GetValueOrDefault(link), entries = arc.Entries, exits = arc.Exits } }); }
        // Totals per interval sum over every validated arc, including those whose geometry was
        // skipped.
        var areaSamples = Enumerable.Range(0, intervals).Select(k => new { startSeconds = clock[k], endSeconds = clock[k + 1], totalEntries = temporal.Values.Sum(row => row.Entries[k]), totalExits = temporal.Values.Sum(row => row.Exits[k]), turningAssessment = (double?)null }).ToArray();
        // Both technique and physicalLoading depend on the method being signal_gltm_loading.
        // Completed is true only for a literal JSON true, while converged must be a boolean or
        // GetBoolean throws. ReadNumber turns absent or non-numeric fields into null, and history
        // entries default a missing evaluation index to 0.
        string? model = result.GetProperty("model").GetString(); string technique = result.TryGetProperty("method", out JsonElement method) && method.GetString() == "signal_gltm_loading" ? "Fixed-turn physical loading" : "TRE"; bool physicalLoading = result.TryGetProperty("method", out JsonElement loadingMethod) && loadingMethod.GetString() == "signal_gltm_loading"; bool completed = result.TryGetProperty("completed", out JsonElement completedValue) && completedValue.ValueKind == JsonValueKind.True; bool converged = result.GetProperty("converged").GetBoolean(); double? relativeGap = ReadNumber("relativeGap"), residual = ReadNumber("physicalResidual"), physicalEvaluations = ReadNumber("physicalEvaluationCount"), vehicles = ReadNumber("totalDemandVehicles"), completedVolume = ReadNumber("completedVolume"), remainingOrigins = ReadNumber("remainingAtOrigins"), remainingNetwork = ReadNumber("remainingInNetwork"); double maxAssessment = 0; var history = result.GetProperty("history").EnumerateArray().Select(point => new { physicalEvaluation = point.TryGetProperty("physicalEvaluation", out JsonElement pass) ? pass.GetInt32() : 0, relativeGap = point.TryGetProperty("relativeGap", out JsonElement value) && value.ValueKind == JsonValueKind.Number ? (double?)value.GetDouble() : null, physicalResidual = point.TryGetProperty("physicalResidual", out JsonElement residualValue) && residualValue.ValueKind == JsonValueKind.Number ? (double?)residualValue.GetDouble() : null }).ToArray();
        // Up to 20 arcs ranked by entries summed over all intervals, with ordinals as
        // invariant-culture strings.
        var busiestArcs = temporal.Select(row => new { id = row.Key.ToString(CultureInfo.InvariantCulture), totalEntries = row.Value.Entries.Sum() }).OrderByDescending(row => row.totalEntries).Take(20).ToArray();
        // The payload is still built when every geometry was skipped; only this flag turns false.
        bool available = features.Count > 0;
        string projectId = project.ProjectId; long projectRevision = project.Revision; string useResult = jobId, runId = sourceRun, gltmModel = result.GetProperty("model").GetString()!, status = result.GetProperty("status").GetString()!;
        return JsonSerializer.SerializeToElement(new { available, projectId, projectRevision, jobId = useResult, assignmentRunId = runId, model = gltmModel, status, intervalBoundariesSeconds = clock, features, artifact, congestionAssessment = new { model, technique, physicalLoading, completed, converged, relativeGap, physicalResidual = residual, physicalEvaluations, totalDemandVehicles = vehicles, completedVolume, remainingAtOrigins = remainingOrigins, remainingInNetwork = remainingNetwork, maxAssessment, history, timeSamples = areaSamples, busiestArcs, notes = new[] { "Risultato GLTM regionale salvato; il perimetro cartografico è l'inviluppo degli archi simulati." } }, unavailableGeometries = skippedGeometries, mapGeometryMode = "convex-hull-of-simulated-arc-geometries", assignmentType = "vehicles/interval" }, JsonOptions);
        // Distance is a Manhattan distance in degrees, used only for the orientation threshold,
        // and never a length in metres.
        double Distance(double[] p, double? lon, double? lat) => lon is double x && lat is double y ? Math.Abs(p[0] - x) + Math.Abs(p[1] - y) : double.PositiveInfinity; double? ReadNumber(string name) => result.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
        // A saved dynamic playback that reports itself available takes precedence; only otherwise
        // is the reason returned with available=false.
        JsonElement Unavailable(string reason) { JsonElement saved = SavedSimulationPlayback.Read(project, "dynamic"); return saved.GetProperty("available").GetBoolean() ? saved : JsonSerializer.SerializeToElement(new { available = false, reason }, JsonOptions); }
    }

}

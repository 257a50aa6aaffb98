/*
 * Turns a saved assignment or simulation result into an exportable report. ReadAsync gathers the
 * selected result through the results, transit or calendar services into one JSON object. That
 * object holds the provenance sources, GeoJSON-like features, and a load measure with its unit
 * label. The measure names the feature property that Load reads, so ranking, map views, hotspot
 * pages and tables all use the same numbers. RenderAsync turns that object into a self-contained
 * HTML document, capturing map snapshots first when they are missing, and ExportCoreAsync writes
 * the JSON, HTML and PDF into a new folder. The project identity and revision are checked before
 * reading, after reading and after writing, so an export fails if the project changes at any of
 * those points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

// Builds reports for saved static, dynamic, microscopic, transit and calendar assignments. Values are
// copied from the selected saved simulation.
internal static class AssignmentReport
{
    /// <summary>
    /// Runs the whole read on the thread pool. The method argument picks one of five branch
    /// families. Each branch fills sources with provenance data and features with map features,
    /// then sets measure and unit to the property name and label that Load and the renderer use.
    /// Any other method value throws.
    /// </summary>
    internal static Task<JsonObject> ReadAsync(string path, JsonElement arguments) => Task.Run(async () =>
    {
        BrasaRixProjectIdentity project = await BrasaRixProjectStore.InspectAsync(path);
        // A mutable copy of the arguments that later branches extend with keys such as id,
        // version, mode and offset, so the caller's element stays unchanged for the report's
        // selection entry.
        JsonObject args = Object(arguments);
        // Fails early when the caller's expected project id and revision no longer match the
        // stored project.
        Check(project, args);
        // static is used when no method is given.
        string method = args["method"]?.ToString() ?? "static";
        JsonObject sources = new();
        JsonArray features = [];
        // Defaults for the static branch: hourly vehicle flow read from each feature's flow
        // property.
        string unit = "vehicles/hour", measure = "flow";
        if (method == "static")
        {
            // A displayed static assignment must still match its immutable stored catalog and network.
            JsonElement catalog = await ResultsStore.DispatchAsync(path, "catalog", arguments);
            string runId = args["runId"]?.ToString();
            // Single throws when no run, or more than one run, has the requested runId, so an
            // unknown id stops the export.
            JsonElement run = catalog.GetProperty("runs").EnumerateArray().Single(r => r.GetProperty("runId").GetString() == runId);
            if (run.GetProperty("stale").GetBoolean())
                throw new InvalidOperationException("The selected assignment belongs to an older network.");
            sources["assignment"] = JsonNode.Parse(run.GetRawText());
            // Only the performance member of the network_performance response is kept; when it is
            // absent the entry is null and the renderer skips the performance metrics.
            sources["performance"] = Object(await ResultsStore.DispatchAsync(path, "network_performance", arguments))["performance"]?.DeepClone();
            sources["convergence"] = Object(await ResultsStore.DispatchAsync(path, "convergence", arguments));
            // Collect every page of the mapped result.
            int cursor = -1;
            while (true)
            {
                // Each request is a fresh copy of the arguments, so one page's paging keys never
                // carry over to the next request.
                JsonObject request = args.DeepClone().AsObject();
                // Starts at -1 so the first page begins before ordinal 0; later pages resume after
                // the ordinal the service reported.
                request["afterOrdinal"] = cursor;
                request["limit"] = 5000;
                JsonObject page = Object(await ResultsStore.DispatchAsync(path, "map", JsonSerializer.SerializeToElement(request)));
                foreach (JsonNode feature in page["features"]!.AsArray())
                    features.Add(feature!.DeepClone());
                double? skipped = Number(page["skipped"]);
                // A skipped road on any page aborts the export rather than producing a report with
                // silent gaps.
                if (skipped > 0)
                    throw new InvalidDataException("The assignment contains unmapped roads. A complete network report cannot be exported.");
                // Stops when hasMore is absent or false.
                if (page["hasMore"]?.GetValue<bool>() != true) break;
                int next = page["nextOrdinal"]!.GetValue<int>();
                // Prevents endless paging: for example, a cursor of 4999 followed by a nextOrdinal
                // of 4999 throws instead of requesting the same page again.
                if (next <= cursor) throw new InvalidDataException("The result page did not advance.");
                cursor = next;
            }
        }
        else if (method is "dynamic" or "micro")
        {
            // The result API reads id and version, so the simulation identity is copied under
            // those names.
            args["id"] = args["simulationId"]?.DeepClone(); args["version"] = args["simulationVersion"]?.DeepClone();
            // Reuse the saved result identity and public result API.
            JsonObject map = Object(await ResultsStore.DispatchAsync(path, method == "dynamic" ? "within_day_map" : "subnetwork_map", JsonSerializer.SerializeToElement(args)));
            if (map["available"]?.GetValue<bool>() != true)
                throw new InvalidOperationException("The selected simulation has no saved result.");
            JsonNode? selectedResultId = args["resultId"];
            // When the caller named a specific result, the saved map must come from that run; a
            // different saved run makes the export fail instead of mixing results.
            if (selectedResultId is not null && map["sourceRunId"]?.ToString() != selectedResultId.ToString())
                throw new InvalidOperationException("The selected simulation result changed. Refresh before exporting.");
            sources["simulation"] = map.DeepClone();
            foreach (JsonNode feature in map["features"]!.AsArray()) features.Add(feature!.DeepClone());
            // Default measure and unit for the two simulation kinds; both may be replaced below.
            measure = method == "dynamic" ? "entries" : "occupancy";
            unit = method == "dynamic" ? "vehicle entries over saved intervals" : "peak vehicles on an arc";
            if (method == "dynamic" && map["nativeCurves"]?.GetValue<bool>() == true)
            {
                // Report the entry volumes over the visible display window.
                JsonNode native = map["nativeSampling"]!;
                // Entry volumes are recomputed for the window shown on screen, falling back to the
                // native sampling start and end when the map gives no display bounds.
                Dictionary<string, double> reportEntries = NativeGltmResults.ReportEntryVolumes(
                    project.ProjectDirectory, native["key"]!.ToString(),
                    Number(map["displayStartSeconds"]) ?? native["start"]!.GetValue<double>(),
                    Number(map["displayEndSeconds"]) ?? native["end"]!.GetValue<double>());
                // Each feature gets its volume by id; a feature with no entry in the dictionary
                // receives 0 from GetValueOrDefault.
                foreach (JsonNode feature in features)
                    feature!["properties"]!["reportEntries"] = reportEntries.GetValueOrDefault(feature["properties"]!["id"]!.ToString());
                measure = "reportEntries";
            }
            if (method == "micro")
            {
                Dictionary<string, int> selectedOccupancy = new(StringComparer.Ordinal);
                JsonNode? cacheKey = map["sampling"]?["key"];
                // Keys starting with legacy: are not read through the trajectory cache; those
                // results fall back to counting vehicles in the returned frames.
                if (cacheKey is not null && !cacheKey.ToString().StartsWith("legacy:", StringComparison.Ordinal))
                {
                    // Peaks arrive keyed by integer link index and are stored under the
                    // invariant-culture string, so they match the linkIndex lookup below;
                    // Dictionary.Add throws if a key repeats.
                    foreach (KeyValuePair<int, int> peak in MicroscopicTrajectories.ReportPeakOccupancy(cacheKey.ToString()))
                        selectedOccupancy.Add(peak.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), peak.Value);
                }
                else foreach (JsonNode frame in map["frames"]?.AsArray() ?? [])
                {
                    // Per frame, vehicles are grouped by linkId and the highest count seen in any
                    // frame is kept. Example: three vehicles on link 7 in one frame and five in a
                    // later frame give 5.
                    foreach (IGrouping<string, JsonNode> link in (frame?["vehicles"]?.AsArray() ?? []).GroupBy(v => v!["linkId"]!.ToString()))
                        selectedOccupancy[link.Key] = Math.Max(selectedOccupancy.GetValueOrDefault(link.Key), link.Count());
                }
                foreach (JsonNode feature in features)
                {
                    JsonNode properties = feature!["properties"]!;
                    // Looked up by the feature's linkIndex; features with no count get 0. The
                    // value is stored as a double so Load reads it like other numeric measures.
                    properties["reportOccupancy"] = (double)selectedOccupancy.GetValueOrDefault(properties["linkIndex"]!.ToString());
                }
                measure = "reportOccupancy";
                unit = "peak vehicles in the returned saved frames";
            }
            // Features are removed from the copied source because they already sit in the report's
            // features array; frames were only an input to the occupancy count.
            sources["simulation"]!.AsObject().Remove("features");
            sources["simulation"]!.AsObject().Remove("frames");
        }
        else if (method is "frequency" or "schedule")
        {
            // Reuse the identical transit result and map contracts so reports cannot drift from the inspector.
            args["mode"] = method; args["operation"] = "result";
            // Uses the mode and operation set on the line above.
            JsonObject result = await TransitSimulationSetup.DispatchAsync(path, args);
            if (result["stale"]?.GetValue<bool>() == true)
                throw new InvalidOperationException("The selected transit result belongs to an older network.");
            // The rendered html fragment is dropped, so the report keeps only data.
            result.Remove("html");
            sources["assignment"] = result;
            JsonObject map = await TransitSimulationSetup.MapAsync(path, args);
            sources["map"] = map.DeepClone();
            foreach (JsonNode feature in map["lines"]!.AsArray()) features.Add(feature!.DeepClone());
            // Lines moved into features are removed from the map copy so they are not stored
            // twice.
            sources["map"]!.AsObject().Remove("lines");
            unit = method == "frequency" ? "passengers/hour" : "passengers over the service period";
            measure = "passengers";
        }
        else if (method == "day")
        {
            // Read every offset page of the calendar day result.
            int offset = 0; JsonArray dayArcs = [];
            JsonObject? day = null;
            // Reads pages of up to 5000 arcs until the running offset reaches the total reported
            // by the most recent page. Example: a total of 12000 gives offsets 0, 5000 and 10000.
            do
            {
                args["offset"] = offset; args["limit"] = 5000;
                day = Object(await CalendarService.DispatchAsync(path, "calendar_day", JsonSerializer.SerializeToElement(args)));
                foreach (JsonNode arc in day["arcs"]!.AsArray()) dayArcs.Add(arc!.DeepClone());
                offset += day["arcs"]!.AsArray().Count;
            } while (offset < day!["total"]!.GetValue<int>());
            // sources.day keeps the last page's fields, with its arcs replaced by the arcs of all
            // pages.
            sources["day"] = day; sources["day"]!["arcs"] = dayArcs;
            // Reload stable topology and geometry for the calendar arcs read above. The project identity
            // is checked again before returning.
            Dictionary<int, JsonNode> topology = dayArcs.ToDictionary(a => a!["ordinal"]!.GetValue<int>(), a => a!);
            using SqliteConnection connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // The selected ordinals are passed as one JSON array parameter and expanded by
            // SQLite's json_each, each joined to its link row. Column 6 is the entity JSON whose
            // geometry member becomes the feature geometry. ToDictionary above throws if an
            // ordinal repeats.
            command.CommandText = $"SELECT link.ordinal,link.element_id,link.name,link.capa,link.sped,link.leng,{BrasaRixProjectStore.EntityJsonExpression(connection, "link", true)} FROM links link JOIN json_each($ordinals) selected ON link.ordinal=CAST(selected.value AS INTEGER) ORDER BY link.ordinal";
            command.Parameters.AddWithValue("$ordinals", JsonSerializer.Serialize(topology.Keys));
            using SqliteDataReader rows = command.ExecuteReader();
            while (rows.Read())
            {
                // The calendar arc for this ordinal supplies flow, time, closure and capacity
                // factor.
                int ordinal = rows.GetInt32(0); JsonNode source = topology[ordinal];
                JsonNode geometry = JsonNode.Parse(rows.GetString(6))!;
                if (geometry["geometry"] is null) throw new InvalidDataException("A calendar road has no saved geometry.");
                // Capacity is the stored capacity times the arc's capacityFactor, which defaults
                // to 1. Example: 1800 with factor 0.5 gives 900, and a null stored capacity stays
                // null. Links without an element_id get an ordinal-based id.
                features.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = geometry["geometry"]!.DeepClone(), ["properties"] = new JsonObject { ["ordinal"] = ordinal, ["id"] = rows.IsDBNull(1) ? $"@link-ordinal:{ordinal}" : rows.GetString(1), ["name"] = rows.IsDBNull(2) ? null : rows.GetString(2), ["capacity"] = NullableDouble(rows, 3) * (Number(source["capacityFactor"]) ?? 1), ["speedKph"] = NullableDouble(rows, 4), ["lengthMetres"] = NullableDouble(rows, 5), ["flow"] = source["flow"]?.DeepClone(), ["timeSeconds"] = source["timeSeconds"]?.DeepClone(), ["closed"] = source["closed"]?.DeepClone() } });
            }
            // Every requested ordinal must have produced exactly one feature; a shortfall means an
            // arc refers to a link absent from the table.
            if (features.Count != topology.Count) throw new InvalidDataException("The calendar result references a missing road.");
        }
        else throw new InvalidDataException("Unsupported assignment report method.");
        // Table counts are read for the revision inspected at the start.
        JsonObject tables = JsonSerializer.SerializeToNode(await BrasaRixProjectStore.ModelTableCatalogAsync(path, null, project.Revision))!.AsObject();
        // selection stores the caller's original arguments, not the amended copy.
        JsonObject report = new()
        {
            ["schema"] = "brasarix.assignment-report.v1", ["createdUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["projectId"] = project.ProjectId, ["projectName"] = project.Name, ["revision"] = project.Revision,
            ["method"] = method, ["selection"] = Object(arguments), ["network"] = tables["tables"]?.DeepClone(),
            ["sources"] = sources, ["features"] = features, ["loadMeasure"] = measure, ["loadUnit"] = unit
        };
        // The project must still be the one that was read above.
        Check(await BrasaRixProjectStore.InspectAsync(path), args);
        return report;
    });

    private static void Check(BrasaRixProjectIdentity project, JsonObject args)
    {
        // A missing expected value reads as null, so it fails the comparison against any non-null
        // project id or revision.
        if (args["expectedProjectId"]?.ToString() != project.ProjectId ||
            args["expectedRevision"]?.GetValue<long>() != project.Revision)
            throw new InvalidOperationException("The project changed. Refresh the selected assignment.");
    }

    /// <summary>
    /// A scalar property is returned as Number reads it; an array is reduced as below.
    /// </summary>
    internal static double? Load(JsonNode feature, string measure)
    {
        // Dynamic occupancy retains every bounded sample. Peak occupancy is the saved network-load
        // measure; volumes and link accumulations sum their own saved interval or source values.
        JsonNode? value = feature["properties"]?[measure]; if (value is not JsonArray values) return Number(value);
        // Non-numeric and non-finite samples are dropped before reducing.
        double[] samples = [.. values.Select(Number).Where(n => n.HasValue).Select(n => n!.Value)];
        // Example: samples [3, 5, 2] give 5 for occupancy and 10 for any other measure. An array
        // with no usable samples gives null, which leaves the feature out of rankings.
        return samples.Length == 0 ? null : measure == "occupancy" ? samples.Max() : samples.Sum();
    }

    // Native-geometry helpers depend only on planar scalars.
    private static IEnumerable<(double Lon, double Lat)> Points(JsonNode feature)
    {
        JsonNode? geometry = feature["geometry"];
        // Only LineString geometry contributes; any other type, or none, yields no points.
        if (geometry?["type"]?.ToString() != "LineString") yield break;
        if (geometry["coordinates"] is not JsonArray coordinates) yield break;
        foreach (JsonNode? node in coordinates)
        {
            // Malformed coordinate entries are skipped one at a time instead of discarding the
            // whole line.
            if (node is not JsonArray pair || pair.Count < 2 || Number(pair[0]) is not double lon || Number(pair[1]) is not double lat) continue;
            yield return (lon, lat);
        }
    }

    // Saved-coordinate map viewports: an overview of all geometry and details around up to three
    // separated high-load elements.
    internal static JsonArray MapViews(JsonObject report)
    {
        JsonArray features = report["features"]!.AsArray();
        string measure = report["loadMeasure"]!.ToString();
        List<JsonNode> requested = [];
        // Candidates come in descending load order, so the first one accepted has the highest
        // load.
        foreach (JsonNode? feature in features.Where(f => Load(f!, measure) is not null).OrderByDescending(f => Load(f!, measure)))
        {
            (double Lon, double Lat)[] points = [..Points(feature!)]; (double Lon, double Lat) representative = points.FirstOrDefault();
            // A candidate is kept only if its first point is farther than the fixed threshold from
            // the first point of every feature already kept. The longitude difference is scaled by
            // the cosine of latitude so both axes are compared in similar units. A feature with no
            // points uses (0, 0) as its point.
            if (requested.TrueForAll(item => ((representative.Lon - Points(item).FirstOrDefault().Lon) * Math.Cos(representative.Lat * Math.PI / 180), representative.Lat - Points(item).FirstOrDefault().Lat) is var d && d.Item1*d.Item1 + d.Item2*d.Item2 > 0.0053898670499461015*0.0053898670499461015))
                requested.Add(feature!);
            // At most three detail views.
            if (requested.Count == 3) break;
        }
        JsonArray views = [];
        // The overview spans every point of every feature and is added first under the id
        // overview, which MapAsync uses when no focus is given.
        Add("overview", features.SelectMany(f => Points(f!)), false);
        // Detail views are named by feature id, the same key MapAsync looks up for a hotspot page.
        foreach (JsonNode? feature in requested)
            Add(feature!["properties"]!["id"]!.ToString(), Points(feature), true);
        return views;

        void Add(string id, IEnumerable<(double Lon, double Lat)> source, bool detail)
        {
            var points = source.ToArray();
            // A source with no points adds no view.
            if (points.Length == 0) return;
            double minimumLongitude = points.Min(p => p.Lon), maximumLongitude = points.Max(p => p.Lon),
                minimumLatitude = points.Min(p => p.Lat), maximumLatitude = points.Max(p => p.Lat);
            // Cosine of the centre latitude, floored at 0.1 so the longitude padding below stays
            // bounded near the poles.
            double centerCosine = Math.Max(0.1, Math.Cos((minimumLatitude + maximumLatitude) / 2 * Math.PI / 180));
            // Span is the larger of the cosine-scaled width and the height.
            double span = Math.Max((maximumLongitude - minimumLongitude) * centerCosine, maximumLatitude - minimumLatitude);
            // Detail views pad by three quarters of the span, at least 0.004; the overview pads by
            // 4% of the span, at least 0.0001. Example: a detail span of 0.002 gives a radius of
            // 0.004, and an overview span of 1.0 gives 0.04.
            double radius = Math.Max(detail ? span * 0.75 : span * 0.04, detail ? 0.004 : 0.0001);
            // Longitude padding is divided by the cosine so east-west and north-south margins
            // cover similar ground; bounds are written as [[west, south], [east, north]].
            views.Add(new JsonObject { ["id"] = id, ["bounds"] = new JsonArray(new JsonArray(minimumLongitude - radius / centerCosine, minimumLatitude - radius), new JsonArray(maximumLongitude + radius / centerCosine, maximumLatitude + radius)) });
        }
    }

    private static async Task<string> MapAsync(JsonObject report, JsonNode? focus = null)
    {
        string id = focus?["properties"]?["id"]?.ToString() ?? "overview";
        // Snapshots are matched by id, so a feature without a captured snapshot gets the
        // placeholder paragraph.
        JsonNode? snapshot = report["mapSnapshots"]!.AsArray().FirstOrDefault(item => item?["id"]?.ToString() == id);
        if (snapshot is null) return "<p>No mapped geometry is available.</p>";
        byte[] bytes = await File.ReadAllBytesAsync(snapshot["path"]!.ToString());
        // Tags are stripped and entities decoded, then the text is encoded again below, so the
        // attribution shows as plain text.
        string attribution = WebUtility.HtmlDecode(Regex.Replace(report["basemap"]?["attribution"]?.ToString() ?? "", "<[^>]+>", ""));
        // The image is embedded as a base64 data URI because the page's Content-Security-Policy
        // allows only data images.
        return "<img class='map-snapshot' alt='Native assignment map with background and legend' src='data:image/png;base64," + Convert.ToBase64String(bytes) + "'>" +
            "<p class='id'>" + Encode(attribution) + "</p>";
    }

    private static string Encode(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
    /// <summary>
    /// Example: 0.0004 prints as 4E-4, 3.14159265 as 3.141593, 1234.5678 as 1234.568, and 0 as 0;
    /// non-numeric nodes print their text, and null prints Not available.
    /// </summary>
    private static string Display(JsonNode? value) => Number(value) is double n ? n.ToString(n != 0 && Math.Abs(n) < .001 ? "0.###E+0" : Math.Abs(n) < 10 ? "0.######" : "0.###", System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "Not available";
    /// <summary>
    /// Falls back to the id, then to a fixed label, when the name is missing or blank.
    /// </summary>
    private static string Name(JsonNode feature) => string.IsNullOrWhiteSpace(feature["properties"]?["name"]?.ToString()) ? feature["properties"]?["id"]?.ToString() ?? "Unnamed element" : feature["properties"]!["name"]!.ToString();
    private static string Metric(string label, JsonNode? value) => $"<tr><th>{Encode(label)}</th><td>{Encode(Display(value))}</td></tr>";
    private static JsonObject Object(JsonElement value) => JsonNode.Parse(value.GetRawText())!.AsObject();
    private static double? NullableDouble(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetDouble(index);
    /// <summary>
    /// Returns null unless the node is a JSON value readable as a finite double, so NaN and
    /// infinities count as missing.
    /// </summary>
    private static double? Number(JsonNode? value) => value is JsonValue number && number.TryGetValue<double>(out double result) && double.IsFinite(result) ? result : null;
    /// <summary>
    /// Flattens nested objects into table rows with dotted keys and skips arrays. Example:
    /// {"a":{"b":1},"c":[1]} yields the single row a.b = 1.
    /// </summary>
    private static string Rows(JsonNode? node, string prefix = "") => node is not JsonObject o ? "" : string.Concat(o.Select(pair => pair.Value is JsonArray ? null : pair.Value is JsonObject child ? Rows(child, prefix + pair.Key + ".") : $"<tr><th>{Encode(prefix + pair.Key)}</th><td>{Encode(Display(pair.Value))}</td></tr>"));

    /// <summary>
    /// Builds one page section each for inputs, performance and the overview map, then up to three
    /// hotspot pages, the element tables and a final sources section.
    /// </summary>
    internal static async Task<string> RenderAsync(JsonObject report, string projectPath)
    {
        // Capture map snapshots when the report has none yet.
        if (report["mapSnapshots"] is null)
            await MapScreenshotService.CaptureReportAsync(report, projectPath, await MapScreenshotService.ReadHomePresentationAsync());
        JsonArray features = report["features"]!.AsArray(); string measure = report["loadMeasure"]!.ToString(), unit = report["loadUnit"]!.ToString();
        // Same ordering as MapViews: features without a load are left out, and the highest load
        // comes first.
        JsonNode[] ranked = [.. features.Where(f => Load(f!, measure) is not null).OrderByDescending(f => Load(f!, measure))];
        JsonObject sources = report["sources"]!.AsObject();
        JsonNode? assignment = sources["assignment"];
        string title = "Assignment report · " + report["projectName"];

        // The Content-Security-Policy blocks every resource except inline styles and data images,
        // so the document needs nothing outside itself.
        StringBuilder html = new("<!doctype html><html lang='en'><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:;\"><title>" + Encode(title) + "</title><style>@page{size:A4;margin:17mm}body{font:11pt 'Segoe UI',Arial,sans-serif;color:#20384b;margin:0}h1{font-size:27pt;margin:15mm 0 5mm}h2{font-size:17pt;margin:4mm 0}h3{font-size:12pt;margin:3mm 0}p{line-height:1.45}.eyebrow{color:#2b8994;text-transform:uppercase;letter-spacing:.12em;font-size:9pt}.page{break-after:page}.page:last-child{break-after:auto}table{width:100%;border-collapse:collapse;font-size:9pt;margin:4mm 0}th,td{text-align:left;vertical-align:top;border-bottom:1px solid #dce5eb;padding:5px;overflow-wrap:anywhere}th{font-weight:600}tr{break-inside:avoid}.map-snapshot{display:block;width:100%;max-height:155mm;object-fit:contain}small,.note{font-size:9pt;color:#52697a}.rule{height:4px;background:#df8a3e;margin:6mm 0}.map-key{display:flex;justify-content:space-between;font-size:9pt;margin:3mm 0}.id{font-size:8pt;overflow-wrap:anywhere}.hotspot .map-snapshot{max-height:155mm}</style><body>");
        html.Append("<section class='page'><p class='eyebrow'>BrasaRix · Saved simulation</p><h1>").Append(Encode(report["projectName"])).Append("</h1><h2>Assignment report</h2><div class='rule'></div><p>").Append(Encode(report["method"])).Append(" · revision ").Append(Encode(report["revision"])).Append("</p>");
        html.Append("<h2>Network and assigned demand</h2><table>");
        // Only the listed collections are printed, in catalog order.
        foreach (JsonNode? item in report["network"]!.AsArray())
            if (new[] { "nodes", "links", "zones", "stops", "transit_routes", "users", "odmxs" }.Contains(item!["collection"]!.ToString()))
                html.Append("<tr><th>").Append(Encode(item["collection"])).Append("</th><td>").Append(Encode(item["count"])).Append("</td></tr>");
        // Static runs carry these demand fields on the assignment source; each missing field
        // prints Not available.
        if (report["method"]!.ToString() == "static")
            foreach ((string name, string label) in new[]{("periodStart","Period start"),("periodEnd","Period end"),
                    ("dailyPersonTrips","Source daily person trips"),("dailyPeakShare","Daily share assigned"),
                    ("personsPerCar","Persons per car"),
                    ("peakVehicleRate","Total demand · vehicles/hour"),
                    ("servedVehicleRate","Served interzonal demand · vehicles/hour"),
                    ("unservedVehicleRate","Unserved interzonal demand · vehicles/hour"),
                    ("intrazonalVehicleRate","Intrazonal demand · vehicles/hour")})
                html.Append(Metric(label, assignment?[name]));
        html.Append(Rows(assignment?["summary"])).Append("</table>");
        html.Append("<p class='note'>Counts describe the saved project. Demand values describe the selected simulation. Unavailable values remain explicitly missing.</p></section>");

        html.Append("<section class='page'><p class='eyebrow'>Network performance</p><h2>Demand, travel time and convergence</h2><table>");
        // The performance source is only written by the static branch of ReadAsync; for other
        // methods this block adds nothing.
        if (sources["performance"]?.AsObject() is { } performance)
            foreach ((string key, string label) in (new[]{("arcCount", "Assigned physical road arcs"),("positiveFlowArcs", "Road arcs with positive flow"),
                    ("totalVehicleHours", "Total network travel time · vehicle-hours"),
                    ("zeroFlowVehicleHours", "Zero-flow network travel time · vehicle-hours"),
                    ("meanMinutesPerServedUser", "Mean road time per served vehicle · minutes"),("congestionIndex", "Congestion index · actual / zero-flow time")}))
                html.Append(Metric(label, performance[key]));
        // Summaries of dynamic, microscopic or calendar sources; when a node is null, Rows adds
        // nothing.
        html.Append(Rows(sources["simulation"]?["summary"])).Append(Rows(sources["day"]?["summary"]));
        // Convergence details are printed only when the assignment's method member is an object.
        if (assignment?["method"] is JsonObject convergence)
            foreach ((string key, string label) in (new[]{("name","Assignment method"),
                    ("converged","Convergence reached"),("targetGap","Target relative gap"),
                    ("certificate","Convergence certificate"),("stop","Stopping criterion")}))
                html.Append(Metric(label, convergence[key]));
        if (assignment is not null)
        {
            html.Append(Metric("Final relative gap", assignment["relativeGap"]));
            html.Append(Metric("Iterations", assignment["iterations"]));
            html.Append(Metric("Elapsed time · seconds", assignment["elapsedSeconds"]));
        }
        html.Append("</table><p class='note'>Static flows are hourly rates over the declared period. Dynamic volumes and peak occupancy retain their own units. Empirical calibration must be assessed from the underlying demand sources.</p></section>");

        html.Append("<section class='page'><p class='eyebrow'>Complete saved geometry</p><h2>Network loading</h2>");
        html.Append(await MapAsync(report));
        // The legend's maximum is the first ranked load, or Not available when nothing is ranked.
        html.Append("<div class='map-key'><span>Line width shows load · colour shows speed relative to free flow</span><span>Maximum ").Append(Encode(Display(JsonValue.Create(ranked.Length == 0 ? null : Load(ranked[0], measure))))).Append(' ').Append(Encode(unit)).Append("</span></div><p class='note'>Native BrasaRix screenshot with the background selected in Home and the quantitative legend. Service-segment loads retain their service identity.</p></section>");

        List<JsonNode> spatialHotspots = [];
        // Repeats the MapViews selection with the same descending order, the same distance test
        // between first points and the same limit of three, so the chosen ids match the ones
        // MapViews picks; MapAsync finds a detail snapshot only under those ids.
        foreach (JsonNode? feature in ranked)
            if (Points(feature!) is var hp && (hp.FirstOrDefault() is var representative) &&
                spatialHotspots.TrueForAll(f => { var other = Points(f).FirstOrDefault(); return Math.Pow((representative.Lon - other.Lon) * Math.Cos(representative.Lat * Math.PI / 180), 2) + Math.Pow(representative.Lat - other.Lat, 2) > Math.Pow(0.0053898670499461015, 2); }))
            {
                spatialHotspots.Add(feature!);
                if (spatialHotspots.Count == 3) break;
            }
        foreach ((JsonNode feature, int number) in spatialHotspots.Select((feature, index) => (feature, index)))
        {
            // Hotspot pages are numbered from 1.
            html.Append("<section class='page hotspot'><p class='eyebrow'>High-load area ").Append(number + 1).Append("</p><h2>").Append(Encode(Name(feature))).Append("</h2><p>").Append(Encode(Display(JsonValue.Create(Load(feature, measure))))).Append(' ').Append(Encode(unit)).Append("</p>");
            html.Append(await MapAsync(report, feature));
            html.Append("<p class='id'>Element ").Append(Encode(feature["properties"]?["id"])).Append("</p><p class='note'>Details are centred on high-load elements separated by at least 600 metres. Capacity saturation is assessed separately below.</p></section>");
        }

        html.Append("<section class='page'><p class='eyebrow'>Element review</p><h2>Highest saved loads</h2><table><tr><th>Element</th><th>Load</th><th>Unit</th></tr>");
        // The ten highest loads.
        foreach (JsonNode? feature in ranked.Take(10))
            html.Append("<tr><td>").Append(Encode(Name(feature))).Append("<br><small>").Append(Encode(feature!["properties"]?["id"])).Append("</small></td><td>").Append(Encode(Display(JsonValue.Create(Load(feature, measure))))).Append("</td><td>").Append(Encode(unit)).Append("</td></tr>");
        html.Append("</table>");
        // Only features with positive capacity and non-negative flow qualify; they are ordered by
        // flow over capacity and the top five are kept. Example: a flow of 1800 over a capacity of
        // 1500 shows as 1.200.
        JsonNode[] critical = [.. features.Where(f => Number(f?["properties"]?["capacity"]) is > 0 && Number(f?["properties"]?["flow"]) is >= 0).OrderByDescending(f => Number(f!["properties"]!["flow"]) / Number(f["properties"]!["capacity"])).Take(5)];
        if (critical.Length > 0)
        {
            html.Append("<h2>Capacity-critical road arcs</h2><table><tr><th>Arc</th><th>Flow / capacity</th></tr>");
            foreach (JsonNode? feature in critical)
                html.Append("<tr><td>").Append(Encode(Name(feature!))).Append("<br><small>").Append(Encode(feature["properties"]?["id"])).Append("</small></td><td>")
                    .Append((Number(feature["properties"]!["flow"]) / Number(feature["properties"]!["capacity"]))!.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append("</td></tr>");
            html.Append("</table><p class='note'>Ratios above 1 exceed the stored hourly capacity. This ranking measures capacity saturation.</p>");
        }
        // Lists the original selection arguments as flattened rows.
        html.Append("</section><section><h2>Sources and reuse</h2><p>The accompanying report.json contains exact saved values, element identifiers, geometry and source selection for further questions and reproducible extensions.</p><table>").Append(Rows(report["selection"])).Append("</table><p class='id'>Project ").Append(Encode(report["projectId"])).Append("<br>Report generated ").Append(Encode(report["createdUtc"])).Append("</p></section></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Web defaults (camel-case names) with indentation, used for report.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static async Task<JsonElement> ExportAsync(string path, JsonElement args)
    {
        // A unique activity id, so separate exports report progress under separate entries.
        string activity = "assignment-report:" + Guid.NewGuid().ToString("N");
        StudioActivityStatus.Report(activity, "Export assignment report", "Preparing report", false);
        // On failure the activity is closed with the error message and flagged, and the exception
        // is rethrown to the caller.
        try
        {
            JsonElement exported = await ExportCoreAsync(path, args);
            StudioActivityStatus.Finish(activity, StudioLocalization.Text("Report saved") + " " + exported.GetProperty("pdfPath").GetString());
            return exported;
        }
        catch (Exception exception) { StudioActivityStatus.Finish(activity, exception.Message, true); throw; }
    }

    private static async Task<JsonElement> ExportCoreAsync(string path, JsonElement args)
    {
        // ReadAsync already checks the project revision before and after reading.
        JsonObject report = await ReadAsync(path, args);
        // A fresh folder prevents later assignment exports from overwriting earlier audit evidence.
        string folder = Path.Combine(Path.GetFullPath(path), "reports", "assignments", Guid.NewGuid().ToString("N"));
        // Called on the target report.json path before any directory or file is created.
        ActivityDemandService.Contained(path, Path.Combine(folder, "report.json"));
        await Task.Run(() => Directory.CreateDirectory(folder));
        // Rendering may capture map snapshots and read them from disk, and it runs off the calling
        // thread.
        string html = await Task.Run(() => RenderAsync(report, path));
        string htmlPath = Path.Combine(folder, "report.html"), pdfPath = Path.Combine(folder, "report.pdf");
        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8);
        string reportJson = await Task.Run(() => report.ToJsonString(Json));
        await File.WriteAllTextAsync(Path.Combine(folder, "report.json"), reportJson, Encoding.UTF8);
        // The PDF is produced from the HTML file written above, so that file must exist first.
        await ReportPdfWriter.WriteAsync(htmlPath, pdfPath);
        // The project must be unchanged after writing so the exported revision matches its evidence.
        Check(await BrasaRixProjectStore.InspectAsync(path), Object(args));
        // Returns the paths of all three files together with the project id and revision they were
        // built from.
        return JsonSerializer.SerializeToElement(new { ok = true, projectId = report["projectId"]!.ToString(), revision = report["revision"]!.GetValue<long>(), pdfPath, reportJsonPath = Path.Combine(folder, "report.json"), htmlPath });
    }
}

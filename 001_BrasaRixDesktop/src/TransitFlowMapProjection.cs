/*
 * Builds the map document for a transit simulation run: it extends the base map with model
 * centroids and drawable nodes and, for a frequency run that has results, adds per-stop boardings
 * and alightings and one flow line per run segment. Stop sequences and the frequency graph come
 * either from the versioned native plan stored in the project database or are rebuilt from the
 * model held in the result. The graph is checked against the result's sizes and references before
 * any flow is read. Segments are first drawn as straight lines between stop markers; the project's
 * infrastructure drawing then replaces them when it applies, with road-link alignment as the
 * fallback for native plans.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using StaticMultimodal.Equilibrium_GPT;

namespace BrasaRix.Desktop;

internal static class TransitFlowMapProjection
{
	/// <summary>
	/// Web defaults give camelCase, case-insensitive property matching for the request, patterns,
	/// permissions and flow arrays read below.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Returns only centroids and display nodes unless args mode is "frequency" and the base map
	/// reports results; in that case args must hold runId.
	/// </summary>
	internal static async Task<JsonObject> MapAsync(string path, JsonObject args)
	{
		JsonObject map = await TransitSimulationSetup.MapAsync(path, args);
		BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(path);
		JsonElement centroids = RoadElementResults.ReadCentroids(identity);
		// The centroids are reparsed from raw text, so removing connectors changes only the map's
		// copy.
		map["modelCentroids"] = JsonNode.Parse(centroids.GetRawText());
		map["modelCentroids"]!.AsObject().Remove("connectors");
		JsonArray nodes = new();
		using (SqliteConnection database = BrasaRixProjectStore.OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly))
		{
			database.Open();
			using SqliteCommand command = database.CreateCommand();
			// Nodes outside valid longitude and latitude ranges are filtered out, and the id is
			// cast to text so GetString reads it whatever its stored type.
			command.CommandText = "SELECT CAST(element_id AS TEXT),lon,lat FROM nodes WHERE lon BETWEEN -180 AND 180 AND lat BETWEEN -90 AND 90";
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
				nodes.Add(new JsonObject { ["id"] = reader.GetString(0), ["position"] = new JsonArray(reader.GetDouble(1), reader.GetDouble(2)) });
		}
		map["displayNodes"] = nodes;
		if (args["mode"]?.ToString() != "frequency" || map["hasResults"]?.GetValue<bool>() != true) return map;
		string source = "results/transport-methods/" + args["runId"]!;
		JsonObject result = TransitSimulationService_GPT.ReadView_GPT(TransitSimulationService_GPT.Contained_GPT(path, source + "/result.json"));
		JsonObject inputDocument = TransitSimulationService_GPT.ReadMapInput_GPT(TransitSimulationService_GPT.Contained_GPT(path, source + "/input.json"));
		JsonNode model = result["model"]!;
		Dictionary<string,string[]> sequences = [];
		JsonNode? versionPlan = null;
		FrequencyGraphResult_GPT network;
		// A nativeSource entry means the graph is reloaded from the native import rather than
		// rebuilt from the model held in the result.
		if (inputDocument["nativeSource"] is {} graphSource)
		{
			// Re-read the immutable version behind the native input.
			BrasaRix.StaticTransitWorker.NativeTransitRequest nativeRequest = JsonSerializer.Deserialize<BrasaRix.StaticTransitWorker.NativeTransitRequest>(graphSource, Json)! with { ProjectPath = path };
			network = BrasaRix.StaticTransitWorker.NativeTransitImport.Load(nativeRequest).Network;
			BrasaRixProjectIdentity versionIdentity = await BrasaRixProjectStore.InspectAsync(path);
			using (SqliteConnection database = BrasaRixProjectStore.OpenConnection(versionIdentity.DatabasePath, SqliteOpenMode.ReadOnly))
			{
				database.Open();
				using SqliteCommand command = database.CreateCommand();
				// The query pins id, project and the current revision, so a version saved against
				// an older revision returns no row and the run is rejected.
				command.CommandText = "SELECT document FROM ms_transit_design_versions WHERE id=$id AND project_id=$project AND source_revision=$revision";
				command.Parameters.AddWithValue("$id", nativeRequest.VersionId);
				command.Parameters.AddWithValue("$project", versionIdentity.ProjectId);
				command.Parameters.AddWithValue("$revision", versionIdentity.Revision);
				if (command.ExecuteScalar() is not string versionText) throw new InvalidDataException("Source changed: save a new simulation.");
				JsonNode versionRoot = JsonNode.Parse(versionText)!;
				versionPlan = versionRoot["plan"]!;
				foreach (JsonNode pattern in versionPlan["patterns"]!.AsArray())
					sequences[pattern["id"]!.ToString()] = pattern["stopIds"]!.AsArray().Select(s => s!.ToString()).ToArray();
			}
		}
		else
		{
			string[] order = model["stops"]!.AsArray().Select(s => s!["id"]!.ToString()).ToArray();
			FrequencyPattern_GPT[] patterns = JsonSerializer.Deserialize<FrequencyPattern_GPT[]>(model["patterns"], Json)!;
			// Without access records every stop is its own zone with zero access and egress; a
			// missing access or egress time counts as unreachable (infinity).
			TransitAccess_GPT[] access = model["access"] is {} accessNode ? accessNode.AsArray().Select(a => new TransitAccess_GPT(a!["zone"]!.ToString(), a["stop"]!.ToString(), a["accessSeconds"]?.GetValue<double>() ?? double.PositiveInfinity, a["egressSeconds"]?.GetValue<double>() ?? double.PositiveInfinity)).ToArray() :
				order.Select(s => new TransitAccess_GPT(s, s, 0, 0)).ToArray();
			TransitWalk_GPT[] walks = model["walks"]?.AsArray().Select(w => new TransitWalk_GPT(w!["from"]!.ToString(), w["to"]!.ToString(), w["seconds"]!.GetValue<double>()))?.ToArray() ?? [];
			// Frequency permissions, when present, select the restricted builder; both builders
			// get the same stops, patterns, access, walks and transfer time.
			network = model["frequencyPermissions"] is { } permissions
				? RestrictedFrequencyGraph_GPT.Build_GPT(order, patterns, access, JsonSerializer.Deserialize<FrequencyPermissions_GPT[]>(permissions, Json)!, walks, model["transferSeconds"]!.GetValue<double>(), true)
				: DirectionalFrequencyGraph_GPT.Build_GPT(order, patterns, access, walks, model["transferSeconds"]!.GetValue<double>(), true);
			foreach (FrequencyPattern_GPT pattern in patterns)
				sequences[pattern.Id] = pattern.Stops;
		}
		TransportData.TransportGraph graph = network.Graph;
		double[] flows = JsonSerializer.Deserialize<double[]>(result["result"]!["linkFlows"], Json)!;
		// The graph must match the result exactly: link count equal to the flow count and to the
		// result's arc count, node count equal, and every flow finite and non-negative.
		if (graph.nLinks != flows.Length || graph.nLinks != result["graph"]!["arcs"]!.GetValue<int>() || graph.nNodes != result["graph"]!["nodes"]!.GetValue<int>() || flows.Any(f => !double.IsFinite(f) || f < 0))
			throw new InvalidDataException("The selected result belongs to another simulation input.");
		// Only run_flow references are kept, keyed by run and 1-based stop; ToDictionary throws if
		// the same pair appears twice.
		Dictionary<(string Pattern, int Stop), int> references = result["result"]!["references"]!.AsArray()
			.Where(r => r!["measure"]!.ToString() == "run_flow")
			.ToDictionary(r => (r!["run"]!.ToString(), r["stop"]!.GetValue<int>()), r => r!["arc"]!.GetValue<int>());
		// Each run at Segment 0 must find its reference at stop 1 pointing to the same arc, and
		// the counts must agree, so no reference is left unmatched.
		if (references.Count != network.Runs.Length || network.Runs.Any(r => !references.TryGetValue((r.Pattern, r.Segment + 1), out int arc) || arc != r.Arc))
			throw new InvalidDataException("The selected result belongs to another simulation input.");
		JsonArray movements = [];
		HashSet<(string, int)> seen = [];
		bool fixedWaiting = result["assignmentMethod"]?.ToString() == "simple-deterministic";
		Dictionary<string,double> waitingByStop = new(StringComparer.Ordinal);
		HashSet<int> countedWaits = [];
		// Every run yields its tail stop at Segment and its head stop at Segment+1; for a pattern
		// A,B,C the runs give occurrences 0,1,1,2, and the seen set keeps three movements.
		foreach (TransitRun_GPT run in network.Runs) foreach ((string pattern, int occurrence, int node) in new[] { (run.Pattern, run.Segment, graph.tail[run.Arc]), (run.Pattern, run.Segment + 1, graph.head[run.Arc]) })
		{
			if (!seen.Add((pattern, occurrence))) continue;
			// Here occurrence is the 0-based index into the sequence, unlike the 1-based
			// occurrence on line features.
			string stop = sequences[pattern][occurrence];
			double boardings = 0;
			// Boardings sum the flows of the node's n_bs arcs whose kind is FixedTransitRoute_IMP.
			foreach (int transit in graph.n_bs[node].Where(a => graph.kind[a] == TransportData.LinkEnum.FixedTransitRoute_IMP))
			{
				boardings += flows[transit];
				// Waiting adds flow times arc time, and countedWaits stops an arc reached through
				// another pattern occurrence from being added twice.
				if (fixedWaiting && countedWaits.Add(transit)) waitingByStop[stop] = waitingByStop.GetValueOrDefault(stop) + flows[transit] * graph.time[transit];
			}
			// Alightings sum the flows of the node's n_fs arcs whose kind is
			// FixedTransitAccess_IMP.
			double alightings = graph.n_fs[node].Where(a => graph.kind[a] == (TransportData.LinkEnum.FixedTransitAccess_IMP)).Sum(a => flows[a]);
			movements.Add(new JsonObject { ["run"] = pattern, ["stopId"] = stop, ["occurrence"] = occurrence, ["boardings"] = boardings, ["alightings"] = alightings });
			// Stops with no route arcs still appear in the waiting list, with zero seconds.
			if (fixedWaiting) waitingByStop.TryAdd(stop, 0);
		}
		map["stopFlows"] = movements;
		// Waiting is emitted as an array of stopId and seconds pairs, only for the
		// simple-deterministic method.
		if (fixedWaiting) map["stopWaiting"] = JsonSerializer.SerializeToNode(waitingByStop.Select(static row => new { stopId = row.Key, seconds = row.Value }));
		// ToDictionary throws if two map stops share an id.
		Dictionary<string,JsonNode> stops = map["stops"]!.AsArray().ToDictionary(s => s!["properties"]!["id"]!.ToString(), s => (JsonNode)s!);
		// Add the drawable stops of the versioned plan that the map does not hold yet.
		if (versionPlan is not null) foreach (JsonNode pattern in versionPlan["patterns"]!.AsArray())
		{
			foreach (JsonNode s in pattern?["drawing"]?["stops"]?.AsArray() ?? [])
			{
				string? id = s?["properties"]?["id"]?.ToString() ?? s?["id"]?.ToString();
				// Stops without an id, already on the map, or not drawn as a Point are skipped.
				if (id is null || stops.ContainsKey(id) || s?["geometry"]?["type"]?.ToString() != "Point") continue;
				JsonArray position = s["geometry"]!["coordinates"]!.AsArray();
				// Coordinates need at least two finite values within ±180 longitude and ±90
				// latitude, or the stop is skipped.
				if (position.Count < 2 || !double.IsFinite(position[0]!.GetValue<double>()) || !double.IsFinite(position[1]!.GetValue<double>()) || Math.Abs(position[0]!.GetValue<double>()) > 180 || Math.Abs(position[1]!.GetValue<double>()) > 90) continue;
				JsonObject marker = new()
				{
					["type"] = "Feature",
					["geometry"] = s["geometry"]!.DeepClone(),
					["properties"] = new JsonObject { ["id"] = id, ["name"] = s["properties"]?["name"]?.DeepClone() ?? JsonValue.Create(id) }
				};
				map["stops"]!.AsArray().Add(marker);
				stops[id] = marker;
			}
		}
		JsonArray features = [];
		int skipped = 0;
		foreach (TransitRun_GPT run in network.Runs)
		{
			string[] runSequence = sequences[run.Pattern];
			string origin = runSequence[run.Segment], destination = runSequence[run.Segment + 1];
			// Segments whose either endpoint has no stop marker are counted in skippedSegments
			// rather than drawn.
			if (!stops.TryGetValue(origin, out JsonNode? o) || !stops.TryGetValue(destination, out JsonNode? d)) { skipped++; continue; }
			features.Add(new JsonObject
			{
				["type"] = "Feature",
				["geometry"] = new JsonObject { ["type"] = "LineString", ["coordinates"] = new JsonArray(o["geometry"]!["coordinates"]!.DeepClone(), d["geometry"]!["coordinates"]!.DeepClone()) },
				["properties"] = new JsonObject { ["id"] = run.Pattern + ":" + (run.Segment + 1), ["name"] = run.Pattern, ["run"] = run.Pattern, ["occurrence"] = run.Segment + 1, ["fromStop"] = origin, ["toStop"] = destination, ["passengers"] = flows[run.Arc], ["units"] = "passengers/hour", ["arc"] = run.Arc }
			});
		}
		map["lines"] = features;
		map["skippedSegments"] = skipped;
		map["totalSegments"] = network.Runs.Length;
		// Key each arc by its ordered pair of stops.
		foreach (JsonNode feature in map["lines"]!.AsArray()) feature!["properties"]!["arcKey"] = "stops:" + JsonSerializer.Serialize(new[] { feature["properties"]!["fromStop"]!.ToString(), feature["properties"]!["toStop"]!.ToString() });
		// Overlay the project's declared infrastructure drawing; the flow values stay as read from the result.
		BrasaRixProjectIdentity infrastructureIdentity = await BrasaRixProjectStore.InspectAsync(path);
		// The infrastructure drawing is prepared for this run before projection is attempted.
		await TransitInfrastructureProjection.EnsureForDisplayAsync(infrastructureIdentity, inputDocument, args["runId"]!.ToString());
		// When the infrastructure projection does not apply, native plans are realigned to road
		// links, and GTFS-derived inputs are marked as unresolved.
		if (!TransitInfrastructureProjection.Project(map, inputDocument, true))
		{
			if (versionPlan is not null) await AlignNativeAsync(path, map, versionPlan);
			else if (inputDocument["provenance"]?["kind"]?.ToString() == "gtfs") TransitInfrastructureProjection.MarkUnresolved(map);
		}
		map["frequencyArcFlows"] = true;
		return map;
	}

	/// <summary>
	/// Rebuilds the map's lines from the native plan: each segment is split into one feature per
	/// road link when every link is known, otherwise it keeps a single feature using the segment
	/// drawing or its straight line.
	/// </summary>
	private static async Task AlignNativeAsync(string path, JsonObject geometry, JsonNode plan)
	{
		// Draw each run segment along its road links when all of them are known,
		// otherwise along the segment's own drawing.
		using SqliteConnection database = BrasaRixProjectStore.OpenConnection((await BrasaRixProjectStore.InspectAsync(path)).DatabasePath, SqliteOpenMode.ReadOnly);
		database.Open();
		Dictionary<string,JsonNode> patterns = plan["patterns"]!.AsArray().ToDictionary(p => p!["id"]!.ToString(), p => (JsonNode)p!, StringComparer.Ordinal);
		Dictionary<string,JsonObject> links = new(StringComparer.Ordinal);
		using (SqliteCommand command = database.CreateCommand())
		{
			// All links are loaded once into memory, keyed by element id, for the per-segment
			// lookups below.
			command.CommandText = "SELECT element_id,"+BrasaRixProjectStore.EntityJsonExpression(database, "", true)+" FROM links";
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read()) links[reader.GetString(0)] = JsonNode.Parse(reader.GetString(1))!.AsObject();
		}
		JsonArray lines = new();
		foreach (JsonNode? line in geometry["lines"]!.AsArray())
		{
			JsonNode properties = line!["properties"]!;
			JsonNode pattern = patterns[properties["run"]!.ToString()];
			// The feature's 1-based occurrence, minus one, selects the pattern's segment id.
			string segmentId = pattern["segmentIds"]![properties["occurrence"]!.GetValue<int>()-1]!.ToString();
			// The plan's own drawing is searched first, matching properties.id or id; the
			// line_segments table is consulted only when it has no match.
			JsonNode? segment = pattern["drawing"]?["segments"]?.AsArray().FirstOrDefault(s => (s?["properties"]?["id"] ?? s?["id"])?.ToString() == segmentId)?.DeepClone();
			if (segment is null) using (SqliteCommand command = database.CreateCommand())
			{
				command.CommandText = "SELECT "+BrasaRixProjectStore.EntityJsonExpression(database, "", true)+" FROM line_segments WHERE element_id=$id";
				command.Parameters.AddWithValue("$id", segmentId);
				if (command.ExecuteScalar() is string text) segment = JsonNode.Parse(text);
			}
			JsonArray? roadLinks = segment?["properties"]?["roadLinkIds"]?.AsArray();
			// A single unknown road link sends the whole segment to the fallback, so a segment is
			// never drawn partly on roads.
			if (roadLinks is { Count: > 0 } && roadLinks.All(r => links.ContainsKey(r!.ToString())))
				foreach (JsonNode? id in roadLinks)
				{
					JsonObject link = links[id!.ToString()];
					// Each road-link clone keeps the segment's full passenger flow, and its
					// road-based key lets segments sharing a link share a key.
					JsonNode clone = line.DeepClone();
					clone["geometry"] = link["geometry"]!.DeepClone();
					clone["properties"]!["arcKey"] = "road:" + id;
					lines.Add(clone);
				}
			else lines.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = segment?["geometry"]?.DeepClone() ?? line["geometry"]!.DeepClone(), ["properties"] = line["properties"]!.DeepClone() });
		}
		geometry["lines"] = lines;
	}
}

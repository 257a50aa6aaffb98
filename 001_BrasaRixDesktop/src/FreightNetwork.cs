/*
 * Turns a JSON road model and a freight scenario into a routable network for one vehicle, then
 * wraps it in a background-assignment adapter. Build first validates the vehicle and collects
 * blocked nodes. It then turns each usable link into one or two directed arcs, held in parallel
 * lists, and appends two connector arcs per zone. Background flows are aligned to those arcs by
 * directed road ID. When turn rules or self-loops exist, the arcs go through turn expansion.
 * Restriction is the shared test for link tags, node tags and node controls: it returns a reason
 * string, or null.
 */
using System.Text.Json;
using FreightTransport.Assignment_GPT;
using FreightTransport_GPT;
using MacrozoneAssignment_GPT;
using BrasaRix.Transport;
namespace BrasaRix.Desktop;
internal sealed class FreightNetwork {
    internal required BackgroundAssignment_GPT Adapter;
    internal required Supply_GPT Supply;
    /// <summary>
    /// ArcIds and ArcKm align by index with the arcs before turn expansion: road arcs first, then
    /// the zone-out and zone-in connectors.
    /// </summary>
    internal required string[] ArcIds, Exclusions;
    /// <summary>
    /// Padded with zeros to the expanded arc count, so it can be longer than ArcIds when expansion
    /// ran.
    /// </summary>
    internal required double[] ArcKm, BackgroundPcuPerHour;
    /// <summary>
    /// AppliedTurns and ExcludedTurns count source turns before expansion. TransitionCount stays
    /// zero unless expansion ran.
    /// </summary>
    internal int AppliedTurns, ExcludedTurns, TransitionCount, PhysicalLoops;
    internal static JsonElement Properties(JsonElement e) => e.TryGetProperty("properties", out var p) ? p : e;
    /// <summary>
    /// JsonElement.ToString renders a JSON boolean as "True" or "False". That is why the access
    /// checks compare against "False".
    /// </summary>
    internal static string Text(JsonElement e, string key, string fallback = "") => e.ValueKind is JsonValueKind.Object && e.TryGetProperty(key, out var value) ? value.ToString() : fallback;
    /// <summary>
    /// Returns the fallback, NaN by default, for missing or non-numeric values, so a string such as
    /// "50" is not parsed. The NaN then trips the finiteness check on roads.
    /// </summary>
    internal static double Number(JsonElement e, string key, double fallback = double.NaN) => e.ValueKind is JsonValueKind.Object && e.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.Number && value.TryGetDouble(out var v) ? v : fallback;
    internal static FreightNetwork Build(JsonElement model, FreightScenario s, string revision, string? projectId = null) {
        if (model.GetProperty("restrictions").GetArrayLength() > 0) throw new InvalidDataException("Unresolved restriction relations require mapping to native from/via/to turns; they cannot be discarded.");
        var v = s.Vehicle;
        if (v.Class is not ("light_goods" or "hgv")) throw new InvalidDataException("Choose light_goods or hgv.");
        foreach (var value in new[] { v.Pcu, v.WeightTonnes, v.AxleTonnes, v.HeightMeters, v.WidthMeters, v.LengthMeters, v.MaximumSpeedKph, s.PeriodHours }) Numerics_GPT.Positive_GPT(value, "Vehicle dimensions, PCU, speed and period hours");
        if (v.AxleTonnes > v.WeightTonnes) throw new InvalidDataException("Axle load exceeds gross weight.");
        // A node's position in this array becomes its graph node number.
        var nodes = model.GetProperty("nodes").EnumerateArray().Select(Properties).Select(p => Text(p, "id")).ToArray();
        if (nodes.Any(string.IsNullOrWhiteSpace) || nodes.Distinct().Count() != nodes.Length) throw new InvalidDataException("Invalid native node IDs.");
        var nodeIndex = nodes.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        var blocked = new HashSet<string>();
        // A node is blocked if its tags carry a vehicle restriction or a barrier other than empty
        // or "no". Links touching a blocked node are excluded later.
        foreach (var node in model.GetProperty("nodes").EnumerateArray().Select(Properties))
            if (node.TryGetProperty("osm", out var tags) && (Restriction(tags, v) is not null || Text(tags, "barrier") is not ("" or "no"))) blocked.Add(Text(node, "id"));
        foreach (var zone in model.GetProperty("zones").EnumerateArray().Select(Properties)) {
            var node = Text(zone, "node"); var source = Text(zone, "network_node");
            // A zone anchored on a node distinct from its network node blocks that zone node, so
            // no road link can use it.
            if (node.Length > 0 && source.Length > 0 && node != source) blocked.Add(node);
        }
        var zoneIndex = model.GetProperty("zones").EnumerateArray().Select(Properties).Select(p => Text(p, "id")).ToHashSet();
        // These lists stay parallel, so index i in each describes arc i.
        var arcs = new List<Arc_GPT>(); var times = new List<double>(); var lengths = new List<double>(); var capacities = new List<double>(); var alpha = new List<double>(); var ids = new List<string>(); var exclusions = new List<string>();
        var ltyps = model.GetProperty("ltyps"); var knownRoadIds = new HashSet<string>();
        var openings = new HashSet<(string From, string To)>();
        int links = 0;
        // Connector arcs get alpha 0 and road arcs 0.15.
        void Add(int from, int to, double min, double arcKm, double arcCap, string arcId, bool connector = false) { arcs.Add(new Arc_GPT(from, to)); times.Add(min); lengths.Add(arcKm); capacities.Add(arcCap); alpha.Add(connector ? 0 : .15); ids.Add(arcId); }
        foreach (var raw in model.GetProperty("links").EnumerateArray()) {
            // A link without an ID gets the running counter. For example, the third link gets "2".
            // The counter also advances for links that are skipped.
            var p = Properties(raw); var id = Text(p, "id", links.ToString(System.Globalization.CultureInfo.InvariantCulture)); links++;
            var ltyp = Text(p, "ltyp");
            // Openings are recorded before any filtering, so turn validation sees every link,
            // including excluded ones.
            openings.Add((Text(p, "tail"), Text(p, "head")));
            if (p.TryGetProperty("bidirectional", out var bidirectional) && bidirectional.ValueKind is JsonValueKind.True) openings.Add((Text(p, "head"), Text(p, "tail")));
            // Links whose type lacks a numeric car routing value are skipped silently. They get no
            // exclusion entry and no known road ID.
            if (!ltyps.TryGetProperty(ltyp, out var t) || !t.TryGetProperty("car", out var car) || !car.TryGetProperty("routing", out var routing) || routing.ValueKind is not JsonValueKind.Number) continue;
            if (!knownRoadIds.Add(id + ":forward")) throw new InvalidDataException($"Duplicate directed source road ID: {id}");
            if (p.TryGetProperty("bidirectional", out var bi) && bi.ValueKind is JsonValueKind.True) { knownRoadIds.Add(id + ":backward"); openings.Add((Text(p, "head"), Text(p, "tail"))); }
            // For light_goods the modes checked are car, light_goods and goods; for hgv they are
            // car and hgv. A "False" in either access or access_rules excludes the link.
            if (new[] { "car", v.Class, v.Class == "hgv" ? "hgv" : "goods" }.Any(mode => (p.TryGetProperty("access", out var a) && Text(a, mode) == "False") || p.TryGetProperty("access_rules", out var rules) && rules.TryGetProperty(mode, out var rule) && Text(rule, "allowed") == "False")) { exclusions.Add(id + ": native access denied"); continue; }
            var tags = p.TryGetProperty("osm", out var o) ? o : default;
            // Tags may sit directly under osm or nested one level down in osm.tags.
            if (tags.ValueKind == JsonValueKind.Object && tags.TryGetProperty("tags", out var inner)) tags = inner;
            var arc = Restriction(tags, v); if (arc is not null) { exclusions.Add(id + ": " + arc); continue; }
            if (blocked.Contains(Text(p, "tail")) || blocked.Contains(Text(p, "head"))) { exclusions.Add(id + ": restricted endpoint"); continue; }
            if (p.TryGetProperty("osm", out var native) && native.ValueKind == JsonValueKind.Object && native.TryGetProperty("node_controls", out var controls) && controls.ValueKind == JsonValueKind.Array && controls.EnumerateArray().Any(c => c.TryGetProperty("tags", out var controlTags) && (Restriction(controlTags, v) is not null || Text(controlTags, "barrier") is not ("" or "no")))) { exclusions.Add(id + ": restricted node control"); continue; }
            if (!nodeIndex.TryGetValue(Text(p, "tail"), out var tail) || !nodeIndex.TryGetValue(Text(p, "head"), out var head)) throw new InvalidDataException("Invalid road endpoints: " + id);
            // If neither the link nor its type gives a speed, Math.Min propagates NaN, and the
            // finiteness check below rejects the road.
            double km = Number(p, "leng")/1000, kph = Math.Min(Number(p, "sped", Number(t, "sped")), v.MaximumSpeedKph), cap = Number(p, "capa", Number(t, "capa"));
            var freightSpeed = Text(tags, "maxspeed:" + (v.Class == "hgv" ? "hgv" : "goods"));
            // A freight-specific limit only lowers the speed. For example, maxspeed:hgv "80" cuts
            // 90 km/h to 80. A unit suffix such as "80 mph" fails parsing and excludes the link.
            if (freightSpeed.Length > 0) { if (!double.TryParse(freightSpeed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var limit) || limit <= 0) { exclusions.Add(id + ": unparsed freight speed"); continue; } kph = Math.Min(kph, limit); }
            // Summing the three values catches a NaN or infinity in any one of them.
            if (!double.IsFinite(km + kph + cap) || km <= 0 || kph <= 0 || cap <= 0) throw new InvalidDataException("Road requires positive native metres, km/h and directional PCU/hour capacity: " + id);
            // Free-flow minutes are km/kph*60. For example, 2 km at 40 km/h gives 3 minutes.
            Add(tail, head, km/kph*60, km, cap, id + ":forward");
            if (p.TryGetProperty("bidirectional", out var backward) && backward.ValueKind is JsonValueKind.True) Add(head, tail, km/kph*60, km, cap, id + ":backward");
        }
        if (arcs.Count == 0) throw new InvalidDataException("No usable freight roads.");
        // live holds nodes touched by road arcs, so zone anchors must lie on a usable road.
        // networkArcs marks where road arcs end and connectors begin.
        var live = arcs.SelectMany(a => new[] { a.Tail, a.Head }).ToHashSet(); var networkArcs = arcs.Count;
        var background = new List<double>(); var b = s.Background;
        if (b is not null) {
            if (b.ProjectId != projectId || b.SourceRevision.ToString(System.Globalization.CultureInfo.InvariantCulture) != revision || b.Period != s.Period || b.Unit != "pcu/hour" || string.IsNullOrWhiteSpace(b.Evidence) || b.LinkPcuPerHour is null) throw new InvalidDataException("Background must cite this project/revision/period, pcu/hour and its evidence.");
            Numerics_GPT.Nonnegative_GPT(b.LinkPcuPerHour.Values, "Background PCU/hour");
            // knownRoadIds also includes roads later excluded, so flows for them pass this check
            // but are never used.
            if (b.LinkPcuPerHour.Keys.Any(k => !knownRoadIds.Contains(k))) throw new InvalidDataException("Unknown directed source road ID in background flows.");
            if (!b.MissingLinksAreZero && ids.Any(id => !b.LinkPcuPerHour.ContainsKey(id))) throw new InvalidDataException("Background coverage is incomplete; explicitly review whether omitted links mean zero.");
        }
        // Background values align with road arcs only; an ID with no value gets 0.
        background.AddRange(ids.Select(id => b?.LinkPcuPerHour.GetValueOrDefault(id) ?? 0));
        var origins = new int[s.Zones.Length]; var destinations = new int[s.Zones.Length];
        for (int z = 0; z < s.Zones.Length; z++) {
            var item = s.Zones[z];
            if (!zoneIndex.Contains(item.Id) || !nodeIndex.TryGetValue(item.Node, out var access) || !live.Contains(access) || string.IsNullOrWhiteSpace(item.Evidence)) throw new InvalidDataException("Each selected zone needs a project zone ID, reviewed legal road anchor and evidence.");
            Numerics_GPT.Nonnegative_GPT(new[] { item.OutMinutes, item.InMinutes, item.AccessKm, item.IntrazonalMinutes, item.IntrazonalKm, item.PortalWeight }, "Zone access/intrazonal impedance");
            // Each zone gets two virtual nodes after the real ones. With 10 nodes, zone 1 uses 12
            // as origin and 13 as destination.
            origins[z] = nodes.Length + 2 * z; destinations[z] = origins[z] + 1;
            // Connectors have infinite capacity and carry the zone's reviewed access times and
            // distance.
            Add(origins[z], access, item.OutMinutes, item.AccessKm, double.PositiveInfinity, "zone-out:" + item.Id, true);
            Add(access, destinations[z], item.InMinutes, item.AccessKm, double.PositiveInfinity, "zone-in:" + item.Id, true);
        }
        while (background.Count < arcs.Count) background.Add(0); var baseSupply = new Supply_GPT(times.ToArray(), capacities.ToArray(), alpha.ToArray(), Enumerable.Repeat(4.0, arcs.Count).ToArray());
        // byNodes groups only road arcs by tail and head, so parallel roads between the same pair
        // of nodes are listed together.
        var distances = lengths.ToArray(); var turns = new List<TurnRule_GPT>(); int applied = 0, excluded = 0; var sources = new HashSet<(string From, string Via, string To)>(); var byNodes = Enumerable.Range(0, networkArcs).GroupBy(a => (arcs[a].Tail, arcs[a].Head)).ToDictionary(g => g.Key, g => g.ToArray()); var pending = new List<RoadTurnRule>();
        foreach (var raw in model.GetProperty("turns").EnumerateArray()) {
            var turn = Properties(raw); var fromId = Text(turn, "from"); var viaId = Text(turn, "via"); var toId = Text(turn, "to"); var delay = Number(turn, "delay");
            // Every turn needs known nodes, a finite delay and a unique triple. Both legs must
            // also exist among the openings, which include excluded links.
            if (!nodeIndex.TryGetValue(fromId, out var from) || !nodeIndex.TryGetValue(viaId, out var via) || !nodeIndex.TryGetValue(toId, out var to) || !double.IsFinite(delay) || !sources.Add((fromId, viaId, toId)) || !openings.Contains((fromId, viaId)) || !openings.Contains((viaId, toId))) throw new InvalidDataException("Invalid, duplicate or unmapped native from/via/to turn.");
            if (turn.EnumerateObject().Any(x => x.Name is not ("id" or "to" or "name" or "from" or "ltyp" or "tags" or "via" or "delay"))) throw new InvalidDataException("Unsupported native turn attributes (including conditional/class-specific rules) require explicit mapping.");
            pending.Add(new RoadTurnRule(fromId, viaId, toId, delay));
            // A turn counts as excluded when either leg has no usable road arc, for example
            // because that road was filtered out.
            if (!byNodes.ContainsKey((from, via)) || !byNodes.ContainsKey((via, to))) excluded++; else applied++;
        }
        // Each expanded rule applies to every pair of parallel arcs on its two legs. The delay is
        // divided by 60 and a negative delay is clamped to zero with the flag set. For example, 30
        // gives 0.5, while -1 gives 0 with the flag true.
        foreach (var rule in new RoadTurnRules(pending).Expand(openings))
            if (nodeIndex.TryGetValue(rule.From, out var from) && nodeIndex.TryGetValue(rule.Via, out var via) && nodeIndex.TryGetValue(rule.To, out var to) && byNodes.TryGetValue((from, via), out var fromArcs) && byNodes.TryGetValue((via, to), out var toArcs)) foreach (var fa in fromArcs) foreach (var ta in toArcs) turns.Add(new TurnRule_GPT(fa, ta, Math.Max(0, rule.Delay)/60, rule.Delay < 0));
        // loops counts self-loop arcs among all arcs, connectors included.
        int transitions = 0, loops = arcs.Count(a => a.Tail == a.Head); Network_GPT final;
        // Expansion replaces the supply, distances and zone node numbers with expanded versions,
        // capped at 2000000. Background is padded to the expanded arc count.
        if (turns.Count > 0 || loops > 0) { var expanded = TurnExpansion_GPT.Build_GPT(nodes.Length + 2 * s.Zones.Length, arcs.ToArray(), baseSupply, distances, origins, destinations, turns.ToArray(), 2000000); final = expanded.Graph; baseSupply = expanded.Supply; distances = expanded.ArcKm; origins = expanded.Origins; destinations = expanded.Destinations; transitions = expanded.TransitionCount; while(background.Count < baseSupply.FreeTime.Length) background.Add(0); } else final = new Network_GPT(nodes.Length + 2 * s.Zones.Length, arcs);
        // ArcKm keeps the lengths from before expansion, while the adapter receives the expanded
        // distances.
        return new FreightNetwork { Supply = baseSupply, ArcKm = lengths.ToArray(), ArcIds = ids.ToArray(), Exclusions = exclusions.ToArray(), BackgroundPcuPerHour = background.ToArray(), AppliedTurns = applied, ExcludedTurns = excluded, TransitionCount = transitions, PhysicalLoops = loops, Adapter = new BackgroundAssignment_GPT(final, s.Zones.Select(z=>z.Id).ToArray(), origins, destinations, v.Class, s.Period, revision, s.PeriodHours, v.Pcu, baseSupply, distances, s.Zones.Select(z=>z.IntrazonalMinutes).ToArray(), s.Zones.Select(z=>z.IntrazonalKm).ToArray(), background.ToArray()) };
    }
    internal static string? Restriction(JsonElement tags, FreightVehicle v) {
        if (tags.ValueKind is not JsonValueKind.Object) return null;
        // Conditional, forward or backward variants of a restriction key cannot be resolved here,
        // so the first one found is returned as the reason.
        foreach (var tag in tags.EnumerateObject()) if ((tag.Name.Contains(":conditional") || tag.Name.EndsWith(":forward") || tag.Name.EndsWith(":backward")) && new[] { "access", "vehicle", "motor_vehicle", "goods", "hgv", "maxweight", "maxaxleload", "maxheight", "maxwidth", "maxlength", "maxspeed" }.Any(k=>tag.Name.StartsWith(k+":"))) return "unresolved restriction " + tag.Name;
        if (tags.EnumerateObject().Any(t=>t.Name.StartsWith("oneway:", StringComparison.Ordinal) && (t.Name.Contains("goods") || t.Name.Contains("hgv") || t.Name.Contains("motor_vehicle")))) return "unresolved vehicle-specific direction";
        string activeMode=v.Class=="hgv" ? "hgv" : "goods";
        // The first key present decides the outcome. A permissive value stops the search, so
        // hgv=yes overrides access=no. Any other value is returned, for example "hgv=no".
        foreach (var key in new[] { activeMode, "motor_vehicle", "vehicle", "access" }) { var value=Text(tags,key); if (value.Length>0) { if (value is "yes" or "designated" or "permissive" or "delivery") break; return key+"="+value; } }
        // "none" is ignored, while a non-numeric value such as "3.5 t" is reported as unparsed. A
        // value equal to the limit passes. For example, an 18 t vehicle under maxweight 7.5
        // returns "maxweight exceeded".
        foreach (var item in new[] { ("maxweight",v.WeightTonnes),("maxaxleload",v.AxleTonnes),("maxheight",v.HeightMeters),("maxwidth",v.WidthMeters),("maxlength",v.LengthMeters) }) { var value=Text(tags,item.Item1); if (value.Length>0 && value!="none") { if(!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var limit) || limit<=0) return "unparsed "+item.Item1; if (item.Item2>limit) return item.Item1+" exceeded"; } }
        return null;
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// The shared OSM access policy written on every imported road: which of car, bus, bicycle and
/// foot may use it, from the way's own tags, the highway class and the controls at its end nodes.
/// </summary>
internal static class OsmModalPolicy
{
    internal const string Version = "unified-modal-1";
    private const string Rules = "modes=car,bus,bike,walk;defaults=highway;overrides=access,vehicle,motor_vehicle,motorcar,psv,bus,bicycle,foot;nodes=barrier,highway control,bicycle=dismount,foot=no";
    internal static readonly string Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Version + "\n" + Rules))).ToLowerInvariant();

    private static readonly HashSet<string> ControlHighways = new(StringComparer.Ordinal) { "traffic_signals", "stop", "give_way", "crossing", "mini_roundabout", "motorway_junction" };
    private static readonly HashSet<string> Denied = new(StringComparer.Ordinal) { "no", "private", "agricultural", "forestry", "delivery" };
    private static readonly HashSet<string> Granted = new(StringComparer.Ordinal) { "yes", "designated", "permissive", "destination" };

    /// <summary>A node that controls movement: a traffic control, a barrier, calming, or a mode restriction.</summary>
    internal static bool IsControlNode(IReadOnlyDictionary<string, string> tags)
        => tags.TryGetValue("highway", out var highway) && ControlHighways.Contains(highway)
           || tags.ContainsKey("barrier") || tags.ContainsKey("traffic_calming")
           || new[] { "access", "vehicle", "motor_vehicle", "bicycle", "foot" }.Any(key => tags.TryGetValue(key, out var value) && (Denied.Contains(value) || value == "dismount"));

    /// <summary>Writes the policy version, the resolved country and the per-mode access of one directed road.</summary>
    internal static void Apply(IDictionary<string, object?> properties, IReadOnlyDictionary<string, string> tags, IEnumerable<IReadOnlyDictionary<string, string>> nodeTags, string? country, string direction)
    {
        var highway = tags.GetValueOrDefault("highway") ?? "";
        bool motor = highway is not ("footway" or "path" or "pedestrian" or "steps" or "cycleway" or "bridleway" or "corridor" or "platform") && highway.Length > 0;
        bool foot = highway is not ("motorway" or "motorway_link" or "trunk" or "trunk_link") || country is "IT" or "DE" or "FR" ? highway is not ("motorway" or "motorway_link") : false;
        bool bike = highway is not ("motorway" or "motorway_link" or "steps" or "footway" or "pedestrian");
        bool? Tag(params string[] keys)
        {
            foreach (var key in keys)
                if (tags.TryGetValue(key, out var value)) return Granted.Contains(value) ? true : Denied.Contains(value) || value == "dismount" ? false : null;
            return null;
        }
        var all = Tag("access");
        bool car = Tag("motorcar", "motor_vehicle", "vehicle") ?? all ?? motor;
        bool bus = Tag("bus", "psv") ?? Tag("motor_vehicle", "vehicle") ?? all ?? motor;
        bike = Tag("bicycle") ?? Tag("vehicle") ?? all ?? bike;
        foot = Tag("foot") ?? all ?? foot;
        var controls = nodeTags.ToArray();
        if (controls.Any(node => node.GetValueOrDefault("bicycle") is "no" or "dismount")) bike = false;
        if (controls.Any(node => node.GetValueOrDefault("foot") == "no")) foot = false;
        if (controls.Any(node => node.GetValueOrDefault("motor_vehicle") is "no" || node.GetValueOrDefault("barrier") is "bollard" or "block")) { car = false; bus = false; }
        properties["unified_modal_policy"] = Version;
        properties["unified_modal_country"] = country;
        properties["modal_access"] = new Dictionary<string, object?> { ["car"] = car, ["bus"] = bus, ["bike"] = bike, ["walk"] = foot, ["direction"] = direction };
    }
}

internal static partial class BrasaRixProjectStore
{
    private static string OsmWayIdentifier(long id) => FormatId(id);
    private static string OsmNodeIdentifier(long id) => RailNodeEntityId(id);

    /// <summary>
    /// Maps restriction relations onto the imported directed roads: a "no_*" rule bans the from→to
    /// movement at its via node, an "only_*" rule bans every other exit. A relation whose from
    /// and to roads do not meet at the via node is returned unresolved with its reason.
    /// </summary>
    private static (JsonArray Turns, JsonArray Unresolved) ConvertOsmTurnRestrictions(IReadOnlyList<OsmPbfRelation> restrictions, List<OsmTurnArc> arcs)
    {
        var turns = new JsonArray();
        var unresolved = new JsonArray();
        foreach (var relation in restrictions)
        {
            var restriction = relation.Tags.GetValueOrDefault("restriction") ?? "";
            var from = relation.Members.Where(member => member.Role == "from" && member.Type == "way").Select(member => member.Reference).ToArray();
            var via = relation.Members.Where(member => member.Role == "via" && member.Type == "node").Select(member => member.Reference).ToArray();
            var to = relation.Members.Where(member => member.Role == "to" && member.Type == "way").Select(member => member.Reference).ToArray();
            string? reason = from.Length != 1 || via.Length != 1 || to.Length != 1 ? "unsupported_members"
                : !(restriction.StartsWith("no_", StringComparison.Ordinal) || restriction.StartsWith("only_", StringComparison.Ordinal)) ? "unsupported_restriction" : null;
            var entering = reason is null ? arcs.Where(arc => arc.Way == from[0] && arc.Head == via[0]).ToArray() : [];
            var leaving = reason is null ? arcs.Where(arc => arc.Tail == via[0]).ToArray() : [];
            if (reason is null && (entering.Length == 0 || !leaving.Any(arc => arc.Way == to[0]))) reason = "incomplete_network_mapping";
            if (reason is not null)
            {
                unresolved.Add(new JsonObject { ["id"] = relation.Id, ["reason"] = reason, ["tags"] = new JsonObject(relation.Tags.Select(tag => KeyValuePair.Create(tag.Key, (JsonNode?)tag.Value))) });
                continue;
            }
            var banned = restriction.StartsWith("no_", StringComparison.Ordinal) ? leaving.Where(arc => arc.Way == to[0]) : leaving.Where(arc => arc.Way != to[0]);
            foreach (var enter in entering)
                foreach (var exit in banned)
                {
                    if (exit.Head == enter.Tail && exit.Way == enter.Way && restriction.StartsWith("only_", StringComparison.Ordinal)) continue;
                    turns.Add(new JsonObject
                    {
                        ["properties"] = new JsonObject
                        {
                            ["id"] = $"osm-turn:{relation.Id.ToString(CultureInfo.InvariantCulture)}:{enter.Tail.ToString(CultureInfo.InvariantCulture)}:{exit.Head.ToString(CultureInfo.InvariantCulture)}",
                            ["from"] = enter.Tail.ToString(CultureInfo.InvariantCulture),
                            ["via"] = via[0].ToString(CultureInfo.InvariantCulture),
                            ["to"] = exit.Head.ToString(CultureInfo.InvariantCulture),
                            ["prohibited"] = true,
                            ["restriction"] = restriction,
                            ["osm_relation"] = relation.Id
                        }
                    });
                }
        }
        return (turns, unresolved);
    }

    private sealed partial class OsmCollectionWriter
    {
        /// <summary>Detaches the prepared inserts from the batch transaction about to commit.</summary>
        internal void BreakTransactionForLargeWrite() => nativeInsert.BreakTransactionForLargeWrite();

        /// <summary>Attaches the prepared inserts to the next batch transaction.</summary>
        internal void ResumeTransactionAfterLargeWrite() => nativeInsert.ResumeTransactionAfterLargeWrite();
    }
}

internal static partial class BrasaRixProjectStore
{
    private sealed partial class OsmCollectionWriter
    {
        /// <summary>Inserts a row keyed by a promoted cell value.</summary>
        internal void Insert(object elementId, BrasaRixRowCodec.Row row, double west, double south, double east, double north)
            => Insert(Convert.ToString(elementId, CultureInfo.InvariantCulture) ?? throw new InvalidDataException("An OSM row has no id."), row, west, south, east, north);
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// The unified modal policy written on every imported OSM link: for each mode and for both
/// directions of the source way (forward is the way's drawing direction), whether the link may be
/// traversed, how (a bicycle may have to be pushed), the navigation speed and the route-choice
/// factor. Way tags follow the OSM access hierarchy, with :forward/:backward variants, and the
/// tags of the link's end nodes (dismount, closures, barriers) apply to both directions.
/// </summary>
internal static class OsmModalPolicy
{
    internal const string Version = "osm-unified-modal-policy.v1";

    /// <summary>
    /// Most specific key first. The first key present decides.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Hierarchy = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["car"] = ["motorcar", "motor_vehicle", "vehicle", "access"],
        ["motorcycle"] = ["motorcycle", "motor_vehicle", "vehicle", "access"],
        ["bike"] = ["bicycle", "vehicle", "access"],
        ["walk"] = ["foot", "access"]
    };

    /// <summary>
    /// Access used when no tag of the hierarchy is present, by highway value. A value missing here
    /// is open to every mode.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultAccess = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["motorway"] = "car,motorcycle", ["motorway_link"] = "car,motorcycle",
        ["cycleway"] = "bike,walk", ["footway"] = "walk,bike:dismount", ["pedestrian"] = "walk,bike:dismount",
        ["steps"] = "walk,bike:dismount", ["path"] = "walk,bike", ["bridleway"] = "walk", ["corridor"] = "walk",
        ["platform"] = "walk", ["busway"] = "walk", ["bus_guideway"] = ""
    };

    /// <summary>
    /// Mean navigation speeds in km/h for motor vehicles by highway value; a lower maxspeed wins.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> MotorSpeeds = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["motorway"] = 110, ["motorway_link"] = 60, ["trunk"] = 90, ["trunk_link"] = 50, ["primary"] = 60, ["primary_link"] = 40,
        ["secondary"] = 50, ["secondary_link"] = 35, ["tertiary"] = 40, ["tertiary_link"] = 30, ["unclassified"] = 35,
        ["residential"] = 25, ["living_street"] = 10, ["service"] = 15, ["road"] = 25, ["track"] = 15
    };

    private const double BikeSpeed = 16, WalkSpeed = 4.5, DefaultMotorSpeed = 25, CycleReward = .65;

    /// <summary>
    /// Countries that drive on the left, where a left-side cycle lane serves the forward direction.
    /// </summary>
    private static readonly HashSet<string> LeftHandTraffic = new(StringComparer.Ordinal) { "GB", "IE", "MT", "CY" };

    private static readonly HashSet<string> ControlHighways = new(StringComparer.Ordinal) { "traffic_signals", "stop", "give_way", "crossing" };

    /// <summary>
    /// SHA-256 of the policy tables, so evidence written with one version of the rules can be told
    /// apart from another.
    /// </summary>
    internal static readonly string Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        Version, Hierarchy, DefaultAccess, MotorSpeeds, BikeSpeed, WalkSpeed, DefaultMotorSpeed, CycleReward, LeftHandTraffic, ControlHighways
    })))).ToLowerInvariant();

    /// <summary>
    /// A node that changes how a link may be traversed (signals, stop signs, crossings, barriers or
    /// any access tag), so the import splits the way there and keeps the node's tags.
    /// </summary>
    internal static bool IsControlNode(IReadOnlyDictionary<string, string> tags) =>
        tags.ContainsKey("barrier") || (tags.TryGetValue("highway", out var highway) && ControlHighways.Contains(highway)) ||
        Hierarchy.Values.SelectMany(keys => keys).Any(tags.ContainsKey);

    internal static void Apply(Dictionary<string, object?> properties, IReadOnlyDictionary<string, string> tags, IEnumerable<Dictionary<string, string>> nodeTags, string? country, string direction)
    {
        var nodes = nodeTags.ToArray();
        var highway = tags.GetValueOrDefault("highway") ?? "";
        var traversal = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var mode in Hierarchy.Keys)
            traversal[mode] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["forward"] = Traverse(mode, "forward", tags, nodes, highway, country),
                ["backward"] = Traverse(mode, "backward", tags, nodes, highway, country)
            };
        properties["unified_modal_policy"] = Version;
        properties["unified_modal_country"] = country;
        properties["modal_traversal"] = traversal;
        // velo is the mean car speed in the link's own direction; a closed direction has none.
        var car = (Dictionary<string, object?>)((Dictionary<string, object?>)traversal["car"]!)[direction == "backward" ? "backward" : "forward"]!;
        properties["velo"] = car["velo"];
    }

    private static Dictionary<string, object?> Traverse(string mode, string side, IReadOnlyDictionary<string, string> tags, Dictionary<string, string>[] nodes, string highway, string? country)
    {
        var value = WayAccess(mode, side, tags, highway);
        bool allowed = Open(value), destinationOnly = value is "destination" or "customers" or "delivery", push = mode == "bike" && value == "dismount";
        // Node controls hold in both directions: a closed node blocks the link, dismount makes
        // cyclists push.
        foreach (var node in nodes)
        {
            var control = NodeAccess(mode, node);
            if (control == "dismount" && mode == "bike") push = true;
            else if (control != null && !Open(control)) allowed = false;
        }
        if (allowed && !push && OneWayClosed(mode, side, tags)) allowed = false;
        if (push)
        {
            // Pushing is walking: it needs the pedestrian access of the same direction.
            var walk = WayAccess("walk", side, tags, highway);
            allowed = Open(walk) && nodes.All(node => NodeAccess("walk", node) is not { } control || Open(control));
        }
        var travel = push ? "push" : mode;
        double speed = mode switch
        {
            "car" or "motorcycle" => MotorSpeed(tags, highway),
            "bike" => push ? WalkSpeed : BikeSpeed,
            _ => WalkSpeed
        };
        double factor = mode == "bike" && !push && (highway == "cycleway" || CycleInfrastructure(tags, side, country)) ? CycleReward : 1;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["allowed"] = allowed,
            ["travel_mode"] = travel,
            ["choice_factor"] = factor,
            ["navigation_speed_kmh"] = allowed ? speed : 0,
            ["velo"] = allowed ? speed : null,
            ["destination_only"] = allowed && destinationOnly
        };
    }

    /// <summary>
    /// The first tag of the mode's hierarchy that is present, trying key:forward or key:backward
    /// before key; without any, the highway's default.
    /// </summary>
    private static string WayAccess(string mode, string side, IReadOnlyDictionary<string, string> tags, string highway)
    {
        foreach (var key in Hierarchy[mode])
        {
            if (tags.TryGetValue(key + ":" + side, out var directed)) return directed;
            if (tags.TryGetValue(key, out var value)) return value;
        }
        if (!DefaultAccess.TryGetValue(highway, out var defaults)) return "yes";
        foreach (var entry in defaults.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(':');
            if (parts[0] == mode) return parts.Length > 1 ? parts[1] : "yes";
        }
        return "no";
    }

    private static string? NodeAccess(string mode, IReadOnlyDictionary<string, string> node)
    {
        foreach (var key in Hierarchy[mode])
            if (node.TryGetValue(key, out var value)) return value;
        // Bollards and similar barriers stop motor traffic unless an access tag above says
        // otherwise.
        return node.GetValueOrDefault("barrier") is "bollard" or "block" or "cycle_barrier" or "kissing_gate" && mode is "car" or "motorcycle" ? "no" : null;
    }

    private static bool Open(string? value) => value is not ("no" or "private" or "agricultural" or "forestry" or "use_sidepath" or "dismount" or "discouraged_no");

    private static bool OneWayClosed(string mode, string side, IReadOnlyDictionary<string, string> tags)
    {
        string? oneway = mode switch
        {
            "walk" => tags.GetValueOrDefault("oneway:foot"),
            "bike" => tags.GetValueOrDefault("oneway:bicycle") ?? tags.GetValueOrDefault("oneway"),
            _ => tags.GetValueOrDefault("oneway")
        };
        if (oneway == null && mode != "walk" && (tags.GetValueOrDefault("junction") == "roundabout" || tags.GetValueOrDefault("highway") == "motorway")) oneway = "yes";
        return oneway switch
        {
            "yes" or "true" or "1" => side == "backward",
            "-1" or "reverse" => side == "forward",
            _ => false
        };
    }

    /// <summary>
    /// A cycle lane or track on the side that serves this direction, or on both sides.
    /// </summary>
    private static bool CycleInfrastructure(IReadOnlyDictionary<string, string> tags, string side, string? country)
    {
        static bool Present(string? value) => value is not (null or "no" or "none" or "separate" or "shared_lane");
        if (Present(tags.GetValueOrDefault("cycleway")) || Present(tags.GetValueOrDefault("cycleway:both"))) return true;
        bool leftServesForward = country != null && LeftHandTraffic.Contains(country);
        string serving = (side == "forward") == leftServesForward ? "cycleway:left" : "cycleway:right";
        return Present(tags.GetValueOrDefault(serving));
    }

    private static double MotorSpeed(IReadOnlyDictionary<string, string> tags, string highway)
    {
        double speed = MotorSpeeds.GetValueOrDefault(highway, DefaultMotorSpeed);
        var text = tags.GetValueOrDefault("maxspeed")?.Trim();
        if (text == null) return speed;
        double scale = 1;
        if (text.EndsWith("mph", StringComparison.OrdinalIgnoreCase)) { scale = 1.609344; text = text[..^3].Trim(); }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit) && limit > 0 ? Math.Min(speed, limit * scale) : speed;
    }
}

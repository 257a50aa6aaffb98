using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Reopens saved simulation playback: the latest published entry of the project's playback
/// catalogue (reports/simulation-playback/manifest.json), a saved subnetwork run, or a saved
/// whole-network automatic GLTM result, checked against the current revision and file digests.
/// </summary>
internal static class SavedSimulationPlayback
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static JsonElement Unavailable(string reason) =>
        JsonSerializer.SerializeToElement(new { available = false, reason = StudioLocalization.Text(reason) }, Json);

    /// <summary>The latest catalogue entry of a kind ("microscopic" or "dynamic") as a map.</summary>
    internal static JsonElement Read(BrasaRixProjectIdentity project, string kind)
    {
        string manifest = Path.Combine(project.ProjectDirectory, "reports", "simulation-playback", "manifest.json");
        if (!File.Exists(manifest)) return Unavailable("No saved simulation playback for this project.");
        JsonObject root = JsonNode.Parse(File.ReadAllBytes(manifest))!.AsObject();
        if (root["schema"]?.ToString() != "brasarix.simulation-playback/1" || root["sourceRevision"]?.GetValue<long>() != project.Revision)
            return Unavailable("The saved playback belongs to another revision of the network.");
        JsonObject? entry = root["entries"]?.AsArray().LastOrDefault(e => e?["kind"]?.ToString() == kind) as JsonObject;
        if (entry is null) return Unavailable("No saved simulation playback for this project.");
        try { return ReadEntry_GPT(project, JsonSerializer.SerializeToElement(entry), kind, true); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or KeyNotFoundException or UnauthorizedAccessException)
        { return Unavailable("The saved simulation could not be read."); }
    }

    /// <summary>
    /// One saved run or catalogue entry with input and output files: its road features (lanes and
    /// free speed from the saved input) and, for a microscopic run, its frames. A saved subnetwork
    /// run's map writes the run's own summary, so only a catalogue entry carries the result's.
    /// </summary>
    internal static JsonElement ReadEntry_GPT(BrasaRixProjectIdentity project, JsonElement entry, string kind, bool summary = false)
    {
        using JsonDocument input = Load(project, entry.GetProperty("input"));
        using JsonDocument output = Load(project, entry.GetProperty("output"));
        JsonObject result = JsonNode.Parse(output.RootElement.GetRawText())!.AsObject();
        if (result["response"]?["result"] is JsonObject wrapped) result = wrapped;
        var features = new JsonArray();
        foreach (var (link, index) in JsonNode.Parse(input.RootElement.GetProperty("network").GetProperty("links").GetRawText())!.AsArray().Select((l, i) => (l, i)))
            features.Add(new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = link!["geometry"]?.DeepClone(),
                ["properties"] = new JsonObject
                {
                    ["id"] = link["id"]?.ToString(),
                    ["ordinal"] = link["sourceOrdinal"]?.DeepClone(), ["linkIndex"] = index,
                    ["tail"] = link["tail"]?.DeepClone(), ["head"] = link["head"]?.DeepClone(),
                    ["lanes"] = link["lanes"]?.DeepClone() ?? 1,
                    ["lengthMetres"] = link["leng"]?.DeepClone(),
                    ["freeSpeedKph"] = link["sped"]?.DeepClone()
                }
            });
        var map = new JsonObject
        {
            ["available"] = true, ["kind"] = kind, ["projectId"] = project.ProjectId, ["revision"] = project.Revision,
            ["id"] = entry.TryGetProperty("id", out var id) ? id.GetString() : null, ["sourceRunId"] = id.ValueKind == JsonValueKind.String ? id.GetString() : null,
            ["name"] = entry.TryGetProperty("name", out var name) ? name.GetString() : null,
            ["scope"] = entry.TryGetProperty("scope", out var scope) ? scope.GetString() : null,
            ["source"] = "saved-computed-frames",
            ["features"] = features,
            ["startTimeSeconds"] = input.RootElement.TryGetProperty("startTimeSeconds", out var origin) ? origin.GetDouble() : 0,
            ["centroidCounts"] = result["centroidCounts"]?.DeepClone() ?? new JsonObject()
        };
        if (summary) map["summary"] = result["summary"]?.DeepClone();
        if (kind == "microscopic")
        {
            // A run that saved its trajectories is sampled from them; the older form saves frames.
            if (result["trajectory"] is JsonObject trajectory)
                map["sampling"] = trajectory["schema"]?.ToString() == LegacyMicroscopicSqliteTrajectories.Schema
                    ? LegacyRegistration(project, trajectory, input.RootElement)
                    : MicroscopicTrajectories.Register(project, JsonSerializer.SerializeToElement(trajectory), input.RootElement);
            else if (result["frames"] is not JsonArray frames || frames.Count < 1) throw new InvalidDataException("The simulation returned no usable results.");
            else map["frames"] = frames.DeepClone();
            map["model"] = result["model"]?.DeepClone() ?? "Microsimulation";
            map["duration"] = result["duration"]?.DeepClone();
        }
        else if (result["nativeCurves"] is JsonObject curves) map["nativeCurves"] = curves.DeepClone();
        return JsonSerializer.SerializeToElement(map, Json);
    }

    /// <summary>
    /// A whole-network automatic GLTM result: per road its interval entries and exits, without
    /// per-road geometry, which the page draws from the project network.
    /// </summary>
    internal static JsonElement ReadWholeNetwork_GPT(BrasaRixProjectIdentity project, string directory, JsonElement result)
    {
        double[] clock = result.GetProperty("intervalBoundariesSeconds").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        if (clock.Length < 2 || clock.Where((value, index) => !double.IsFinite(value) || index > 0 && value <= clock[index - 1]).Any())
            throw new InvalidDataException("Invalid GLTM interval boundaries.");
        var arcs = new JsonArray();
        foreach (JsonElement arc in result.GetProperty("arcs").EnumerateArray())
        {
            double[] entries = arc.GetProperty("entries").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            double[] exits = arc.GetProperty("exits").EnumerateArray().Select(v => v.GetDouble()).ToArray();
            if (entries.Length != clock.Length - 1 || exits.Length != clock.Length - 1) throw new InvalidDataException("Invalid GLTM arc series.");
            arcs.Add(new JsonObject { ["linkOrdinal"] = arc.GetProperty("linkOrdinal").GetInt32(), ["entries"] = JsonSerializer.SerializeToNode(entries), ["exits"] = JsonSerializer.SerializeToNode(exits) });
        }
        return JsonSerializer.SerializeToElement(new
        {
            available = arcs.Count > 0, wholeNetwork = true, projectId = project.ProjectId, projectRevision = project.Revision,
            jobId = Path.GetFileName(directory), model = result.TryGetProperty("model", out var model) ? model.GetString() : null,
            status = result.TryGetProperty("status", out var status) ? status.GetString() : null,
            intervalBoundariesSeconds = clock, arcs,
            totalEntries = arcs.Sum(a => a!["entries"]!.AsArray().Sum(v => v!.GetValue<double>()))
        }, Json);
    }

    /// <summary>
    /// The control ("signal", "stop" or "give_way") an OSM way's approach meets at its downstream
    /// endpoint, or null. A directional control applies only to the approach of that direction.
    /// </summary>
    internal static string? MicroscopicApproachControl(string wayJson, string endpoint)
    {
        JsonNode way = JsonNode.Parse(wayJson)!;
        string direction = way["direction"]?.ToString() ?? "forward";
        foreach (JsonNode? control in way["node_controls"]?.AsArray() ?? [])
        {
            if (control?["id"]?.ToString() != endpoint || control["tags"] is not JsonObject tags) continue;
            string? highway = tags["highway"]?.ToString();
            string? kind = highway switch { "traffic_signals" => "signal", "stop" => "stop", "give_way" => "give_way", _ => null };
            if (kind is null) continue;
            string? applies = (kind == "signal" ? tags["traffic_signals:direction"] : null)?.ToString() ?? tags["direction"]?.ToString();
            if (applies is null or "both" || applies == direction) return kind;
        }
        return null;
    }

    // Legacy SQLite trajectories are sampled under their key with the "legacy:" prefix.
    private static JsonObject LegacyRegistration(BrasaRixProjectIdentity project, JsonObject trajectory, JsonElement input)
    {
        JsonObject registered = LegacyMicroscopicSqliteTrajectories.Register(project, JsonSerializer.SerializeToElement(trajectory), input);
        registered["key"] = "legacy:" + registered["key"];
        return registered;
    }

    private static JsonDocument Load(BrasaRixProjectIdentity project, JsonElement artifact)
    {
        string path = NativeGltmArchive.Reader.Contained(project.ProjectDirectory, artifact.GetProperty("path").GetString()!);
        string digest = artifact.GetProperty("sha256").GetString()!;
        if (!SavedSimulationFiles.Hash(path).Equals(digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The saved simulation changed.");
        return SavedSimulationFiles.Read(path);
    }
}

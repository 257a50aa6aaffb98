using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Lines of a schedule input for the result page: runs grouped by their route (or pattern when
/// they name no route), each line with its run count, distinct stops and first and last call.
/// </summary>
internal static class TransitLinePresentation_GPT
{
    internal static JsonArray Project_GPT(BrasaRixProjectIdentity project, JsonObject input)
    {
        var lines = new JsonArray();
        var runs = input["model"]?["runs"]?.AsArray().OfType<JsonObject>() ?? [];
        foreach (var line in runs.GroupBy(run => (run["route"] ?? run["pattern"] ?? run["id"])!.ToString(), StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var calls = line.SelectMany(run => run["calls"]?.AsArray().OfType<JsonObject>() ?? []).ToArray();
            var times = calls.SelectMany(call => new[] { call["arrival"], call["departure"] }).OfType<JsonValue>()
                .Select(value => value.TryGetValue<double>(out var seconds) ? seconds : (double?)null).OfType<double>().ToArray();
            lines.Add(new JsonObject
            {
                ["line"] = line.Key,
                ["name"] = line.First()["routeName"]?.DeepClone() ?? line.Key,
                ["runs"] = line.Count(),
                ["stops"] = new JsonArray(calls.Select(call => call["stop"]!.ToString()).Distinct(StringComparer.Ordinal).Select(stop => (JsonNode?)stop).ToArray()),
                ["firstSeconds"] = times.Length > 0 ? times.Min() : null,
                ["lastSeconds"] = times.Length > 0 ? times.Max() : null
            });
        }
        return lines;
    }
}

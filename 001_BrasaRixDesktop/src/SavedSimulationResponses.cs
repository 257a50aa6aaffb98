/*
 * Builds the JSON reply text for a saved-simulation command as an envelope holding requestId, ok
 * set to true, and the result. When the command is map and the result holds a features array,
 * WriteMap writes only one page of features chosen by ordinal, along with fields that tell the
 * caller where to continue. Every other result is written unchanged. The text is decoded straight
 * from the stream's buffer, up to the written length.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Serializes saved-simulation responses without rebuilding every feature.</summary>
internal static class SavedSimulationResponses
{
    /// <summary>Serializes a response, paging a map result.</summary>
    internal static string Serialize(string requestId, JsonNode value,
        string command, JsonElement args)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        writer.WriteStartObject();
        writer.WriteString("requestId", requestId);
        writer.WriteBoolean("ok", true);
        writer.WritePropertyName("result");
        if (command == "map"
            && value is JsonObject map
            && map["features"] is JsonArray features)
            WriteMap(writer, map, features, args);
        else value.WriteTo(writer);
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0,
            checked((int)stream.Length));
    }

    private static void WriteMap(Utf8JsonWriter writer, JsonObject map,
        JsonArray features, JsonElement args)
    {
        // Every feature the search or the last-ordinal read touches must carry an integer
        // properties.ordinal.
        int Ordinal(int index) => features[index]!["properties"]![
            "ordinal"]!.GetValue<int>();
        // A static source that handles this map writes the page itself.
        if (SavedStaticResult.WritePage(writer, map, args)) return;
        // With no arguments, paging starts before the first ordinal and returns up to 5000
        // features. The limit must be between 1 and 10000, and after may not be below -1.
        int after = args.TryGetProperty("afterOrdinal", out JsonElement after0)
            ? after0.GetInt32() : -1;
        int limit = args.TryGetProperty("limit", out JsonElement limit0)
            ? limit0.GetInt32() : 5000;
        if (after < -1 || limit < 1 || limit > 10000)
            throw new InvalidDataException("Invalid results page bounds.");
        // A caller that passes the runId it saw on an earlier page is refused once the map belongs
        // to another run, so pages from two runs are never mixed.
        if (args.TryGetProperty("runId", out JsonElement runId)
            && runId.GetString() != map["runId"]?.GetValue<string>())
            throw new InvalidOperationException(
                "Result source changed during loading.");

        // Results are appended in one ordinal order during persistence.
        // A binary cursor avoids rescanning thousands of rows on every page.
        int low = 0;
        int high = features.Count;
        // The search finds the first index whose ordinal is greater than after. For example,
        // ordinals 0,1,2,5,7 with after 2 give low 3. With limit 2, end is 5, so features 5 and 7
        // are written, hasMore is false and nextOrdinal is 7.
        while (low < high)
        {
            int middle = low + ((high - low) / 2);
            if (Ordinal(middle) <= after) low = middle + 1; else high = middle;
        }
        int end = Math.Min(features.Count, low + limit);
        writer.WriteStartObject();
        // completeSavedMap is excluded along with the paging fields, so the value written below is
        // the only one.
        foreach (KeyValuePair<string, JsonNode?> property in map)
            if (property.Key != "features" && property.Key != "hasMore"
                && property.Key != "nextOrdinal"
                && property.Key != "skipped"
                && property.Key != "completeSavedMap")
            {
                writer.WritePropertyName(property.Key);
                if (property.Value is null) writer.WriteNullValue();
                else property.Value.WriteTo(writer);
            }
        writer.WritePropertyName("features");
        writer.WriteStartArray();
        for (int i = low; i < end; i++) features[i]!.WriteTo(writer);
        writer.WriteEndArray();
        writer.WriteBoolean("hasMore", end < features.Count);
        writer.WriteNumber("nextOrdinal",
            end > low ? Ordinal(end - 1) : after);
        writer.WriteBoolean("completeSavedMap", true);
        // skipped is reported only on the first page, where after is -1, so a caller adding it up
        // over all pages counts the map's total once.
        writer.WriteNumber("skipped", after == -1
            ? map["skipped"]?.GetValue<int>() ?? 0 : 0);
        writer.WriteEndObject();
    }
}

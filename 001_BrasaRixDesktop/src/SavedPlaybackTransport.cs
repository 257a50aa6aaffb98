/*
 * Reshapes saved playback data for the viewers. Animation run-length encodes the choices arrays in
 * the origins and turns rows. Pack gzips a projection and embeds it as base64 inside a small JSON
 * envelope.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Removes JSON overhead from bounded playback data while preserving the existing viewers' shapes.</summary>
internal static class SavedPlaybackTransport
{
    internal static object Animation(JsonElement animation)
    {
        // Consecutive choices with identical raw JSON text collapse into {end, value}, where end
        // is the exclusive index after the run. [A,A,B] gives [{2,A},{3,B}] and choiceCount 3. An
        // empty array gives no runs and count 0.
        object Rows(JsonElement rows) => rows.EnumerateArray().Select(row => {
            var native = row.EnumerateObject().Where(p => p.Name != "choices").ToDictionary(p => p.Name, p => (object)p.Value);
            if (row.TryGetProperty("choices", out var choices)) {
                var runs = new List<object>(); string? previous = null; JsonElement value = default; var end = 0;
                foreach (var choice in choices.EnumerateArray()) {
                    var raw = choice.GetRawText();
                    if (previous != null && raw != previous) runs.Add(new { end, value });
                    previous = raw; value = choice; end++;
                }
                if (previous != null) runs.Add(new { end, value });
                native["choiceRuns"] = runs; native["choiceCount"] = end;
            }
            return native;
        }).ToArray();
        // Every other property is copied unchanged. choiceEncoding is added even when neither
        // array is present.
        var result = animation.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
        foreach (var name in new[] { "origins", "turns" })
            if (animation.TryGetProperty(name, out var rows) && rows.ValueKind == JsonValueKind.Array)
                result[name] = Rows(rows);
        result["choiceEncoding"] = "run-end-index/1";
        return result;
    }

    internal static JsonElement Pack(object projection, object centroidCounts, string sourceRunId)
    {
        using var stream = new MemoryStream();
        // The gzip stream is disposed before the buffer is read, so all compressed bytes are
        // flushed. leaveOpen keeps the memory stream usable.
        using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(gzip, projection);
        // GetBuffer can be longer than the data, so only Length bytes are encoded. checked throws
        // if Length exceeds int range.
        return JsonSerializer.SerializeToElement(new { truncated = true, sourceRunId, centroidCounts, encoding = "brasarix.gzip-playback/1", payload = Convert.ToBase64String(stream.GetBuffer(), 0, checked((int)stream.Length)) });
    }
}

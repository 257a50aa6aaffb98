/*
 * Publishes a result object as JSON through ResultBlob.Write and joins a paged map into one map. A
 * caller first calls Register to tie the first page object of a map to a reader that fetches later
 * pages by ordinal. WriteAsync then finds that exact page object in the weak table, streams the
 * features of every page into one array, and closes the map with a single set of paging fields for
 * the whole map. Unregistered maps and all other properties are copied unchanged. The whole
 * document is built in memory and parsed once before it is handed on.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Writes one checked snapshot as BrasaRix static-result JSON.</summary>
internal static class SavedSimulationPublication
{
    /// <summary>Associates a map's first page with the reader of its
    /// later pages.</summary>
    private static readonly ConditionalWeakTable<JsonObject,
        Source> Sources = [];

    /// <summary>Binds a map's first page to the reader of its later
    /// pages.</summary>
    internal static void Register(JsonObject first,
        Func<int, Task<JsonObject>> read) =>
        Sources.Add(first, new Source(read));

    /// <summary>Writes a result through ResultBlob, expanding a registered
    /// map with every later page.</summary>
    internal static async Task WriteAsync(string path, JsonObject result)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using MemoryStream stream = new();
            using (Utf8JsonWriter writer = new(stream))
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, JsonNode?> property
                    in result)
                {
                    writer.WritePropertyName(property.Key);
                    // Lookup is by reference to the exact JsonObject passed to Register, so an
                    // equal copy of that map is not found and is copied as is.
                    if (property.Key == "map"
                        && property.Value is JsonObject map
                        && Sources.TryGetValue(map, out Source? source))
                    {
                        writer.WriteStartObject();
                        foreach (KeyValuePair<string, JsonNode?> item
                            in map)
                        {
                            // The paging fields of the first page describe only that page, so they
                            // are left out here and written again after the array with values for
                            // the whole map.
                            if (item.Key != "features"
                                && item.Key != "hasMore"
                                && item.Key != "nextOrdinal"
                                && item.Key != "skipped")
                            {
                                writer.WritePropertyName(item.Key);
                                if (item.Value is null)
                                    writer.WriteNullValue();
                                else item.Value.WriteTo(writer);
                            }
                        }
                        writer.WritePropertyName("features");
                        writer.WriteStartArray();
                        JsonObject page = map;
                        // A cursor of -1 means no page has been followed yet, so any first page
                        // with a nextOrdinal of 0 or more passes the advance check.
                        int cursor = -1;
                        int skipped = 0;
                        while (true)
                        {
                            foreach (JsonNode? feature
                                in page["features"]!.AsArray())
                                feature!.WriteTo(writer);
                            // Flushing after each page moves that page's bytes into the memory
                            // stream instead of letting them build up in the writer.
                            await writer.FlushAsync();
                            // A page without skipped counts as zero, and the counts of all pages
                            // are added together.
                            skipped += page["skipped"]?
                                .GetValue<int>() ?? 0;
                            // nextOrdinal is read before hasMore, so every page, the last one
                            // included, must carry it; the last page's value becomes the final
                            // cursor.
                            int next = page["nextOrdinal"]!
                                .GetValue<int>();
                            if (page["hasMore"]?.GetValue<bool>()
                                    != true)
                            {
                                cursor = next;
                                break;
                            }
                            // Example: a first page with nextOrdinal 4999 and hasMore true moves
                            // the cursor from -1 to 4999 and reads from 4999. If that page again
                            // reports 4999 with hasMore true, this check throws instead of looping
                            // forever.
                            if (next <= cursor)
                                throw new InvalidDataException(
                                    "Result publication did not advance.");
                            cursor = next;
                            page = await source.Read(cursor);
                            // Each later page must carry the same projectId, revision and runId as
                            // the first page, compared as JSON values, so features from another
                            // run or revision are never merged into this map.
                            foreach (string name in new[]
                            {
                                "projectId", "revision", "runId"
                            })
                                if (!JsonNode.DeepEquals(
                                    page[name], map[name]))
                                    throw new InvalidDataException(
                                        "Result source changed "
                                        + "during publication.");
                        }
                        writer.WriteEndArray();
                        // The joined map is complete, so hasMore is written as false and
                        // nextOrdinal holds the last page's value.
                        writer.WriteBoolean("hasMore", false);
                        writer.WriteNumber("nextOrdinal", cursor);
                        writer.WriteNumber("skipped", skipped);
                        writer.WriteEndObject();
                        // continue skips the plain copy below, which would otherwise write a
                        // second value after the map property name.
                        continue;
                    }
                    if (property.Value is null) writer.WriteNullValue();
                    else property.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
                await writer.FlushAsync();
            }
            using JsonDocument document = JsonDocument.Parse(
                stream.GetBuffer().AsMemory(0, checked((int)stream.Length)));
            // The buffered bytes are parsed back so ResultBlob.Write receives one element for the
            // whole result; the document is disposed only after that call returns.
            ResultBlob.Write(path, document.RootElement);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Carries the page reader for a registered map.</summary>
    private sealed record Source(Func<int, Task<JsonObject>> Read);
}

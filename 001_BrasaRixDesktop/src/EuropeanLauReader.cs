/*
 * Downloads the municipality features inside a bounding box from a paged remote feature service,
 * checks every page, and returns the combined collection once the last page arrives. Pages of 100
 * are requested at rising offsets until a short page ends the list or 3000 features are collected.
 * A repeated id, an oversized page, or paging metadata that disagrees with the features received
 * raises InvalidDataException. A completed list is also written as a GeoJSON file in the downloads
 * folder, named by a hash of the endpoint and the box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class EuropeanLauReader
{
    /// <summary>
    /// An environment variable can replace the endpoint, and it is read again on every access.
    /// </summary>
    private static string ItemsUrl => Environment.GetEnvironmentVariable("BRASARIX_LAU_ITEMS_URL") ??
        "https://gisco-services.ec.europa.eu/features/collections/gisco.lau_rg_01m_2024_4326/items.json";
    private const int PageSize = 100;
    private const int MaximumFeatures = 3000;
    /// <summary>
    /// A single shared client with a 60-second timeout that refuses buffered responses over 16 MiB.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
        MaxResponseContentBufferSize = 16 * 1024 * 1024
    };

    /// <summary>
    /// Callers without their own client use the shared one.
    /// </summary>
    internal static Task<JsonElement> ReadAsync(JsonElement arguments) => ReadAsync(arguments, Client);

    internal static async Task<JsonElement> ReadAsync(JsonElement arguments, HttpClient client)
    {
        double[] bbox = ReadBbox(arguments);
        // Round-trip, culture-invariant formatting keeps decimal points in the query and gives the
        // same text for the cache key.
        string boundingBox = string.Join(",", bbox.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        List<JsonElement> features = [];
        HashSet<string> identifiers = new(StringComparer.Ordinal);

        // Offsets run 0, 100, … 2900, so at most 30 requests are made.
        for (int offset = 0; offset < MaximumFeatures; offset += PageSize)
        {
            string url = $"{ItemsUrl}?bbox={boundingBox}&limit={PageSize}&offset={offset}";
            using HttpResponseMessage response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            await using Stream stream = await response.Content.ReadAsStreamAsync();
            using JsonDocument document = await JsonDocument.ParseAsync(stream);
            JsonElement featureElement = document.RootElement;
            if (!featureElement.TryGetProperty("features", out JsonElement collection)
                || collection.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The European municipality service returned an invalid page.");

            int pageCount = collection.GetArrayLength();
            // A page larger than the requested limit means the service ignored it.
            if (pageCount > PageSize)
                throw new InvalidDataException("The European municipality service exceeded its page limit.");
            foreach (JsonElement feature in collection.EnumerateArray())
            {
                // Every feature needs a string id that is unique across all pages, so overlapping
                // pages are caught.
                if (!feature.TryGetProperty("properties", out JsonElement properties)
                    || !properties.TryGetProperty("gisco_id", out JsonElement id)
                    || id.ValueKind != JsonValueKind.String
                    || !identifiers.Add(id.GetString()!))
                    throw new InvalidDataException("The European municipality service returned a repeated or invalid municipality.");
                // Clone keeps the feature usable after the page's document is disposed at the end
                // of this iteration.
                features.Add(feature.Clone());
            }

            JsonElement root = document.RootElement;
            // numberMatched counts only when it is a non-negative 32-bit integer; otherwise it is
            // ignored.
            int? matched = root.TryGetProperty("numberMatched", out JsonElement value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int number)
                && number >= 0
                ? number
                : null;
            bool advertisesNextPage = root.TryGetProperty("links", out JsonElement links)
                && links.ValueKind == JsonValueKind.Array
                && links.EnumerateArray().Any(link =>
                    link.TryGetProperty("rel", out JsonElement relation)
                    && relation.ValueKind == JsonValueKind.String
                    && relation.GetString() == "next");
            // A short page is the last one; when a total is exactly 100, the next request returns
            // 0 features and ends the loop here.
            if (pageCount < PageSize)
            {
                // If the service totals 250 but pages of 100, 100 and 40 give 240, the list is
                // rejected.
                if (advertisesNextPage || (matched.HasValue && matched.Value > features.Count))
                    throw new InvalidDataException("The European municipality list is incomplete.");

                JsonElement cached = JsonSerializer.SerializeToElement(new { type = "FeatureCollection", features });
                string folder = ApplicationDownloads.Folder("AdministrativeAreas");
                Directory.CreateDirectory(folder);
                // The key covers the endpoint and box but not limit or offset, so one area always
                // maps to one file.
                string key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ItemsUrl + "?bbox=" + boundingBox)));
                string path = Path.Combine(folder, key + ".geojson");
                // Writing to a unique staging file and then moving it over the target keeps a
                // half-written file out of the final path; finally removes the staging file if
                // either step fails.
                string staging = path + "." + Guid.NewGuid().ToString("N") + ".partial";
                try
                {
                    await File.WriteAllTextAsync(staging, cached.GetRawText());
                    File.Move(staging, path, true);
                }
                finally
                {
                    if (File.Exists(staging))
                        File.Delete(staging);
                }
                return cached;
            }
            // After a full page, reaching 3000 features stops the loop before another request.
            if (features.Count >= MaximumFeatures)
                break;
        }
        // This point is reached only when no short page arrived within the limit.
        throw new InvalidDataException("The European municipality list exceeds the desktop safety limit.");
    }

    /// <summary>
    /// Reads west, south, east, north; a non-number becomes NaN and fails the finiteness check.
    /// </summary>
    private static double[] ReadBbox(JsonElement arguments)
    {
        if (!arguments.TryGetProperty("bbox", out JsonElement element)
            || element.ValueKind != JsonValueKind.Array
            || element.GetArrayLength() != 4)
            throw new InvalidDataException("A four-coordinate municipality bounding box is required.");
        double[] bbox = element.EnumerateArray()
            .Select(value => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number) ? number : double.NaN)
            .ToArray();
        // Values must lie within longitude and latitude ranges and each minimum must be strictly
        // below its maximum, so [10, 40, 10, 45] is rejected.
        if (bbox.Any(value => !double.IsFinite(value))
            || bbox[0] < -180 || bbox[2] > 180 || bbox[1] < -90 || bbox[3] > 90
            || bbox[0] >= bbox[2] || bbox[1] >= bbox[3])
            throw new InvalidDataException("The municipality bounding box is invalid.");
        return bbox;
    }
}

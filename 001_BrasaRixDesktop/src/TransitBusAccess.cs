/*
 * Decides whether a feature allows buses, preferring an explicit per-id flag from the busAccess
 * argument over the feature's own tsys.bus number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrasaRix.Desktop
{
    internal static class TransitBusAccess
    {
        internal static void Validate(Dictionary<string, bool> values)
        {
            // Null passes; over 20000 entries, or any blank key or key over 300 characters,
            // rejects the whole map.
            if (values != null && (values.Count > 20000 || values.Keys.Any(k => string.IsNullOrWhiteSpace(k) || k.Length > 300))) throw new InvalidDataException("Invalid bus-access declarations.");
        }
        internal static Dictionary<string, bool> Read(JsonElement args)
        {
            // A missing busAccess, a null one, or one that deserializes to null yields an empty
            // map, never null.
            Dictionary<string, bool> result = args.TryGetProperty("busAccess", out JsonElement node) && node.ValueKind != JsonValueKind.Null
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(node) ?? new Dictionary<string, bool>()
                : new Dictionary<string, bool>();
            Validate(result); return result;
        }
        internal static bool? Source(JsonElement feature)
        {
            JsonElement p = feature.TryGetProperty("properties", out JsonElement q) ? q : feature;
            // Tsys is read from properties when present, else from the feature itself; a non-zero
            // finite bus means allowed (2 gives true, 0 gives false), and a missing or non-numeric
            // bus gives null.
            return p.TryGetProperty("tsys", out JsonElement tsys) && tsys.ValueKind == JsonValueKind.Object
                && tsys.TryGetProperty("bus", out JsonElement bus) && bus.ValueKind == JsonValueKind.Number
                && bus.TryGetDouble(out double v) && double.IsFinite(v) ? v != 0d : null;
        }
        /// <summary>
        /// Explicit entries win even when false; unlisted ids fall back to Source.
        /// </summary>
        internal static bool? Allowed(string id, JsonElement feature, Dictionary<string, bool>? values)
            => values != null && values.TryGetValue(id, out bool v) ? v : Source(feature);
    }
}

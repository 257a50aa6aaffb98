/*
 * Checks, before a model is saved, that every matrix bound to a stored native matrix run still
 * fits that run. The run and layer must exist. A declared zone count must match the run. The run's
 * axes must match either the model's full zone list or a list with the unused cordon zones
 * removed. Each run's axes are checked at most once per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class NativeMatrixModelAdmission
{
    internal static async Task ValidateAsync(string project, JsonElement model)
    {
        var checkedRuns = new HashSet<string>();
        var catalog = await MatrixStore.CatalogAsync(project);
        foreach (var item in model.GetProperty("odmxs").EnumerateObject())
        {
            if (!item.Value.TryGetProperty("nativeMatrix", out var binding)) continue;
            string runId = binding.GetProperty("runId").GetString()!;
            string layerId = binding.GetProperty("layerId").GetString()!;
            // SingleOrDefault throws if the catalog holds more than one run with this id.
            var run = catalog.Runs.SingleOrDefault(item => item.RunId == runId);
            if (run is null || !run.Layers.Any(layer => layer.Id == layerId) ||
                binding.TryGetProperty("zoneCount", out var zones) && zones.GetInt32() != run.ZoneCount)
                throw new InvalidDataException("The model references an unknown or incompatible native matrix layer.");
            if (!checkedRuns.Add(run.RunId)) continue;
            // Axes are tested against the full zone list first. The cordon-free subset is only
            // tried when that fails.
            if (await MatrixStore.ValidateAxesAsync(project, run.RunId, model.GetProperty("zones"))) continue;
            var operative = InoperativeCordonSubset(model, run.ZoneCount);
            if (operative is null || !await MatrixStore.ValidateAxesAsync(project, run.RunId, operative.Value))
                throw new InvalidDataException("Matrix axes do not match the model being saved.");
        }
    }

    /// <summary>
    /// Returns null when there are no extra zones to remove, when links are missing, or when any
    /// link lacks tail or head. That last case leaves the set of used nodes incomplete.
    /// </summary>
    internal static JsonElement? InoperativeCordonSubset(JsonElement model, int nativeZoneCount)
    {
        var zones = model.GetProperty("zones");
        if (zones.ValueKind != JsonValueKind.Array || zones.GetArrayLength() <= nativeZoneCount ||
            !model.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array) return null;
        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in links.EnumerateArray())
        {
            if (!link.TryGetProperty("properties", out var attributes)) return null;
            if (!attributes.TryGetProperty("tail", out var tail) || !attributes.TryGetProperty("head", out var head)) return null;
            selected.Add(Id(tail));
            selected.Add(Id(head));
        }
        var operative = new List<JsonElement>();
        foreach (var zone in zones.EnumerateArray())
        {
            // Zones may carry their attributes inside properties or directly on the zone object.
            var attributes = zone.TryGetProperty("properties", out var properties) ? properties : zone;
            var id = attributes.TryGetProperty("node", out var node) ? node : attributes.GetProperty("id");
            bool cordon = attributes.TryGetProperty("osm_cordon_zone", out var osm) &&
                osm.ValueKind == JsonValueKind.True;
            // A transit cordon counts only if it is external, uses the transit_display_cordon_v1
            // method, and is not also marked as a demand zone.
            bool transitCordon = attributes.TryGetProperty("transit_cordon_zone", out var transit) &&
                transit.ValueKind == JsonValueKind.True &&
                attributes.TryGetProperty("method", out var method) &&
                method.ValueKind == JsonValueKind.String &&
                method.GetString() == "transit_display_cordon_v1" &&
                attributes.TryGetProperty("external", out var external) &&
                external.ValueKind == JsonValueKind.True &&
                (!attributes.TryGetProperty("osm_demand_zone", out var demand) ||
                    demand.ValueKind != JsonValueKind.True);
            // A cordon zone is dropped only when neither its node nor its id is a link endpoint.
            // Any zone touched by a link stays.
            if (!((cordon || transitCordon) && !selected.Contains(Id(id)) &&
                !selected.Contains(Id(attributes.GetProperty("id"))))) operative.Add(zone);
        }
        // The subset counts only if it matches the native run exactly. For example, 12 zones with
        // two unlinked cordons give 10, which fits a 10-zone run.
        return operative.Count == nativeZoneCount
            ? JsonSerializer.SerializeToElement(operative)
            : null;
    }

    /// <summary>
    /// Non-string ids are compared by their raw JSON text, so the number 5 and the string "5" give
    /// the same key.
    /// </summary>
    private static string Id(JsonElement id) => id.ValueKind == JsonValueKind.String
        ? id.GetString()!
        : id.GetRawText();
}

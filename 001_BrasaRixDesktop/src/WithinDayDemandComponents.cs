/*
 * Loads and checks the demand snapshot saved with a static assignment run, and manages which of
 * its demand components a within-day simulation uses. ReadSnapshot rejects files that are
 * oversized, fail the checksum, belong to a different project, revision or run, or use other
 * units. It then validates every component. BindSelection stores a checked, sorted subset of
 * component ids in the definition, and CopySource carries the source's component list into a plan.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

static class WithinDayDemandComponents {
    /// <summary>
    /// Returns null when the run records no method object or no demandModel, meaning there is no
    /// snapshot to load.
    /// </summary>
    internal static JsonObject? ReadSnapshot(BrasaRixProjectIdentity project, JsonElement run) {
        if (!run.TryGetProperty("method", out JsonElement method) || method.ValueKind != JsonValueKind.Object || !method.TryGetProperty("demandModel", out JsonElement demandModel))
            return null;
        string path = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, demandModel.GetProperty("path").GetString());
        // The size limit is checked before reading, so a file over 128,000,000 bytes is never
        // loaded into memory.
        if (new FileInfo(path).Length > 128_000_000)
            throw new InvalidDataException("The saved demand snapshot is too large.");
        byte[] bytes = File.ReadAllBytes(path);
        // Ordinal string comparison with the recorded sha256 value, done on the raw bytes before
        // parsing.
        if (WithinDayStaticSource.Hash(bytes) != demandModel.GetProperty("sha256").GetString())
            throw new InvalidDataException("The saved demand snapshot checksum is invalid.");
        JsonObject snapshot = JsonNode.Parse(bytes)!.AsObject();
        // Every identity field must be present and equal to the run's values. A missing field
        // yields null and fails the same way as a wrong one.
        if (snapshot["schema"]?.ToString() != "brasarix.assignment-model-demand/1"
            || snapshot["projectId"]?.ToString() != project.ProjectId
            || snapshot["revision"]?.GetValue<long>() != run.GetProperty("sourceRevision").GetInt64()
            || snapshot["assignmentRunId"]?.ToString() != run.GetProperty("runId").GetString()
            || snapshot["units"]?.ToString() != "vehicles/hour")
            throw new InvalidDataException("The saved demand snapshot belongs to another static source.");
        // The snapshot must contain a demandComponents array, or the non-null assertion and
        // AsArray throw.
        ValidateComponents(snapshot["demandComponents"]!.AsArray());
        return snapshot;
    }

    internal static void ValidateComponents(JsonArray components) {
        // Ordinal matching means ids differing only in case count as distinct.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (JsonNode? component in components) {
            string id = component!["id"]!.ToString();
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id) || component["profile"] is not JsonObject profile)
                throw new InvalidDataException("Invalid saved demand component.");
            // The result is discarded. The call runs each profile over a full day (0 to 86400
            // seconds), and any exception it raises rejects the snapshot.
            ModelDemand.Integral(profile, 0, 86400);
        }
    }

    internal static void BindSelection(JsonObject definition, JsonElement args, WithinDayStaticSource.Source source) {
        JsonArray? components = source.Input["demandComponents"] as JsonArray;
        // An absent componentIds leaves the saved selection unchanged, while an explicit null
        // removes it.
        if (!args.TryGetProperty("componentIds", out JsonElement selection)) return;
        if (selection.ValueKind == JsonValueKind.Null) {
            definition.Remove("componentIds");
            return;
        }
        if (selection.ValueKind != JsonValueKind.Array || components == null)
            throw WithinDayStaticSource.Error("The saved demand components are incompatible with this simulation.");
        // Non-string entries become empty strings, which then fail the availability check below.
        string[] requested = selection.EnumerateArray().Select(n => n.ValueKind == JsonValueKind.String ? n.GetString()! : "").ToArray();
        HashSet<string> available = components.Select(c => c!["id"]!.ToString()).ToHashSet(StringComparer.Ordinal);
        if (requested.Length == 0)
            throw WithinDayStaticSource.Error("Select at least one demand component.");
        // Duplicates or unknown ids are rejected. For example, with components a and b, the input
        // [b, a] is accepted but [a, a] or [c] throws.
        if (requested.Distinct(StringComparer.Ordinal).Count() != requested.Length || requested.Any(id => !available.Contains(id)))
            throw WithinDayStaticSource.Error("The saved demand components are incompatible with this simulation.");
        // Stored in ordinal order, so [b, a] and [a, b] are saved identically.
        definition["componentIds"] = JsonSerializer.SerializeToNode(requested.Order(StringComparer.Ordinal));
    }

    internal static void CopySource(JsonObject plan, WithinDayStaticSource.Source source) {
        if (source.Input["demandComponents"] is JsonArray components)
            plan["demandComponents"] = components.DeepClone();
    }
}

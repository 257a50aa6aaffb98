/*
 * Reads, validates and writes the within-day simulation settings held in a JSON definition object.
 * Bind applies only the arguments that are present, validates each one and keeps existing values
 * otherwise. It also re-normalizes the assignment time profile whenever the chosen method is not
 * DNL.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

static class WithinDayConfiguration_GPT {
    internal const string AkwUnavailable = "DUE requires AKW, which is not available in this installation.";

    /// <summary>
    /// A definition without calculationMethod is treated as TRE.
    /// </summary>
    internal static string Method(JsonObject definition) => definition["calculationMethod"]?.ToString() ?? "tre";

    internal static JsonArray Methods() => new(
        new JsonObject { ["id"] = "dnl", ["label"] = "DNL · Static assignment + GLTM", ["available"] = true },
        new JsonObject { ["id"] = "due", ["label"] = "DUE · Dynamic assignment + AKW", ["available"] = true, ["assignmentTimeProfile"] = true },
        new JsonObject { ["id"] = "tre", ["label"] = "TRE · Dynamic assignment + GLTM", ["available"] = true, ["assignmentTimeProfile"] = true });

    /// <summary>
    /// A missing value counts as 0. NaN, infinities and values outside 0 to 100 inclusive throw, so
    /// 100 passes and 100.5 fails.
    /// </summary>
    internal static double FreeFlowThreshold(JsonObject definition) {
        double threshold = definition["freeFlowThresholdPercent"]?.GetValue<double>() ?? 0;
        if (!double.IsFinite(threshold) || threshold < 0 || threshold > 100)
            throw WithinDayStaticSource.Error("Enter a free-flow threshold between 0 and 100 percent.");
        return threshold;
    }

    internal static void Bind(JsonObject definition, JsonElement arguments) {
        if (arguments.TryGetProperty("freeFlowThresholdPercent", out JsonElement threshold))
            definition["freeFlowThresholdPercent"] = FreeFlowThreshold(new JsonObject { ["freeFlowThresholdPercent"] = threshold.GetDouble() });
        if (arguments.TryGetProperty("odIntervalMinutes", out JsonElement interval)) {
            // Only whole numbers of at least 1 are accepted. For example, 15 is stored, while 0 or
            // 7.5 throws.
            if (!interval.TryGetInt32(out int minutes) || minutes < 1)
                throw WithinDayStaticSource.Error("Use contiguous time bands from the reference start to the simulation end, with a positive interval count and whole-second intervals.");
            definition["odIntervalMinutes"] = minutes;
        }
        if (arguments.TryGetProperty("coupledStaticDynamic", out JsonElement coupled))
            definition["coupledStaticDynamic"] = coupled.GetBoolean();
        // The routing method is overwritten on every bind, whatever the arguments or the saved
        // definition contain.
        definition["routingMethod"] = "dsp-layer";
        if (arguments.TryGetProperty("calculationMethod", out JsonElement method)) {
            string? selected = method.GetString();
            if (selected is not ("dnl" or "due" or "tre"))
                throw WithinDayStaticSource.Error("Choose DNL, DUE or TRE.");
            definition["calculationMethod"] = selected;
            // Changing the method drops any earlier physicalLoadingOnly flag. Because the next
            // step runs afterwards, a flag sent in the same call is still applied.
            definition.Remove("physicalLoadingOnly");
        }
        if (arguments.TryGetProperty("physicalLoadingOnly", out JsonElement physicalLoading))
            definition["physicalLoadingOnly"] = physicalLoading.GetBoolean();
        // Uses the method after any change above. Requires the definition to already hold
        // endSeconds, or the non-null assertion fails.
        if (Method(definition) != "dnl") {
            if (arguments.TryGetProperty("assignmentTimeProfile", out JsonElement profile)) {
                definition["assignmentTimeProfile"] = WithinDayTimeProfile_GPT.Normalize(JsonNode.Parse(profile.GetRawText()), definition["endSeconds"]!.GetValue<double>());
            } else {
                // With no new profile supplied, a saved one is normalized again against the
                // current endSeconds.
                JsonNode? saved = definition["assignmentTimeProfile"];
                if (saved != null)
                    definition["assignmentTimeProfile"] = WithinDayTimeProfile_GPT.Normalize(saved, definition["endSeconds"]!.GetValue<double>());
            }
        }
        // Only a non-blank string replaces the source run. Other values leave any existing
        // sourceStaticRunId in place.
        if (arguments.TryGetProperty("sourceStaticRunId", out JsonElement sourceRun) && sourceRun.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(sourceRun.GetString()))
            definition["sourceStaticRunId"] = sourceRun.GetString();
    }
}

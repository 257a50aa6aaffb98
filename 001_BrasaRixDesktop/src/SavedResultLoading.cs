/*
 * Turns a saved-result command and its arguments into a localized status and detail pair. Describe
 * picks the category and label, and Report forwards them to the activity status.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Translates saved-access commands into progress states specific to the result being opened.</summary>
internal static class SavedResultLoading
{
    internal static (string Status, string Detail) Describe(string command, JsonElement arguments)
    {
        // Returns null when arguments is not an object or the property is not a string.
        string? Text(string name) => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // resultKind takes precedence over kind, and kind over the command name. "micro_map" gives
        // "Micro", and any unlisted value gives "Results".
        var status = (Text("resultKind") ?? Text("kind") ?? command) switch {
            "static" or "map" or "convergence" or "network_performance" => "Static assignment",
            "dynamic_map" or "dynamic" or "within_day_map" or "within_day_catalog" => "Dynamic",
            "subnetwork_map" or "subnetwork_catalog" or "micro" or "micro_map" => "Micro",
            "day" or "day_source_map" or "calendar_day" or "day_source_convergence" => "Day-to-day",
            "transit_map" or "transit_study" => "Public transport",
            _ => "Results"
        };
        var label = Text("resultLabel") ?? Text("name") ?? Text("id") ?? Text("runId") ?? Text("studyId");
        // A missing or whitespace-only label gives the generic text. Line breaks in the label
        // become spaces so the detail stays on one line.
        var detail = string.IsNullOrWhiteSpace(label) ? StudioLocalization.Text("Loading saved results…") : StudioLocalization.Format("Loading saved results · {0}", label.Replace('\r', ' ').Replace('\n', ' ').Trim());
        return (StudioLocalization.Text(status), detail);
    }

    internal static void Report(string activity, string command, JsonElement arguments)
    {
        var description = Describe(command, arguments);
        StudioActivityStatus.Report(activity, description.Status, description.Detail);
    }
}

/*
 * Adds two fields to each project item: a stable key, and an open target telling the interface
 * which viewer to use. It also resolves relative paths against a project folder. Attach tests
 * family, kind, mode and path in a fixed order, so when several rules match, the last one wins.
 * ContainedPath returns a full path only if it stays inside the project and passes through no
 * reparse point.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Derives identities, user-facing targets and contained paths for heterogeneous real project artifacts.</summary>
internal static class ProjectItemTargets
{
    internal static void Attach(JsonObject item)
    {
        string id;
        string Text(string key) => item[key]?.GetValue<string>() ?? "";
        // Captures id by reference; every call happens after id is assigned below.
        JsonObject Target(string kind) => new() { ["kind"] = kind, ["id"] = id };
        var family = Text("family");
        id = Text("id");
        var rel = Text("path");
        var parts = rel.Split('/');
        // Stays null when no rule matches, which clears any earlier open value on the item.
        JsonObject? open = null;

        if (family == "reports" && rel.StartsWith("reports/", StringComparison.Ordinal) && rel.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            open = Target("report-pdf");
            open["path"] = rel;
        }
        if (family == "ms_assignment_runs") open = Target("static-run");
        if (family is "ms_matrix_runs" or "ms_matrix_layers")
        {
            // layerId is cloned because a JsonNode can belong to only one parent.
            open = Target("matrix"); open["layerId"] = item["layerId"]?.DeepClone();
        }
        if (family == "ms_within_day_subnetworks") open = Target("dynamic");
        if (family == "ms_micro_subnetworks") open = Target("micro");
        if (rel.EndsWith("/module.msmodule", StringComparison.Ordinal) &&
            Text("kind") is "pedestrian_microsimulation" or "demand_calibration" or "signal_design" or "parking_design" or "transit_observatory")
        {
            open = Target("module"); open["path"] = rel[..rel.LastIndexOf('/')];
        }
        // Matches studies/<kind>/<32-hex-digit guid>/study.json; that guid replaces the item id in
        // the target.
        if (parts.Length == 4 && parts[0] == "studies" && parts[3] == "study.json" && Guid.TryParseExact(parts[2], "N", out _))
        {
            if (parts[1] == "simulations" && Text("kind") == "static") { open = Target("static-study"); open["id"] = parts[2]; }
            if (parts[1] == "day-to-day") { open = Target("day"); open["id"] = parts[2]; }
        }
        if (family == "scenarios" && item["transitInput"]?.GetValue<bool>() == true && Text("mode") is "frequency" or "schedule")
        {
            open = Target("transit-input"); open["path"] = rel; open["mode"] = Text("mode");
        }
        // published defaults to true when absent, so only an explicit false suppresses the run
        // target.
        if (parts.Length == 4 && parts[0] == "results" && parts[1] == "transport-methods" && parts[3] == "manifest.json" && Text("mode") is "frequency" or "schedule" &&
            (item["published"]?.GetValue<bool>() ?? true) && Guid.TryParseExact(parts[2], "N", out _))
        {
            open = Target("transit-run"); open["id"] = parts[2]; open["mode"] = Text("mode");
        }

        // NUL separators keep fields apart, so family "ab" with id "c" hashes differently from "a"
        // with "bc"; the result is 64 lowercase hex characters.
        item["key"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{family}\0{id}\0{Text("layerId")}\0{rel}"))).ToLowerInvariant();
        item["open"] = open;
    }
    internal static string ContainedPath(string project, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathFullyQualified(relative)) throw new InvalidDataException();
        var root = Path.GetFullPath(project);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Appending a separator rejects siblings that share the prefix: root C:\p refuses C:\p2\x,
        // and the root itself (relative ".") is refused too.
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        var current = root;
        // Each existing segment is checked, so a link or junction inside the project cannot
        // redirect outside it.
        foreach (var segment in Path.GetRelativePath(root, full).Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, segment);
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
        }
        return full;
    }
}

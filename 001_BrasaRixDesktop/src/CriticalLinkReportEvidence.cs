/*
 * Gathers saved critical-link analysis reports for a project into a JSON evidence object and
 * renders them as an HTML table. ReadAsync first asks the assignment and static study catalogs for
 * the non-stale run ids and the known study ids, then hands both sets to Read on the thread pool.
 * Read keeps a report only if its project, run and revision still match and every member link
 * still appears in a current road-element selection. Each kept report is rebuilt as a flattened
 * entry. AppendHtml later renders the entries it finds under the evidence object's elementAnalyses
 * key.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class CriticalLinkReportEvidence
{
    internal static async Task<JsonObject> ReadAsync(BrasaRixProjectIdentity project)
    {
        var reportsPath = Path.Combine(project.ProjectDirectory, "reports", "critical-links");
        var selectionsPath = Path.Combine(project.ProjectDirectory, "studies", "road-element-selections");
        // When either folder is missing, the result holds only an empty analyses array, without
        // the diagnostics and policy keys that Read adds.
        if (!Directory.Exists(reportsPath) || !Directory.Exists(selectionsPath))
            return new JsonObject { ["analyses"] = new JsonArray() };
        var args = JsonSerializer.SerializeToElement(
            new { projectDirectory = project.ProjectDirectory, projectId = project.ProjectId, revision = project.Revision });
        var assignments = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", args);
        // Runs flagged stale are dropped here, so Read later ignores the selections and reports
        // tied to them.
        var validRuns = assignments.GetProperty("runs").EnumerateArray()
            .Where(run => !run.GetProperty("stale").GetBoolean())
            .Select(run => run.GetProperty("runId").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        var studies = await StaticSimulationDefinitions.DispatchAsync(
            project.ProjectDirectory, "static_study_catalog", args);
        var studyIds = studies.GetProperty("studies").EnumerateArray()
            .Select(study => study.GetProperty("id").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        // The file scanning, parsing and hashing in Read are synchronous, so they run on the
        // thread pool.
        return await Task.Run(() => Read(project, validRuns, studyIds));
    }

    private static JsonObject Read(
        BrasaRixProjectIdentity project,
        HashSet<string> validRuns,
        HashSet<string> studyIds)
    {
        // Maps each run and link ordinal to the selection item that registers it. A later
        // selection naming the same pair replaces the earlier item.
        var members = new Dictionary<(string Run, int Ordinal), JsonObject>();
        foreach (var selection in RoadElementResults.ReportSelections(project))
        {
            var context = selection["context"]!;
            var run = context["runId"]?.ToString(); if (run is null || !validRuns.Contains(run)) continue;
            // A selection without a studyId is kept. One naming a study absent from the catalog is
            // skipped.
            var study = context["studyId"]; if (study is not null && !studyIds.Contains(study.ToString())) continue;
            foreach (var item in selection["items"]!.AsArray().OfType<JsonObject>())
            {
                if (item["kind"]?.ToString() != "link") continue;
                // Only link items whose key parses as an integer become members. Other kinds and
                // non-numeric keys are ignored.
                if (int.TryParse(item["key"]?.ToString(), out var ordinal))
                    members[(run, ordinal)] = item;
            }
        }
        var analyses = new JsonArray();
        var diagnostics = new JsonArray();
        var included = new HashSet<string>(StringComparer.Ordinal);
        var revisions = AssignmentRevisions.Read(project);
        var directory = ActivityDemandService.Contained(project.ProjectDirectory,
            Path.Combine(project.ProjectDirectory, "reports", "critical-links"));
        if (Directory.Exists(directory))
        {
            // Newest files come first, so when two reports share the same semantics the dedupe
            // below keeps the most recently written one.
            foreach (var path in Directory.EnumerateFiles(directory, "*.json")
             .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                JsonObject report;
                // Unreadable, malformed or checksum-failing reports are recorded with their
                // project-relative path and message, and the scan continues with the next file.
                try { report = CriticalLinks.ReadCached(path); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
                {
                    diagnostics.Add(new JsonObject { ["path"] = Path.GetRelativePath(project.ProjectDirectory, path), ["error"] = exception.Message });
                    continue;
                }
                var run = report["sourceStaticRunId"]?.ToString();
                // A report survives only if it belongs to this project, its source run is still
                // valid, and the assignment revisions accept its revision.
                if (report["projectId"]?.ToString() != project.ProjectId || run is null
                 || !validRuns.Contains(run)
                 || !revisions.Includes(report["revision"]!.GetValue<long>())) continue;
                var ordinals = report["members"]!.AsArray().Select(value => value!.GetValue<int>()).ToArray();
                // Every member must still be registered for that run. If even one link has left
                // the study selections, the whole report is dropped, as is a report with no
                // members.
                if (ordinals.Length == 0 || ordinals.Any(ordinal => !members.ContainsKey((run, ordinal))))
                    continue;
                // The key is the serialized run, the ordered ordinals, the mode (defaulting to
                // reference_trace), and the evaluated and capacity values. For example, two
                // reports on run r1 with members [3, 7] and equal settings collapse to the newer
                // one, while [7, 3] counts as distinct.
                var reportSemantics = JsonSerializer.Serialize(new
                {
                    run,
                    ordinals,
                    mode = report["analysisMode"]?.ToString() ?? "reference_trace",
                    evaluated = report["evaluated"]?.ToString(),
                    capacity = report["capacityFactor"]?.ToString()
                });
                if (!included.Add(reportSemantics)) continue;
                var entry = new JsonObject();
                // Only scalar top-level fields are copied. Arrays and objects such as members,
                // odPairs and diversion are rebuilt below.
                foreach (var pair in report.Where(pair => pair.Value is JsonValue))
                    entry[pair.Key] = pair.Value!.DeepClone();
                // Members are replaced by clones of the current selection items, in the report's
                // ordinal order.
                entry["members"] = new JsonArray(ordinals.Select(ordinal => members[(run, ordinal)].DeepClone()).ToArray());
                entry["reportPath"] = Path.GetRelativePath(project.ProjectDirectory, path);
                using var file = File.OpenRead(path);
                // The hash covers the file's raw bytes as stored on disk, written as lowercase
                // hex.
                entry["reportSha256"] = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
                entry["odPairCount"] = report["odPairs"]!.AsArray().Count;
                // The full pair count is kept, while only the first 50 pairs in stored order are
                // embedded.
                entry["topOdPairs"] = new JsonArray(report["odPairs"]!.AsArray().Take(50).Select(value => value!.DeepClone()).ToArray());
                if (report["diversion"] is JsonObject diversion)
                {
                    var summary = new JsonObject();
                    // As with the entry itself, only scalar diversion fields are kept.
                    foreach (var pair in diversion.Where(pair => pair.Value is JsonValue))
                        summary[pair.Key] = pair.Value!.DeepClone();
                    entry["diversion"] = summary;
                }
                analyses.Add(entry);
            }
        }
        return new JsonObject
        {
            ["analyses"] = analyses,
            ["diagnostics"] = diagnostics,
            ["selectionPolicy"] = "Saved analyses of links still registered in current static study element lists.",
            ["odPolicy"] = "Top 50 OD contributions are embedded. The hashed source reports retain every pair."
        };
    }

    internal static void AppendHtml(StringBuilder html, JsonObject evidence, string language)
    {
        // Each label is localized for the requested language before it is HTML-encoded.
        string T(string text) => System.Net.WebUtility.HtmlEncode(StudioLocalization.ForLanguage(text, language));
        // Nothing is appended when the evidence lacks analyses or the list is empty, so no empty
        // table is emitted.
        if (evidence["elementAnalyses"]?["analyses"] is not JsonArray analyses || analyses.Count == 0) return;
        html.Append("<section><h2>").Append(T("Critical link analysis")).Append("</h2><table><thead><tr>");
        foreach (var header in new[]{"Link","Method","Affected demand","Unserved demand","Additional mean travel time"})
            html.Append("<th>").Append(T(header)).Append("</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var analysis in analyses.OfType<JsonObject>())
        {
            // A member shows its name when that is non-empty, and its id otherwise.
            var links = string.Join(", ", analysis["members"]!.AsArray().Select(item => item?["name"]?.ToString() is { Length: > 0 } name ? name : item?["id"]!.ToString()));
            // Any mode other than fixed_cost_diversion is labelled as a plain critical link
            // analysis.
            html.Append("<tr><td>").Append(System.Net.WebUtility.HtmlEncode(links)).Append("</td><td>")
                .Append(T(analysis["analysisMode"]?.ToString() == "fixed_cost_diversion" ? "Fixed-cost diversion" : "Critical link analysis")).Append("</td><td>")
                .Append(Number(analysis["affectedVehiclesPerHour"])).Append(" veh/h</td><td>")
                .Append(Number(analysis["diversion"]?["unservedVehiclesPerHour"])).Append(" veh/h</td><td>")
                .Append(Number(analysis["diversion"]?["additionalMeanSeconds"])).Append(" s</td></tr>");
        }
        html.Append("</tbody></table></section>");
    }

    /// <summary>
    /// Missing values render as an em dash. Present values use their JSON text, HTML-encoded.
    /// </summary>
    internal static string Number(JsonNode? value) => System.Net.WebUtility.HtmlEncode(value?.ToString() ?? "—");
}

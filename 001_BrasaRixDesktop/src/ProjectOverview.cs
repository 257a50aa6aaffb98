/*
 * Serves project-overview requests that arrive from a WebView2 page and answers by dispatching a
 * message event back into the page. TryHandleAsync recognises the request type, runs the matching
 * read off the UI thread, and wraps either the JSON result or an error message. The helpers share
 * a Database struct passed by ref, which carries the open connection and transaction, a partial
 * flag with a capped list of unavailable items, and a per-path cache of input-file metadata.
 * ReadConstructionReport adjusts stored construction reports by dropping certain excluded
 * turn-restriction diagnostics and lowering the excluded counts to match.
 */
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

internal static partial class ProjectOverview
{
    private const int MaximumEntries = 2000;

    /// <summary>
    /// Wraps the value in double quotes and doubles each embedded quote; for example, a"b becomes
    /// "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static JsonNode? ReadConstructionReport(string json)
    {
        var report = JsonNode.Parse(json);
        if (report?["excludedRestrictions"] is not JsonArray diagnostics) return report;
        var reclassified = 0;
        // Iterates backwards so that RemoveAt does not shift items that have not been visited yet.
        for (var index = diagnostics.Count - 1; index >= 0; index--)
        {
            var item = diagnostics[index];
            // A diagnostic is dropped only when its reason is incomplete_network_mapping, it lists
            // at least one missing outgoing way, and its restriction tag does not start with
            // only_.
            if (item?["reason"]?.ToString() != "incomplete_network_mapping") continue;
            if (item["missingOutgoingWays"] is not JsonArray missing || missing.Count == 0) continue;
            if (item["relation"]?["tags"]?["restriction"]?.ToString().StartsWith("only_", StringComparison.Ordinal) == true) continue;
            diagnostics.RemoveAt(index); reclassified++;
        }
        // Each removed diagnostic lowers turns.excluded and roads.turnQualification.excluded by
        // one, floored at zero; for example, excluded 5 with 2 removed becomes 3.
        if (reclassified > 0) foreach (var summary in new[] { report["turns"], report["roads"]?["turnQualification"] })
                if (summary is JsonObject fields && fields["excluded"] is JsonValue count && count.TryGetValue<int>(out var value))
                    fields["excluded"] = Math.Max(0, value - reclassified);
        return report;
    }

    internal static async Task<bool> TryHandleAsync(WebView2 browser, string requestJson)
    {
        string? responseType = null, responseJson = null;
        try
        {
            using var request = JsonDocument.Parse(requestJson);
            var root = request.RootElement;
            if (root.GetProperty("type").GetString() != "BrasaRixProjectOverviewRequest") return false;
            responseType = "BrasaRixProjectOverviewResponse";
            var api = root.GetProperty("api").GetString();
            Func<JsonObject>? work = api switch
            {
                "overview" => () => Read(
                    root.GetProperty("projectDir").GetString()!,
                    root.GetProperty("projectId").GetString() ?? ""),
                _ => null
            };
            // Unknown api values leave responseJson null, so the method returns false without
            // replying.
            if (work is not null) responseJson = (await Task.Run(work)).ToJsonString();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Only the listed exception types become an error reply; any other exception
            // propagates to the caller.
            responseJson = new JsonObject { ["ok"] = false, ["error"] = exception.Message }.ToJsonString();
        }
        if (responseJson is null) return false;
        var response = JsonSerializer.Serialize(new { type = responseType, response = responseJson });
        // The response JSON is embedded as a string property, so the page receives it as text in
        // data.response and must parse it again.
        await browser.ExecuteScriptAsync($"window.dispatchEvent(new MessageEvent('message',{{data:{response}}}));");
        return true;
    }

    private static SqliteCommand Command(string sql, ref Database db)
    {
        var command = db.db.CreateCommand();
        command.Transaction = db.transaction;
        command.CommandText = sql;
        command.CommandTimeout = 15;
        return command;
    }

    private static void Partial(string item, ref Database db)
    {
        // Every call sets the flag, but only the first 50 items are kept in the list.
        db.partial = true;
        if (db.unavailable.Count < 50) db.unavailable.Add(item);
    }

    internal static string? InputModelMode(JsonElement value)
    {
        // Accepts two shapes: a model object with a string mode, or a top-level string mode
        // alongside stops and demand keys.
        if (value.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.Object && model.TryGetProperty("mode", out var mode) && mode.ValueKind == JsonValueKind.String) return mode.GetString();
        if (value.TryGetProperty("stops", out _) && value.TryGetProperty("demand", out _) && value.TryGetProperty("mode", out var backendMode) && backendMode.ValueKind == JsonValueKind.String) return backendMode.GetString();
        return null;
    }

    internal static string? InputStudyName(JsonElement value)
    {
        if (value.TryGetProperty("provenance", out var provenance) && provenance.ValueKind == JsonValueKind.Object &&
            provenance.TryGetProperty("studyName", out var study) && study.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(study.GetString())) return study.GetString();
        return null;
    }

    private static (string? Mode, string? StudyName) InputMetadata(string relative, ref Database db)
    {
        // Results, including the null pair left after a failure, are cached per relative path, so
        // each file is read at most once for the lifetime of the cache.
        if (db.inputMetadata.TryGetValue(relative, out var cached)) return cached;
        string? mode = null, studyName = null;
        try
        {
            var path = ProjectItemTargets.ContainedPath(db.directory, relative);
            // Files that are missing, unreadable or not a JSON object leave both values null.
            if (File.Exists(path))
            {
                var data = TransitSimulationService_GPT.ReadElement_GPT(path);
                if (data.ValueKind == JsonValueKind.Object) { mode = InputModelMode(data); studyName = InputStudyName(data); }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
        return db.inputMetadata[relative] = (mode, studyName);
    }

    /// <summary>
    /// Both getters return null for a missing key or a value that is not a string.
    /// </summary>
    private static string? GetString(string key, ref Meta metadata) =>
        metadata.data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string? Provenance(string key, ref Meta metadata) =>
        metadata.provenance is { } provenance && provenance.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Passed by ref so that helpers set partial on the caller's copy; the list, dictionary and
    /// connection fields are references and are shared in any case.
    /// </summary>
    private struct Database
    {
        public SqliteConnection db;
        public SqliteTransaction transaction;
        public bool @partial;
        public JsonArray unavailable;
        public Dictionary<string, (string? Mode, string? StudyName)> inputMetadata;
        public string directory;
    }

    private struct Meta
    {
        public JsonElement data;
        public JsonElement? provenance;
    }
}

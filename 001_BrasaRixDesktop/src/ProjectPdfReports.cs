using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>
/// Prepared report documents (reports/documents/*/evidence.json) that rest on a result which was
/// rerun, changed or deleted: each matching document gets an invalidated.json beside its evidence,
/// so it is no longer presented as current.
/// </summary>
internal static class ProjectPdfReports
{
    internal static int Invalidate(string projectPath, string projectId, string mode, string? resultId = null, string? inputPath = null, string reason = "changed")
    {
        var documents = Path.Combine(projectPath, "reports", "documents");
        if (!Directory.Exists(documents)) return 0;
        var invalidated = 0;
        foreach (var evidencePath in Directory.EnumerateFiles(documents, "evidence.json", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(evidencePath);
            if (JsonNode.Parse(text)?["project"]?["id"]?.ToString() != projectId) continue;
            // A document rests on the result when its evidence names it; with neither a result nor
            // an input named, every document that names the mode does.
            var key = resultId ?? inputPath?.Replace('\\', '/');
            if (key is null ? !text.Contains('"' + mode + '"', StringComparison.Ordinal) : !text.Contains(key, StringComparison.Ordinal)) continue;
            var marker = Path.Combine(Path.GetDirectoryName(evidencePath)!, "invalidated.json");
            File.WriteAllText(marker, new JsonObject
            {
                ["mode"] = mode, ["resultId"] = resultId, ["inputPath"] = inputPath, ["reason"] = reason,
                ["invalidatedUtc"] = DateTimeOffset.UtcNow.ToString("O")
            }.ToJsonString());
            invalidated++;
        }
        return invalidated;
    }
}

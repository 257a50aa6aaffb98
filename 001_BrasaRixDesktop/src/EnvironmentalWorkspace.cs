/*
 * Serves two environmental workspace commands: a catalog and an input-file chooser. The catalog
 * merges the externalities and terrain catalogs with emission ledger summaries found on disk, and
 * it is rejected if the project changes during the scan. The chooser reads a chosen JSON input and
 * returns only a reduced copy of it. Paths from the page pass through Contained, which resolves
 * relative paths against the project root and rewraps containment failures with a user message.
 * BoundArguments applies the same containment to path arguments and forces projectPath before the
 * arguments go further.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class EnvironmentalWorkspace
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase ledger fields such as
    /// geometryRunId bind to LedgerSummary.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only a ledger's header fields are bound. JsonElement properties stay Undefined when they are
    /// absent from the file, which Value maps to null.
    /// </summary>
    private sealed class LedgerSummary
    {
        public string? Kind { get; set; }
        public string? ProjectId { get; set; }
        public string? GeometryRunId { get; set; }
        public long SourceRevision { get; set; }
        public string? PeriodStart { get; set; }
        public double PeriodSeconds { get; set; }
        public JsonElement TotalMassGrams { get; set; }
        public JsonElement FactorSource { get; set; }
        public JsonElement TrafficSource { get; set; }
        public JsonElement FleetProfile { get; set; }
        public string? FactorMethod { get; set; }
    }
    internal static bool Handles(string command) => command is "externalities_workspace_catalog" or "externalities_choose_input";
    /// <summary>
    /// Relative paths are first combined with the root, while fully qualified paths are checked as
    /// they are.
    /// </summary>
    private static string Contained(string root, string path)
    {
        try { return ActivityDemandService.Contained(root, Path.IsPathFullyQualified(path) ? path : Path.Combine(root, path)); }
        catch (InvalidDataException error) { throw new InvalidDataException("Choose a JSON file inside this project.", error); }
    }
    internal static bool RuntimeAvailable()
    {
        string runtime = Path.Combine(AppContext.BaseDirectory, "TerrainRuntime");
        string? path = Environment.GetEnvironmentVariable("BRASARIX_TERRAIN_PYTHON");
        if (string.IsNullOrWhiteSpace(path)) path = Path.Combine(runtime, "python", "python.exe");
        // The environment variable comes first, then the bundled python.exe. If that file is
        // missing, pythonPath from runtime.json is used. A malformed file or a non-string value
        // yields false.
        if (!File.Exists(path) && File.Exists(Path.Combine(runtime, "runtime.json")))
            try { path = JsonNode.Parse(File.ReadAllText(Path.Combine(runtime, "runtime.json")))?["pythonPath"]?.GetValue<string>(); }
            catch (Exception error) when (error is IOException or JsonException or InvalidOperationException) { return false; }
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }
    internal static async Task<JsonElement> CatalogAsync(string projectPath)
    {
        // This snapshot is compared with a second read after the scan.
        var project = await BrasaRixProjectStore.InspectAsync(projectPath);
        JsonElement arguments = TerrainService.Json(new { projectPath });
        JsonElement catalog = await ExternalitiesService.DispatchAsync("externalities_catalog", arguments);
        JsonElement terrain = await TerrainService.DispatchAsync("terrain_catalog", arguments);
        var ledgers = new List<object>();
        foreach (var run in catalog.GetProperty("runs").EnumerateArray())
        {
            // Only ids in 32-hex-digit "N" GUID form are used, so the id cannot carry path
            // separators into the folder path.
            if (!run.TryGetProperty("runId", out var id) || !Guid.TryParseExact(id.GetString(), "N", out _)) continue;
            string folder = Contained(project.ProjectDirectory, Path.Combine("externalities", id.GetString()!));
            if (!Directory.Exists(folder)) continue;
            // Ledgers are listed newest first by write time, so the cap keeps the most recent
            // files of the runs scanned first.
            foreach (string file in Directory.EnumerateFiles(folder, "emissions-*.json").OrderByDescending(File.GetLastWriteTimeUtc))
            {
                // The cap spans all runs: after 200 entries each remaining run breaks on its first
                // file. ledgerTruncated is then true, even when exactly 200 ledgers exist.
                if (ledgers.Count >= 200) break;
                // Unreadable, malformed, oversized or out-of-project files are skipped instead of
                // failing the whole catalog.
                try
                {
                    string contained = Contained(project.ProjectDirectory, file);
                    if (new FileInfo(contained).Length > 128L * 1024L * 1024L) continue;
                    await using var input = File.OpenRead(contained);
                    LedgerSummary? summary = await JsonSerializer.DeserializeAsync<LedgerSummary>(input, Json);
                    // A ledger counts only if it is a road emission ledger of this project and
                    // names the run whose folder holds it.
                    if (summary is null || summary.Kind != "road_emission_ledger" || summary.ProjectId != project.ProjectId
                        || summary.GeometryRunId != id.GetString()) continue;
                    // stale flags ledgers built from another project revision, e.g. sourceRevision
                    // 3 while the project is at revision 5.
                    ledgers.Add(new
                    {
                        path = Path.GetRelativePath(project.ProjectDirectory, contained),
                        name = Path.GetFileNameWithoutExtension(contained),
                        geometryRunId = summary.GeometryRunId,
                        sourceRevision = summary.SourceRevision,
                        stale = summary.SourceRevision != project.Revision,
                        periodStart = summary.PeriodStart,
                        periodSeconds = summary.PeriodSeconds,
                        totalMassGrams = Value(summary.TotalMassGrams),
                        factorSource = Value(summary.FactorSource),
                        trafficSource = Value(summary.TrafficSource),
                        fleetProfile = Value(summary.FleetProfile),
                        factorMethod = summary.FactorMethod
                    });
                }
                catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or InvalidDataException) { }
            }
        }
        var current = await BrasaRixProjectStore.InspectAsync(projectPath);
        // A change in id or revision during the scan rejects the result rather than mixing ledgers
        // from two project states.
        if (current.ProjectId != project.ProjectId || current.Revision != project.Revision)
            throw new InvalidOperationException("The project changed; refresh before locating results.");
        return TerrainService.Json(new
        {
            project = catalog.GetProperty("project"),
            geometryRuns = catalog.GetProperty("runs"),
            dispersionRuns = catalog.GetProperty("dispersionRuns"),
            terrainRuns = terrain.GetProperty("runs"),
            ledgers,
            ledgerTruncated = ledgers.Count >= 200,
            terrainAvailable = RuntimeAvailable(),
            environmentalJobs = ExternalitiesService.WorkspaceJobs(project.ProjectDirectory)
        });
    }
    /// <summary>
    /// An absent property becomes null in the output, while any present value, JSON null included,
    /// is passed on as it is.
    /// </summary>
    private static JsonElement? Value(JsonElement element) => element.ValueKind == JsonValueKind.Undefined ? null : element;
    internal static JsonElement ReadInput(string projectPath, string path, string kind)
    {
        // ReadInput validates kind itself, independent of ChooseInput.
        if (kind is not "fleet" and not "activity" and not "scenario") throw new InvalidDataException("Unknown environmental operation.");
        string contained = Contained(projectPath, path);
        var info = new FileInfo(contained);
        // 64L << 20 is 64 MiB. The file must exist and have a .json extension in any letter case.
        if (!info.Exists || info.Length > 64L << 20 || !info.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a JSON file inside this project.");
        using var stream = File.OpenRead(contained);
        using var document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Choose a JSON file inside this project.");
        // Each kind requires one property: fleet needs a classes array, activity a records array
        // and scenario a method string.
        string expected = kind == "fleet" ? "classes" : kind == "activity" ? "records" : "method";
        if (!root.TryGetProperty(expected, out var content) || (kind == "scenario" ? content.ValueKind != JsonValueKind.String : content.ValueKind != JsonValueKind.Array))
            throw new InvalidDataException("The selected file does not contain the required environmental inputs.");
        // The result is a new object built only from listed properties, so records is checked but
        // not copied.
        var safe = new JsonObject();
        foreach (string property in new[] { "method", "pollutant", "source", "factorSource", "trafficSource", "emissionScope", "planningClimate", "windDirectionReference" })
            if (root.TryGetProperty(property, out var value)) safe[property] = JsonNode.Parse(value.GetRawText());
        if (root.TryGetProperty("classes", out var classes))
            safe["classes"] = new JsonArray(classes.EnumerateArray().Take(100).Select(c =>
            {
                var item = new JsonObject();
                foreach (string p in new[] { "id", "name", "share" }) if (c.TryGetProperty(p, out var v)) item[p] = JsonNode.Parse(v.GetRawText());
                return (JsonNode)item;
            }).ToArray());
        // typicalDays is returned under the name conditions, capped at 48 entries with id, label
        // and source.
        if (root.TryGetProperty("typicalDays", out var days) && days.ValueKind == JsonValueKind.Array)
            safe["conditions"] = new JsonArray(days.EnumerateArray().Take(48).Select(d =>
            {
                var item = new JsonObject();
                foreach (string p in new[] { "id", "label", "source" }) if (d.TryGetProperty(p, out var v)) item[p] = JsonNode.Parse(v.GetRawText());
                return (JsonNode)item;
            }).ToArray());
        return TerrainService.Json(new { path = Path.GetRelativePath(projectPath, contained), fileName = info.Name, kind, data = safe });
    }
    internal static JsonElement ChooseInput(System.Windows.Window owner, string projectPath, JsonElement arguments)
    {
        string kind = TerrainService.Required(arguments, "kind");
        if (kind is not "fleet" and not "activity" and not "scenario") throw new InvalidDataException("Unknown environmental operation.");
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = StudioLocalization.Text("Select environmental inputs"),
            Filter = "JSON (*.json)|*.json",
            InitialDirectory = projectPath,
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns bool?, so both false and null count as cancellation and return
        // {cancelled: true}.
        return dialog.ShowDialog(owner) != true ? TerrainService.Json(new { cancelled = true }) : ReadInput(projectPath, dialog.FileName, kind);
    }
    internal static JsonElement BoundArguments(string projectPath, JsonElement arguments)
    {
        var mutable = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        // The bound project path overwrites any projectPath sent by the page.
        mutable["projectPath"] = projectPath;
        foreach (string field in new[] { "activityPath", "fleetProfilePath", "scenarioPath", "emissionPath" })
            if (mutable[field] is not null) mutable[field] = Contained(projectPath, mutable[field]!.GetValue<string>());
        return TerrainService.Json(mutable);
    }
}

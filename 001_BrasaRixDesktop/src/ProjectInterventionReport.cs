/*
 * Builds before/after comparison evidence for an intervention on a project. BeginAsync copies the
 * current project into a folder for the intervention, hashes the copied files and writes a
 * baseline.json manifest; the caller must later hand back that manifest's SHA-256. PrepareAsync
 * checks that hash and the before copy, then takes an after copy. It reads a map from each copy (a
 * saved assignment, or else the link network) and renders both with shared views and one legend
 * scale. It then compares KPIs, link loads and saved entities. Both entry points hold one static
 * gate and recheck the project identity and revision before anything is written or saved.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.TransitOperations;
namespace BrasaRix.Desktop;
internal static class ProjectInterventionReport
{
    /// <summary>
    /// One-slot semaphore that serializes BeginAsync and PrepareAsync, so two requests never
    /// snapshot, write a manifest or save evidence at the same time.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim Gate = new(1);
    /// <summary>
    /// Indented output for baseline.json; the returned hash covers these exact bytes, so changing
    /// the formatting changes every new baseline hash.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Cap on per-entity detail records in the change report; counts per collection are kept beyond
    /// it.
    /// </summary>
    private const int DetailLimit = 200;
    /// <summary>
    /// Resolves the project at projectPath and throws unless its ID equals expectedProjectId and
    /// its revision equals expectedRevision. Callers run it first and again just before writing, so
    /// edits made during the slow snapshot and render work abort the request.
    /// </summary>
    private static async Task<BrasaRixProjectIdentity> CurrentAsync(JsonElement args)
    {
        var current = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        if (current.ProjectId != MatrixNativeCommands.Required(args, "expectedProjectId") || current.Revision != args.GetProperty("expectedRevision").GetInt64()) throw new InvalidOperationException("The project changed. Refresh before preparing the comparison.");
        return current;
    }
    private static string Folder(string project, string id)
    {
        // Only a 32-hex-digit GUID in "N" format is accepted, so the ID cannot add separators or
        // "..".
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Use the intervention ID returned by begin_intervention.");
        return ActivityDemandService.Contained(project, Path.Combine(project, "reports", "interventions", id));
    }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, the form stored in manifests and compared as plain
    /// strings.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Maps each retained file under a directory to its SHA-256, keyed by a relative path with
    /// forward slashes so keys match on every platform. Work runs on the thread pool because it
    /// reads every file.
    /// </summary>
    private static Task<JsonObject> FilesAsync(string directory) => Task.Run(() =>
    {
        var files = new JsonObject();
        // Ordinal ordering makes the key order of the resulting object, and so the written
        // manifest, the same on every run.
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            // Files rejected by ProjectPackageService.IsRetainedFile are neither hashed nor later
            // verified.
            if (!ProjectPackageService.IsRetainedFile(relative)) continue;
            using var stream = File.OpenRead(path);
            files[relative] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        return files;
    });
    /// <summary>
    /// Copies the project into a new uniquely named folder and records its path relative to the
    /// project directory, the copy's ID and revision, and the file hashes that VerifySnapshotAsync
    /// later checks.
    /// </summary>
    private static async Task<JsonObject> SnapshotAsync(BrasaRixProjectIdentity project, string folder, string prefix)
    {
        // A fresh GUID suffix means repeated calls never write into an existing copy, e.g.
        // "after-<guid>" for each PrepareAsync run.
        var destination = Path.Combine(folder, prefix + "-" + Guid.NewGuid().ToString("N"));
        var copied = await ProjectPackageService.CopyInterventionAsync(project.ProjectDirectory, project.ProjectId, project.Revision, destination);
        var snapshot = new JsonObject { ["path"] = Path.GetRelativePath(project.ProjectDirectory, destination), ["projectId"] = copied.ProjectId, ["revision"] = copied.Revision };
        snapshot["files"] = await FilesAsync(destination);
        return snapshot;
    }
    private static async Task VerifySnapshotAsync(string project, JsonObject snapshot)
    {
        // Rehashes the snapshot folder and requires the same set of paths and hashes; a file that
        // was added, removed or edited makes the comparison fail.
        if (!JsonNode.DeepEquals(await FilesAsync(ActivityDemandService.Contained(project, Path.Combine(project, snapshot["path"]!.ToString()))), snapshot["files"])) throw new InvalidDataException("A retained comparison snapshot changed. Restore the original snapshot before reporting.");
    }
    /// <summary>
    /// Starts an intervention or repeats one. A second call with the same ID reuses the stored
    /// manifest, but only if project, description, language and assignment selection match. The
    /// returned hash and the before revision are what PrepareAsync needs.
    /// </summary>
    internal static async Task<JsonElement> BeginAsync(JsonElement args)
    {
        await Gate.WaitAsync();
        try
        {
            var project = await CurrentAsync(args);
            var id = MatrixNativeCommands.Required(args, "interventionId");
            var language = MatrixNativeCommands.Required(args, "language");
            if (!ProjectReportService.Languages.Contains(language)) throw new InvalidDataException("Select a supported report language.");
            var description = MatrixNativeCommands.Required(args, "description");
            // Descriptions longer than 8,000 characters are rejected before any folder or snapshot
            // is created.
            if (description.Length > 8_000) throw new InvalidDataException("The intervention description is too long.");
            var folder = Folder(project.ProjectDirectory, id);
            var manifestPath = Path.Combine(folder, "baseline.json");
            // The assignment selection is optional; when it is absent the stored value is null and
            // the comparison becomes network-only.
            var assignment = args.TryGetProperty("assignment", out var a) ? JsonNode.Parse(a.GetRawText()) : null;
            JsonObject manifest;
            if (File.Exists(manifestPath))
            {
                manifest = JsonNode.Parse(await File.ReadAllTextAsync(manifestPath))!.AsObject();
                // DeepEquals also treats a stored null and an absent argument as equal, so
                // repeating a network-only request still matches.
                if (manifest["projectId"]?.ToString() != project.ProjectId || manifest["description"]?.ToString() != description || manifest["language"]?.ToString() != language || !JsonNode.DeepEquals(manifest["assignment"], assignment)) throw new InvalidDataException("This intervention ID already belongs to another request.");
                // On reuse the existing before copy must still hash as recorded; no new snapshot
                // is taken.
                await VerifySnapshotAsync(project.ProjectDirectory, manifest["before"]!.AsObject());
            }
            else
            {
                // Presentation settings are read once here and reused in PrepareAsync, so both
                // maps render with the baseline's settings.
                var presentation = await MapScreenshotService.ReadHomePresentationAsync();
                var before = await SnapshotAsync(project, folder, "before");
                // The selected assignment is read from the before copy only to prove it can be
                // read. The result is not kept, but a failure aborts before the manifest exists.
                if (assignment is JsonObject selection)
                    await ReadAssignmentAsync(Path.Combine(project.ProjectDirectory, before["path"]!.ToString()), selection);
                manifest = new()
                {
                    ["schema"] = "brasarix.intervention.v1", ["interventionId"] = id, ["projectId"] = project.ProjectId,
                    ["description"] = description, ["language"] = language, ["createdUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["before"] = before, ["assignment"] = assignment, ["presentation"] = presentation
                };
                // Revision is checked again after the copy, so a project edited while copying
                // never gets a manifest.
                await CurrentAsync(args);
                // Writing to a .tmp file and then moving it means baseline.json only ever appears
                // with complete content. UTF-8 without a BOM keeps the hashed bytes equal to the
                // JSON text.
                var temporary = manifestPath + ".tmp";
                await File.WriteAllTextAsync(temporary, manifest.ToJsonString(Json), new UTF8Encoding(false));
                File.Move(temporary, manifestPath);
            }
            var baselineBytes = await File.ReadAllBytesAsync(manifestPath);
            // The hash is taken from the bytes read back from disk, which is exactly what
            // PrepareAsync rehashes. The revision is that of the before copy, not of the live
            // project.
            return JsonSerializer.SerializeToElement(new { ok = true, interventionId = id, baselinePath = manifestPath, baselineSha256 = Hash(baselineBytes), baselineRevision = manifest["before"]!["revision"]!.GetValue<long>(), next = "Apply the authorized intervention, rerun its affected evaluations, then prepare_report with kind comparison, this intervention ID and baseline hash." });
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Reads a saved assignment from a snapshot copy. A clone of the selection gets the copy's own
    /// ID and revision as its expected values, so AssignmentReport.ReadAsync accepts that copy. The
    /// caller's selection object stays unchanged.
    /// </summary>
    private static async Task<JsonObject> ReadAssignmentAsync(string path, JsonObject selection)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        var selected = selection.DeepClone()!.AsObject();
        selected["expectedProjectId"] = identity.ProjectId;
        selected["expectedRevision"] = identity.Revision;
        return await AssignmentReport.ReadAsync(path, JsonSerializer.SerializeToElement(selected));
    }
    /// <summary>
    /// Builds a network-only map from a copy's links table as GeoJSON-like features, in link
    /// ordinal order.
    /// </summary>
    private static Task<JsonObject> ReadNetworkAsync(string path) => Task.Run(() =>
    {
        using var database = BrasaRixProjectStore.OpenConnection(Path.Combine(path, "project.sqlite"), SqliteOpenMode.ReadOnly); database.Open();
        var links = new JsonArray();
        using var command = database.CreateCommand();
        // Tail and head node coordinates are joined in by element ID; an unmatched node yields
        // NULL columns, which NullableDouble passes on as null.
        command.CommandText = "SELECT link.internal_id," + BrasaRixProjectStore.EntityJsonExpression(database, "link", claimed: true) + ",tail.lon,tail.lat,head.lon,head.lat\n" +
                              "FROM links link LEFT JOIN nodes tail ON tail.element_id=CAST(link.tail AS TEXT)\n" +
                              "LEFT JOIN nodes head ON head.element_id=CAST(link.head AS TEXT) ORDER BY link.ordinal";
        using var rows = command.ExecuteReader();
        double? NullableDouble(int column) => rows.IsDBNull(column) ? null : rows.GetDouble(column);
        while (rows.Read())
        {
            var record = JsonNode.Parse(rows.GetString(1));
            // Links without a LineString of at least two points are left out of the map, and so
            // also out of the link comparison.
            if (record?["geometry"]?["type"]?.ToString() != "LineString" || record["geometry"]!["coordinates"] is not JsonArray points || points.Count < 2) continue;
            // Fields are taken from "properties" when present, otherwise from the record itself.
            var properties = record["properties"] ?? record;
            var geometry = record["geometry"]!.DeepClone().AsObject();
            // The geometry clone is passed to OrientGeometry, so the stored record is not touched;
            // its result also gates oneWay.
            var directionKnown = ResultsStore.OrientGeometry(geometry, NullableDouble(2), NullableDouble(3), NullableDouble(4), NullableDouble(5));
            // Both capacity and flow take the "capa" value, so a network-only map shows declared
            // capacity as its load. When the record has no id, the link's internal ID is used
            // instead.
            links.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = geometry, ["properties"] = new JsonObject
            {
                ["id"] = properties["id"]?.DeepClone() ?? System.Text.Json.Nodes.JsonValue.Create(rows.GetString(0)),
                ["name"] = properties["name"]?.DeepClone(), ["directionKnown"] = directionKnown,
                ["oneWay"] = directionKnown && BrasaRixRenderCache.SourceDirection(properties) == 1,
                ["capacity"] = properties["capa"]?.DeepClone(), ["flow"] = properties["capa"]?.DeepClone(),
                ["lengthMetres"] = properties["leng"]?.DeepClone()
            } });
        }
        // Both network maps report method "network" with the same unit, which passes the method
        // and unit check in PrepareAsync.
        return new JsonObject { ["method"] = "network", ["features"] = links, ["loadMeasure"] = "flow", ["loadUnit"] = "vehicles/hour of capacity" };
    });
    /// <summary>
    /// Produces comparison evidence. Steps: it verifies the baseline hash and before copy, then
    /// snapshots the after state and reads comparable maps. It renders them on one scale and hashes
    /// the images. It then computes KPI, link and entity differences, verifies everything once more
    /// and saves the evidence.
    /// </summary>
    internal static async Task<JsonElement> PrepareAsync(JsonElement args)
    {
        await Gate.WaitAsync();
        try
        {
            var project = await CurrentAsync(args);
            var folder = Folder(project.ProjectDirectory, MatrixNativeCommands.Required(args, "interventionId"));
            var baselinePath = Path.Combine(folder, "baseline.json");
            var baselineBytes = await File.ReadAllBytesAsync(baselinePath);
            var baselineHash = MatrixNativeCommands.Required(args, "baselineSha256");
            // The caller must return the exact hash from BeginAsync; any byte change to
            // baseline.json, including reformatting, fails here.
            if (Hash(baselineBytes) != baselineHash) throw new InvalidDataException("The retained intervention baseline changed.");
            var baseline = JsonNode.Parse(baselineBytes)!.AsObject();
            var language = MatrixNativeCommands.Required(args, "language");
            if (!ProjectReportService.Languages.Contains(language)) throw new InvalidDataException("Select a supported report language.");
            if (baseline["projectId"]?.ToString() != project.ProjectId) throw new InvalidDataException("Use the original intervention project.");
            var before = baseline["before"]!.AsObject(); await VerifySnapshotAsync(project.ProjectDirectory, before);
            var after = await SnapshotAsync(project, folder, "after");
            var beforePath = Path.Combine(project.ProjectDirectory, before["path"]!.ToString());
            var afterPath = Path.Combine(project.ProjectDirectory, after["path"]!.ToString());
            // Assignment mode is fixed at BeginAsync. An after assignment is required exactly when
            // a before assignment was stored, so a network map is never compared with an
            // assignment map.
            var assignmentComparison = baseline["assignment"] is JsonObject;
            var hasAfter = args.TryGetProperty("assignment", out var selectedAfter);
            if (assignmentComparison != hasAfter) throw new InvalidDataException("Supply comparable saved assignments for both states, or use a network-only comparison.");
            var beforeMap = assignmentComparison ? await ReadAssignmentAsync(beforePath, baseline["assignment"]!.AsObject()) : await ReadNetworkAsync(beforePath);
            var afterMap = hasAfter
                ? await ReadAssignmentAsync(afterPath, JsonNode.Parse(selectedAfter.GetRawText())!.AsObject())
                : await ReadNetworkAsync(afterPath);
            // Only maps with the same method and load unit are compared, e.g. two network maps or
            // two assignments of one method.
            if (beforeMap["method"]!.ToString() != afterMap["method"]!.ToString() || beforeMap["loadUnit"]!.ToString() != afterMap["loadUnit"]!.ToString()) throw new InvalidDataException("The before and after assignments must use the same method and units.");
            beforeMap["language"] = language; afterMap["language"] = language;
            // Features from both maps are pooled, after cloning, so that the views and legend
            // maximum cover both states and the two renders share one scale.
            var combined = beforeMap.DeepClone()!.AsObject();
            foreach (var feature in afterMap["features"]!.AsArray()) combined["features"]!.AsArray().Add(feature!.DeepClone());
            var views = AssignmentReport.MapViews(combined);
            // A feature with no load counts as 0, and an empty pool gives a maximum of 0.
            var maximum = combined["features"]!.AsArray().Select(feature => AssignmentReport.Load(feature!, combined["loadMeasure"]!.ToString()).GetValueOrDefault()).DefaultIfEmpty(0).Max();
            var presentation = baseline["presentation"]!.AsObject();
            await MapScreenshotService.CaptureReportAsync(beforeMap, project.ProjectDirectory, presentation, views, maximum);
            await MapScreenshotService.CaptureReportAsync(afterMap, project.ProjectDirectory, presentation, views, maximum);
            var maps = new JsonArray();
            // Image IDs get a side prefix, so an image "x" becomes "before-x" or "after-x" and the
            // two sets stay distinct. Each image is hashed for VerifyPreparedAsync.
            foreach (var (side, map) in new[] { ("before", beforeMap), ("after", afterMap) })
                foreach (var image in map["mapSnapshots"]!.AsArray())
                {
                    var value = image!.DeepClone(); value["id"] = side + "-" + value["id"]?.ToString();
                    value["sha256"] = Hash(await File.ReadAllBytesAsync(value["path"]!.ToString())); maps.Add(value);
                }
            var beforeProject = await BrasaRixProjectStore.InspectAsync(beforePath);
            var afterProject = await BrasaRixProjectStore.InspectAsync(afterPath);
            var beforeEvidence = await Task.Run(() => ProjectReportService.ReadCreationEvidence(beforeProject));
            var afterEvidence = await Task.Run(() => ProjectReportService.ReadCreationEvidence(afterProject));
            // Creation evidence gets totals read directly from each copy's links table, which feed
            // the network length and capacity KPIs.
            beforeEvidence["networkKpis"] = await Task.Run(() => NetworkKpis(beforePath));
            afterEvidence["networkKpis"] = await Task.Run(() => NetworkKpis(afterPath));
            var kpis = CompareKpis(beforeEvidence, afterEvidence, beforeMap, afterMap);
            var links = LinkComparisons(beforeMap, afterMap);
            var changes = await Task.Run(() => Changes(beforePath, afterPath));
            // Full feature lists are dropped only after link comparisons and renders are done,
            // keeping the saved maps small.
            beforeMap.Remove("features"); afterMap.Remove("features");
            var evidence = new JsonObject
            {
                ["interventionId"] = baseline["interventionId"]!.DeepClone(), ["description"] = baseline["description"]!.DeepClone(),
                ["baselinePath"] = baselinePath, ["baselineSha256"] = baselineHash, ["beforeSnapshot"] = before.DeepClone(), ["afterSnapshot"] = after,
                ["before"] = beforeEvidence, ["after"] = afterEvidence,
                ["beforeAssignment"] = beforeMap, ["afterAssignment"] = afterMap, ["changes"] = changes, ["kpis"] = kpis, ["criticalLinks"] = links,
                ["mapSnapshots"] = maps, ["matchedViews"] = views,
                ["comparisonConditions"] = new JsonObject
                {
                    ["beforePeriodStart"] = beforeMap["sources"]?["assignment"]?["periodStart"]?.DeepClone(),
                    ["beforePeriodEnd"] = beforeMap["sources"]?["assignment"]?["periodEnd"]?.DeepClone(),
                    ["afterPeriodStart"] = afterMap["sources"]?["assignment"]?["periodStart"]?.DeepClone(),
                    ["afterPeriodEnd"] = afterMap["sources"]?["assignment"]?["periodEnd"]?.DeepClone(),
                    ["note"] = "Compare recorded evaluation periods and demand assumptions. Performance differences are withheld when recorded periods are absent or unequal. Network-only maps display declared capacity."
                },
                ["legendMaximum"] = maximum, ["mapUnit"] = combined["loadUnit"]!.DeepClone(), ["presentation"] = presentation.DeepClone()
            };
            // Everything hashed so far is checked again, and the project revision too, right
            // before saving, so evidence never refers to altered files.
            await VerifyPreparedAsync(project.ProjectDirectory, evidence);
            await CurrentAsync(args);
            return await ProjectReportService.SaveEvidenceAsync(project, "comparison", language, evidence);
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Rechecks saved comparison evidence: the baseline file hash, both snapshot file sets, and
    /// each captured map image. Any mismatch throws.
    /// </summary>
    internal static async Task VerifyPreparedAsync(string project, JsonObject evidence)
    {
        if (Hash(await File.ReadAllBytesAsync(ActivityDemandService.Contained(project, evidence["baselinePath"]!.ToString()))) != evidence["baselineSha256"]!.ToString())
            throw new InvalidDataException("The retained intervention baseline changed.");
        await VerifySnapshotAsync(project, evidence["beforeSnapshot"]!.AsObject());
        await VerifySnapshotAsync(project, evidence["afterSnapshot"]!.AsObject());
        foreach (var image in evidence["mapSnapshots"]!.AsArray())
            if (Hash(await File.ReadAllBytesAsync(ActivityDemandService.Contained(project, image!["path"]!.ToString()))) != image["sha256"]!.ToString())
                throw new InvalidDataException("A comparison map changed after capture.");
    }
    /// <summary>
    /// Reads a JSON number as a finite double, falling back to long or int. NaN, infinities,
    /// non-numeric values and non-value nodes give null.
    /// </summary>
    private static double? Number(JsonNode? node) => node is System.Text.Json.Nodes.JsonValue value
        ? value.TryGetValue<double>(out var number) ? (double.IsFinite(number) ? number : null) : value.TryGetValue<long>(out var integer) ? integer : value.TryGetValue<int>(out var small) ? small : null
        : null;
    /// <summary>
    /// Lists KPI pairs. Inventory counts and network totals are always comparable. Assignment and
    /// performance figures are comparable only when both maps record the same evaluation period.
    /// </summary>
    private static JsonArray CompareKpis(JsonObject before, JsonObject after, JsonObject beforeMap, JsonObject afterMap)
    {
        var result = new JsonArray();
        void Add(string name, string unit, JsonNode? first, JsonNode? second, bool comparable = true)
        {
            // A KPI absent on both sides is left out. One present side is still listed, with null
            // difference.
            var a = Number(first); var b = Number(second); if (!a.HasValue && !b.HasValue) return;
            // Example: before 200, after 250 gives difference 50 and percentDifference 25. A
            // before value of 0 gives a null percentage rather than a division by zero.
            result.Add(new JsonObject { ["name"] = name, ["unit"] = unit, ["before"] = a, ["after"] = b, ["comparable"] = comparable, ["difference"] = comparable && a.HasValue && b.HasValue ? b - a : null, ["percentDifference"] = comparable && a.HasValue && b.HasValue && a != 0 ? 100 * (b - a) / a : null });
        }
        // Both period bounds must be present on the before side and equal to the after side;
        // otherwise the rate and performance KPIs keep their values but lose their differences.
        var sameRecordedPeriod = beforeMap["sources"]?["assignment"]?["periodStart"] is not null
            && beforeMap["sources"]?["assignment"]?["periodEnd"] is not null
            && JsonNode.DeepEquals(beforeMap["sources"]?["assignment"]?["periodStart"], afterMap["sources"]?["assignment"]?["periodStart"])
            && JsonNode.DeepEquals(beforeMap["sources"]?["assignment"]?["periodEnd"], afterMap["sources"]?["assignment"]?["periodEnd"]);
        // Keys present in either inventory are included; both evidence objects must contain an
        // inventory object.
        foreach (var item in before["inventory"]!.AsObject().Select(item => item.Key).Union(after["inventory"]!.AsObject().Select(item => item.Key)))
            Add(item, "records", before["inventory"]?[item], after["inventory"]?[item]);
        Add("directedNetworkLength", "metres", before["networkKpis"]?["directedLengthMetres"], after["networkKpis"]?["directedLengthMetres"]);
        Add("declaredCapacity", "vehicles/hour", before["networkKpis"]?["declaredCapacity"], after["networkKpis"]?["declaredCapacity"]);
        foreach (var (name, unit) in new[] { ("peakVehicleRate", "vehicles/hour"), ("servedVehicleRate", "vehicles/hour"), ("unservedVehicleRate", "vehicles/hour"), ("intrazonalVehicleRate", "vehicles/hour") })
            Add(name, unit, beforeMap["sources"]?["assignment"]?[name], afterMap["sources"]?["assignment"]?[name], sameRecordedPeriod);
        foreach (var (name, unit) in new[] { ("totalVehicleHours", "vehicle-hours"), ("zeroFlowVehicleHours", "vehicle-hours"), ("meanMinutesPerServedUser", "minutes/vehicle"), ("congestionIndex", "ratio") })
            Add(name, unit, beforeMap["sources"]?["performance"]?[name], afterMap["sources"]?["performance"]?[name], sameRecordedPeriod);
        return result;
    }
    private static JsonArray LinkComparisons(JsonObject before, JsonObject after)
    {
        // Indexes features by properties.id; with duplicate IDs the first feature wins, and
        // features without an ID are ignored.
        Dictionary<string, JsonNode> Index(JsonObject map) => map["features"]!.AsArray().Where(item => item?["properties"]?["id"] is not null)
            .GroupBy(item => item!["properties"]!["id"]!.ToString()).ToDictionary(group => group.Key, group => group.First()!);
        var a = Index(before); var b = Index(after); var values = new List<JsonObject>();
        foreach (var id in a.Keys.Union(b.Keys))
        {
            a.TryGetValue(id, out var first); b.TryGetValue(id, out var second);
            var firstLoad = first is null ? null : AssignmentReport.Load(first, before["loadMeasure"]!.ToString());
            var secondLoad = second is null ? null : AssignmentReport.Load(second, after["loadMeasure"]!.ToString());
            var firstCapacity = Number(first?["properties"]?["capacity"]); var secondCapacity = Number(second?["properties"]?["capacity"]);
            // Saturation is computed only for "static" or "day" methods and only when capacity is
            // above 0, e.g. load 900 over capacity 1800 gives 0.5.
            var fixedNonnegativeLoad = before["method"]!.ToString() is "static" or "day";
            // The name comes from the after state when available, so renamed links show their new
            // name.
            values.Add(new JsonObject { ["id"] = id, ["name"] = second?["properties"]?["name"]?.DeepClone() ?? first?["properties"]?["name"]?.DeepClone(), ["beforeLoad"] = firstLoad, ["afterLoad"] = secondLoad, ["unit"] = before["loadUnit"]!.DeepClone(), ["beforeCapacity"] = firstCapacity, ["afterCapacity"] = secondCapacity, ["beforeSaturation"] = fixedNonnegativeLoad && firstCapacity > 0 ? firstLoad / firstCapacity : null, ["afterSaturation"] = fixedNonnegativeLoad && secondCapacity > 0 ? secondLoad / secondCapacity : null });
        }
        // Links are ranked by the larger of their two sides, using saturation where present and
        // otherwise load. Only the top 50 are kept.
        return new JsonArray(values.OrderByDescending(item => Math.Max(Number(item["beforeSaturation"]) ?? Number(item["beforeLoad"]) ?? 0, Number(item["afterSaturation"]) ?? Number(item["afterLoad"]) ?? 0)).Take(50).Select(item => (JsonNode)item).ToArray());
    }
    /// <summary>
    /// Totals link length and capacity in a copy. SUM skips NULLs and gives NULL, stored as null,
    /// when no value exists. The COUNTs show how many links each total covers.
    /// </summary>
    private static JsonObject NetworkKpis(string path)
    {
        using var database = BrasaRixProjectStore.OpenConnection(Path.Combine(path, "project.sqlite"), SqliteOpenMode.ReadOnly);
        database.Open();
        using var command = database.CreateCommand();
        command.CommandText = "SELECT SUM(leng),SUM(capa),COUNT(leng),COUNT(capa),COUNT(*) FROM links";
        using var reader = command.ExecuteReader();
        reader.Read();
        return new JsonObject
        {
            ["directedLengthMetres"] = reader.IsDBNull(0) ? null : reader.GetDouble(0),
            ["declaredCapacity"] = reader.IsDBNull(1) ? null : reader.GetDouble(1),
            ["knownLengths"] = reader.GetInt64(2), ["knownCapacities"] = reader.GetInt64(3), ["linkCount"] = reader.GetInt64(4)
        };
    }
    /// <summary>
    /// One saved row: its collection, internal ID, optional element ID and JSON text.
    /// </summary>
    private sealed record Entity(string Collection, string Key, string? Id, string Json);
    /// <summary>
    /// Lazy sequence of every saved entity in a copy: each catalogued collection in name order,
    /// then project fields. The connection stays open until enumeration ends, so each call reopens
    /// the database.
    /// </summary>
    private static IEnumerable<Entity> Entities(string path)
    {
        using var database = BrasaRixProjectStore.OpenConnection(Path.Combine(path, "project.sqlite"), SqliteOpenMode.ReadOnly);
        database.Open();
        using var catalog = database.CreateCommand();
        catalog.CommandText = "SELECT name FROM collection_catalog ORDER BY name";
        var names = new List<string>();
        // Catalog names are read fully before the per-collection queries run.
        using (var reader = catalog.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
        foreach (var collection in names)
        {
            using var command = database.CreateCommand();
            // Quotes inside a collection name are doubled, so the name stays one quoted SQL
            // identifier.
            command.CommandText = $"SELECT internal_id,element_id,{BrasaRixProjectStore.EntityJsonExpression(database, claimed: true)} FROM \"{collection.Replace("\"", "\"\"")}\" ORDER BY ordinal";
            using var reader = command.ExecuteReader();
            while (reader.Read()) yield return new Entity(collection, reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2));
        }
        using var fields = database.CreateCommand();
        fields.CommandText = "SELECT name,json FROM project_fields ORDER BY name";
        using var fieldReader = fields.ExecuteReader();
        while (fieldReader.Read()) yield return new Entity("project_fields", fieldReader.GetString(0), fieldReader.GetString(0), fieldReader.GetString(1));
    }
    /// <summary>
    /// Counts added, modified and removed entities per collection between two copies and keeps
    /// limited per-entity details. It holds only a hash of each before entity in memory. Before
    /// text is refetched from the before database when a hash differs.
    /// </summary>
    private static JsonObject Changes(string beforePath, string afterPath)
    {
        // Keys are (collection, internal ID); a duplicate key makes ToDictionary throw.
        var old = Entities(beforePath).ToDictionary(item => (item.Collection, item.Key), item => Hash(Encoding.UTF8.GetBytes(item.Json)));
        using var database = BrasaRixProjectStore.OpenConnection(Path.Combine(beforePath, "project.sqlite"), SqliteOpenMode.ReadOnly); database.Open();
        var summaries = new JsonObject(); var details = new JsonArray(); var detailBytes = 0;
        void Summary(Entity entity, string kind, string? previous = null)
        {
            // A collection's counters are created at zero on its first change; counts always
            // increase even when details are no longer kept.
            var summary = summaries[entity.Collection] as JsonObject ?? (JsonObject)(summaries[entity.Collection] = new JsonObject { ["added"] = 0, ["modified"] = 0, ["removed"] = 0 });
            summary[kind] = summary[kind]!.GetValue<int>() + 1;
            // Past 200 detail items no more details are added, though counting continues.
            if (details.Count >= DetailLimit) return;
            // For "removed" the entity itself is the before state. For "added" there is no
            // previous JSON, so the before side is null.
            var beforeNode = kind == "removed" ? JsonNode.Parse(entity.Json) : previous is null ? null : JsonNode.Parse(previous);
            var afterNode = kind == "removed" ? null : JsonNode.Parse(entity.Json);
            var left = beforeNode as JsonObject; var right = afterNode as JsonObject;
            // Fields are compared inside "properties" when it is an object, otherwise across the
            // whole entity object.
            var leftFields = left?["properties"] as JsonObject ?? left; var rightFields = right?["properties"] as JsonObject ?? right;
            var fields = new JsonObject();
            // Up to 100 field names from the union are checked. Geometry is reported only as the
            // geometryChanged flag, and large values are replaced by Truncate.
            foreach (var name in (leftFields ?? []).Select(item => item.Key).Union((rightFields ?? []).Select(item => item.Key)).Take(100))
                if (name != "geometry" && !JsonNode.DeepEquals(leftFields?[name], rightFields?[name])) fields[name] = new JsonObject { ["before"] = Truncate(leftFields?[name]), ["after"] = Truncate(rightFields?[name]) };
            var item = new JsonObject { ["collection"] = entity.Collection, ["id"] = entity.Id, ["internalId"] = entity.Key, ["change"] = kind, ["geometryChanged"] = !JsonNode.DeepEquals(left?["geometry"], right?["geometry"]), ["fields"] = fields };
            var itemBytes = Encoding.UTF8.GetByteCount(item.ToJsonString());
            // Details stop growing past 2 MiB (2,097,152 bytes) of JSON. An item too large to fit
            // is skipped, but later smaller items may still fit.
            if (detailBytes + itemBytes <= 2_097_152) { details.Add(item); detailBytes += itemBytes; }
        }
        foreach (var entity in Entities(afterPath))
        {
            // Removing matched keys from old leaves only entities missing from the after state,
            // which the final pass reports as removed.
            if (!old.Remove((entity.Collection, entity.Key), out var previousHash)) { Summary(entity, "added"); continue; }
            if (previousHash != Hash(Encoding.UTF8.GetBytes(entity.Json)))
            {
                var previous = EntityJson(database, entity);
                // A different hash only means different text; the entity counts as modified only
                // when the parsed JSON also differs.
                if (!JsonNode.DeepEquals(JsonNode.Parse(previous), JsonNode.Parse(entity.Json))) Summary(entity, "modified", previous);
            }
        }
        foreach (var entity in Entities(beforePath)) if (old.ContainsKey((entity.Collection, entity.Key))) Summary(entity, "removed");
        return new JsonObject { ["collections"] = summaries, ["details"] = details, ["detailLimit"] = DetailLimit, ["detailBytesLimit"] = 2_097_152, ["coverage"] = "Counts cover every saved model collection. Detail IDs are limited to 200; both complete states are retained for inspection. Modified compares the saved native entity representation." };
    }
    /// <summary>
    /// Fetches one entity's saved JSON from the given database, by internal ID, or by field name
    /// for project_fields.
    /// </summary>
    private static string EntityJson(SqliteConnection database, Entity entity)
    {
        using var command = database.CreateCommand();
        command.CommandText = entity.Collection == "project_fields"
            ? "SELECT json FROM project_fields WHERE name=$key"
            : $"SELECT {BrasaRixProjectStore.EntityJsonExpression(database, claimed: true)} FROM \"{entity.Collection.Replace("\"", "\"\"")}\" WHERE internal_id=$key";
        command.Parameters.AddWithValue("$key", entity.Key);
        return (string)command.ExecuteScalar()!;
    }
    /// <summary>
    /// Values whose JSON text exceeds 4,096 characters become a notice string. Others are cloned so
    /// they can be attached to the new detail object.
    /// </summary>
    internal static JsonNode? Truncate(JsonNode? value) => value?.ToJsonString().Length > 4_096 ? System.Text.Json.Nodes.JsonValue.Create("Value exceeds 4096 characters; inspect the retained state.") : value?.DeepClone();
}

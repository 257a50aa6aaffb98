/*
 * Acceptance test for the transit design commands, run against a throwaway project built from a
 * synthetic four-stop graph. RunAsync creates the project, then sends each command through the
 * local DispatchAsync, which attaches the first snapshot's project id and revision. It checks
 * supply and fleet figures, append-only versioning, drawing acceptance, preservation of the source
 * model, and a series of requests that must be refused. After advancing the project revision on
 * purpose, it checks that stale requests fail. It finally writes a fixture file for a second,
 * untouched project and prints a JSON summary; any failed Check throws and stops the run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;


namespace BrasaRix.Desktop;


internal static class TransitDesignTests
{
    internal static async Task RunAsync(string folder)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets a fresh directory
        // and earlier runs cannot interfere.
        string root = Path.Combine(Path.GetFullPath(folder), "transit-design-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The road path tests run first and share the same root folder.
        await TransitDesignRoadPathTests.RunAsync(root);
        // Coordinates are in GeoJSON longitude, latitude order.
        var points = new Dictionary<string, double[]> { ["A"] = [12.45, 41.9], ["B"] = [12.46, 41.905], ["C"] = [12.47, 41.9], ["D"] = [12.48, 41.91] };
        JsonElement graph = TransitDesignModel.Json(new
        {
            stops = points.Select(p => new { type = "Feature", properties = new { id = p.Key, name = "Fermata " + p.Key }, geometry = new { type = "Point", coordinates = p.Value } }),
            line_segments = new object[] { Link("A", "B"), Link("B", "C"), Link("C", "D"), Link("D", "C"), Link("C", "B"), Link("B", "A") },
            transit_routes = new object[] { Route("R1", ["A", "B", "C"]), Route("R2", ["C", "B", "A"]), Route("R3", ["B", "C", "D"]), Route("R4", ["D", "C", "B"]) }
        });
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(Path.Combine(root, "project"), "transit-fixture", "TPL synthetic acceptance", graph);
        // Loaded separately so the untouched model text can be compared byte for byte after every
        // design operation.
        BrasaRixProjectSnapshot original = await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory);
        // Peak runs 120 minutes (420 to 540). The bus has capacity 80 and 5 available vehicles.
        // Out/back and branch/return are each other's reverse legs.
        TransitDesignPlan plan = new("Piano sintetico", "Feriale sintetico", "Acceptance fixture only",
            [new("peak", 420, 540), new("offpeak", 540, 900)], [new("bus", "Bus", 80, 5), new("mini", "Minibus", 30, 2)],
            [Leg("out", "back", "R1", ["A", "B", "C"], "bus", 6, 20, 10), Leg("back", "out", "R2", ["C", "B", "A"], "bus", 6, 20, 10),
             Leg("branch", "return", "R3", ["B", "C", "D"], "mini", 2, 15, 5), Leg("return", "branch", "R4", ["D", "C", "B"], "mini", 2, 15, 5)], ["A", "D"], null);
        JsonElement report = (await DispatchAsync("transit_design_validate", new { plan })).GetProperty("report");
        // Halving the bus capacity of 80 must round-trip as 40 through serialise and parse.
        Check(TransitDesignModel.Parse(TransitDesignModel.Json(plan with { Vehicles = plan.Vehicles.Select(v => v with { SeatedCapacity = v.Capacity / 2 }).ToArray() })).Vehicles[0].SeatedCapacity == 40,
            "Seated capacity survives the strict plan schema");
        bool rejected = false; try { TransitDesignModel.ValidateShape(plan with { Vehicles = [plan.Vehicles[0] with { SeatedCapacity = 81 }] }); } catch (InvalidDataException) { rejected = true; }
        Check(rejected, "Seats cannot exceed total vehicle capacity");
        // The expected 12 matches the 120-minute peak at frequency 6 on the first leg.
        Check(report.GetProperty("supply")[0].GetProperty("departures").GetDouble() == 12, "Two-hour departures");
        // Each of the 12 departures covers two 1000 m links, so 12 × 2000 m = 24 km.
        Check(report.GetProperty("supply")[0].GetProperty("serviceKilometres").GetDouble() == 24, "Metres to kilometres conversion");
        // With 12 departures at 20 running minutes each, the total is 240 minutes, or 4 hours.
        Check(report.GetProperty("supply")[0].GetProperty("serviceHours").GetDouble() == 4, "Minutes to service hours conversion");
        // The paired out/back cycle is 20+10+20+10 = 60 minutes. At 6 per hour that needs 6 buses,
        // counted once for the pair rather than per direction.
        Check(report.GetProperty("fleet")[0].GetProperty("required").GetDouble() == 6, "Round-trip paired fleet counted once");
        // Six buses are required but only five are available.
        Check(Has(report, "fleet_exceeded"), "Fleet violation must be explicit");
        Check(Has(report, "passenger_evaluation_unavailable"), "Unavailable passenger evaluation");
        JsonElement search = await DispatchAsync("transit_design_search", new { collection = "transit_routes", search = "R1" });
        Check(search.GetProperty("items").GetArrayLength() == 1, "Source route search");
        JsonElement imported = await DispatchAsync("transit_design_import_route", new { routeId = "R1" });
        Check(imported.GetProperty("pattern").GetProperty("stopIds").GetArrayLength() == 3, "Ordered stops retained");
        // The source route has no frequencies, and the import must not make any up.
        Check(imported.GetProperty("pattern").GetProperty("frequencies").EnumerateObject().Count() == 0, "No invented GTFS frequencies");
        JsonElement saved = await DispatchAsync("transit_design_save", new { plan });
        JsonElement parent = saved.GetProperty("document");
        string id = parent.GetProperty("versionId").GetString()!;
        // Raising the available buses from 5 to 6 covers the requirement of 6, so the child
        // version should drop fleet_exceeded.
        plan = plan with { Name = "Alternativa", Vehicles = [new TransitDesignVehicle("bus", "Bus", 80, 6), plan.Vehicles[1]] };
        JsonElement savedChild = await DispatchAsync("transit_design_save", new { plan, parentId = id });
        JsonElement child = savedChild.GetProperty("document");
        Check(!Has(child.GetProperty("report"), "fleet_exceeded"), "Available fleet change");
        JsonElement loaded = (await DispatchAsync("transit_design_load", new { versionId = id })).GetProperty("document");
        Check(loaded.GetRawText() == parent.GetRawText(), "Parent must remain immutable");
        JsonElement catalog = await DispatchAsync("transit_design_catalog");
        // Two versions exist at this point: the parent and the one child.
        Check(catalog.GetProperty("versions").GetArrayLength() == 2, "Append-only catalog");
        JsonElement stored = (await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model;
        Check(stored.GetRawText() == original.Model.GetRawText(), "Source model was modified");
        Check((await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory)).Revision == project.Revision, "Source revision was modified");
        JsonElement drawingSource = await DispatchAsync("transit_design_drawing_source", new { pattern = plan.Patterns[0] });
        // The out pattern runs A, B, C, so only its two links are returned.
        Check(drawingSource.GetProperty("segments").GetArrayLength() == 2, "Drawing source is bounded to the chosen pattern");
        var drawingInput = new { stopIds = new[] { "A", "B", "C" }, stops = drawingSource.GetProperty("stops"), segments = drawingSource.GetProperty("segments") };
        JsonElement drawn = await DispatchAsync("transit_design_accept_drawing", new { pattern = plan.Patterns[0], drawing = drawingInput });
        TransitDesignPattern drawnPattern = JsonSerializer.Deserialize<TransitDesignPattern>(drawn.GetProperty("pattern"), TransitDesignModel.Options)!;
        Check(drawnPattern.StopIds.SequenceEqual(plan.Patterns[0].StopIds), "Unchanged physical stops retain model identity");
        Check(drawnPattern.RunningMinutes is null && drawnPattern.EngineeringStatus == "unknown", "Drawing invalidates time and engineering assumptions");
        // The spread builds a new array, leaving plan.Patterns untouched.
        TransitDesignPlan withDrawing = plan with { Patterns = [drawnPattern, .. plan.Patterns.Skip(1)] };
        JsonElement savedDrawing = await DispatchAsync("transit_design_save", new { plan = withDrawing, parentId = id });
        JsonElement drawnDocument = savedDrawing.GetProperty("document");
        Check(drawnDocument.GetProperty("report").GetProperty("structurallyValid").GetBoolean(), "Local directed drawing can be saved");
        JsonElement reloadedDrawing = (await DispatchAsync("transit_design_load", new { versionId = drawnDocument.GetProperty("versionId").GetString() })).GetProperty("document");
        Check(reloadedDrawing.GetRawText() == drawnDocument.GetRawText(), "Drawing geometry survives version reload");
        var movedDrawing = JsonSerializer.SerializeToNode(drawingInput)!.AsObject();
        // Shifts the second drawn stop's longitude slightly so it no longer matches the model
        // stop's position.
        movedDrawing["stops"]![1]!["geometry"]!["coordinates"]![0] = 12.4601;
        JsonElement movedStop = await DispatchAsync("transit_design_accept_drawing", new { pattern = plan.Patterns[0], drawing = movedDrawing });
        TransitDesignPattern movedPattern = JsonSerializer.Deserialize<TransitDesignPattern>(movedStop.GetProperty("pattern"), TransitDesignModel.Options)!;
        Check(movedPattern.StopIds[1].StartsWith("design:out:stop:"), "A moved stop cannot overwrite or impersonate the model stop");
        // Only the moved stop is stored as a new drawing stop; the unmoved first stop keeps its
        // model id "A".
        Check(movedPattern.Drawing.Stops.Length == 1 && movedPattern.StopIds[0] == "A", "Only new physical stops are stored in the alternative");
        // Puts the model's own stop feature into the drawing; saving this must be refused.
        TransitDesignPattern poisoned = drawnPattern with
        {
            Drawing = new TransitDesignGeometry([graph.GetProperty("stops")[0]], drawnPattern.Drawing.Segments)
        };
        await Reject(async () => await DispatchAsync("transit_design_save", new
        {
            plan = plan with
            {
                Patterns = [poisoned, .. plan.Patterns.Skip(1)]
            }
        }));
        Check((await BrasaRixProjectStore.LoadAsync(project.ProjectDirectory)).Model.GetRawText() == original.Model.GetRawText(),
            "Drawing must leave the source model byte-equivalent");
        // Peak now ends at 550, overlapping offpeak, which starts at 540.
        TransitDesignPlan periodConflict = plan with
        {
            Periods =
            [
                new TransitDesignPeriod("peak", 420, 550),
                new TransitDesignPeriod("offpeak", 540, 900)
            ]
        };
        await Reject(async () => await DispatchAsync("transit_design_save", new
        {
            plan = periodConflict
        }));
        // A parent id containing a relative path segment must be refused.
        await Reject(async () => await DispatchAsync("transit_design_save", new { plan, parentId = "../escape" }));
        // Record "with" copies the array reference, so a new array is needed before assigning an
        // element; otherwise plan's own pattern would change. The same step is repeated before
        // each variant below.
        TransitDesignPlan bad = plan with { Patterns = [.. plan.Patterns] };
        bad.Patterns[0] = plan.Patterns[0] with { StopIds = ["missing", "B", "C"] };
        JsonElement missing = await DispatchAsync("transit_design_validate", new { plan = bad });
        Check(Has(missing.GetProperty("report"), "missing_reference"), "Dangling stop diagnostic");
        await Reject(async () => await DispatchAsync("transit_design_save", new { plan = bad }));
        bad = plan with { Patterns = [.. plan.Patterns] };
        // For stops A, B, C the first link should be "AB"; "BA" runs the wrong way.
        bad.Patterns[0] = plan.Patterns[0] with { SegmentIds = ["BA", "BC"] };
        JsonElement direction = await DispatchAsync("transit_design_validate", new { plan = bad });
        Check(Has(direction.GetProperty("report"), "segment_direction"), "Directed segment mismatch");
        bad = plan with { Patterns = [.. plan.Patterns] };
        bad.Patterns[0] = plan.Patterns[0] with { EngineeringStatus = "infeasible", EngineeringNote = "Synthetic: terminal cannot turn this vehicle." };
        JsonElement turn = await DispatchAsync("transit_design_validate", new { plan = bad });
        Check(Has(turn.GetProperty("report"), "engineering"), "Terminal engineering rejection");
        bad = plan with { Patterns = [.. plan.Patterns] };
        // Without a turnaround the cycle time is unknown, so the required fleet must be null
        // rather than 0.
        bad.Patterns[0] = plan.Patterns[0] with { TurnaroundMinutes = null };
        JsonElement unknownCycle = await DispatchAsync("transit_design_validate", new { plan = bad });
        Check(unknownCycle.GetProperty("report").GetProperty("fleet")[0].GetProperty("required").ValueKind == JsonValueKind.Null, "Unknown cycle is not zero fleet");
        bad = plan with { Patterns = [.. plan.Patterns] };
        // Peak 4 on the outbound leg against 6 on its paired return leaves the directions
        // unbalanced.
        bad.Patterns[0] = plan.Patterns[0] with { Frequencies = new Dictionary<string, double> { ["peak"] = 4.0, ["offpeak"] = 3.0 } };
        Check(Has((await DispatchAsync("transit_design_validate", new { plan = bad })).GetProperty("report"), "pair_mismatch"), "Unequal directions need circulation");
        // Called directly, bypassing DispatchAsync, so a wrong expected project id can be
        // supplied.
        await Reject(async () => await TransitDesignService.DispatchAsync("transit_design_save", TransitDesignModel.Json(new
        {
            projectPath = project.ProjectDirectory,
            expectedProjectId = "wrong",
            expectedRevision = project.Revision,
            plan
        })));
        JsonNode updated = JsonNode.Parse(original.Model.GetRawText())!;
        updated["stops"]![0]!["properties"]!["name"] = "Updated stop";
        // Saving a renamed stop advances the revision. DispatchAsync keeps sending the old one, so
        // the calls below run against a stale revision.
        BrasaRixProjectSnapshot advanced = await BrasaRixProjectStore.SaveModelAsync(project.ProjectDirectory, JsonSerializer.SerializeToElement(updated), project.Revision);
        JsonElement staleLoaded = await DispatchAsync("transit_design_load", new { versionId = id });
        Check(staleLoaded.GetProperty("stale").GetBoolean(), "Saved report must be marked stale");
        await Reject(async () => await DispatchAsync("transit_design_save", new { plan }));
        await Reject(async () => await DispatchAsync("transit_design_accept_drawing", new
        {
            pattern = plan.Patterns[0],
            drawing = drawingInput
        }));
        // Even with the current revision, the test expects a save whose parent version was made
        // under the earlier revision to be refused.
        await Reject(async () => await TransitDesignService.DispatchAsync("transit_design_save", TransitDesignModel.Json(new
        {
            projectPath = project.ProjectDirectory,
            expectedProjectId = project.ProjectId,
            expectedRevision = advanced.Revision,
            plan,
            parentId = id
        })));
        // A second project from the same graph gives the fixture file a project that none of the
        // steps above touched.
        BrasaRixProjectSnapshot uiProject = await BrasaRixProjectStore.CreateAsync(Path.Combine(root, "ui-project"), "transit-ui-fixture", "TPL synthetic acceptance", graph);
        string source = Path.Combine(root, "fixture.json");
        await File.WriteAllTextAsync(source, TransitDesignModel.Json(new { projectDirectory = uiProject.ProjectDirectory, plan }).GetRawText());
        Console.WriteLine(TransitDesignModel.Json(new
        {
            passed = true,
            source,
            projectDirectory = uiProject.ProjectDirectory,
            covered = "supply, fleet, missingness, directed references, engineering, immutable versions, source preservation, stale revision"
        }).GetRawText());

        // Builds a directed link feature with id tail+head and a length of 1000, which the
        // kilometre check relies on.
        object Link(string a, string b) => new
        {
            type = "Feature",
            properties = new { id = a + b, tail = a, head = b, leng = 1000 },
            geometry = new { type = "LineString", coordinates = new[] { points[a], points[b] } }
        };

        // Segment ids pair consecutive stops, so ["A","B","C"] gives ["AB","BC"].
        object Route(string routeId, string[] stops) => new
        {
            type = "Feature",
            properties = new { id = routeId, name = "Linea " + routeId, stops, segments = stops.Zip(stops.Skip(1), (a, b) => a + b).ToArray() },
            geometry = new { type = "LineString", coordinates = stops.Select(s => points[s]).ToArray() }
        };

        // Captures the original project snapshot, so every call sends the first revision even
        // after it has been advanced.
        async Task<JsonElement> DispatchAsync(string command, object? extra = null)
        {
            // With no extra payload, an empty object is sent that carries only the identity
            // fields.
            JsonObject body = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
            body["projectPath"] = project.ProjectDirectory;
            body["expectedProjectId"] = project.ProjectId;
            body["expectedRevision"] = project.Revision;
            return await TransitDesignService.DispatchAsync(command, JsonSerializer.SerializeToElement(body));
        }
    }
    /// <summary>
    /// True when any issue in the report has the given code.
    /// </summary>
    private static bool Has(JsonElement report, string code) => report.GetProperty("issues").EnumerateArray().Any(i => i.GetProperty("code").GetString() == code);
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Only InvalidDataException and InvalidOperationException count as a refusal. Other exceptions
    /// propagate, and a call that succeeds throws.
    /// </summary>
    private static async Task Reject(Func<Task<JsonElement>> action) { try { await action(); } catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { return; } throw new Exception("Invalid design request accepted."); }
    /// <summary>
    /// Offpeak frequency is half of peak, so f = 6 gives 3. Segment ids come from consecutive stop
    /// pairs, as in Route.
    /// </summary>
    internal static TransitDesignPattern Leg(string id, string reverse, string route, string[] stops, string vehicle, double f, double time, double recovery) =>
        new(id, "Servizio " + id, route, stops, stops.Zip(stops.Skip(1), (a, b) => a + b).ToArray(), vehicle, reverse, time, recovery,
            "reviewed", "Synthetic engineering assumption; no operational certification.",
            new Dictionary<string, double> { ["peak"] = f, ["offpeak"] = f / 2 }, null, null, null);
}

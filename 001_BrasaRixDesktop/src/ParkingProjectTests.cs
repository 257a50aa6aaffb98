/*
 * Runs an end-to-end acceptance check of importing a parking study from a stored urban project. It
 * builds a four-node network with one banned turn and two zones, then stores it as a project
 * snapshot with a completed SQLite demand matrix. It previews the import and checks the unit
 * conversions and the equilibrium result against hand-worked numbers. It then checks that bad
 * requests, stale or repeated imports and incomplete or wrongly-unit matrices are rejected, and
 * that the source database bytes stay the same. Finally it writes a verification report and
 * returns an empty module project plus a request for a later UI check.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ParkingProjectTests
{
    /// <summary>
    /// Carries what the caller needs afterwards: the path of a freshly created, still-empty module
    /// project, a request with a separate study id, and the source catalog.
    /// </summary>
    internal sealed record Fixture(string EmptyModule, ParkingProjectRequest Request, object Catalog);

    internal static async Task<Fixture> RunAsync(string root)
    {
        // Each passed check increments count, which later becomes the assertions total in the
        // report; the first failure aborts the whole run with its message.
        int count = 0; void Check(bool ok, string message) { if (!ok) throw new Exception(message); count++; }
        // Any exception from the preview counts as a rejection, so this proves only that the bad
        // request fails, not how it fails.
        async Task Fails(ParkingProjectRequest bad) { bool rejected = false; try { await ParkingProjectSource.PreviewAsync(bad); } catch { rejected = true; } Check(rejected, "Invalid source import accepted."); }
        // The network offers two routes from n0 to n2: the short one via n1 (500 m + 500 m) and
        // the long one via n3 (1000 m + 1000 m). The turn n0→n1→n2 has delay -1 and is expected to
        // block the short route. Zone z0 sits on n0 and zone z1 on n2.
        string folder = Path.Combine(root, "urban-source-" + Guid.NewGuid().ToString("N")); var model = JsonNode.Parse(@"{""infos"":{""params"":{""traffic_assignment"":{""alfaBPR"":0.15,""betaBPR"":4,""gamaBPR"":0}}},
""ltyps"":{""car"":{""car"":{""routing"":1}}},
""nodes"":[
  {""properties"":{""id"":""n0"",""lon"":12.0,""lat"":42.0}},
  {""properties"":{""id"":""n1"",""lon"":12.01,""lat"":42.0}},
  {""properties"":{""id"":""n2"",""lon"":12.02,""lat"":42.0}},
  {""properties"":{""id"":""n3"",""lon"":12.01,""lat"":42.01}}],
""links"":[
  {""properties"":{""id"":""r01"",""tail"":""n0"",""head"":""n1"",""ltyp"":""car"",""leng"":500,""sped"":30,""capa"":1000}},
  {""properties"":{""id"":""r12"",""tail"":""n1"",""head"":""n2"",""ltyp"":""car"",""leng"":500,""sped"":30,""capa"":1000}},
  {""properties"":{""id"":""r03"",""tail"":""n0"",""head"":""n3"",""ltyp"":""car"",""leng"":1000,""sped"":30,""capa"":1000}},
  {""properties"":{""id"":""r32"",""tail"":""n3"",""head"":""n2"",""ltyp"":""car"",""leng"":1000,""sped"":30,""capa"":1000}}],
""turns"":[{""properties"":{""id"":""ban"",""from"":""n0"",""via"":""n1"",""to"":""n2"",""delay"":-1}}],
""zones"":[{""properties"":{""id"":""z0"",""node"":""n0""}},{""properties"":{""id"":""z1"",""node"":""n2""}}]}")!;
        var snapshot = await BrasaRixProjectStore.CreateAsync(folder, "parking-source-test", "Synthetic urban source", ParkingLabService.Json(model), null);
        JsonElement demands = ParkingLabService.Json(new[] { new { layer = "car-work", unit = "person/day", value = 144 } });
        // The layer's declared daily total of 144 matches the appended rows, 120 + 24.
        string run = await MatrixStore.BeginAsync(folder, snapshot.Revision, ParkingLabService.Json(model["zones"]), demands);
        // Besides the 0→1 trips, it includes an intrazonal 0→0 row and a "complete" row at
        // destination -1 for each origin.
        await MatrixStore.AppendAsync(folder, run, ParkingLabService.Json(new object[] { new { layer = "car-work", origin = 0, destination = 1, value = 120 }, new { layer = "car-work", origin = 0, destination = 0, value = 24 }, new { layer = "car-work", origin = 0, destination = -1, value = "complete" }, new { layer = "car-work", origin = 1, destination = -1, value = "complete" } }));
        await MatrixStore.CompleteAsync(folder, run);
        var request = new ParkingProjectRequest(folder, snapshot.ProjectId, snapshot.Revision, "urban-parking-test", "Urban parking acceptance", "Synthetic verification inputs; not a real city survey.",
            new[] { new ParkingFacilityInput("P2", "n2", 20, 2, "Test fixture"), new ParkingFacilityInput("P3", "n3", 10, 1, "Test fixture") },
            new[] { new ParkingWalkInput("z1", "P2", 3, "Test walking time"), new ParkingWalkInput("z0", "P3", 5, "Test walking time") },
            new[] { new ParkingPeriodInput("AM", "work", run, new[] { "car-work" }, 0.25, 1.5, 2, 1.5) }, 15, 1);
        // Captures the database bytes before any preview or import so the final check can prove
        // the source project was only read.
        byte[] sourceBytes = File.ReadAllBytes(snapshot.DatabasePath);
        var catalog = await ParkingProjectSource.CatalogAsync(folder);
        var preview = await ParkingProjectSource.PreviewAsync(request);
        var study = JsonSerializer.Deserialize<ParkingDesign_GPT.Study_GPT>(preview.GetProperty("study"), ParkingLabService.JsonOptions)!;
        // The expected 12 comes from 144 × 0.25 ÷ 1.5 ÷ 2. The 120 trips to z1 give 10 of these
        // and the 24 intrazonal trips give 2.
        Check(study.Periods[0].Demand.Sum(d => d.VehiclesPerHour) == 12, "Daily-person conversion lost trips.");
        Check(study.Periods[0].Demand.Length == 2, "Intrazonal demand was lost.");
        // 500 m at 30 km/h takes 0.5 / 30 h, which is 1 minute.
        Check(study.Roads.Single(r => r.Id == "road:r01").Minutes == 1, "Metres/kmh/minutes conversion failed.");
        Check(study.Roads.Single(r => r.Id == "road:r01").CapacityPerHour == 1000, "Capacity changed.");
        var result = ParkingDesign_GPT.ParkingEquilibrium_GPT.Evaluate_GPT(study, new(2000, .0000001));
        Check(result.Converged, "Imported graph equilibrium failed.");
        // With the turn banned, all n0→n2 traffic has to use r03 and r32, so r12 must carry zero
        // flow.
        Check(result.Periods[0].RoadVehiclesPerHour[Array.FindIndex(study.Roads, r => r.Id == "road:r12")] == 0, "Forbidden turn was bypassed.");
        // z1 walks only to P2, so P2 receives the 10 vehicles/hour bound for z1.
        Check(Math.Abs(result.Periods[0].Facilities.Single(f => f.Id == "P2").ArrivalsPerHour - 10) < 1e-8, "Destination walking mapping failed.");
        // The 15 occupied spaces equal the 10 arrivals/hour multiplied by the 1.5 given last in
        // the period input.
        Check(Math.Abs(result.Periods[0].Facilities.Single(f => f.Id == "P2").OccupiedSpaces - 15) < 1e-8, "Stay duration conversion failed.");
        // A second preview of the same request must give the same hash, because the import step
        // uses that hash to detect a stale preview.
        var again = await ParkingProjectSource.PreviewAsync(request);
        Check(again.GetProperty("previewHash").GetString() == preview.GetProperty("previewHash").GetString(), "Preview is not reproducible.");
        // Rejects, in turn: a wrong revision, a wrong project id, no walk links, and a facility on
        // a node absent from the network.
        await Fails(request with { ExpectedRevision = snapshot.Revision + 1 }); await Fails(request with { ExpectedProjectId = "other" }); await Fails(request with { Walks = [] }); await Fails(request with { Facilities = [request.Facilities[0] with { NodeId = "unknown" }] });
        await Fails(request with { Periods = [request.Periods[0] with { PersonsPerCar = 0.5 }] });
        await Fails(request with { Periods = [request.Periods[0] with { LayerIds = ["missing"] }] });
        await Fails(request with { Walks = [request.Walks[0], request.Walks[0]] });
        var store = new ModuleProjectStore(Path.Combine(root, "modules"), Path.Combine(root, "catalog.json"));
        string target = Path.Combine(root, "urban-import-" + Guid.NewGuid().ToString("N"));
        await store.CreateAsync(target, "parking_design", "Imported source");
        // A preview hash that does not match must raise InvalidDataException before anything is
        // written, which the next check confirms by the absence of parking-study.json.
        bool staleRejected = false; try { await ParkingLabService.DispatchAsync(ParkingLabService.Json(new { operation = "project-import", moduleProjectPath = target, importRequest = request, previewHash = "stale" })); } catch (InvalidDataException) { staleRejected = true; }
        Check(staleRejected && !File.Exists(Path.Combine(target, "parking-study.json")), "Stale preview wrote a study.");
        JsonElement args = ParkingLabService.Json(new { operation = "project-import", moduleProjectPath = target, importRequest = request, previewHash = preview.GetProperty("previewHash").GetString() });
        var imported = await ParkingLabService.DispatchAsync(args);
        Check(imported.GetProperty("source").GetProperty("sourceHash").GetString() == preview.GetProperty("source").GetProperty("sourceHash").GetString(), "Provenance not persisted.");
        // Repeating the same valid import into the same module project must fail instead of
        // overwriting the study it just wrote.
        bool replaceRejected = false; try { await ParkingLabService.DispatchAsync(args); } catch (InvalidDataException) { replaceRejected = true; }
        Check(replaceRejected, "Import replaced existing study.");
        Check(File.ReadAllBytes(snapshot.DatabasePath).SequenceEqual(sourceBytes), "Source project was modified.");
        // This run stores the word "unavailable" as a cell value instead of a number, and
        // previewing it must be rejected.
        string incomplete = await MatrixStore.BeginAsync(folder, snapshot.Revision, ParkingLabService.Json(model["zones"]), ParkingLabService.Json(new[] { new { layer = "unavailable", unit = "person/day", value = 0 } }));
        await MatrixStore.AppendAsync(folder, incomplete, ParkingLabService.Json(new object[] { new { layer = "unavailable", origin = 0, destination = 1, value = "unavailable" }, new { layer = "unavailable", origin = 0, destination = -1, value = "complete" }, new { layer = "unavailable", origin = 1, destination = -1, value = "complete" } }));
        await MatrixStore.CompleteAsync(folder, incomplete);
        await Fails(request with { Periods = [request.Periods[0] with { MatrixRunId = incomplete, LayerIds = ["unavailable"] }] });
        // This run's layer is in vehicles/hour rather than person/day, and the preview must reject
        // it even though its only rows are "complete" markers.
        string wrongUnit = await MatrixStore.BeginAsync(folder, snapshot.Revision, ParkingLabService.Json(model["zones"]), ParkingLabService.Json(new[] { new { layer = "vehicle", unit = "vehicles/hour", value = 0 } }));
        await MatrixStore.AppendAsync(folder, wrongUnit, ParkingLabService.Json(new object[] { new { layer = "vehicle", origin = 0, destination = -1, value = "complete" }, new { layer = "vehicle", origin = 1, destination = -1, value = "complete" } }));
        await MatrixStore.CompleteAsync(folder, wrongUnit);
        await Fails(request with { Periods = [request.Periods[0] with { MatrixRunId = wrongUnit, LayerIds = ["vehicle"] }] });
        // Created only to hand back to the caller; nothing is imported into it here.
        string empty = Path.Combine(root, "urban-ui-" + Guid.NewGuid().ToString("N")); await store.CreateAsync(empty, "parking_design", "Urban UI import");
        // The report's rejectedStale is written as true because reaching this line means the
        // stale-import check already passed.
        File.WriteAllText(Path.Combine(root, "urban-import-verification.json"), ParkingLabService.Json(new { assertions = count, rejectedStale = true, converged = result.Converged, preview }).GetRawText());
        Console.WriteLine($"PASS {count} urban parking import assertions, real SQLite matrices, conversion, intrazonal trips, turn restriction, provenance and source preservation.");
        return new(empty, request with { StudyId = "urban-ui-parking" }, catalog);
    }
}

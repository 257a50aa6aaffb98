/*
 * Runs transit and administrative-area commands through the desktop routing helper Route and
 * checks what they return and publish. Each test works in its own temporary folder and, where it
 * needs a project, creates an empty one whose path, id and revision are stamped onto every
 * request. The schedule tests share one chain: write a hand-built timetable, import it, inspect it
 * to get its SHA-256, configure a run pinned to that hash, then poll the job until it stops
 * running and check that it was published. The feed and area tests instead set an environment
 * variable, lay out source files on disk, and put the previous value back when they finish.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Desktop;
using Xunit;
using static BrasaRix.Tests.RoutingJobTests;

namespace BrasaRix.Tests;

// Sets the transit worker, node and guided-construction settings like TransitTests, so the two never run side by side.
[Collection("transit-node")]
public sealed class TransitStandInJobTests
{
    /// <summary>
    /// Runs the body in a fresh temporary subdirectory and deletes that directory recursively
    /// afterwards, even when the body throws.
    /// </summary>
    private static async Task InTemp(Func<string, Task> run)
    {
        string folder = Directory.CreateTempSubdirectory("transit-stand-in").FullName;
        try { await run(folder); }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Creates a project with empty nodes, zones and links, then inspects its directory again so
    /// the caller gets the identity with its id and current revision.
    /// </summary>
    private static async Task<BrasaRixProjectIdentity> ProjectAsync(string folder) => await BrasaRixProjectStore.InspectAsync((await BrasaRixProjectStore.CreateAsync(folder, "stand-in",
        "Transit", JsonSerializer.SerializeToElement(new { nodes = Array.Empty<object>(), zones = Array.Empty<object>(), links = Array.Empty<object>() }))).ProjectDirectory);

    /// <summary>
    /// Adds projectPath, expectedProjectId and expectedRevision to the serialized extra arguments;
    /// these keys overwrite any keys of the same name that extra already carries.
    /// </summary>
    private static JsonObject Args(BrasaRixProjectIdentity project, object extra)
    {
        var args = JsonSerializer.SerializeToNode(extra)!.AsObject();
        args["projectPath"] = project.ProjectDirectory; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision;
        return args;
    }

    /// <summary>
    /// Zone X walks a minute to stop A, zone Y a minute from C. L1 (A 8:00, B 8:05) meets L2 (B 8:10, C 8:15); L3 leaves A
    /// at 7:55 and reaches C at 8:30. Ten passengers leave X at 7:58, five at 8:36 after the last run. The study runs through
    /// the simulation tools and its job is followed to publication.
    /// </summary>
    private static async Task<(BrasaRixProjectIdentity Project, string RunId, string Hash)> ScheduleRunAsync(string folder)
    {
        // The timetable is written inside the project directory, and the import below names it
        // only by the relative path "timetable.json".
        var project = await ProjectAsync(Path.Combine(folder, "project"));
        // Builds a run of two calls, arriving and departing at the same second at each stop; times
        // are seconds after midnight, so 28800 is 8:00 and 29100 is 8:05.
        object[] calls(string from, int leaves, string to, int arrives) => [new { stop = from, arrival = leaves, departure = leaves }, new { stop = to, arrival = arrives, departure = arrives }];
        File.WriteAllText(Path.Combine(project.ProjectDirectory, "timetable.json"), JsonSerializer.Serialize(new
        {
            model = new
            {
                mode = "schedule", transferSeconds = 60, stops = new[] { new { id = "A" }, new { id = "B" }, new { id = "C" } },
                runs = new[] { new { id = "L1", calls = calls("A", 28800, "B", 29100) }, new { id = "L2", calls = calls("B", 29400, "C", 29700) }, new { id = "L3", calls = calls("A", 28500, "C", 30600) } },
                access = new[] { new { zone = "X", stop = "A", accessSeconds = 60, egressSeconds = 60 }, new { zone = "Y", stop = "C", accessSeconds = 60, egressSeconds = 60 } },
                walks = Array.Empty<object>(),
                demand = new[] { new { origin = "X", destination = "Y", passengers = 10, departure = 28680 }, new { origin = "X", destination = "Y", passengers = 5, departure = 30960 } }
            },
            assignmentMethod = "simple-deterministic",
            provenance = new { studyName = "Orario di prova", qualification = "Synthetic timetable", warnings = Array.Empty<string>() }
        }));
        // Later steps must use the inputPath returned by the import, not the file written above.
        string input = (await Route("transit_simulation_import", Args(project, new { inputPath = "timetable.json" }))).GetProperty("inputPath").GetString()!;
        // Reading the study gives its SHA-256; the run is then configured with that hash as
        // expectedInputSha256, which ties the run to this exact file content.
        string hash = (await Route("simulation_inspect", Args(project, new { mode = "schedule", action = "read", parameters = new { inputPath = input } }))).GetProperty("inputSha256").GetString()!;
        string runId = (await Route("simulation_configure", Args(project, new { mode = "schedule", action = "run", parameters = new { inputPath = input, expectedInputSha256 = hash } }))).GetProperty("runId").GetString()!;
        JsonElement job = default;
        // Polls every 50 ms for up to 30 s and stops at the first state other than "running"; if
        // the deadline passes first, job still holds the last running response and the published
        // assertion fails with that job as its message.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(50))
            if ((job = await Route("transport_methods_job", Args(project, new { runId }))).GetProperty("status").GetProperty("state").GetString() != "running") break;
        Assert.True(job.GetProperty("status").GetProperty("published").GetBoolean(), job.ToString());
        return (project, runId, hash);
    }

    [Fact]
    public Task ScheduleStudyCarriesEachRowOnItsEarliestArrivalPath() => InTemp(async folder =>
    {
        var (project, runId, _) = await ScheduleRunAsync(folder);
        // The pointer selects the skim array inside the published result. Trace for the first row:
        // leave X at 28680, walk 60 s to A by 7:59, L1 8:00 to B 8:05, change to L2 at 8:10, reach
        // C at 8:15, walk 60 s to Y at 8:16, so 29760 - 28680 = 1080 s. A value that is not a JSON
        // number is read as null, as for the 8:36 row.
        var skims = (await Route("transport_methods_result", Args(project, new { runId, pointer = "/result/skims" }))).GetProperty("value");
        // Changing at B beats the direct L3: 7:58 to 8:16 door to door. No run is left for the 8:36 row.
        Assert.Equal([1080, null], skims.EnumerateArray().Select(pair => pair.GetProperty("expectedGeneralizedSeconds") is { ValueKind: JsonValueKind.Number } seconds ? seconds.GetDouble() : (double?)null));
    });

    [Fact]
    public Task ScheduleReportShowsPlatformWaitingAndTheSelectedStopsTransfers() => InTemp(async folder =>
    {
        var (project, runId, hash) = await ScheduleRunAsync(folder);
        // Calls the study tool directly with the project directory, instead of going through
        // Route.
        Task<JsonObject> study(object extra) => SimulationStudies.TransitAsync(project.ProjectDirectory, Args(project, extra));
        // The result page carries its report as window.TRANSIT_REPORT.
        string html = (await study(new { mode = "schedule", operation = "result", runId, expectedInputSha256 = hash }))["html"]!.ToString();
        // Cuts out the JSON literal that follows the assignment prefix and ends at the first
        // ";</script>" after it.
        int start = html.IndexOf("window.TRANSIT_REPORT = ", StringComparison.Ordinal) + "window.TRANSIT_REPORT = ".Length;
        var report = JsonNode.Parse(html[start..html.IndexOf(";</script>", start, StringComparison.Ordinal)])!;
        Assert.True(report["platformWaiting"]!["available"]!.GetValue<bool>());
        // The ten boarding L1 at A wait half the five minutes since L3 left: 10 x 150 passenger-seconds.
        var waitingAtA = report["kpiEvidence"]!["waiting"]!.AsArray().Single(stop => stop!["stopId"]!.ToString() == "A")!;
        // L3 left A at 28500 and L1 at 28800, 300 s apart; half of that is 150 s, and 10
        // passengers give 1500 passenger-seconds, with a peak of 10.
        Assert.Equal((1500d, 10d), (waitingAtA["passengerSeconds"]!.GetValue<double>(), waitingAtA["peak"]!.GetValue<double>()));
        // At B the ten passengers alight from L1 and board L2, so the test expects 10 boardings,
        // 10 alightings and a single connection of kind "transfer" carrying 10.
        var stop = await study(new { mode = "schedule", operation = "select-stop", runId, expectedInputSha256 = hash, stopId = "B" });
        var transfer = Assert.Single(stop["connections"]!.AsArray(), connection => connection!["kind"]!.ToString() == "transfer")!;
        Assert.Equal((10d, 10d, 10d), (stop["boardings"]![0]!["passengers"]!.GetValue<double>(), stop["alightings"]![0]!["passengers"]!.GetValue<double>(), transfer["passengers"]!.GetValue<double>()));
    });

    /// <summary>
    /// Writes a small GTFS archive into a new zip, one entry for each table text.
    /// </summary>
    private static void WriteFeed(string file)
    {
        // S1 and S2 lie in the study area, S3 outside. T1 crosses it on weekdays; T2 calls at one stop in it; T3 runs on Sundays.
        var tables = new Dictionary<string, string>
        {
            ["agency.txt"] = "agency_id,agency_name,agency_url,agency_timezone\nA1,Azienda di prova,https://example.org,Europe/Rome\n",
            ["stops.txt"] = "stop_id,stop_name,stop_lat,stop_lon\nS1,Uno,42.41,14.15\nS2,Due,42.45,14.18\nS3,Tre,42.60,14.50\n",
            ["routes.txt"] = "route_id,agency_id,route_short_name,route_type\nR1,A1,1,3\nR2,A1,2,3\n",
            ["trips.txt"] = "route_id,service_id,trip_id\nR1,WEEK,T1\nR2,WEEK,T2\nR1,SUN,T3\n",
            ["stop_times.txt"] = "trip_id,arrival_time,departure_time,stop_id,stop_sequence\nT1,08:00:00,08:00:00,S1,1\nT1,08:05:00,08:05:00,S2,2\nT1,08:30:00,08:30:00,S3,3\n" +
                "T2,09:00:00,09:00:00,S1,1\nT2,09:30:00,09:30:00,S3,2\nT3,10:00:00,10:00:00,S1,1\nT3,10:05:00,10:05:00,S2,2\n",
            ["calendar.txt"] = "service_id,monday,tuesday,wednesday,thursday,friday,saturday,sunday,start_date,end_date\nWEEK,1,1,1,1,1,0,0,20300101,20301231\nSUN,0,0,0,0,0,0,1,20300101,20301231\n"
        };
        // Create mode opens a new archive; entries are written one after another below.
        using var archive = ZipFile.Open(file, ZipArchiveMode.Create);
        // Each StreamWriter is disposed before the next entry is created, which flushes its text
        // into the entry; a zip archive in create mode allows only one entry to be open at a time.
        foreach (var (name, text) in tables)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
    }

    [Fact]
    public Task BaseModelTransitKeepsTheCataloguedFeedInsideTheStudyArea() => InTemp(async folder =>
    {
        // Keeps the previous value, which may be null, so the finally block can restore it or
        // clear the variable.
        var previous = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE");
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", "node");
        try
        {
            var project = await ProjectAsync(Path.Combine(folder, "projects", "area"));
            // The feed and its catalogue sit in a TransitSources folder beside the projects
            // folder.
            Directory.CreateDirectory(Path.Combine(folder, "TransitSources"));
            WriteFeed(Path.Combine(folder, "TransitSources", "feed.zip"));
            // The one catalogue entry names feed.zip by a relative path and carries the country
            // IT, which matches the request below.
            File.WriteAllText(Path.Combine(folder, "TransitSources", "catalog.json"), """{"sources":[{"sourceId":"IT-prova","publisher":"Azienda di prova","country":"IT","path":"feed.zip"}]}""");
            // A triangle (the last point repeats the first). S1 (14.15, 42.41) and S2 (14.18,
            // 42.45) lie below its edge from (14.1, 42.4) to (14.2, 42.5); S3 lies outside.
            var area = new { type = "Polygon", coordinates = new[] { new[] { new[] { 14.1, 42.4 }, new[] { 14.2, 42.4 }, new[] { 14.2, 42.5 }, new[] { 14.1, 42.4 } } } };
            var report = await Route("prepare_base_model_transit", Args(project, new { country = "IT", geometry = area, serviceDate = "2030-01-07" }));
            Assert.True(report.GetProperty("available").GetBoolean(), report.ToString());
            Assert.Equal("Azienda di prova", report.GetProperty("sources")[0].GetProperty("publisher").GetString());
            var summary = report.GetProperty("summary");
            // Only T1 is expected: T2 has one stop inside the area and T3 runs on Sundays, which
            // gives one route, one journey and two stops.
            Assert.Equal((1, 1, 2), (summary.GetProperty("routes").GetInt32(), summary.GetProperty("journeys").GetInt32(), summary.GetProperty("stops").GetInt32()));
            // The archive holds T1 cut to its two calls in the area.
            using var archive = ZipFile.OpenRead(report.GetProperty("archivePath").GetString()!);
            using var stopTimes = new StreamReader(archive.GetEntry("stop_times.txt")!.Open());
            // One header line plus the two calls of T1 inside the area gives three non-empty
            // lines.
            Assert.Equal(3, stopTimes.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", previous); }
    });

    [Fact]
    public Task AdministrativeAreaResolvesFromARegistryFileOfTheSourceFolder() => InTemp(async folder =>
    {
        var previous = Environment.GetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY");
        // Points the download folder into the temporary folder, where the registry below is placed
        // under AdministrativeSources.
        Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", Path.Combine(folder, "Download"));
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "Download", "AdministrativeSources"));
            File.WriteAllText(Path.Combine(folder, "Download", "AdministrativeSources", "registry.json"), """
                {"municipalities":[{"type":"Feature","properties":{"country":"IT","nuts2":"ITI4","nuts3":"ITI44","istat_code":"059018","name":"Ponza"},
                "geometry":{"type":"Polygon","coordinates":[[[12.9,40.9],[13.0,40.9],[13.0,41.0],[12.9,40.9]]]}}]}
                """);
            // This request carries no project fields. The selection names the municipality as
            // "IT_059018", while the registry stores the bare code "059018".
            var resolved = await Route("resolve_administrative_area", new { selection = new { country = "IT", nuts2 = "ITI4", nuts3 = "ITI44", istat = "IT_059018" } });
            // Assert.Single also checks that exactly one feature is returned.
            Assert.Equal("059018", Assert.Single(resolved.GetProperty("municipalities").GetProperty("features").EnumerateArray()).GetProperty("properties").GetProperty("istat_code").GetString());
            // A municipality the registry does not hold in that province is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => Route("resolve_administrative_area", new { selection = new { country = "IT", nuts2 = "ITI4", nuts3 = "ITI44", istat = "IT_058117" } }));
        }
        finally { Environment.SetEnvironmentVariable("BRASARIX_DOWNLOAD_DIRECTORY", previous); }
    });
}

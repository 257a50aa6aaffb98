/*
 * Runs an end-to-end check of LUTI preparation and runs through the service's command dispatcher,
 * using a copy of a real project cut down to three zones with synthetic demand. It first checks
 * automatic region selection, then builds the fixture project and an options file. It then
 * confirms that three bad preparation requests are rejected, prepares a scenario, and runs it
 * three times while timing each step. Next it confirms the source project's revision is unchanged
 * and that options with an unknown key fail without being persisted. When a source folder is
 * configured it also checks official-source allocation totals, and it ends by writing JSON
 * reports.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class LutiPreparationTests
{
    internal static async Task RunAsync(string folder, string sourcePath)
    {
        // Each label, under region id "IT", must yield exactly one automatic region equal to its
        // paired count. For example, "ITH4" must give the sequence [6].
        foreach (var (label,count) in new[]{("ITH4",6),("ITH1",4),("ITH2",4),("ITC4",3),("ITG2",20)})
            if (!LutiPreparation.AutomaticRegions(System.Text.Json.JsonSerializer.SerializeToElement(new { nodes = new { region = new { id = "IT", label } } })).SequenceEqual([count])) throw new Exception("Automatic ISTAT region mismatch.");
        BrasaRixProjectIdentity original = await BrasaRixProjectStore.InspectAsync(sourcePath);
        JsonElement modelElement = await BrasaRixProjectStore.ReadLutiSourceAsync(sourcePath, original.Revision);
        System.Text.Json.Nodes.JsonObject model = System.Text.Json.Nodes.JsonNode.Parse(modelElement.GetRawText())!.AsObject();
        // Keeps the first three zones that have a car demand-access entry. DeepClone is needed
        // because a JsonNode still attached to the original array cannot be added to the new
        // JsonArray.
        var selected = model["zones"]!.AsArray().Where(z => z?["properties"]?["osm_demand_access"]?["car"] != null).Take(3).Select(z => z!.DeepClone()).ToArray();
        if (selected.Length != 3) throw new Exception("Three connected fixture zones required.");
        // Gives every selected zone the same synthetic demand, 23 inhabitants and 10 employees,
        // replacing whatever values the source project held.
        foreach (var node in selected) { node["properties"]!["habitants_total"] = 23; node["properties"]!["employees_total"] = 10; }
        model["zones"] = new System.Text.Json.Nodes.JsonArray(selected);
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(
            Path.Combine(folder, "plugin-network"), "luti-plugin-fixture", "Real topology / three synthetic-demand zones",
            System.Text.Json.JsonSerializer.SerializeToElement(model));
        // The single market override is mapped to the first selected zone's id, so the prepared
        // scenario carries that market's rent. The macro scenario covers 2027 to 2028, and year
        // 2028 is the one queried for diagnostics later.
        var opts = new { study="Plugin annual fixture", year=2026, rateYears=2, mode="car", tripsPerPersonYear=2.3,
            gravityBeta=0.1, automatic=true, regions=Array.Empty<int>(), commercialSuitability=false,
            logRent=new { period=160, elasticity=.2 },
            macroScenarios=new{scenarios=new[]{new{name="trips",label="Annual demand",fromYear=2027,toYear=(int?)2028,variable="demand",factor=1.1}},activeIndex=0},
            marketConditions=new{overrides=new[]{
                new{dnl="031007",code="B1",coverage="20",season="NORMALE",min="1000",max="2000",sale="5",utility="9"}},
                mapping=new[]{new{zone=selected[0]!["properties"]!["id"]!.GetValue<string>(),dnl="031007",code="B1"}},
                derived=new{folder="2025-2",coverage="20",season="NORMALE"}}};
        await System.IO.File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory,"options.json"),
            System.Text.Json.JsonSerializer.Serialize(opts));
        // Each of these three requests must fail. The first uses a wrong project id, the second a
        // revision one ahead of the real one, and the third an options path that climbs out of the
        // project directory.
        await ReleaseAssert(() => Dispatch("luti_prepare", new { projectDirectory=project.ProjectDirectory,
            expectedProjectId="other", expectedRevision=project.Revision, optionsPath="options.json" }));
        await ReleaseAssert(() => Dispatch("luti_prepare", new { projectDirectory=project.ProjectDirectory,
            expectedProjectId=project.ProjectId, expectedRevision=project.Revision+1, optionsPath="options.json" }));
        await ReleaseAssert(() => Dispatch("luti_prepare", new { projectDirectory=project.ProjectDirectory,
            expectedProjectId=project.ProjectId, expectedRevision=project.Revision, optionsPath="../outside.json" }));
        // Polls the job every 50 ms until its state is no longer "running". It gives up after five
        // minutes, and any final state other than "completed" throws with the job's raw JSON.
        async Task<System.Text.Json.JsonElement> WaitFor(System.Text.Json.JsonElement start)
        {
            var guard = System.Diagnostics.Stopwatch.StartNew();
            JsonElement job;
            do { await Task.Delay(50);
                job = await Dispatch("luti_job",new{projectDirectory=project.ProjectDirectory,jobId=start.GetProperty("jobId").GetString()!});
                if (guard.Elapsed.TotalMinutes > 5) throw new TimeoutException();
            } while (job.GetProperty("state").GetString()=="running");
            if (job.GetProperty("state").GetString() != "completed") throw new Exception(job.GetRawText());
            return job;
        }
        // The timer starts before dispatch, so prepareSeconds includes queueing, polling delay and
        // publication, not just computation.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        JsonElement startElement = await Dispatch("luti_prepare",new{projectDirectory=project.ProjectDirectory,
            expectedProjectId=project.ProjectId,expectedRevision=project.Revision,optionsPath="options.json"});
        JsonElement job = await WaitFor(startElement);
        double prepareSeconds = timer.Elapsed.TotalSeconds;
        // The completed job reports the scenario path relative to the project directory, and the
        // later reads and runs depend on that.
        string scenarioPath = job.GetProperty("sourcePath").GetString()!;
        string preparedText = await System.IO.File.ReadAllTextAsync(Path.Combine(project.ProjectDirectory,scenarioPath));
        System.Text.Json.Nodes.JsonNode prepared = System.Text.Json.Nodes.JsonNode.Parse(preparedText)!;
        // The first market's first monthly rent per square metre must be exactly 7, which the
        // failure message calls the shared OMI midpoint.
        if (prepared["scenario"]!["markets"]![0]!["monthlyRentPerM2"]![0]!.GetValue<double>() != 7) throw new Exception("OMI midpoint not shared.");
        var elapsed = new List<double>(); var diagnostics = new List<JsonElement>();
        // Three identical runs are timed separately, with the timer restarted each time, so
        // runSeconds holds three values and none is dropped as warm-up.
        for(int n=0;n<3;n++){ timer.Restart();
            JsonElement startRun = await Dispatch("luti_start",new{projectDirectory=project.ProjectDirectory,
                expectedProjectId=project.ProjectId,expectedRevision=project.Revision,scenarioPath});
            JsonElement result = await WaitFor(startRun);
            elapsed.Add(timer.Elapsed.TotalSeconds);
            diagnostics.Add(await Dispatch("luti_result",new{projectDirectory=project.ProjectDirectory,
                runId=result.GetProperty("runId").GetString()!,year=2028}));}
        // Preparation and runs worked on the new fixture project, so the source project's revision
        // must still match the one read at the start.
        if ((await BrasaRixProjectStore.InspectAsync(sourcePath)).Revision != original.Revision)
            throw new Exception("Source project changed.");
        System.Text.Json.Nodes.JsonObject invalid = System.Text.Json.JsonSerializer.SerializeToNode(opts)!.AsObject();
        // Adding a key the options format does not define should make preparation fail, unlike the
        // three earlier cases that are rejected at dispatch.
        invalid["unknownControl"] = true;
        await System.IO.File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory,"invalid.json"),invalid.ToJsonString());
        JsonElement rejected = await Dispatch("luti_prepare",new{projectDirectory=project.ProjectDirectory,
            expectedProjectId=project.ProjectId,expectedRevision=project.Revision,optionsPath="invalid.json"});
        // Polls every 20 ms with no time limit. The job must end in "failed" with "persisted"
        // false, so nothing from the bad options is published.
        do { await Task.Delay(20);
            job = await Dispatch("luti_job",new{projectDirectory=project.ProjectDirectory,jobId=rejected.GetProperty("jobId").GetString()!});
        } while(job.GetProperty("state").GetString()=="running");
        if(job.GetProperty("state").GetString()!="failed"||job.GetProperty("persisted").GetBoolean())
            throw new Exception("Invalid preparation published.");
        // The official-source check runs only when this environment variable names a folder
        // holding the three archives copied below.
        string sourceDirectory = Environment.GetEnvironmentVariable("BRASARIX_LUTI_TEST_SOURCES");
        if(sourceDirectory is not null){
            string cache = Path.Combine(project.ProjectDirectory,"luti-sources"); Directory.CreateDirectory(cache);
            foreach(string name in new[]{"R06_21.zip","R06_11_WGS84.zip","dati-sce_2011.zip"})
                File.Copy(Path.Combine(sourceDirectory,name),Path.Combine(cache,name));
            // Copies the source project's study-area metadata into the same cache path inside the
            // fixture project.
            string meta = Path.Combine(project.ProjectDirectory,"cache","regional-pbf"); Directory.CreateDirectory(meta);
            File.Copy(Path.Combine(sourcePath,"cache","regional-pbf","study-area-osm.meta.json"),
                Path.Combine(meta,"study-area-osm.meta.json"));
            var remote = System.Text.Json.JsonSerializer.SerializeToNode(opts)!.AsObject();
            // Asks for automatic regional source selection and employment on top of the base
            // options.
            remote["istatRegions"]="auto"; remote["includeEmployment"]=true;
            await System.IO.File.WriteAllTextAsync(Path.Combine(project.ProjectDirectory,"official.json"),remote.ToJsonString());
            JsonElement acquiredStart = await Dispatch("luti_prepare",new{projectDirectory=project.ProjectDirectory,
                expectedProjectId=project.ProjectId,expectedRevision=project.Revision,optionsPath="official.json"});
            JsonElement acquired = await WaitFor(acquiredStart);
            System.Text.Json.Nodes.JsonArray markets = System.Text.Json.Nodes.JsonNode.Parse(await System.IO.File.ReadAllTextAsync(
                Path.Combine(project.ProjectDirectory,acquired.GetProperty("sourcePath").GetString()!)))!["scenario"]!["markets"]!.AsArray();
            // Sums the occupied values of the first two markets, each a JSON array of numbers.
            double totalLow=markets[0]!["occupied"]!.AsArray().Sum(o=>o!.GetValue<double>()), totalHigh=markets[1]!["occupied"]!.AsArray().Sum(p=>p!.GetValue<double>());
            // Both totals must match their expected constants to within 0.01.
            if(Math.Abs(totalLow-65783.44367975177)>.01 || Math.Abs(totalHigh-46340.02177630002)>.01)
                throw new Exception("Official Node allocation does not conserve study-mask counts.");
            await File.WriteAllTextAsync(Path.Combine(folder,"plugin-official-sources.json"),System.Text.Json.JsonSerializer.Serialize(new{
                automaticRegion=true,renderedTotalLow=totalLow,renderedTotalHigh=totalHigh,sourcePath=acquired.GetProperty("sourcePath").GetString()!,
                project=project.ProjectDirectory,scope="Automatic FVG source selection and same study-mask totals across three fixture allocation cells; preparation only, no census-demand forecast."}));
        }
        // Records the original project's id and revision with the fixture's counts, timings and
        // the 2028 diagnostics. The arc count comes from the first coupling network in the
        // prepared scenario.
        await File.WriteAllTextAsync(Path.Combine(folder,"plugin-preparation.json"),System.Text.Json.JsonSerializer.Serialize(new{ok=true,projectId=original.ProjectId,
            revision=original.Revision,projectDirectory=project.ProjectDirectory,scenarioPath,selectedZones=3,
            nodes=model["nodes"]!.AsArray().Count,links=model["links"]!.AsArray().Count,arcs=prepared["coupling"]!["networks"]![0]!["arcs"]!.AsArray().Count,
            prepareSeconds,runSeconds=elapsed,diagnostics,timingBasis=
 "Three selected zones with synthetic demand on the complete real road topology; local cached IO and durable publication included, 50 ms job polling included, process startup excluded; no warm-up run discarded."},LutiService.JsonOptions));
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new{ok=true,prepareSeconds,runSeconds=elapsed}));
    }
    /// <summary>
    /// Serializes the anonymous arguments to a JsonElement and passes null as the dispatcher's
    /// third argument.
    /// </summary>
    internal static Task<JsonElement> Dispatch(string cmd, object args) => LutiService.DispatchAsync(cmd,System.Text.Json.JsonSerializer.SerializeToElement(args),null);
    /// <summary>
    /// Succeeds only when the action throws InvalidDataException or InvalidOperationException. Any
    /// other exception propagates unchanged, and a normal return is reported as an accepted invalid
    /// preparation.
    /// </summary>
    internal static async Task ReleaseAssert(Func<Task<JsonElement>> action){
        try{await action();}catch(Exception ex) when(ex is InvalidDataException or InvalidOperationException){return;}
        throw new Exception("Invalid preparation accepted.");
    }
}

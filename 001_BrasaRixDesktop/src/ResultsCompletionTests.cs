/*
 * Runs two end-to-end checks against a disposable project under a fixed QA folder. Due saves and
 * runs a DUE simulation from a current "luce" static run, then checks its KPIs, tables and CSV
 * export at several aggregation widths and writes JSON evidence to the output folder. Presentation
 * opens the main window offscreen and drives its private result pages by reflection, checking the
 * layout each page reports. Presentation reads the due-identity.json that Due writes, so Due must
 * first run with the same output folder. Each check returns 0 on success; Due signals failure by
 * throwing, Presentation by returning 1.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaRix.Desktop;

// Native disposable DUE verification. Raw matrix results and cost are never read.
internal static class ResultsCompletionTests
{
    internal static async Task<int> Due(string projectPath, string output)
    {
        // Refuses any project whose full path is outside the QA folder, compared
        // case-insensitively, because the run saves a simulation into the project.
        if (!Path.GetFullPath(projectPath).StartsWith(
            @"D:\BrasaRixData\QA\",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use a disposable project.");
        Directory.CreateDirectory(output);
        // The inspected project id and revision go into every later request as the expected
        // values.
        var project=await BrasaRixProjectStore.InspectAsync(projectPath);
        var catalog=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",
            System.Text.Json.JsonSerializer.SerializeToElement(new{projectPath}));
        // Takes the first catalog run that is not stale and uses the "luce" algorithm; First
        // throws if there is none, so the project needs such a run.
        var source=catalog.GetProperty("runs").EnumerateArray().First(r=>
            !r.GetProperty("stale").GetBoolean()&&
            r.GetProperty("method").GetProperty("algorithm").GetString()=="luce")
            .GetProperty("runId").GetString()!;
        // A 0 to 900 second window with a single profile entry of three intervals; the polygon
        // stays null unless a file supplies one.
        var request=new JsonObject{
            ["expectedProjectId"]=project.ProjectId,
            ["expectedRevision"]=project.Revision,
            ["sourceStaticRunId"]=source,
            ["name"]="Pescara DUE saved KPI verification",
            ["calculationMethod"]="due",
            ["startSeconds"]=0,["endSeconds"]=900,["polygon"]=null,
            ["assignmentTimeProfile"]=new JsonArray {new JsonObject{
                ["startSeconds"]=0,["endSeconds"]=900,["intervalCount"]=3}}
        };
        // An optional due-polygon.json placed in the output folder beforehand replaces the null
        // polygon with its parsed contents.
        var polygon=Path.Combine(output,"due-polygon.json");
        if(File.Exists(polygon)) request["polygon"]=JsonNode.Parse(
            File.ReadAllText(polygon));
        var saved=await WithinDaySubnetworks.DispatchAsync(projectPath,
            "within_day_save",System.Text.Json.JsonSerializer.SerializeToElement(request));
        // The save response supplies the id and version, which are added to the same request so
        // the run that follows addresses the saved simulation.
        request["id"]=saved.GetProperty("id").GetString();
        request["version"]=saved.GetProperty("version").GetInt32();
        // Started just before the run, so the reported elapsed time covers the solve and every
        // check after it.
        var timer=Stopwatch.StartNew();
        var run=await WithinDaySubnetworks.DispatchAsync(projectPath,"within_day_run",
            System.Text.Json.JsonSerializer.SerializeToElement(request));
        File.WriteAllText(Path.Combine(output,"due-result.json"),run.GetRawText());
        var result=run.GetProperty("run");
        // Shared argument object; the loop below and the CSV export rewrite its aggregation and
        // period fields in place.
        var args=new JsonObject{
            ["expectedProjectId"]=project.ProjectId,
            ["expectedRevision"]=project.Revision,
            ["method"]="dynamic",
            ["simulationId"]=request["id"].DeepClone(),
            ["simulationVersion"]=request["version"].DeepClone(),
            ["resultId"]=result.GetProperty("id").GetString(),
            ["period"]=-1,["aggregationSeconds"]=300,["length"]=25
        };
        var kpis=await DynamicPerformanceStore.ReadAsync(projectPath,
            "dynamic_kpi_catalog",System.Text.Json.JsonSerializer.SerializeToElement(args));
        // Guards against the run having been solved by a provider other than DUE.
        if(result.GetProperty("summary").GetProperty("calculationMethod").GetString()!="due")
            throw new Exception("Unexpected numerical provider.");
        // DUE has no native GLTM time-series; its aggregate measures remain the
        // authoritative result of the delayed dynamic-user-equilibrium solve.
        if(!kpis.GetProperty("available").GetBoolean()
            ||kpis.GetProperty("nativeCurves").GetBoolean())
            throw new Exception("DUE must retain aggregated KPIs without native GLTM curves.");
        // Collects one entry per aggregation width for the final report.
        var evidence=new JsonArray();
        // The retained solution can be tabulated over any displayed GLTM window;
        // OD rows remain generated endpoint aggregates while physical edge rows
        // expose the full robust assignment measures. These widths validate the DUE solution at multiple AW.
        foreach(var width in new[]{300,600,900,1200,1800})
        {
            // Widths run 300 to 1800 seconds; each pass reads period 0 at that width.
            args["aggregationSeconds"]=width;
            args["period"]=0;
            var network=await DynamicPerformanceStore.ReadAsync(projectPath,
                "dynamic_kpi_period",System.Text.Json.JsonSerializer.SerializeToElement(args));
            var od=await DynamicPerformanceStore.ReadAsync(projectPath,
                "dynamic_od_page",System.Text.Json.JsonSerializer.SerializeToElement(args));
            var arc=await DynamicPerformanceStore.ReadAsync(projectPath,
                "dynamic_arc_page",System.Text.Json.JsonSerializer.SerializeToElement(args));
            // Fails when the arc page has no rows or the OD page reports no records.
            if(arc.GetProperty("data").GetArrayLength()==0
                ||od.GetProperty("recordsTotal").GetInt64()==0)
                throw new Exception("DUE table data is missing.");
            // DUE has no native GLTM solution curve. Its authoritative measures
            // are the retained assignment, which is conserved by every
            // displayed 5-to-30 minute aggregation interval.
            const double fixedTolerance=0.000_01d;
            // The allowed network residual scales with the solve: for a physicalResidual of 1e-6
            // and totalDemand of 5000 it is 0.005; for zero demand the product is 0 and the 1e-5
            // floor applies.
            var physicalTolerance=Math.Max(
                fixedTolerance,
                result.GetProperty("summary").GetProperty("physicalResidual").GetDouble()*
                result.GetProperty("summary").GetProperty("totalDemand").GetDouble());
            if(Math.Abs(network.GetProperty("residual").GetDouble())>physicalTolerance)
                throw new Exception("DUE KPI residual exceeds the retained physical solution residual.");
            // Every arc row must carry every column the arc results table defines, or the missing
            // name is reported.
            foreach(var row in arc.GetProperty("data").EnumerateArray())
                foreach(var c in ArcResultsTable.Columns)
                    if(!row.TryGetProperty(c,out _))
                        throw new Exception("Missing arc KPI: "+c);
            evidence.Add(new JsonObject{
                ["widthSeconds"]=width,
                ["network"]=JsonNode.Parse(network.GetRawText()),
                ["odRows"]=od.GetProperty("recordsTotal").GetInt64(),
                ["arcRows"]=arc.GetProperty("recordsTotal").GetInt64()
            });
        }
        // Restores the 300 second width and period 0 that the loop left at 1800, and asks for
        // dynamic arc rows with one field per table column at factor 1.
        args["aggregationSeconds"]=300;
        args["period"]=0;
        args["arcs"]=true;
        args["dynamic"]=true;
        args["fields"]=new JsonArray(ArcResultsTable.Columns.Select(c=>
            new JsonObject{["name"]=c,["label"]=c,["factor"]=1}).ToArray());
        var arcCsv=await AssignmentOdCsv.ExportAsync(projectPath,
            Path.Combine(output,"due-arcs.csv"),
            System.Text.Json.JsonSerializer.SerializeToElement(args));
        // Identity of the saved simulation and its result, written for Presentation to reopen the
        // same run.
        var stale=new JsonObject{
            ["projectPath"]=projectPath,
            ["expectedProjectId"]=project.ProjectId,
            ["expectedRevision"]=project.Revision,
            ["method"]="dynamic",
            ["simulationId"]=request["id"].DeepClone(),
            ["runId"]=result.GetProperty("id").GetString()
        };
        File.WriteAllText(Path.Combine(output,"due-identity.json"),
            stale.ToJsonString());
        var report=Path.Combine(output,"due-check.json");
        // The report is written only after every check passed, so its presence with passed true
        // marks success.
        File.WriteAllText(report,new JsonObject{
            ["passed"]=true,
            ["elapsedSeconds"]=timer.Elapsed.TotalSeconds,
            ["summary"]=JsonNode.Parse(result.GetProperty("summary").GetRawText()),
            ["intervals"]=evidence,
            ["csv"]=JsonNode.Parse(arcCsv.GetRawText())
        }.ToJsonString());
        // Any failed check has already thrown, so reaching here always means success.
        return 0;
    }

    // Capture actual contiguous product pages and the rendered single-road
    // window.
    internal static int Presentation(string projectPath,string output,string assets)
    {
        // Same disposable-folder guard as Due, because the window opens and writes into the
        // project.
        if(!Path.GetFullPath(projectPath).StartsWith(
            @"D:\BrasaRixData\QA\",StringComparison.OrdinalIgnoreCase))
            throw new Exception("Use a disposable project.");
        // Explicit shutdown keeps the application alive while windows open and close; only the
        // finally block ends it.
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        // Stays 1 unless every step completes, because the handler catches all exceptions.
        var exit=1;
        // The test runs in Startup so the window, WebView2 and dispatcher exist; app.Run blocks
        // until Shutdown.
        app.Startup+=async(_,_)=>{
            MainWindow? main=null;
            try
            {
                var host=await EvteRiaContentHost.StartAsync(assets);
                // A unique pipe name per run keeps concurrent test instances apart; the window is
                // placed far offscreen and kept out of focus and the taskbar.
                main=new MainWindow(host,DesktopOptions.Parse([
                    "--evteria-root",assets,"--open-project",projectPath,
                    "--agent-pipe","result-presentation-test-"+Guid.NewGuid().ToString("N")]))
                {WindowStartupLocation=WindowStartupLocation.Manual,
                    Left=-20000,Top=-20000,ShowActivated=false,ShowInTaskbar=false};
                main.Show();
                var browser=(WebView2)main.FindName("Browser");
                var started=DateTime.UtcNow;
                // Polls every 100 ms until WebView2 is ready and the page map reports an opened
                // native project; ExecuteScriptAsync returns JSON, so a true result arrives as the
                // string "true".
                while(browser.CoreWebView2==null||
                    await browser.ExecuteScriptAsync(
                        "typeof getBrasaRixMap==='function'&&!!"+
                        "getBrasaRixMap()?.brasaRixNativeProject")!="true")
                {
                    // Gives up after 90 seconds of polling.
                    if(DateTime.UtcNow>started.AddSeconds(90))
                        throw new TimeoutException("Main project did not open.");
                    await Task.Delay(100);
                }
                // Confirms the offscreen placement survived showing the window.
                if(main.Left>-10000||main.ShowActivated||main.ShowInTaskbar)
                    throw new Exception("Test window must remain offscreen.");
                var project=await BrasaRixProjectStore.InspectAsync(projectPath);
                var catalog=await AssignmentNativeCommands.DispatchAsync("assignment_catalog",
                    System.Text.Json.JsonSerializer.SerializeToElement(new{projectPath}));
                // Unlike Due, takes the first non-stale run of any algorithm.
                var run=catalog.GetProperty("runs").EnumerateArray()
                    .First(r=>!r.GetProperty("stale").GetBoolean())
                    .GetProperty("runId").GetString()!;
                var evidence=new JsonArray();
                // The page presenter is non-public, so it is reached by reflection and its result
                // cast to Task<JsonElement>.
                var method=typeof(MainWindow).GetMethod("PresentResultsAsync",
                    System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
                // Adds the project path and expected identity to each request, awaits the page and
                // keeps its returned presentation as evidence; a hidden page fails the test.
                async Task Present(JsonObject args)
                {
                    Console.WriteLine("Present "+args["method"]+" "+args["view"]);
                    Console.Out.Flush();
                    args["projectPath"]=projectPath;
                    args["expectedProjectId"]=project.ProjectId;
                    args["expectedRevision"]=project.Revision;
                    var result=await (Task<JsonElement>)method.Invoke(main,[
                        System.Text.Json.JsonSerializer.SerializeToElement(args)])!;
                    if(!result.GetProperty("presentation").GetProperty("visible").GetBoolean())
                        throw new Exception("Requested page is hidden.");
                    var presentation=result.GetProperty("presentation");
                    // Only the OD and arc tables are checked for geometry: actions last, a header
                    // at most 60 px tall, and exactly two header controls each 38 px within 1 px.
                    if(args["view"]!.ToString() is "od" or "arcs")
                    {
                        var table=presentation.GetProperty("table");
                        Console.WriteLine(table.GetRawText());
                        if(!table.GetProperty("actionsLast").GetBoolean())
                            throw new Exception("Result actions must follow the other sidebar controls.");
                        if(table.GetProperty("headerHeight").GetDouble()>60)
                            throw new Exception("Result header must occupy one compact row.");
                        if(!table.GetProperty("headerControls").GetBoolean()||
                            table.GetProperty("controlHeights").GetArrayLength()!=2)
                            throw new Exception("Table controls must be in its header.");
                        foreach(var height in table.GetProperty("controlHeights")
                            .EnumerateArray())
                            if(Math.Abs(height.GetDouble()-38)>1)
                                throw new Exception("Table control height must match the standard.");
                    }
                    evidence.Add(JsonNode.Parse(result.GetRawText())!);
                }
                await Present(new JsonObject{["method"]="static",["view"]="od",
                    ["runId"]=run});
                await Present(new JsonObject{["method"]="static",["view"]="arcs",
                    ["runId"]=run});
                await Present(new JsonObject{["method"]="day",
                    ["view"]="configuration"});
                // evidence[^1] is the day configuration page just presented; each of its fields
                // must also be 38 px within 1 px.
                foreach(var field in evidence[^1]!["presentation"]!["fields"]!
                    .AsArray())
                {
                    if(Math.Abs(field!["height"]!.GetValue<double>()-38)>1)
                        throw new Exception("Calendar control geometry differs from the shared field.");
                }
                // Each run action must be neither a details element nor bordered or filled.
                foreach(var action in evidence[^1]!["presentation"]!["runControls"]!
                    .AsArray())
                {
                    if(action!["tag"]!.GetValue<string>()=="DETAILS"||
                        action["border"]!.GetValue<string>()!="0px"||
                        action["background"]!.GetValue<string>()!="rgba(0, 0, 0, 0)")
                        throw new Exception("Day-to-day run actions remain inside a card.");
                }
                var dayCard=evidence[^1]!["presentation"]!["outerCard"]!;
                if(dayCard["border"]!.GetValue<string>()!="0px"||
                    dayCard["background"]!.GetValue<string>()!="rgba(0, 0, 0, 0)")
                    throw new Exception("Day-to-day outer card remains styled.");
                File.WriteAllText(Path.Combine(output,
                    "static-presentation-check.json"),new JsonObject{
                        ["passed"]=true,["views"]=evidence.DeepClone()}.ToJsonString());
                    // Reads the identity Due wrote, so this throws if Due has not run with this
                    // output folder.
                    var identity=JsonNode.Parse(File.ReadAllText(
                        Path.Combine(output,"due-identity.json")))!.AsObject();
                // The same disposable project is reused after each product page.
                foreach(var view in new[]{"od","arcs","kpi"})
                {
                    // Cloned per view because Present adds fields to the object it is given.
                    var request=identity.DeepClone().AsObject();
                    request["view"]=view;
                    await Present(request);
                }
                // Report the unsaved and busy state of every embedded editor.
                foreach(var window in app.Windows.OfType<ResultsStudioWindow>())
                {
                    // The embedded browser is a private field, read by reflection to query page
                    // state.
                    var web=(WebView2)typeof(ResultsStudioWindow).GetField(
                        "browser",System.Reflection.BindingFlags.Instance|
                        System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                    // Only logs unsaved and busy flags of each page; optional chaining yields
                    // undefined where a page is not loaded.
                    var state=await web.ExecuteScriptAsync(
                        "JSON.stringify({static:window.brasaRixStaticSetup?."+
                        "hasUnsavedChanges,day:window.brasaRixDayToDaySetup?.hasUnsavedChanges,"+
                        "dynamic:window.brasaRixWithinDaySubnetworks?.hasUnsavedChanges,"+
                        "micro:window.brasaRixSubnetworks?.hasUnsavedChanges,"+
                        "busy:window.brasaRixCalendarBusy?.() || window.brasaRixRoadWorkflowBusy || "+
                        "window.brasaRixWithinDaySubnetworkBusy || window.brasaRixMicroSubnetworkBusy})");
                    Console.WriteLine("Close state "+state);
                }
                // A project switch to another folder must retire the orphaned
                // Road Sim and create exactly one replacement. Repeat the
                // command to verify the same project reuses its window.
                Console.WriteLine("Preparing independent copy");
                // The copy lives under the output folder and is copied only once, so repeated runs
                // reuse it.
                var replacement=Path.Combine(output,"single-road-copy");
                Directory.CreateDirectory(replacement);
                var source=Path.Combine(projectPath,"project.sqlite");
                var target=Path.Combine(replacement,"project.sqlite");
                if(!File.Exists(target)) File.Copy(source,target);
                Console.WriteLine("Opening independent copy");
                // Opened twice for the same copied project; the second call must reuse the window
                // made by the first.
                await main.ShowResultsStudioAsync(System.Text.Json.JsonSerializer.SerializeToElement(
                    new{projectPath=replacement}));
                Console.WriteLine("Opening independent copy");
                await main.ShowResultsStudioAsync(System.Text.Json.JsonSerializer.SerializeToElement(
                    new{projectPath=replacement}));
                // The main window's private map of results windows must hold exactly one entry
                // after both calls.
                var windows=(System.Collections.IDictionary)typeof(MainWindow)
                    .GetField("resultsWindows",
                    System.Reflection.BindingFlags.Instance|
                    System.Reflection.BindingFlags.NonPublic)!.GetValue(main)!;
                if(windows.Count!=1)
                    throw new Exception("Road Sim must have exactly one project window.");
                Console.WriteLine("Single Road Sim window verified after project switch and repeated opening.");
                File.WriteAllText(Path.Combine(output,"presentation-check.json"),
                    new JsonObject{["passed"]=true,["views"]=evidence}.ToJsonString());
                // Set last so any earlier throw leaves the exit code at 1.
                exit=0;
            }
            catch(Exception e){Console.Error.WriteLine(e);}
            finally
            {
                // Close embedded editors as well as the top-level project
                // window, otherwise a clean right-click editor can leave the
                // WPF dispatcher alive after exit.
                if(main!=null)
                {
                    // Snapshotted with ToArray because closing a window changes app.Windows during
                    // enumeration.
                    foreach(var window in app.Windows.Cast<Window>()
                        .Where(w=>w!=main).ToArray()) window.Close();
                    main.Close();
                }
                // Ends app.Run, which then returns the exit code.
                app.Shutdown();
            }
        };
        app.Run();
        return exit;
    }
}

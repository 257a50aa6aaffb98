/*
 * Self-checks for road network KPI publication. `Run` builds a throwaway SQLite fixture with
 * hand-computable arcs and compares what `RoadPerformanceStore` publishes against analytic values.
 * It then checks that a saved snapshot ignores later network edits, that a rolled-back publication
 * leaves no rows, and that signal plans are handled. `RunProjectAsync` repeats the check on a
 * disposable copy of a real project by comparing a historical assignment run with a freshly
 * computed one. `RunUi` reads that step's `project-kpi-check.json`, so it must run afterwards; it
 * drives the WebView2 results window offscreen and captures screenshots.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using SignalAssignment_GPT;

namespace BrasaRix.Desktop;

internal static class RoadPerformanceTests {
  internal static int Run(string output) {
    Directory.CreateDirectory(output);
    // A GUID in the file name gives every call a new, empty database, so the CREATE TABLE
    // statements below cannot collide with an earlier run's tables.
    var database = new SqliteConnection("Data Source=" + Path.Combine(output, "kpi-fixture-" + Guid.NewGuid().ToString("N") + ".sqlite"));
    try {
      database.Open();
      using(var command = database.CreateCommand()) {
        // Period is 2 h. Link lengths are metres and speeds are km/h: link 0 is 1000 m at 36 km/h,
        // a 100 s reference time. Link 2 has no capacity. Peak demand 110 equals served 100 plus
        // unserved 5 plus intrazonal 5, so the accounting residual is zero.
        command.CommandText = @"PRAGMA foreign_keys=ON;
CREATE TABLE ms_assignment_runs(run_id TEXT PRIMARY KEY,project_id TEXT,source_revision INTEGER,period_hours REAL,peak_vehicle_rate REAL,served_vehicle_rate REAL,unserved_vehicle_rate REAL,intrazonal_vehicle_rate REAL,road_arcs INTEGER);
CREATE TABLE ms_assignment_arcs(run_id TEXT,link_ordinal INTEGER,flow_vehicles_per_hour REAL,travel_time_seconds REAL);
CREATE TABLE links(ordinal INTEGER PRIMARY KEY,leng REAL,sped REAL,capa REAL);
INSERT INTO ms_assignment_runs VALUES('fixture','test',1,2,110,100,5,5,3);
INSERT INTO links VALUES(0,1000,36,100),(1,2000,72,100),(2,500,36,NULL);
INSERT INTO ms_assignment_arcs VALUES('fixture',0,150,150),('fixture',1,50,120),('fixture',2,0,50);";
        command.ExecuteNonQuery();
      }
      using(var transaction = database.BeginTransaction()) {
        // Expected values assume flow is vehicles per hour times the 2 h period. Link 0 gives
        // 150·1·2 = 300 veh-km and link 1 gives 50·2·2 = 200, so 500 in total. Vehicle-seconds are
        // (150·150 + 50·120)·2 = 57000. Delays of 50 s and 20 s give (7500 + 1000)·2 = 17000 s,
        // which is 17/3.6 h.
        var metrics = RoadPerformanceStore.Publish(database, transaction, "fixture");
        Near(metrics, "vehicleKilometres", 500);
        Near(metrics, "totalVehicleHours", 57000d / 3600d);
        Near(metrics, "delayVehicleHours", 17d / 3.6);
        // Mean speed is 500 km over 57000/3600 h. Delay per served user is 17/3.6 h × 60 min over
        // 100·2 = 200 served vehicles, which gives 17/12 min. Served share is 100/105 = 20/21.
        Near(metrics, "meanSpeedKph", 36000d / 1140d);
        Near(metrics, "meanDelayMinutesPerServedUser", 17d / 12d);
        Near(metrics, "servedDemandShare", 20d / 21d);
        // Only link 0 exceeds capacity (150/100 = 1.5), and it is 1 km long. Link 2's NULL
        // capacity leaves two arcs with a known capacity.
        Near(metrics, "overloadedArcCount", 1);
        Near(metrics, "overloadedLengthKm", 1);
        Near(metrics, "capacityKnownArcCount", 2);
        Near(metrics, "demandAccountingResidual", 0);
        // The delay histogram must count all three arcs, including link 2 whose capacity is
        // unknown.
        if(metrics.GetProperty("delayDistribution").GetProperty("bins").EnumerateArray().ToArray().Sum(value => value.GetProperty("arcCount").GetInt32()) != 3)
          throw new Exception("Distribution must cover all known roads.");
        // `AttachArcs` adds a "performance" object to each arc JSON node, matched by ordinal. Only
        // link 0 is requested here.
        var arcs = new JsonArray(new JsonObject { ["ordinal"] = 0 });
        RoadPerformanceStore.AttachArcs(database, transaction, "fixture", arcs);
        var first = JsonSerializer.SerializeToElement(arcs[0]!["performance"]);
        Near(first, "referenceSeconds", 100);
        Near(first, "delaySeconds", 50);
        Near(first, "volumeCapacityRatio", 1.5);
        // The 12.5 vehicle hours come from 150 veh/h × 150 s × 2 h / 3600.
        Near(first, "vehicleKilometres", 300);
        Near(first, "vehicleHours", 12.5);
        transaction.Commit();
      }
      // A published row is an immutable native result snapshot. Mutating the
      // project network must not alter the already persisted KPI values.
      using(var mutate = database.CreateCommand()) { mutate.CommandText = "UPDATE links SET sped=1 WHERE ordinal=0"; mutate.ExecuteNonQuery(); }
      using(var transaction = database.BeginTransaction()) {
        // After the edit, link 0's reference speed would be 1 km/h. The expected delay is still
        // 17/3.6 because `ReadOrPublish` must return the row already stored for "fixture" instead
        // of recomputing it.
        Near(RoadPerformanceStore.ReadOrPublish(database, transaction, "fixture"), "delayVehicleHours", 17d / 3.6);
        transaction.Commit();
      }
      // A rolled back publication must leave no KPI rows behind.
      using(var transaction = database.BeginTransaction()) {
        using(var command = database.CreateCommand()) {
          command.Transaction = transaction;
          // The "rollback" run copies the fixture's run and arc rows inside the transaction.
          // Rolling back must therefore remove both the copied inputs and whatever `Publish`
          // wrote.
          command.CommandText = "INSERT INTO ms_assignment_runs SELECT 'rollback',project_id,source_revision,period_hours,peak_vehicle_rate,served_vehicle_rate,unserved_vehicle_rate,intrazonal_vehicle_rate,road_arcs FROM ms_assignment_runs WHERE run_id='fixture'; INSERT INTO ms_assignment_arcs SELECT 'rollback',link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM ms_assignment_arcs WHERE run_id='fixture';";
          command.ExecuteNonQuery();
        }
        RoadPerformanceStore.Publish(database, transaction, "rollback");
        transaction.Rollback();
      }
      // The count runs outside any transaction, after the rollback, so it sees only committed
      // rows.
      using(var count = database.CreateCommand()) { count.CommandText = "SELECT count(*) FROM ms_assignment_network_kpis WHERE run_id='rollback'"; if(Convert.ToInt64(count.ExecuteScalar()!) != 0L) throw new Exception("Rollback must remove published KPI rows."); }
      // Signal checks run last because they restore link 0's speed to 36 and then roll back their
      // own changes.
      CheckSignals(database);
      // The JSON summary is written only after every check above has passed, because any failure
      // throws first.
      File.WriteAllText(Path.Combine(output, "road-kpis.json"), "{\"passed\":true,\"checks\":[\"analytic arc values\",\"network accounting\",\"distribution coverage\",\"immutable snapshot\",\"transaction rollback\",\"aggregate and lane-group zero-flow signals\"]}");
      return 0;
    } finally { database.Dispose(); }
  }

  // Synthetic Webster-style case with two stages of 40.5 s green. The expected
  // zero-flow waiting time is 12.24548611 vehicle hours.
  static void CheckSignals(SqliteConnection db) {
    // Everything in this method shares one transaction and one command, so rows inserted for one
    // plan remain visible to the next iteration.
    using var transaction = db.BeginTransaction();
    using var command = db.CreateCommand();
    command.Transaction = transaction;
    // This undoes the speed of 1 set by the snapshot test, so link 0 is back to its 100 s
    // free-flow time before the signal delay is added.
    command.CommandText = @"UPDATE links SET sped=36 WHERE ordinal=0;
CREATE TABLE ms_assignment_method_GPT(run_id TEXT PRIMARY KEY,metadata_json TEXT);
INSERT INTO ms_assignment_runs SELECT 'aggregate',project_id,source_revision,period_hours,peak_vehicle_rate,served_vehicle_rate,unserved_vehicle_rate,intrazonal_vehicle_rate,road_arcs FROM ms_assignment_runs WHERE run_id='fixture';
INSERT INTO ms_assignment_runs SELECT 'groups',project_id,source_revision,period_hours,peak_vehicle_rate,served_vehicle_rate,unserved_vehicle_rate,intrazonal_vehicle_rate,road_arcs FROM ms_assignment_runs WHERE run_id='fixture';
INSERT INTO ms_assignment_arcs SELECT 'aggregate',link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM ms_assignment_arcs WHERE run_id='fixture';
INSERT INTO ms_assignment_arcs SELECT 'groups',link_ordinal,flow_vehicles_per_hour,travel_time_seconds FROM ms_assignment_arcs WHERE run_id='fixture';";
    command.ExecuteNonQuery();
    // The loop checks two plan shapes. The first (`false`) is a version 1 plan whose approach
    // lists the green stage directly. The second (`true`) is a version 2 plan whose approach has
    // no stages of its own; instead a protected lane group carries the stage and a movement onto
    // link 1.
    foreach(var groupPlan in new[] { false, true }) {
      var approach = new SignalApproach_GPT { LinkOrdinal = 0, LinkId = "road", SaturationFlow = 1800, StageIds = ["green"] };
      if(groupPlan) {
        approach = approach with { StageIds = [], LaneGroups = [new SignalLaneGroup_GPT { Id = "through", LaneIds = [1], SaturationFlow = 1800, StageIds = ["green"], Control = "protected", Movements = [new SignalMovement_GPT { LinkOrdinal = 1, LinkId = "exit" }] }] };
      }
      // Both stages get 40.5 s of green. Only the group plan sets `ConflictReviewConfirmed`; the
      // aggregate plan leaves it null.
      var plan = new SignalPlan_GPT {
        Version = groupPlan ? 2 : 1,
        DefaultModel = "hcm",
        Intersections = [new SignalJunction_GPT { NodeId = "junction", ConflictReviewConfirmed = groupPlan ? true : null, Stages = [
          new SignalStage_GPT { Id = "green", GreenSeconds = 40.5 }, new SignalStage_GPT { Id = "other", GreenSeconds = 40.5 }], Approaches = [approach] }]
      };
      var run = groupPlan ? "groups" : "aggregate";
      // Per-arc demand metadata is supplied only for the lane-group plan. The aggregate plan
      // serializes an empty arcs array.
      var json = JsonSerializer.Serialize(new { plan, arcs = groupPlan ? new[] { new { ordinal = 0, id = "through", peakDemand = 150d, priorQueue = 0d, arrivalRate = 25d } } : Array.Empty<object>() }, SignalSettings_GPT.Json_GPT);
      command.CommandText = "INSERT INTO ms_assignment_method_GPT VALUES($run,$metadata)";
      // The same command object is reused on every pass, so its parameters must be cleared before
      // they are added again.
      command.Parameters.Clear();
      command.Parameters.AddWithValue("$run", run);
      command.Parameters.AddWithValue("$metadata", json);
      command.ExecuteNonQuery();
      var performance = RoadPerformanceStore.Publish(db, transaction, run);
      // Checked separately so that, when signal KPIs are missing entirely, the raw published JSON
      // appears in the exception instead of a bare missing-key error.
      if(!performance.TryGetProperty("zeroFlowVehicleHours", out var zero)) throw new Exception("Signal KPI unavailable: " + performance.GetRawText());
      Near(performance, "zeroFlowVehicleHours", 12.245486111111111);
      // The lane-group plan adds 25 s to link 0's travel time (175 instead of 150). At 150 veh/h
      // over 2 h that is 150·25·2 = 7500 extra vehicle-seconds.
      Near(performance, "totalVehicleHours", (57000d + (groupPlan ? 7500 : 0)) / 3600d);
      var link = new JsonArray(new JsonObject { ["ordinal"] = 0 });
      RoadPerformanceStore.AttachArcs(db, transaction, run, link);
      var arc = JsonSerializer.SerializeToElement(link[0]!["performance"]);
      // The reference time is the 100 s free-flow time plus a fixed signal component of 13.6125 s.
      // Over 1 km that gives the reference speed 3600/113.6125 km/h.
      Near(arc, "referenceSeconds", 113.6125);
      Near(arc, "travelTimeSeconds", groupPlan ? 175 : 150);
      Near(arc, "referenceSpeedKph", 3600d / 113.6125);
    }
    // Roll back so the fixture is left unchanged.
    transaction.Rollback();
  }

  /// <summary>
  /// The tolerance is relative once the expected value exceeds 1: for 500 it is 5e-7, and for 0 it
  /// is 1e-9. A missing key makes `GetProperty` throw instead of the comparison failing.
  /// </summary>
  static void Near(JsonElement value, string key, double expected) {
    if(Math.Abs(value.GetProperty(key).GetDouble() - expected) > 1e-9 * Math.Max(1, Math.Abs(expected))) throw new Exception(key + " differs from its analytic value.");
  }

  internal static async Task<int> RunProjectAsync(string projectPath, string output) {
    // Appending the separator before the prefix test means an output of "out" does not accept a
    // project in "out2". The comparison ignores case.
    var normalizedOutput = Path.GetFullPath(output).TrimEnd(Path.DirectorySeparatorChar);
    if(!Path.GetFullPath(projectPath).StartsWith(normalizedOutput + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("KPI qualification requires a disposable project beneath its output folder.");
    Directory.CreateDirectory(output);
    var project = await BrasaRixProjectStore.InspectAsync(projectPath, CancellationToken.None);
    var catalog = await AssignmentNativeCommands.DispatchAsync("assignment_catalog", JsonSerializer.SerializeToElement(new { projectPath }));
    // Takes the first catalog run that is not stale and used the "luce" algorithm. If no run
    // matches, `First` throws.
    var run = catalog.GetProperty("runs").EnumerateArray().First(r => !r.GetProperty("stale").GetBoolean() && r.GetProperty("method").GetProperty("algorithm").GetString() == "luce");
    var runId = run.GetProperty("runId").GetString()!;
    // The historical timing covers reading the stored KPIs and writing them to disk.
    var watch = System.Diagnostics.Stopwatch.StartNew();
    var historical = await RoadNetworkPerformance.ReadAsync(projectPath, JsonSerializer.SerializeToElement(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId }));
    File.WriteAllText(Path.Combine(output, "historical-kpis.json"), historical.GetRawText());
    var historicalSeconds = watch.Elapsed.TotalSeconds;
    string[]? layerIds;
    using(var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly)) {
      connection.Open();
      using var command = connection.CreateCommand();
      // The layer ids are not read from the catalog entry; they come from the run row so the fresh
      // assignment uses the same layers.
      command.CommandText = "SELECT layer_ids_json FROM ms_assignment_runs WHERE run_id=$run";
      command.Parameters.AddWithValue("$run", runId);
      layerIds = JsonSerializer.Deserialize<string[]>((string)command.ExecuteScalar()!);
    }
    // The request copies the historical run's matrix, layers, peak share, occupancy and period. It
    // adds fixed solver limits, so the fresh run is comparable to the historical one.
    var request = JsonSerializer.SerializeToElement(new {
      projectPath, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, algorithm = "luce", storage = "sparse",
      matrixRunId = run.GetProperty("matrixRunId").GetString(), layerIds,
      dailyPeakShare = run.GetProperty("dailyPeakShare").GetDouble(), personsPerCar = run.GetProperty("personsPerCar").GetDouble(),
      periodHours = run.GetProperty("periodHours").GetDouble(),
      maxIterations = 10000, tolerance = 1e-8, timeLimitSeconds = 180, threads = 8 });
    File.WriteAllText(Path.Combine(output, "assignment-request.json"), request.GetRawText());
    // The restarted stopwatch covers the assignment, the fresh KPI read and the arc-count check,
    // so freshSeconds includes all three.
    watch.Restart();
    var response = await AssignmentNativeCommands.DispatchAsync("run_peak_assignment", request);
    File.WriteAllText(Path.Combine(output, "assignment-response.json"), response.GetRawText());
    var freshId = response.GetProperty("result").GetProperty("assignmentRunId").GetString()!;
    var fresh = await RoadNetworkPerformance.ReadAsync(projectPath, JsonSerializer.SerializeToElement(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, runId = freshId }));
    File.WriteAllText(Path.Combine(output, "fresh-kpis.json"), fresh.GetRawText());
    using(var connection = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly)) {
      connection.Open();
      using var command = connection.CreateCommand();
      command.CommandText = "SELECT count(*) FROM ms_assignment_arc_kpis WHERE run_id=$run";
      command.Parameters.AddWithValue("$run", freshId);
      // The fresh run's arc KPI rows are counted against the historical run's `roadArcs`, so both
      // runs must cover the same number of roads.
      if(Convert.ToInt32(command.ExecuteScalar()) != run.GetProperty("roadArcs").GetInt32())
        throw new Exception("Every saved physical road must retain its KPI row.");
    }
    File.WriteAllText(Path.Combine(output, "project-kpi-check.json"), JsonSerializer.Serialize(new { passed = true, projectId = project.ProjectId, revision = project.Revision,
      historicalRunId = runId, freshRunId = freshId, historicalSeconds, freshSeconds = watch.Elapsed.TotalSeconds }));
    return 0;
  }
  internal static int RunUi(string projectPath, string output, string browserRoot) {
    var normalizedUiOutput = Path.GetFullPath(output).TrimEnd(Path.DirectorySeparatorChar);
    if(!Path.GetFullPath(projectPath).StartsWith(normalizedUiOutput + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("UI qualification requires a disposable project beneath its output folder.");
    // This file comes from `RunProjectAsync`; its fresh run id selects which results the UI should
    // open.
    var f = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "project-kpi-check.json"))).RootElement;
    var run = f.GetProperty("freshRunId").GetString()!;
    var p = BrasaRixProjectStore.InspectAsync(projectPath, CancellationToken.None).GetAwaiter().GetResult();
    // Inspects link ordinal "0" through the native element-results path. The call is given at most
    // 30 s.
    var inspected = RoadElementResults.DispatchAsync(projectPath, "road_elements_inspect", JsonSerializer.SerializeToElement(new {
      projectId = p.ProjectId, revision = p.Revision, elementOwner = "static", runId = run, kind = "link", ordinal = "0" }))
      .WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    File.WriteAllText(Path.Combine(output, "native-arc-inspection.json"), inspected.GetRawText());
    var host = EvteRiaContentHost.StartAsync(browserRoot, CancellationToken.None).GetAwaiter().GetResult();
    // `OnExplicitShutdown` keeps the application alive while windows open and close. It ends only
    // through the `Shutdown` call in the finally block.
    var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
    // The exit code stays 1 unless the Startup handler reaches its last step. Any exception is
    // printed and leaves it at 1.
    var code = 1;
    app.Startup += async (_, _) => {
      ResultsStudioWindow? window = null;
      MainWindow? main = null;
      try {
        Microsoft.Web.WebView2.Wpf.WebView2 browser = null!;
        // `ExecuteScriptAsync` returns the script result serialized as JSON, which is why
        // conditions are compared with the literal "true".
        async Task<string> Eval(string expression) => await browser.ExecuteScriptAsync(expression).WaitAsync(TimeSpan.FromSeconds(30));
        // Polls the expression every 50 ms for up to 60 s. On timeout it collects the page's open
        // state, errors and visible text into the exception message.
        async Task WaitFor(string expression) {
          Console.WriteLine("Waiting " + expression);
          Console.Out.Flush();
          var end = DateTime.UtcNow.AddSeconds(60);
          while(await Eval(expression) != "true") {
            if(DateTime.UtcNow > end) {
              var observed = await Eval("JSON.stringify({opened:window.kpiOpened,error:window.kpiOpenError,run:window.brasaRixStaticKpiSnapshot?.run,source:window.brasaRixStaticResults?.runId,errors:window.brasaRixLabErrors,body:document.body.innerText})");
              throw new TimeoutException(expression + "\n" + observed);
            }
            await Task.Delay(50);
          }
        }
        var arguments = new[] { "--evteria-root", browserRoot, "--open-project", projectPath, "--agent-pipe", "kpi-test-" + Guid.NewGuid().ToString("N") };
        // The windows are placed far offscreen, are not activated and stay out of the taskbar, so
        // the run does not disturb the desktop. This is checked again after the windows are shown.
        main = new MainWindow(host, DesktopOptions.Parse(arguments)) { WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
        main.Show();
        var mainBrowser = (Microsoft.Web.WebView2.Wpf.WebView2)main.FindName("Browser");
        var openingDeadline = DateTime.UtcNow.AddSeconds(90);
        // Waits up to 90 s until the main window's browser exists and its map reports a native
        // project.
        while(mainBrowser.CoreWebView2 is null || await mainBrowser.ExecuteScriptAsync("typeof getBrasaRixMap==='function'&&!!getBrasaRixMap()?.brasaRixNativeProject") != "true") {
          if(DateTime.UtcNow > openingDeadline) throw new TimeoutException("Disposable Pescara Main Map did not open.");
          await Task.Delay(100);
        }
        // A separate WebView2 environment, with its user data folder under the output directory,
        // serves the results window.
        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(output, "kpi-browser"), OffscreenBrowserTestRuntime.Options());
        window = new ResultsStudioWindow(projectPath, host.BaseAddress, env, _ => { }, () => Task.FromResult(JsonSerializer.SerializeToElement(new { })), false, false, false, false, false, "static") { Owner = main, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false };
        // The results window's browser is read through reflection from its private "browser"
        // field.
        browser = (Microsoft.Web.WebView2.Wpf.WebView2)typeof(ResultsStudioWindow).GetField("browser", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
        window.Show();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // `CoreWebView2` stays null until WebView2 finishes initializing, so scripts cannot run
        // before this loop exits.
        while(browser.CoreWebView2 is null) { if(DateTime.UtcNow > deadline) throw new TimeoutException("KPI browser did not initialize."); await Task.Delay(50); }
        await WaitFor("window.brasaRixStaticSetup?.ready && !window.brasaRixRoadWorkflowBusy");
        if(window.Left > -10000 || main.Left > -10000 || window.ShowActivated || main.ShowActivated || window.ShowInTaskbar || main.ShowInTaskbar)
          throw new InvalidOperationException("KPI windows must remain offscreen.");
        // The run id is embedded as a serialized JSON string. Success or failure is recorded on
        // globals that `WaitFor` and its timeout diagnostics read.
        await browser.ExecuteScriptAsync("void brasaRixStaticSetup.openSaved({kind:'static-run',id:" + JsonSerializer.Serialize(run) + "}).then(()=>globalThis.kpiOpened=true).catch(e=>globalThis.kpiOpenError=e.message)");
        await WaitFor("globalThis.kpiOpened && brasaRixStaticKpiSnapshot?.run?.networkPerformance?.kpiVersion===1");
        await browser.ExecuteScriptAsync("document.querySelector('[data-view=static]').click();[...document.querySelectorAll('.lab-visual-picker[data-lab-owner=\"view-static\"] button')].find(b=>b.dataset.labVisual==='kpi'||b.textContent.trim()==='KPI').click()");
        await WaitFor("!!document.querySelector('[data-kpi-chapter=network]')");
        await browser.ExecuteScriptAsync("document.querySelector('[data-kpi-chapter=network]').click()");
        // Both conditions must hold: the network panel must be laid out with a height above zero,
        // and the distribution table must have 19 body rows.
        await WaitFor("document.querySelector('[data-network-performance]').getBoundingClientRect().height>0 && document.querySelectorAll('[data-distribution] tbody tr').length===19");
        // For each of the 12 languages, the network panel must show 11 KPI cards and must not
        // scroll horizontally, allowing 1 px of rounding.
        foreach(var id in new[] { "it", "en", "fr", "de", "es", "nl", "pt", "ru", "ja", "zh", "ko", "tr" }) {
          await browser.ExecuteScriptAsync("brasaRixLocalization.set(" + JsonSerializer.Serialize(id) + ")");
          await WaitFor("document.querySelectorAll('[data-network-performance] [data-kpi]').length===11");
          if(await browser.ExecuteScriptAsync("document.querySelector('[data-network-performance]').scrollWidth <= document.querySelector('[data-network-performance]').clientWidth+1") != "true")
            throw new InvalidOperationException("KPI card overflows in " + id);
        }
        // Switches back to Italian so the screenshot is taken in the same language each time.
        await browser.ExecuteScriptAsync("brasaRixLocalization.set('it')");
        using(var file = File.Create(Path.Combine(output, "network-kpis.png"))) await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, file);
        string arcDescriptor;
        using(var database = BrasaRixProjectStore.OpenConnection(Path.Combine(projectPath, "project.sqlite"), Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly)) {
          database.Open();
          // Selects the arc with the highest assigned flow in the fresh run, together with its
          // element id and length, to preview in the UI.
          using var command = database.CreateCommand(); command.CommandText = "SELECT a.link_ordinal,l.element_id,l.leng FROM ms_assignment_arcs a JOIN links l ON l.ordinal=a.link_ordinal WHERE a.run_id=$run ORDER BY a.flow_vehicles_per_hour DESC LIMIT 1"; command.Parameters.AddWithValue("$run", run);
          using var reader = command.ExecuteReader(); reader.Read();
          arcDescriptor = JsonSerializer.Serialize(new { ordinal = reader.GetInt32(0), elementId = reader.GetValue(1).ToString(), length = reader.GetDouble(2) });
        }
        await browser.ExecuteScriptAsync("brasaRixRoadElements.previewLink(" + arcDescriptor + ")");
        // Waits until the element detail lists at least 13 result values.
        await WaitFor("document.querySelectorAll('[data-element-detail] .road-element-result-metrics dd').length>=13");
        await browser.ExecuteScriptAsync("document.querySelector('[data-kpi-chapter=overview]').click()");
        // The metric text is read after switching back to the overview chapter, and the result is
        // saved as a JSON array of strings.
        var detail = await browser.ExecuteScriptAsync("JSON.stringify([...document.querySelectorAll('[data-element-detail] .road-element-result-metrics')].map(x=>x.innerText))");
        File.WriteAllText(Path.Combine(output, "arc-kpis-ui.json"), detail);
        using(var file = File.Create(Path.Combine(output, "arc-kpis.png"))) await browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, file);
        File.WriteAllText(Path.Combine(output, "kpi-ui-check.json"), "{\"passed\":true,\"languages\":12,\"checks\":[\"saved Pescara network\",\"three distributions\",\"arc inspection\",\"offscreen bounds\"]}");
        code = 0;
      } catch(Exception ex) { Console.Error.WriteLine(ex); } finally { window?.Close(); main?.Close(); app.Shutdown(); }
    };
    // `Run` blocks until the Startup handler's finally block calls `Shutdown`. Only then is the
    // content host disposed and the recorded code returned.
    app.Run(); host.DisposeAsync().AsTask().GetAwaiter().GetResult();
    return code;
  }
}

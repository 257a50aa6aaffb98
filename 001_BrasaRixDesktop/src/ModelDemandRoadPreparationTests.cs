/*
 * Runs an end-to-end check of road demand preparation against a throwaway project. It builds a
 * two-zone model whose four daily person-trip layers are stored as a native matrix run, then saves
 * odmx entries that point at that run. The same request is then sent in preview mode, through
 * automatic preparation on a database copy, and in apply mode. Each passed check adds its label to
 * a list that is written as JSON evidence; the first failed check throws and stops the run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class ModelDemandRoadPreparationTests
{
    internal static async Task RunAsync(string parent)
    {
        var checks = new List<string>();
        // Throws on the first false condition, so only passed labels ever reach the evidence list.
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidDataException(label);
            checks.Add(label);
        }
        // Tolerance is relative, with a floor of 1: expected 5000 allows 5e-6, while expected 0
        // allows 1e-9.
        void Near(double actual, double expected, string label) =>
            Check(Math.Abs(actual - expected) <= Math.Max(1d, expected) * 1e-9, label);
        static Task<JsonElement> Dispatch(JsonObject args) =>
            ModelDemandRoadPreparation.DispatchAsync(JsonSerializer.SerializeToElement(args));
        // Only InvalidOperationException counts as a rejection; any other exception escapes and
        // fails the whole run.
        async Task Rejected(JsonObject args, string label)
        {
            bool rejected = false;
            try { await Dispatch(args); } catch (InvalidOperationException) { rejected = true; }
            Check(rejected, label);
        }

        // A fresh GUID folder keeps runs from colliding with earlier project folders.
        string root = Path.Combine(parent, "road-demand-" + Guid.NewGuid().ToString("N"));
        var model = JsonNode.Parse("""
            {"infos":{"name":"Road demand fixture"},
             "nodes":[],"links":[],
             "zones":[{"properties":{"id":"A"}},{"properties":{"id":"B"}},
                      {"properties":{"id":"external","osm_cordon_zone":true}}],
             "odmxs":{"1":{"pairs":[]}},
             "tpros":{"1":{"end_time":["00:00:00","24:00:00"],
                           "end_value":[0,1]}},
             "users":{"1":{"odmx":"1","tpro":"1","tsys":"CAR",
                           "dmul":1,"pceu":1,
                           "route_choice":{"preserved":42}}}}
            """)!.AsObject();
        // The first save carries only the placeholder user "1"; its route_choice value 42 is
        // checked after apply to prove that attributes survive.
        BrasaRixProjectSnapshot created = await BrasaRixProjectStore.CreateAsync(root,
            "road-demand-fixture", "Road demand fixture",
            JsonSerializer.SerializeToElement(model));
        string[] ids = ["work", "study", "shopping", "other"];
        double[] daily = [24000, 12000, 48000, 36000];
        // The matrix covers only A and B, so the cordon zone "external" gets no rows or columns.
        string run = await MatrixStore.BeginAsync(root, created.Revision,
            JsonSerializer.SerializeToElement(new[] { new { id = "A", label = "A" }, new { id = "B", label = "B" } }),
            JsonSerializer.SerializeToElement(ids.Select(id => new { id, label = id,
                totalMethod = "daily_person_trips", state = "demand", cellPolicy = "zero" })),
            CancellationToken.None, created.ProjectId);
        var rows = new List<NativeDemandOrigin>();
        // Each layer gets two origin rows. Only row A carries demand, in column B, so every
        // layer's whole daily total sits on the single OD pair A→B.
        for (int i = 0; i < ids.Length; i++)
        {
            for (int r = 0; r < 2; r++)
            {
                var row = MatrixRowCodec.Create(2);
                if (r == 0) MatrixRowCodec.SetCell(row, 1, daily[i], "value");
                // Marks A→A as unavailable in the "work" layer only, which is why exactly one
                // unavailable cell is expected later.
                if (i == 0 && r == 0) MatrixRowCodec.SetCell(row, 0, null, "unavailable");
                rows.Add(new NativeDemandOrigin(ids[i], r, row));
            }
        }
        await MatrixStore.AppendNativeOriginsAsync(root, run, rows);
        // Completes the run with per-layer daily totals as diagnostics.
        await MatrixStore.CompleteAsync(root, run, JsonSerializer.SerializeToElement(
            new { diagnostics = ids.Select((id, k) => (id, k)).ToDictionary(p => p.id, p => daily[p.k]) }));
        foreach (string id in ids)
        {
            // Each odmx is keyed by its layer id and links to the native run, while keeping its
            // daily total so that later checks can confirm the source is untouched.
            model["odmxs"]![id] = new JsonObject
            {
                ["name"] = id,
                ["model"] = new JsonObject { ["mode"] = "car" },
                ["unit"] = "daily_person_trips",
                ["total"] = daily[Array.IndexOf(ids, id)],
                ["nativeMatrix"] = new JsonObject
                {
                    ["runId"] = run,
                    ["layerId"] = id,
                    ["zoneCount"] = 2
                }
            };
        }
        // Saving against created.Revision moves the project to saved.Revision, which all later
        // revision checks count from.
        BrasaRixProjectSnapshot saved = await BrasaRixProjectStore.SaveModelAsync(root,
            JsonSerializer.SerializeToElement(model),
            expectedRevision: created.Revision);
        // The expected hourly rate is 120000 daily trips × 0.15 peak share = 18000 person trips, ÷
        // 1.2 persons per car = 15000 vehicles, ÷ 3 hours = 5000 vehicles/hour.
        var request = new JsonObject
        {
            ["projectPath"] = root,
            ["expectedProjectId"] = created.ProjectId,
            ["expectedRevision"] = saved.Revision,
            ["sourceMatrixIds"] = JsonSerializer.SerializeToNode(ids),
            ["dailyPeakShare"] = 0.15,
            ["personsPerCar"] = 1.2,
            ["periodHours"] = 3
        };
        var databasePath = Path.Combine(root, "project.sqlite");
        // A byte snapshot of the database is taken so that the preview can be shown to write
        // nothing.
        byte[] before = File.ReadAllBytes(databasePath);
        JsonElement preview = await Dispatch(request);
        Near(preview.GetProperty("totalHourly").GetDouble(), 5000, "Preview uses the saved conversion exactly once");
        Check(before.SequenceEqual(File.ReadAllBytes(databasePath)), "Preview does not change the saved database");

        string automaticRoot = Path.Combine(parent,
            "automatic-road-demand-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(automaticRoot);
        // SQLite's backup API copies the saved database into a separate folder, so automatic
        // preparation runs on the copy and leaves root at saved.Revision for the apply step.
        using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly }.ToString()))
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = Path.Combine(automaticRoot, "project.sqlite") }.ToString()))
        {
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        long automaticRevision = await ModelDemandRoadPreparation.PrepareAutomaticAsync(
            automaticRoot, saved.Revision);
        ModelDemand.Snapshot automatic = await ModelDemand.LoadAsync(automaticRoot, automaticRevision);
        Check(automatic.Components.Count == 4 && automatic.Components.All(component => component.HourlyRate > 0),
            "Automatic models expose four linked demand components");
        // A second automatic call must return the same revision, showing that it does not rebuild
        // components that already exist.
        Check(await ModelDemandRoadPreparation.PrepareAutomaticAsync(automaticRoot, automaticRevision)
                == automaticRevision,
            "Prepared automatic components are not recreated");

        // Setting apply turns the same request from a preview into a commit; all four layers must
        // land in a single revision bump.
        request["apply"] = true;
        JsonElement applied = await Dispatch(request);
        Check(applied.GetProperty("committed").GetBoolean()
            && applied.GetProperty("committedRevision").GetInt64() == saved.Revision + 1,
            "Four preparations advance the model revision once");
        ModelDemand.Snapshot snapshot = await ModelDemand.LoadAsync(root);
        Check(snapshot.Components.Count == 4 && snapshot.Users.Count == 4 && snapshot.Diagnostics.Count == 0,
            "Four valid canonical users replace the single unused placeholder");
        Check(snapshot.Users.ContainsKey("1") && snapshot.Users.All(p =>
            p.Value?["route_choice"]?["preserved"]?.GetValue<int>() == 42),
            "Original identity and behavioural attributes are preserved");
        Near(snapshot.Components.Sum(c => c.HourlyRate), 5000, "Canonical user totals equal the legacy road rate");
        // Component "1" is expected to come from the first layer, "work", which holds the
        // unavailable cell.
        ModelDemand.Component work = snapshot.Components.Single(c => c.Id == "1");
        Check(snapshot.Matrices[work.MatrixId]!["unavailableCells"]!.GetValue<long>() == 1,
            "Unavailable source OD coverage is retained in the prepared matrix");
        // Reads the 1×1 window at A→A to confirm the cell's status survives as "unavailable" and
        // is not turned into zero.
        JsonElement cell = await ModelDemandCommands.DispatchAsync("demand_matrix_window",
            JsonSerializer.SerializeToElement(new
            {
                projectPath = root,
                expectedProjectId = snapshot.ProjectId,
                expectedRevision = snapshot.Revision,
                matrixId = work.MatrixId,
                rowStart = 0,
                rowCount = 1,
                colStart = 0,
                colCount = 1
            }));
        Check(cell.GetProperty("window").GetProperty("cells")[0].GetProperty("status").GetString() == "unavailable",
            "Prepared unavailable cells are not silently replaced by zero");
        var streamed = new Dictionary<string, double>();
        // Every streamed cell must be A→B, since that is the only pair given a value; summing the
        // streamed amounts checks again against 5000.
        await ModelDemand.StreamAsync(root, snapshot.Revision,
            snapshot.Components.Select(c => c.Id).ToArray(),
            (component, origin, destination, q) =>
            {
                Check(origin == "A" && destination == "B", "Internal-zone matrix preserves OD direction and inoperative cordon coverage");
                streamed[component.Id] = streamed.GetValueOrDefault(component.Id) + q;
            });
        Near(streamed.Values.Sum(), 5000, "Prepared native OD cells conserve the road total");
        foreach (ModelDemand.Component component in snapshot.Components)
        {
            // The kernel is expected to integrate to 3 × 3600 over 07:00–10:00 and to 0 over the
            // rest of the day.
            Near(ModelDemand.Integral(component.Profile, 7 * 3600, 10 * 3600), 3 * 3600,
                "Original profile kernel preserves the three-hour period");
            Near(ModelDemand.Integral(component.Profile, 0, 7 * 3600)
                + ModelDemand.Integral(component.Profile, 10 * 3600, 24 * 3600), 0,
                "Prepared temporal profile has no demand outside the declared period");
            Check(ModelDemand.IsHourly(snapshot.Matrices[component.MatrixId]!["unit"]!.ToString()),
                "Prepared matrix declares vehicles/hour");
        }
        for (int i = 0; i < ids.Length; i++)
        {
            // Looks up the original odmx entries by layer id; their daily totals must be unchanged
            // by the apply.
            Near(ModelDemand.Number(snapshot.Matrices[ids[i]]!.AsObject(), "total", 0), daily[i],
                "Daily source remains unchanged: " + ids[i]);
        }
        // The request still holds saved.Revision, which is now stale, so it must be refused.
        await Rejected(request, "Stale revision cannot duplicate the repair");
        request["expectedRevision"] = snapshot.Revision;
        // Even with the current revision, users that are already prepared must block a repeat of
        // the repair.
        await Rejected(request, "Meaningful prepared users cannot be replaced by a repeated repair");

        // Creates the parent folder if it is missing, so the evidence file can always be written.
        Directory.CreateDirectory(parent);
        string evidence = Path.Combine(parent, "road-demand-checks.json");
        await File.WriteAllTextAsync(evidence, JsonSerializer.Serialize(new
        {
            count = checks.Count,
            projectPath = root,
            checks
        }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine("ModelDemandRoadPreparationTests PASS: " + checks.Count + " checks; " + root);
    }
}

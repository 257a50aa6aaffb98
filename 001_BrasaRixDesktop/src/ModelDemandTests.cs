/*
 * Runs an end-to-end check of the demand model against a throwaway project created under the given
 * parent folder, and throws on the first failed expectation. It stores a small two-zone model,
 * loads it, streams its OD cells, and checks profile integrals against the transport network's own
 * time profile. It then sends commands through the demand dispatcher and checks the stored results
 * after each one. Each command and load needs the current revision, so the shared snapshot is
 * refreshed after every write. The names of passed checks are collected and written to a JSON
 * report.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace BrasaRix.Desktop;

internal static class ModelDemandTests
{
    internal static async Task RunAsync(string parent)
    {
        // Names of passed checks, in order; they end up in the report file and the console count.
        var checks = new List<string>();
        // Throws on the first failure, so the run stops there and no report is written.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Relative tolerance with a floor of one: for an expected 600 the allowed gap is 6e-8, and
        // near zero it is 1e-10.
        void Near(double actual, double expected, string name) => Check(Math.Abs(actual - expected) < Math.Max(1, Math.Abs(expected)) * 1e-10, name);
        // Only these four exception types count as a rejection; any other type escapes and fails
        // the run, and returning normally fails with "Accepted".
        void RejectsNow(Action action, string name) { try { action(); } catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException or FormatException) { checks.Add(name); return; } throw new InvalidOperationException($"Accepted {name}"); }
        async Task Rejects(Func<Task> action, string name) { try { await action(); } catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException or FormatException) { checks.Add(name); return; } throw new InvalidOperationException($"Accepted {name}"); }
        // A fresh GUID-named folder on each run, so repeated runs never share project state.
        var path = Path.Combine(Path.GetFullPath(parent), "demand-model-" + Guid.NewGuid().ToString("N"));
        // Three hourly matrices, each gated to one hour by its own profile, plus a daily person
        // matrix used only as a source for preparation. The legacy user points at a missing matrix
        // and profile.
        var model = JsonNode.Parse("""
{"zones":[{"properties":{"id":"A"}},{"properties":{"id":"B"}}],"customEvidence":{"keep":"unchanged"},
 "odmxs":{"M07":{"name":"First hour","unit":"vehicles/hour","pairs":[{"orig":"A","dest":"B","flow":100}]},
          "M08":{"name":"Second hour","unit":"vehicles/hour","matrix":[[0,200],[0,0]]},
          "M09":{"name":"Third hour","pairs":[{"orig":"A","dest":"B","flow":300}]},
          "daily":{"name":"Daily persons","unit":"daily_person_trips","pairs":[{"orig":"A","dest":"B","flow":12000}]}},
 "tpros":{"P07":{"name":"07–08","end_time":["07:00:00","08:00:00","09:00:00","10:00:00","11:00:00"],"end_value":[0,1,0,0,0]},
          "P08":{"name":"08–09","end_time":["07:00:00","08:00:00","09:00:00","10:00:00","11:00:00"],"end_value":[0,0,1,0,0]},
          "P09":{"name":"09–10","end_time":["07:00:00","08:00:00","09:00:00","10:00:00","11:00:00"],"end_value":[0,0,0,1,0]}},
 "users":{"U07":{"name":"First hour","odmx":"M07","tpro":"P07","tsys":"CAR","dmul":1,"pceu":1},
          "U08":{"name":"Second hour","odmx":"M08","tpro":"P08","tsys":"CAR","dmul":1,"pceu":1},
          "U09":{"name":"Third hour","odmx":"M09","tpro":"P09","tsys":"CAR","dmul":1,"pceu":1},
          "legacy":{"name":"Preserved old default","odmx":"absent","tpro":"absent","tsys":"CAR"}}}
""")!.AsObject();
        var saved = await BrasaRixProjectStore.CreateAsync(path, "demand-model-test", "Demand model test", JsonSerializer.SerializeToElement(model), null);
        var snapshot = await ModelDemand.LoadAsync(path, saved.Revision);
        // The legacy user must show up as a diagnostic rather than a component, so U07–U09 account
        // for all three components.
        Check(snapshot.Components.Count == 3 && snapshot.Diagnostics.ContainsKey("legacy"), "Prepared components coexist with preserved invalid legacy defaults");
        Check(snapshot.Components.Single(c => c.Id == "U07").Name == "First hour" && snapshot.Matrices["M07"]["name"]!.ToString() == "First hour", "Structured-store demand names are reconstructed");
        Check(snapshot.Matrices.All(m => m.Value?["pairs"] == null && m.Value?["matrix"] == null), "Catalogue does not expose OD arrays");
        double[] rates = [100, 200, 300];
        string[] ids = ["U07", "U08", "U09"];
        var streamed = new Dictionary<string, double>();
        // Every delivered cell must be A→B, so the zero cells of M08's dense matrix must not reach
        // the callback. Flows are summed per component in case one component yields several calls.
        await ModelDemand.StreamAsync(path, snapshot.Revision, ids, (c, o, d, q) => { Check(o == "A" && d == "B", "Stable zone IDs for " + c.Id); streamed[c.Id] = streamed.GetValueOrDefault(c.Id) + q; });
        for (int j = 0; j < 3; j++)
        {
            Near(streamed[ids[j]], rates[j], "Hourly matrix rate " + ids[j]);
            var component = snapshot.Components.Single(c => c.Id == ids[j]);
            // Reference profile built with the same knots in seconds (07:00 to 11:00) and the same
            // values, to compare ModelDemand.Integral against the network's own integral.
            var original = new TransportData.TransportNetwork.TimeProfile();
            original.end_time.AddRange(new double[] { 7, 8, 9, 10, 11 }.Select(h => h * 3600));
            original.end_value.AddRange(component.Profile["end_value"]!.AsArray().Select(v => JsonSerializer.Deserialize<double>(v!.ToJsonString())));
            for (int h = 6; h < 12; h++)
            {
                double integral = ModelDemand.Integral(component.Profile, h * 3600, (h + 1) * 3600);
                Near(integral, original.GetIntegralValue(h * 3600, (h + 1) * 3600, false, true), "Original profile parity " + ids[j] + " hour " + h);
                // For rate 100 on U07 only hour 7 may give 100 and every other hour 0. So the
                // value listed at a knot must cover the whole hour that ends at that knot, rather
                // than ramping between knots.
                Near(rates[j] * integral / 3600, h == j + 7 ? rates[j] : 0, "Hourly gate " + ids[j] + " hour " + h);
            }
            // 36 bins of 300 s from 25200 (07:00) cover 07:00–10:00, so slicing the period into
            // five-minute bins must still add up to the hourly rate.
            double total = 0; for (int p = 0; p < 36; p++) total += rates[j] * ModelDemand.Integral(component.Profile, 25200 + p * 300, 25200 + (p + 1) * 300) / 3600;
            Near(total, rates[j], "Five-minute bin conservation " + ids[j]);
            // 27000–34200 is 07:30–09:30, a window that crosses knot boundaries partway through an
            // hour.
            Near(ModelDemand.Integral(component.Profile, 27000, 34200), original.GetIntegralValue(27000, 34200, false, true), "Cross-hour profile parity " + ids[j]);
        }
        // 25200–36000 spans 07:00–10:00, in which each gated hour contributes its full rate: 100 +
        // 200 + 300 = 600.
        Near(snapshot.Components.Sum(c => c.HourlyRate * ModelDemand.Integral(c.Profile, 25200, 36000) / 3600), 600, "Three matrices yield 600 vehicles over three hours");
        RejectsNow(() => ModelDemand.ValidateProfile(JsonNode.Parse("{\"end_time\":[\"08:00\",\"07:00\"],\"end_value\":[1,0]}")!.AsObject()), "Reject reversed profile knots");
        RejectsNow(() => ModelDemand.ValidateProfile(JsonNode.Parse("{\"end_time\":[\"07:00\",\"08:00\"],\"end_value\":[0,-1]}")!.AsObject()), "Reject negative profile values");
        RejectsNow(() => ModelDemand.ValidateProfile(JsonNode.Parse("{\"end_time\":[\"07:00\",\"08:00\"],\"end_value\":[0]}")!.AsObject()), "Reject unequal profile arrays");
        // With value 1 at 24:00, the step reading covers the whole day, so the integral is 86400
        // seconds.
        Near(ModelDemand.Integral(JsonNode.Parse("{\"end_time\":[\"00:00:00\",\"24:00:00\"],\"end_value\":[0,1]}")!.AsObject(), 0, 86400), 86400, "Full model day profile");
        // A clone, so that repointing the user at other matrices leaves the snapshot's users
        // unchanged.
        var user = snapshot.Users["U07"]!.DeepClone().AsObject(); user["odmx"] = "daily";
        RejectsNow(() => ModelDemand.ReadComponent("daily", user, snapshot.Matrices, snapshot.Profiles), "Reject daily person matrix as hourly assignment component");
        user["odmx"] = new JsonArray("M07", "M08");
        RejectsNow(() => ModelDemand.ReadComponent("plural", user, snapshot.Matrices, snapshot.Profiles), "Reject invented plural matrix association");
        // Rejects is awaited, so a rejection thrown asynchronously inside StreamAsync is counted
        // as well.
        await Rejects(() => ModelDemand.StreamAsync(path, snapshot.Revision, ["U07", "U07"], (_, _, _, _) => { }), "Reject repeated component IDs");
        await Rejects(() => ModelDemand.LoadAsync(path, snapshot.Revision + 1), "Reject stale demand revision");
        // Sends a command carrying the project path, ID and current revision. A delete on zones is
        // blocked for the length of the command, so any demand command that deletes zone rows
        // aborts with an error.
        async Task<JsonElement> Dispatch(string command, JsonObject? extra = null)
        {
            var fields = extra ?? new JsonObject();
            fields["projectPath"] = path;
            fields["expectedProjectId"] = snapshot.ProjectId;
            fields["expectedRevision"] = snapshot.Revision;
            using var guarded = BrasaRixProjectStore.OpenConnection(Path.Combine(path, "project.sqlite"), SqliteOpenMode.ReadWrite);
            guarded.Open();
            using var guard = guarded.CreateCommand();
            guard.CommandText = "CREATE TRIGGER demand_must_not_rewrite_zones BEFORE DELETE ON zones BEGIN SELECT RAISE(ABORT,'Demand rewrote geometry'); END"; guard.ExecuteNonQuery();
            try
            {
                var result = await ModelDemandCommands.DispatchAsync(command, JsonSerializer.SerializeToElement(fields));
                // Only results with a revision cause a reload. Later commands then send the
                // revision they just produced, and would fail the stale-revision check without
                // this step.
                if (result.TryGetProperty("revision", out var revision)) snapshot = await ModelDemand.LoadAsync(path, revision.GetInt64());
                return result;
            }
            finally { guard.CommandText = "DROP TRIGGER demand_must_not_rewrite_zones"; guard.ExecuteNonQuery(); }
        }
        // 12000 daily person trips × 0.15 peak share ÷ 1.5 persons per car ÷ 3 hours = 400
        // vehicles per hour.
        await Dispatch("demand_matrix_prepare", new JsonObject { ["sourceMatrixId"] = "daily", ["newMatrixId"] = "hourly", ["name"] = "Prepared hourly", ["dailyPeakShare"] = .15, ["personsPerCar"] = 1.5, ["periodHours"] = 3 });
        Near(snapshot.Matrices["hourly"]["total"]!.GetValue<double>(), 400, "Daily conversion occurs once in Demand");
        Near(snapshot.Matrices["daily"]["total"]!.GetValue<double>(), 12000, "Daily source remains unchanged");
        Check(snapshot.Matrices["daily"]["unit"]!.ToString() == "daily_person_trips" && snapshot.Matrices["hourly"]["unit"]!.ToString() == "vehicles/hour", "Source and prepared units retained explicitly");
        // Adds a user on the prepared matrix with dmul 2, gated to hour 7 by P07.
        var users = snapshot.Users.DeepClone().AsObject(); users["prepared"] = JsonNode.Parse("{\"name\":\"Prepared\",\"odmx\":\"hourly\",\"tpro\":\"P07\",\"tsys\":\"CAR\",\"dmul\":2,\"pceu\":1}");
        await Dispatch("demand_model_save", new JsonObject { ["users"] = users, ["profiles"] = snapshot.Profiles.DeepClone() });
        long unchangedRevision = snapshot.Revision;
        // Sends back the collections just loaded, so nothing differs from the stored state.
        await Dispatch("demand_model_save", new JsonObject { ["users"] = snapshot.Users.DeepClone(), ["profiles"] = snapshot.Profiles.DeepClone() });
        Check(snapshot.Revision == unchangedRevision, "Unchanged demand save retains the revision and compatible results");
        var originalUsers = snapshot.Users.DeepClone();
        // The unknown "unexpected" collection must fail the whole write, including the empty users
        // object sent with it.
        await Rejects(() => BrasaRixProjectStore.SaveDemandCollectionsAsync(path, snapshot.ProjectId, snapshot.Revision, JsonSerializer.SerializeToElement(new { users = new { }, unexpected = new { } })), "Unexpected collection rolls back demand transaction");
        var stored = await ModelDemand.LoadAsync(path, snapshot.Revision);
        Check(JsonNode.DeepEquals(originalUsers, stored.Users), "Failed demand transaction preserves prior users and revision");
        double nativeRate = 0;
        await ModelDemand.StreamAsync(path, snapshot.Revision, ["prepared"], (_, o, d, q) => { Check(o == "A" && d == "B", "Native matrix stable axes"); nativeRate += q; });
        // The prepared matrix holds 400 vehicles per hour, and dmul 2 gives 800. Converting the
        // daily value again would give a different figure.
        Near(nativeRate, 800, "Hourly native matrix applies dmul once without daily reconversion");
        // The edit goes to a new matrix ID, and the next checks confirm that "hourly" keeps its
        // total of 400.
        await Dispatch("demand_matrix_edit", new JsonObject { ["sourceMatrixId"] = "hourly", ["newMatrixId"] = "edited", ["name"] = "Edited version", ["cells"] = new JsonArray(new JsonObject { ["originId"] = "A", ["destinationId"] = "B", ["value"] = 450 }) });
        Near(snapshot.Matrices["edited"]["total"]!.GetValue<double>(), 450, "Cell editing publishes a revised matrix");
        Near(snapshot.Matrices["hourly"]["total"]!.GetValue<double>(), 400, "Cell editing preserves source publication");
        var window = await Dispatch("demand_matrix_window", new JsonObject { ["matrixId"] = "edited", ["rowStart"] = 0, ["rowCount"] = 2, ["colStart"] = 0, ["colCount"] = 2 });
        // The cell is looked up by zone IDs, not by position, so the check holds however the
        // window orders its cells.
        var windowCell = window.GetProperty("window").GetProperty("cells").EnumerateArray().Single(c => c.GetProperty("originId").GetString() == "A" && c.GetProperty("destinationId").GetString() == "B");
        Near(windowCell.GetProperty("value").GetDouble(), 450, "Bounded matrix window returns edited stable-ID cell");
        var pristine = await BrasaRixProjectStore.LoadAsync(path);
        Check(pristine.Model.GetProperty("customEvidence").GetProperty("keep").GetString() == "unchanged", "Demand writes preserve unrelated model fields");
        Check(snapshot.Diagnostics.ContainsKey("legacy"), "Demand writes preserve unchanged legacy defaults");
        // "hourly" is already in vehicles per hour, so applying the daily factors to it must be
        // refused.
        await Rejects(() => Dispatch("demand_matrix_prepare", new JsonObject { ["sourceMatrixId"] = "hourly", ["newMatrixId"] = "twice", ["name"] = "Invalid double conversion", ["dailyPeakShare"] = .15, ["personsPerCar"] = 1.5, ["periodHours"] = 3 }), "Reject daily conversion of an hourly matrix");
        await Rejects(() => Dispatch("demand_matrix_edit", new JsonObject { ["sourceMatrixId"] = "hourly", ["newMatrixId"] = "negative", ["name"] = "Invalid", ["cells"] = new JsonArray(new JsonObject { ["originId"] = "A", ["destinationId"] = "B", ["value"] = -1 }) }), "Reject negative matrix edit");
        // Starts a matrix run over zones A and B with one daily person-trip layer; "zero" is
        // passed as its missing setting.
        string run = await MatrixStore.BeginAsync(path, snapshot.Revision, JsonSerializer.SerializeToElement(new[] { new { id = "A" }, new { id = "B" } }), JsonSerializer.SerializeToElement(new[] { new { id = "nativeDaily", unit = "daily_person_trips", missing = "zero" } }));
        // Origin row 0 (A) has 12000 trips to column 1 (B). Origin row 1 (B) marks its cell to A
        // as unavailable and has no value.
        var nativeFirst = MatrixRowCodec.Create(2); MatrixRowCodec.SetCell(nativeFirst, 1, 12000);
        var nativeUnavailable = MatrixRowCodec.Create(2); MatrixRowCodec.SetCell(nativeUnavailable, 0, null, "unavailable");
        await MatrixStore.AppendNativeOriginsAsync(path, run, new[] { new NativeDemandOrigin("nativeDaily", 0, nativeFirst), new NativeDemandOrigin("nativeDaily", 1, nativeUnavailable) });
        await MatrixStore.CompleteAsync(path, run);
        var nativeModel = (await BrasaRixProjectStore.LoadAsync(path)).Model;
        var modelWithNative = JsonNode.Parse(nativeModel.GetRawText())!.AsObject();
        ((JsonObject)modelWithNative["odmxs"]!)["nativeDaily"] = new JsonObject { ["name"] = "Daily with coverage evidence", ["nativeMatrix"] = new JsonObject { ["runId"] = run, ["layerId"] = "nativeDaily", ["zoneCount"] = 2 } };
        var nativeSaved = await BrasaRixProjectStore.SaveModelAsync(path, JsonSerializer.SerializeToElement(modelWithNative), snapshot.Revision, null, default, true);
        snapshot = await ModelDemand.LoadAsync(path, nativeSaved.Revision);
        await Dispatch("demand_matrix_prepare", new JsonObject { ["sourceMatrixId"] = "nativeDaily", ["newMatrixId"] = "nativeHourly", ["name"] = "Prepared with coverage evidence", ["dailyPeakShare"] = .15, ["personsPerCar"] = 1.5, ["periodHours"] = 3 });
        // The row-based source yields the same 12000 → 400 conversion as the inline daily matrix.
        Near(snapshot.Matrices["nativeHourly"]["total"]!.GetValue<double>(), 400, "Native row derivation conserves totals");
        Check(snapshot.Matrices["nativeHourly"]["unavailableCells"]!.GetValue<long>() == 1, "Native derivation preserves unavailable cells");
        // Row 1, column 0 is the B→A cell that was marked unavailable in the source run.
        var nativeWindow = await Dispatch("demand_matrix_window", new JsonObject { ["matrixId"] = "nativeHourly", ["rowStart"] = 1, ["rowCount"] = 1, ["colStart"] = 0, ["colCount"] = 1 });
        Check(nativeWindow.GetProperty("window").GetProperty("cells")[0].GetProperty("status").GetString() == "unavailable", "Native cell window retains coverage status");
        long committedRevision = snapshot.Revision;
        // Simulates another writer moving the revision on after the commit. The reply must report
        // the revision it committed and the newer revision separately, and needs no reload.
        var partialCommit = await ModelDemandCommands.AcknowledgeAsync(snapshot.ProjectId, committedRevision, () => Task.FromResult(snapshot with { Revision = committedRevision + 1 }));
        Check(partialCommit.GetProperty("ok").GetBoolean() && partialCommit.GetProperty("committed").GetBoolean() && partialCommit.GetProperty("committedRevision").GetInt64() == committedRevision && partialCommit.GetProperty("revision").GetInt64() == committedRevision + 1 && !partialCommit.GetProperty("reloadRequired").GetBoolean(), "Concurrent revision after commit returns latest snapshot and original committed revision");
        foreach (var error in new Exception[] { new IOException("Refresh interrupted"), new InvalidOperationException("Refresh revision changed") })
        {
            // Whether the refresh after the commit fails with an I/O error or a revision change,
            // the reply still reports the commit as successful. It asks for a reload and includes
            // no users.
            var responseAfterCommit = await ModelDemandCommands.AcknowledgeAsync(snapshot.ProjectId, committedRevision, () => Task.FromException<ModelDemand.Snapshot>(error));
            Check(responseAfterCommit.GetProperty("ok").GetBoolean() && responseAfterCommit.GetProperty("committed").GetBoolean() && responseAfterCommit.GetProperty("reloadRequired").GetBoolean() && responseAfterCommit.GetProperty("committedRevision").GetInt64() == committedRevision && !responseAfterCommit.TryGetProperty("users", out _), "Postcommit refresh failure remains successful durable acknowledgement: " + error.GetType().Name);
        }
        // A refresh that returns a different project ID must not take the place of the committed
        // project's ID in the reply.
        var boundResponse = await ModelDemandCommands.AcknowledgeAsync(snapshot.ProjectId, committedRevision, () => Task.FromResult(snapshot with { ProjectId = "replacement" }));
        Check(boundResponse.GetProperty("reloadRequired").GetBoolean() && boundResponse.GetProperty("projectId").GetString() == snapshot.ProjectId, "Postcommit replacement project is not rebound over the committed source");
        Directory.CreateDirectory(parent);
        // The report is written only after every check has passed, because any failure throws
        // before this line.
        await File.WriteAllTextAsync(Path.Combine(parent, "demand-model-checks.json"), JsonSerializer.Serialize(new { passed = checks.Count, projectPath = path, checks }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"ModelDemandTests PASS: {checks.Count} checks; {path}");
    }
}

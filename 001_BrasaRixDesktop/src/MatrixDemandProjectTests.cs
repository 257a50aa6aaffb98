/*
 * Integration test for how the project store and the native matrix commands treat OD demand
 * entries in a project model. It creates a throwaway project with custom metadata, then saves a
 * series of unowned matrix shapes. Each of these must be refused by the matrix-demand source load
 * and stay unchanged on disk. It then saves an owned entry, publishes a native matrix run and
 * links it through the desktop command adapter. Saves and completions with mismatched layers, zone
 * counts or totals must fail. Each save passes the last known revision, so the revision variable
 * is updated after every accepted write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BrasaRix.Desktop;

internal static class MatrixDemandProjectTests {
	internal static async Task RunAsync(string parent) {
		// A fresh folder name per run keeps runs from colliding; the folder is left in place and
		// its path is printed at the end.
		string path = Path.Combine(Path.GetFullPath(parent), "matrix-project-" + Guid.NewGuid().ToString("N"));
		// Besides the standard sections, the fixture carries custom keys and entries that
		// AssertPreserved later compares, to prove that loads and saves never drop or rewrite
		// them.
		JsonObject source = JsonNode.Parse("""
{"infos":{"name":"Keep metadata","custom":"unchanged"},"custom_evidence":{"unit":"people","observations":[1,2,3]},
 "nodes":[{"type":"Feature","properties":{"id":"n1","custom":12},"geometry":{"type":"Point","coordinates":[1,2]}}],
 "links":[],"zones":[{"properties":{"id":"a"}},{"properties":{"id":"b"}}],
 "users":{"external-user":{"name":"Keep user"}},"ltyps":{"road":{"name":"Keep type"}},
 "odmxs":{"template":{"name":"Empty template","pairs":[]}}}
""").AsObject();
		BrasaRixProjectSnapshot created = await BrasaRixProjectStore.CreateAsync(path, "matrix-project-test", "Matrix project", Element(source));
		long revision = created.Revision;
		BrasaRixProjectSnapshot read = await BrasaRixProjectStore.LoadMatrixDemandSourceAsync(path, revision);
		AssertPreserved(source, read.Model);
		Check(read.Model.GetProperty("odmxs").GetProperty("template").GetProperty("pairs").GetArrayLength() == 0, "Proven empty template is preserved.");
		// Each shape is saved first and then refused by the demand-source load; the plain load
		// that follows proves the refused read did not rewrite the stored entry.
		foreach (string external in new[] { "{\"name\":\"External\",\"matrix\":[[10]]}", "{\"name\":\"External\",\"pairs\":[],\"matrix\":[[10]]}",
			"{\"name\":\"External\",\"pairs\":[{\"orig\":\"a\",\"dest\":\"b\",\"flow\":10}]}", "{\"name\":\"External\",\"pairs\":null}",
			"{\"name\":\"External\",\"pairs\":{},\"source\":\"deferred\"}", "{\"name\":\"External\",\"pairs\":{\"external\":10}}",
			"{\"name\":\"External\",\"pairs\":17}", "{\"name\":\"External\",\"pairs\":[],\"source\":\"deferred\"}", "{\"name\":\"External\",\"nativeMatrix\":{\"runId\":\"external\",\"layerId\":\"external\"}}" }) {
			source["odmxs"] = new JsonObject { ["external"] = JsonNode.Parse(external) };
			BrasaRixProjectSnapshot saved = await BrasaRixProjectStore.SaveModelAsync(path, Element(source), expectedRevision: revision, createRecovery: true);
			revision = saved.Revision;
			await Reject(() => BrasaRixProjectStore.LoadMatrixDemandSourceAsync(path, revision));
			read = await BrasaRixProjectStore.LoadAsync(path);
			Check(JsonElement.DeepEquals(read.Model.GetProperty("odmxs").GetProperty("external"), JsonSerializer.Deserialize<JsonElement>(external)), "Rejected source reads must not change external data.");
		}
		// Holds the same pairs as the third refused shape but adds a model section and extra
		// metadata, and this entry is accepted by the demand-source load.
		source["odmxs"] = JsonNode.Parse("{\"owned\":{\"name\":\"Owned\",\"pairs\":[{\"orig\":\"a\",\"dest\":\"b\",\"flow\":10}],\"model\":{\"osm_workflow\":\"network_first_v1\"},\"custom_provenance\":\"retain\"}}")!;
		BrasaRixProjectSnapshot ownedSave = await BrasaRixProjectStore.SaveModelAsync(path, Element(source), expectedRevision: revision, createRecovery: true);
		revision = ownedSave.Revision;
		BrasaRixProjectSnapshot ownedRead = await BrasaRixProjectStore.LoadMatrixDemandSourceAsync(path, revision);
		// The demand-source load returns the owned entry without its pairs array.
		Check(!ownedRead.Model.GetProperty("odmxs").GetProperty("owned").TryGetProperty("pairs", out _), "Existing owned OD arrays are not materialized.");
		AssertPreserved(source, ownedRead.Model);
		Check(ownedRead.Model.GetProperty("odmxs").GetProperty("owned").GetProperty("custom_provenance").GetString() == "retain", "OD metadata is preserved.");
		JsonElement zones = Element(source).GetProperty("zones");
		JsonElement identities = JsonSerializer.SerializeToElement(new[] { new { id = "owned", total = 4.0 } });
		// The run covers the two fixture zones and one layer expected to total 4.
		string run = await MatrixStore.BeginAsync(path, revision, zones, identities);
		// One cell (origin 0, destination 1, value 4) is appended, and rows 0 and 1 are each
		// marked complete with destination -1.
		await MatrixStore.AppendAsync(path, run, JsonSerializer.Deserialize<JsonElement>("[{\"layerId\":\"owned\",\"origin\":0,\"destination\":1,\"value\":4},{\"layerId\":\"owned\",\"origin\":0,\"destination\":-1,\"status\":\"complete\"},{\"layerId\":\"owned\",\"origin\":1,\"destination\":-1,\"status\":\"complete\"}]")!);
		// The report gives 3 for the layer instead of 4 and names a second layer, so completion
		// must fail and publish nothing.
		await Reject(() => MatrixNativeCommands.DispatchAsync("matrix_complete", JsonSerializer.SerializeToElement(new { projectPath = path, runId = run, report = new { totals = new { owned = new[] { new { id = "owned", total = 3.0 } }, external = new { total = 4.0 } } } })));
		Check((await MatrixStore.CatalogAsync(path)).Runs.Count == 0, "Conflicting completion totals must not publish through the desktop adapter.");
		await MatrixNativeCommands.DispatchAsync("matrix_complete", JsonSerializer.SerializeToElement(new { projectPath = path, runId = run, report = new { totals = new { owned = new { total = 4.0 } } } }));
		JsonObject replacement = JsonNode.Parse(ownedRead.Model.GetRawText())!.AsObject();
		JsonObject owned = replacement["odmxs"]!["owned"]!.AsObject();
		owned["nativeMatrix"] = JsonSerializer.SerializeToNode(new { runId = run, layerId = "missing", zoneCount = 2 });
		// Refused because the layer named in the reference does not exist in the run.
		await Reject(() => MatrixNativeCommands.DispatchAsync("matrix_save_model", Save(replacement)));
		owned["nativeMatrix"]!["layerId"] = "owned";
		owned["nativeMatrix"]!["zoneCount"] = 3;
		// Refused because the run was begun with 2 zones, not 3.
		await Reject(() => MatrixNativeCommands.DispatchAsync("matrix_save_model", Save(replacement)));
		owned["nativeMatrix"]!["zoneCount"] = 2;
		JsonElement result = await MatrixNativeCommands.DispatchAsync("matrix_save_model", Save(replacement));
		revision = result.GetProperty("revision").GetInt64();
		BrasaRixProjectSnapshot afterNative = await BrasaRixProjectStore.LoadAsync(path);
		Check(afterNative.Revision == revision && afterNative.Model.GetProperty("odmxs").GetProperty("owned").GetProperty("nativeMatrix").GetProperty("runId").GetString() == run, "Native reference survives project reopening.");
		AssertPreserved(source, afterNative.Model);
		MatrixStoreCatalog catalog = await MatrixStore.CatalogAsync(path);
		MatrixStoreWindow window = await MatrixStore.WindowAsync(path, run, "owned", 0, 2, 0, 2);
		// Cells[1] must hold the 4 appended for origin 0, destination 1, within the 2x2 window.
		Check(catalog.Runs.Count == 1 && window.Total == 4 && window.Cells[1].Value == 4, "Project replacement retains native datasets.");
		read = await BrasaRixProjectStore.LoadMatrixDemandSourceAsync(path, revision);
		Check(read.Model.GetProperty("odmxs").GetProperty("owned").TryGetProperty("nativeMatrix", out _), "Owned native references may be recomputed.");
		Console.WriteLine("Matrix project integration checks passed. Fixture: " + path);

		// Reads the captured revision at call time, so each save uses the latest accepted
		// revision; refused saves leave it unchanged.
		JsonElement Save(JsonObject model) => JsonSerializer.SerializeToElement(new { projectPath = path, expectedRevision = revision, model = Element(model) });
	}

	private static JsonElement Element(JsonNode node) => JsonSerializer.SerializeToElement(node);
	private static void AssertPreserved(JsonObject expected, JsonElement actual) {
		// The odmxs section is skipped because the test rewrites it between saves; every other
		// top-level section must match exactly.
		foreach (KeyValuePair<string, JsonNode?> pair in expected.Where(p => p.Key != "odmxs")) Check(JsonElement.DeepEquals(Element(pair.Value!), actual.GetProperty(pair.Key)), "Preserve " + pair.Key + ".");
	}
	private static void Check(bool passed, string message) { if (!passed) throw new InvalidOperationException(message); }
	private static async Task Reject(Func<Task> action) {
		// Only these four exception types count as a proper refusal; any other exception
		// propagates and fails the test, and success without an exception also fails it.
		try { await action(); } catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException or InvalidDataException) { return; }
		throw new InvalidOperationException("The invalid matrix source or reference was accepted.");
	}
}

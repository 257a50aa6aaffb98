/*
 * Builds a throwaway project in a fresh folder, writes one synthetic calibration result into it,
 * and then drives an InterviewReportSession through catalog, read and import requests. It then
 * sends requests that must be refused. The synthetic analysis carries private-looking row data
 * next to aggregate sections, so the checks can require that reads drop rows while keeping
 * aggregates. The order of requests matters: the token from the first catalog is reused after a
 * second catalog call and must then be refused. A renderer fixture is written from the catalog and
 * read responses, and the project revision is compared before and after so that reporting is shown
 * to leave the model untouched.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrasaRix.Desktop;
internal static class InterviewReportTests
{
    internal static async Task<string> RunAsync(string parent)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder. The
        // folder is returned at the end so the caller can inspect the fixture.
        string folder = Path.Combine(Path.GetFullPath(parent), "interviews-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string projectPath = Path.Combine(folder, "project");
        // The seed payload holds only empty arrays and objects. The revision captured here is the
        // baseline for the final revision check.
        BrasaRixProjectSnapshot project = await BrasaRixProjectStore.CreateAsync(projectPath, "report-test", "Synthetic report acceptance", JsonSerializer.SerializeToElement(new { a = new object[0], posts = new object[0], m = new object[0], c = new { }, f = new { } }));
        // Both observations and model.rawRows carry the PRIVATE-ROW marker, while descriptive,
        // quality and validation hold only counts and summaries. The read check requires the
        // marker and the observations key to vanish while the one distribution survives.
        JsonObject analysis = JsonNode.Parse(@"{""contractVersion"":""brasarix.behavioural.v1"",""operation"":""calibrate-mode-choice-interviews"",""calibrationStatus"":""completed_with_warnings"",
 ""observations"":[{""email"":""PRIVATE-ROW@example.invalid""}],
 ""quality"":{""records"":180,""completeRecords"":180,""rowsSilentlyDropped"":0,""samplingWeights"":""unit_only"",""issueCounts"":{},
    ""chosenCounts"":[{""code"":""car"",""count"":92},{""code"":""transit"",""count"":58},{""code"":""cycle"",""count"":30}],
    ""availabilityCounts"":[{""code"":""car"",""available"":180},{""code"":""transit"",""available"":172,""unavailable"":8},{""code"":""cycle"",""available"":159,""unavailable"":21}],
    ""attributeOriginCounts"":[{""name"":""travel_time"",""network"":480,""assumed"":60},{""name"":""travel_cost"",""observed"":360,""assumed"":180}]},
 ""descriptive"":{""distributions"":[{""name"":""travel_time"",""unit"":""min/one-way"",""population"":""chosen-alternative-input-records"",""count"":180,""missing"":0,""mean"":32,""median"":29,
     ""bins"":[{""lower"":0,""upper"":15,""count"":25},{""lower"":15,""upper"":30,""count"":73},{""lower"":30,""upper"":45,""count"":54},{""lower"":45,""upper"":60,""count"":28}]}]},
 ""validation"":{""training"":144,""comparison"":36,""accuracy"":0.6666666667,""log_loss"":0.714,
    ""by_alternative"":[{""code"":""car"",""observed"":18,""predicted"":21,""recall"":0.8333333,""precision"":0.7142857},{""code"":""transit"",""observed"":12,""predicted"":10,""recall"":0.5833333,""precision"":0.7},{""code"":""cycle"",""observed"":6,""predicted"":5,""recall"":0.3333333,""precision"":0.4}]},
 ""model"":{""modelId"":""synthetic-acceptance-only"",""target"":""mode"",""inputFingerprint"":""synthetic-fixture-not-real-interviews"",""transferValidated"":false,""licensedReuseEligible"":false,
    ""specification"":{""referenceAlternative"":""car"",""alternatives"":[{""code"":""car"",""label"":""Auto""},{""code"":""transit"",""label"":""Trasporto pubblico""},{""code"":""cycle"",""label"":""Bicicletta""}],""attributes"":[{""name"":""travel_time"",""unit"":""min/one-way"",""scale"":60,""expectedDirection"":""negative""},{""name"":""travel_cost"",""unit"":""EUR/day"",""scale"":10,""expectedDirection"":""negative""}]},
    ""coefficients"":[{""name"":""constant_transit"",""value"":0.42,""bootstrapPercentile95"":[-0.12,0.91]},{""name"":""constant_cycle"",""value"":-0.21,""bootstrapPercentile95"":[-0.81,0.34]},{""name"":""travel_time"",""value"":-0.046,""bootstrapPercentile95"":[-0.07,-0.021]},{""name"":""travel_cost"",""value"":-0.245,""bootstrapPercentile95"":[-0.39,-0.11]}],""rawRows"":[{""secret"":""PRIVATE-ROW""}]},
 ""uncertainty"":{""method"":""deterministic-stratified-nonparametric-bootstrap"",""attempts"":30,""successful"":27,""exploratory"":true,""intervalsAvailable"":true},
 ""validationProtocol"":[""SYNTHETIC FIXTURE — illustrative acceptance test, not a real survey."",""Deterministic 80/20 split, stratified by chosen mode. Fit on training only.""],
 ""limitations"":[""SYNTHETIC FIXTURE: no conclusions about a real population."",""Associational model, not causal evidence."",""Intervals do not correct repeated-person or survey-design dependence."",""Transfer and licensed reuse are not validated.""]}")!.AsObject();
        // The same 32-character string is the file name suffix and the requestFingerprint, so the
        // path and the content agree.
        string hash = new('a', 32);
        string relative = "results/behavioural/mode-choice/calibration-" + hash + ".json";
        string path = Path.Combine(projectPath, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var result = new
        {
            contractVersion = "brasarix.behavioural-report.v1",
            requestFingerprint = hash,
            createdAt = DateTimeOffset.UtcNow,
            source = new { projectId = project.ProjectId, revision = project.Revision },
            inputs = new { observations = new { path = "sources/synthetic.json", sha256 = new string('b', 64) } },
            analysis
        };
        // Serializing to a JsonElement and taking its raw text writes compact JSON, with createdAt
        // set to the current UTC time.
        await File.WriteAllTextAsync(path, JsonSerializer.SerializeToElement(result).GetRawText());
        InterviewReportSession session = new(projectPath);
        JsonElement catalog = await session.DispatchAsync("report_catalog", JsonSerializer.SerializeToElement(new { }));
        // Exactly one report is expected: the file written above.
        Check(catalog.GetProperty("reports").GetArrayLength() == 1, "Catalog must work without a Python runtime.");
        string token = catalog.GetProperty("sourceToken").GetString()!;
        JsonElement read = await session.DispatchAsync("report_read", JsonSerializer.SerializeToElement(new { sourceToken = token, resultPath = relative }));
        // The check runs on the raw response text, so the key "observations" must not appear at
        // any depth, not only at the top level.
        Check(!read.GetRawText().Contains("PRIVATE-ROW") && !read.GetRawText().Contains("observations"), "Individual rows escaped positive projection.");
        Check(read.GetProperty("analysis").GetProperty("descriptive").GetProperty("distributions").GetArrayLength() == 1, "Aggregate histogram missing.");
        // Importing the same file by absolute path must label it imported_aggregate_result, which
        // keeps it apart from results read through the project.
        JsonElement imported = await session.ImportAsync(path);
        Check(imported.GetProperty("source").GetString() == "imported_aggregate_result", "Imported result was presented as a project-verified result.");
        // The input has no quality section at all. The projection must still produce a quality
        // object, but without issueCounts, so a missing count is never shown as zero issues.
        Check(!InterviewReportSession.ProjectAnalysis(JsonSerializer.SerializeToElement(new { contractVersion = "brasarix.behavioural.v1", operation = "calibrate-category-index", calibrationStatus = "rejected" }))["quality"]!.AsObject().ContainsKey("issueCounts"), "Absent diagnostics must not be synthesized as zero issues.");
        // A relative path that climbs out of the results tree must be refused.
        await Reject(() => session.DispatchAsync("report_read", JsonSerializer.SerializeToElement(new { sourceToken = token, resultPath = "../sources/interviews.json" })));
        // A made-up token must be refused.
        await Reject(() => session.DispatchAsync("report_read", JsonSerializer.SerializeToElement(new { sourceToken = "stale", resultPath = relative })));
        // A new catalog call; the test then requires the token from the first catalog to stop
        // working.
        await session.DispatchAsync("report_catalog", JsonSerializer.SerializeToElement(new { }));
        await Reject(() => session.DispatchAsync("report_read", JsonSerializer.SerializeToElement(new { sourceToken = token, resultPath = relative })));
        string invalidPath = Path.Combine(folder, "not-a-result.json");
        // This file has rows but no contract fields, so importing it must fail.
        await File.WriteAllTextAsync(invalidPath, "{\"observations\":[{\"name\":\"Private\"}]}");
        await Reject(() => session.ImportAsync(invalidPath));
        // The session points at a folder that was never created, so its catalog must fail.
        InterviewReportSession empty = new(Path.Combine(folder, "missing-project"));
        await Reject(() => empty.DispatchAsync("report_catalog", JsonSerializer.SerializeToElement(new { })));
        await File.WriteAllTextAsync(Path.Combine(folder, "renderer-fixture.json"), JsonSerializer.Serialize(new { catalog, read }));
        // The revision is read back from the store, so any write made through the session during
        // the test would show up here.
        Check((await BrasaRixProjectStore.InspectAsync(projectPath)).Revision == project.Revision, "Reporting changed the model revision.");
        Console.WriteLine("Interview report safety/catalog checks passed. Fixture: " + Path.Combine(folder, "renderer-fixture.json"));
        return folder;
    }
    /// <summary>
    /// Failures surface as InvalidOperationException carrying the given message.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    private static async Task Reject(Func<Task<JsonElement>> action)
    {
        // Only these three exception types count as a refusal. Any other exception leaves RunAsync
        // with its own type, and a call that succeeds falls through to the throw below.
        try { await action(); } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException) { return; }
        throw new InvalidOperationException("An invalid report request was accepted.");
    }
}

/*
 * Drives ChoiceAuthoringRunner and the supply-matrix stores directly, without the agent service,
 * and throws on the first failed check. It builds a design and a starting-destination result and
 * saves both into a planning study, exporting HTML for each. It then creates a three-zone project
 * with one completed travel-time run and writes a three-row interview CSV. Keys read from the CSV
 * flow into ChoiceSupplySource, and that snapshot flows into a join. The folder ends up holding
 * `supply-project` and `supply-interviews.csv`, which ChoiceAgentTests uses after calling this
 * method.
 */
namespace BrasaRix.Desktop;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

internal static class ChoiceExtensionTests
{
    internal static async Task RunAsync(string root, ChoiceAuthoringRunner runner)
    {
        JsonObject request = (JsonObject)JsonNode.Parse("""
        { "operation":"design", "specification":{ "alternatives":["car","transit","cycle"], "tasks":8,
          "blocks":2, "seed":2026, "attributes":[
            {"name":"time","unit":"min","scale":60,"levels":[10,20,40],"prior":0,"direction":"negative"},
            {"name":"cost","unit":"EUR","scale":10,"levels":[0,3,6],"prior":0,"direction":"negative"}]}}
        """)!;
        JsonObject design = await runner.RunAsync(request).ConfigureAwait(false);
        // Passes only if the runner reports ok and the design diagnostics mark the design
        // identifiable.
        Check(design["ok"]?.GetValue<bool>() == true && design["report"]!["diagnostics"]!["identifiable"]!.GetValue<bool>(),
            "Native RP/SP design must be identifiable.");

        // The same path as Run Choice Design: a complete report object is saved to the study result.
        string planRoot = Path.Combine(root, "planning");
        ChoiceStudyDocument document = ChoiceStudyStore.Create(planRoot);
        // SaveResult returns the updated document, and it must be reassigned so
        // `ResultRelativePath` names the newly saved result.
        document = ChoiceStudyStore.SaveResult(planRoot, document, design);
        JsonObject reopened = ChoiceStudyStore.ReadResult(planRoot, document.ResultRelativePath);
        // The specification asks for 8 tasks in 2 blocks, and the reopened report must list 16
        // tasks.
        Check(reopened["report"]!["tasks"]!.AsArray().Count == 16, "Design survives reopening.");
        File.WriteAllText(Path.Combine(root, "rp-sp-design.html"),
            ChoiceStudioWindow.ExportHtml(reopened));

        JsonObject starting = (JsonObject)JsonNode.Parse("""
        { "operation":"starting", "specification":{ "target":"destination", "betaPerMinute":0.04,
          "alternatives":[
            {"code":"centre","timeMinutes":15,"attraction":200,"constant":0,"available":true},
            {"code":"north","timeMinutes":30,"attraction":100,"constant":0,"available":true}]}}
        """)!;
        JsonObject startingResult = await runner.RunAsync(starting).ConfigureAwait(false);
        Check(startingResult["ok"]?.GetValue<bool>() == true, "Starting destination model.");
        // Uses the document returned by the previous save, so this result is added to the same
        // planning study.
        document = ChoiceStudyStore.SaveResult(planRoot, document, startingResult);
        File.WriteAllText(Path.Combine(root, "starting-model.html"),
            ChoiceStudioWindow.ExportHtml(ChoiceStudyStore.ReadResult(planRoot, document.ResultRelativePath)));

        string projectPath = Path.Combine(root, "supply-project");
        using JsonDocument model = JsonDocument.Parse(
            "{\"zones\":[{\"properties\":{\"id\":\"a\"}},{\"properties\":{\"id\":\"b\"}},{\"properties\":{\"id\":\"c\"}}]}");
        BrasaRixProjectSnapshot supplyProject = await BrasaRixProjectStore.CreateAsync(projectPath,
            "choice-supply", "Synthetic choice supply", model.RootElement).ConfigureAwait(false);
        using JsonDocument layers = JsonDocument.Parse(
            "[{\"id\":\"time\",\"kind\":\"skim\",\"unit\":\"seconds\",\"implicitStatus\":\"missing\"}]");
        // Zone order fixes the matrix indexes: a is 0, b is 1 and c is 2. The run stays open until
        // CompleteAsync.
        string run = await MatrixStore.BeginAsync(projectPath, supplyProject.Revision,
            model.RootElement.GetProperty("zones"), layers.RootElement, CancellationToken.None).ConfigureAwait(false);
        using JsonDocument cells = JsonDocument.Parse("""
        [{"layerId":"time","origin":0,"destination":1,"value":600},
         {"layerId":"time","origin":0,"destination":2,"status":"unavailable"},
         {"layerId":"time","origin":0,"destination":-1,"status":"complete"},
         {"layerId":"time","origin":1,"destination":-1,"status":"complete"},
         {"layerId":"time","origin":2,"destination":-1,"status":"complete"}]
        """);
        // Cells: a→b is 600 seconds, and a→c is explicitly unavailable.
        await MatrixStore.AppendAsync(projectPath, run, cells.RootElement).ConfigureAwait(false);
        await MatrixStore.CompleteAsync(projectPath, run).ConfigureAwait(false);
        string csv = Path.Combine(root, "supply-interviews.csv");
        File.WriteAllText(csv, "Origin,Destination,Mode,ObservedTime\na,b,car,15\na,c,car,20\na,unknown,car,25\n");
        // Hashed before any runner call so the check after the join can prove the CSV was not
        // rewritten.
        string hash = ChoiceStudyStore.Hash(csv);
        JsonObject supplyRequest = new()
        {
            ["operation"] = "supply_keys",
            ["originColumn"] = "Origin",
            ["destinationColumn"] = "Destination",
            ["alternativeColumn"] = "Mode",
            ["sourceFileSha256"] = hash,
            ["source"] = new JsonObject { ["path"] = csv, ["relativePath"] = "supply-interviews.csv", ["format"] = "csv" }
        };
        JsonObject keys = await runner.RunAsync(supplyRequest).ConfigureAwait(false);
        Check(keys["ok"]?.GetValue<bool>() == true, "Read explicit OD keys.");
        ChoiceSupplyBinding[] bindings = new[]
        {
            new ChoiceSupplyBinding { SourceValue = "car", Layer = "time", Column = "ModelTime", TargetUnit = "min/one-way", Factor = 1d / 60 }
        };
        // Pairs follow the CSV rows: a–b, a–c, a–unknown.
        JsonObject supply = await ChoiceSupplySource.ReadAsync(projectPath, run, keys["pairs"]!.AsArray(), bindings,
            "base", "AM", CancellationToken.None).ConfigureAwait(false);
        // a–b holds 600 seconds, and 600 × 1/60 gives 10 minutes.
        Check(supply["values"]![0]!["cells"]![0]!["value"]!.GetValue<double>() == 10d, "Explicit seconds to minutes conversion.");
        // a–c carries its stored "unavailable" status. a–unknown has no cell and reports
        // "missing", which is the layer's declared implicit status.
        Check(supply["values"]![1]!["cells"]![0]!["status"]!.ToString() == "unavailable"
            && supply["values"]![2]!["cells"]![0]!["status"]!.ToString() == "missing",
            "Unknown and unavailable remain distinct.");
        // The same request is reused, so the join sees the same source file and hash as the key
        // read.
        supplyRequest["operation"] = "supply_join";
        supplyRequest["snapshot"] = supply;
        JsonObject join = await runner.RunAsync(supplyRequest).ConfigureAwait(false);
        // Only a–b has a value, so exactly one row should match.
        Check(join["ok"]?.GetValue<bool>() == true && join["summary"]!["matched"]!.GetValue<int>() == 1,
            "Native model/interview join.");
        Check(ChoiceStudyStore.Hash(csv) == hash, "Supply join must not rewrite observed interviews.");
        File.WriteAllText(Path.Combine(root, "supply-derived.csv"), join["csv"]!.GetValue<string>());
        File.WriteAllText(Path.Combine(root, "supply-provenance.json"),
            join["provenance"]!.ToJsonString());
    }

    /// <summary>
    /// Throws on failure but counts nothing, unlike the counting check in ChoiceAgentTests.
    /// </summary>
    static void Check(bool value, string message)
    { if (!value) throw new InvalidOperationException(message); }
}

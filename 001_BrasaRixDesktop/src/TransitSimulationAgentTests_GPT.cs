/*
 * Exercises the transit preparation agent end to end against a scratch project folder, using the
 * GTFS zip named in the supplied config, and returns how many checks passed. Each call goes
 * through Dispatch_GPT with the project's current identity and revision attached, so every
 * operation runs against the same snapshot of the project. The steps depend on each other in
 * order: inspecting the feed writes a receipt, the catalog and preparation steps read that
 * receipt, and the import step reuses the prepared input path. After that come the report for the
 * given run and a CSV demand conversion.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class TransitSimulationAgentTests_GPT
{
    internal static async Task<int> Run_GPT(string root, JsonObject config, string runId)
    {
        int checks = 0;
        // Counts the check before testing it, so the returned total includes every assertion
        // reached, and the first failure ends the run with an exception.
        void Expect(bool valid, string message)
        {
            checks++;
            if (!valid) throw new Exception($"Transit plugin: {message}");
        }
        var project = await BrasaRixProjectStore.InspectAsync(root);
        // Claims one revision past the real one, so the agent's identity check must refuse it
        // before doing any work.
        var stale = new JsonObject { ["projectPath"] = root, ["expectedProjectId"] = project.ProjectId, ["expectedRevision"] = project.Revision + 1 };
        // Writes the identity keys into the passed object itself, keeping its other keys, so each
        // call carries the operation's own arguments plus the current project identity.
        JsonObject Identity(JsonObject? extra = null) { var args = extra ?? new JsonObject(); args["projectPath"] = root; args["expectedProjectId"] = project.ProjectId; args["expectedRevision"] = project.Revision; return args; }
        Task<JsonElement> Call(string op, JsonObject? extra = null) => TransitSimulationAgent_GPT.Dispatch_GPT("transit_simulation_" + op, JsonSerializer.SerializeToElement(Identity(extra)));
        async Task ExpectRejection(Func<Task> action)
        {
            // Only these exception types count as a proper rejection; any other exception
            // propagates and fails the run, and a call that succeeds fails it too.
            try { await action(); } catch (Exception exception) when (exception is InvalidDataException or IOException or InvalidOperationException or ArgumentException) { checks++; return; }
            throw new Exception("Invalid plugin input accepted.");
        }
        await ExpectRejection(async () => await TransitSimulationAgent_GPT.Dispatch_GPT("transit_simulation_inspect_gtfs", JsonSerializer.SerializeToElement(stale)));
        // A source path that climbs out of the project folder has to be refused.
        await ExpectRejection(async () => await Call("inspect_gtfs", new JsonObject { ["sourcePath"] = "../escape.zip" }));
        string zip = Path.Combine(root, "plugin-feed.zip");
        // File.Copy without overwrite throws if the copy already exists, so the root has to start
        // without plugin-feed.zip.
        File.Copy(config["gtfsZip"]!.GetValue<string>(), zip);
        var inspected = await Call("inspect_gtfs", new JsonObject { ["sourcePath"] = "plugin-feed.zip" });
        string receipt = inspected.GetProperty("receiptPath").GetString()!;
        Expect(inspected.GetProperty("stops").GetInt32() > 0 && File.Exists(Path.Combine(root, receipt)), "Frozen feed and receipt");
        var copied = await Call("gtfs_catalog", new JsonObject { ["receiptPath"] = receipt, ["collection"] = "stops", ["limit"] = 1 });
        Expect(copied.GetProperty("values").GetArrayLength() == 1, "Bounded source page");
        // A limit of 501 is one above the agent's 1..500 page range.
        await ExpectRejection(async () => await Call("gtfs_catalog", new JsonObject { ["receiptPath"] = receipt, ["collection"] = "stops", ["limit"] = 501 }));

        // Works on a deep clone so the caller's config object stays unchanged for the later
        // supply-only case.
        var gtfs = config.DeepClone().AsObject();
        gtfs["mode"] = "schedule"; gtfs["scheduleMethod"] = "split-gp"; gtfs["terminalWalkSeconds"] = 3600;
        string configPath = Path.Combine(root, "plugin-config.json");
        File.WriteAllText(configPath, gtfs.ToJsonString());
        var prepared = await Call("prepare_gtfs", new JsonObject { ["receiptPath"] = receipt, ["configPath"] = configPath });
        string input = prepared.GetProperty("inputPath").GetString()!;
        var inputObject = TransitSimulationService_GPT.Read_GPT(Path.Combine(root, input));
        // The prepared input must keep the chosen schedule method at the top level and the walking
        // time under model.
        Expect(inputObject["scheduleMethod"]!.GetValue<string>() == "split-gp" && inputObject["model"]!["terminalWalkSeconds"]!.GetValue<int>() == 3600, "Numerical method and walking retained");

        // A generated supply package is marked in its provenance and carries
        // no declared demand.
        var supply = config.DeepClone().AsObject();
        supply["mode"] = "frequency";
        supply["waitingAssumption"] = "exponential";
        supply["demand"] = new JsonArray();
        supply.Remove("access");
        string supplyPath = Path.Combine(root, "plugin-supply-config.json");
        File.WriteAllText(supplyPath, supply.ToJsonString());
        var preparedSupply = await Call("prepare_gtfs", new JsonObject { ["receiptPath"] = receipt, ["configPath"] = supplyPath, ["supplyOnly"] = true });
        var suppliedModel = TransitSimulationService_GPT.Read_GPT(Path.Combine(root, preparedSupply.GetProperty("inputPath").GetString()!));
        Expect(suppliedModel["provenance"]!["supplyOnly"]!.GetValue<bool>() && suppliedModel["model"]!["demand"]!.AsArray().Count == 0, "Explicit frequency supply preparation without manufactured demand");
        // The string "true" is not a JSON boolean, so the agent has to reject it even though the
        // text matches.
        await ExpectRejection(async () => await Call("prepare_gtfs", new JsonObject { ["receiptPath"] = receipt, ["configPath"] = supplyPath, ["supplyOnly"] = "true" }));
        supply["supplyOnly"] = false;
        File.WriteAllText(supplyPath, supply.ToJsonString());
        // The reviewed file now says false while the option says true, and that mismatch must be
        // refused.
        await ExpectRejection(async () => await Call("prepare_gtfs", new JsonObject { ["receiptPath"] = receipt, ["configPath"] = supplyPath, ["supplyOnly"] = true }));

        var imported = await Call("import", new JsonObject { ["inputPath"] = input });
        // Import saves a new copy, so its returned path has to differ from the prepared input it
        // was given.
        Expect(imported.GetProperty("inputPath").GetString() != input, "Immutable prepared import");
        var report = await Call("report", new JsonObject { ["runId"] = runId });
        // The report path is checked exactly as it is returned, without joining it to root.
        Expect(File.Exists(report.GetProperty("reportPath").GetString()) && !report.GetProperty("stale").GetBoolean(), "Published timetable path");
        // A fresh random run id has no report and must be refused.
        await ExpectRejection(async () => await Call("report", new JsonObject { ["runId"] = Guid.NewGuid().ToString("N") }));

        // Semicolon delimiter, decimal comma and a departure past midnight; 12,5 should become
        // 12.5, and 25:00:00 should become 25 × 3600 = 90 000 seconds.
        File.WriteAllText(Path.Combine(root, "plugin-demand.csv"), "from;to;pax;at\nA;B;12,5;25:00:00\n");
        var inspectedCsv = await Call("inspect_csv", new JsonObject { ["sourcePath"] = "plugin-demand.csv", ["delimiter"] = ";" });
        Expect(inspectedCsv.GetProperty("rowCount").GetInt32() == 1 && !inspectedCsv.TryGetProperty("rows", out var _), "CSV metadata without row disclosure");
        var mapping = new JsonObject
        {
            ["sourcePath"] = "plugin-demand.csv",
            ["delimiter"] = ";",
            ["decimalSeparator"] = ",",
            ["kind"] = "cohorts",
            ["stops"] = new JsonArray("A", "B"),
            ["endpoints"] = new JsonArray("A", "B"),
            ["columns"] = new JsonObject { ["origin"] = "from", ["destination"] = "to", ["passengers"] = "pax", ["departure"] = "at" }
        };
        File.WriteAllText(Path.Combine(root, "plugin-mapping.json"), mapping.ToJsonString());
        var converted = await Call("convert_csv", new JsonObject { ["configPath"] = "plugin-mapping.json" });
        var convertedModel = TransitSimulationService_GPT.Read_GPT(Path.Combine(root, converted.GetProperty("mappedPath").GetString()!));
        // rows hold numeric values: 12.5 passengers and 90 000 seconds for the departure.
        Expect(convertedModel["rows"]![0]!["passengers"]!.GetValue<double>() == 12.5 && convertedModel["rows"]![0]!["departure"]!.GetValue<int>() == 90_000, "Shared CSV mapping and service-day seconds");
        // configurationRows turn the seconds back into text without wrapping at 24 hours: 90 000 /
        // 3600 = 25, and the remainder 0 gives "25:00:00".
        Expect(convertedModel["configurationRows"]![0]!["departure"]!.GetValue<string>() == "25:00:00", "GTFS configuration retains the service-time string contract");
        Expect(File.Exists(Path.Combine(root, convertedModel["provenance"]!["sourceArtifact"]!.GetValue<string>())), "CSV source retained");
        return checks;
    }
}

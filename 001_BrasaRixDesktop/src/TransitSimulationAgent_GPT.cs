/*
 * Runs the named transit preparation commands against a project, after checking that the caller's
 * expected project id and revision match the project on disk. Paths in the arguments are resolved
 * through Contained_GPT against the project directory. Several branches re-inspect the project
 * after their work with Current and throw if the project changed in the meantime. Feed inspection
 * writes a receipt, and the catalog and GTFS preparation branches accept that receipt only for the
 * same project and revision. The CSV branches read a delimited table, either reporting metadata or
 * writing a mapped.json with numeric rows, string-time configuration rows and provenance.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

/// <summary>Transit-data preparation operations.</summary>
internal static class TransitSimulationAgent_GPT
{
    internal static readonly string[] Operations_GPT = ["inspect_gtfs", "gtfs_catalog", "prepare_gtfs", "import", "report", "inspect_csv", "convert_csv"];
    /// <summary>
    /// A command matches only if it is the exact prefix plus one listed operation; there is no
    /// partial or case-insensitive match.
    /// </summary>
    internal static bool Handles_GPT(string command) => Operations_GPT.Any(op => command == "transit_simulation_" + op);

    internal static async Task<JsonElement> Dispatch_GPT(string command, JsonElement arguments)
    {
        if (!Handles_GPT(command)) throw new InvalidDataException("Unknown transit preparation operation.");
        // Re-parses the element into a mutable JsonObject so that branches can read optional keys
        // with null-propagation.
        var args = JsonNode.Parse(arguments.GetRawText())!.AsObject();
        // A missing, null or empty argument throws InvalidDataException naming the key.
        string Text(string name) => args[name]?.GetValue<string>() is { Length: > 0 } value ? value : throw new InvalidDataException($"Required: {name}");
        var project = await BrasaRixProjectStore.InspectAsync(Text("projectPath"));
        // A missing expectedRevision gives null, which never equals the revision, so it is
        // rejected like a stale one.
        if (Text("expectedProjectId") != project.ProjectId || args["expectedRevision"]?.GetValue<long>() != project.Revision)
            throw new InvalidOperationException("Project identity/revision changed; refresh before preparing transit inputs.");
        string Contained(string name) => TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, Text(name));
        // Re-reads the project and requires the same id and revision as at the start, which
        // catches changes made while an operation was running.
        async Task<BrasaRixProjectIdentity> Current()
        {
            var current = await BrasaRixProjectStore.InspectAsync(project.ProjectDirectory);
            if (current.ProjectId != project.ProjectId || current.Revision != project.Revision) throw new InvalidOperationException("Project changed during transit preparation.");
            return current;
        }
        TransitPreparation_GPT.Feed_GPT Feed()
        {
            string receipt = Contained("receiptPath");
            var value = TransitSimulationService_GPT.Read_GPT(receipt);
            // Accepts only a receipt whose schema tag, project id and revision all match, so a
            // receipt written before any revision change has to be recreated by inspecting again.
            if (value["schema"]?.GetValue<string>() != "brasarix-transit-feed-gpt-v1" || value["projectId"]?.GetValue<string>() != project.ProjectId || value["revision"]?.GetValue<long>() != project.Revision)
                throw new InvalidOperationException("Feed receipt belongs to another project/revision; inspect the source again.");
            // The containment result is discarded; the call only makes sure feed.zip beside the
            // receipt resolves inside the project.
            string folder = Path.GetDirectoryName(receipt)!; TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, Path.Combine(folder, "feed.zip"));
            return new(folder, project.ProjectId, project.Revision, value["catalog"]!.AsObject());
        }
        // The prefix was already checked by Handles_GPT, so slicing it off leaves the bare
        // operation name.
        string operation = command["transit_simulation_".Length..];
        if (operation is "inspect_gtfs")
        {
            var feed = await TransitPreparation_GPT.InspectFeed_GPT(project.ProjectDirectory, Contained("sourcePath"));
            // The identity check runs after the feed is inspected and before the receipt is
            // written, so no receipt is recorded for a project that changed.
            await Current();
            string receipt = Path.Combine(feed.Folder, "receipt.json");
            // CreateNew throws if a receipt already exists in the feed folder, which keeps an
            // existing receipt from being overwritten.
            await using (var stream = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write))
                await JsonSerializer.SerializeAsync(stream, new { schema = "brasarix-transit-feed-gpt-v1", project.ProjectId, project.Revision, catalog = feed.Catalog }, TransportMethodsService.Options);
            return Json(new { receiptPath = Path.GetRelativePath(project.ProjectDirectory, receipt), sourceSha256 = feed.Catalog["sourceSha256"], routes = feed.Catalog["routes"]?.AsArray().Count, stops = feed.Catalog["stops"]?.AsArray().Count, nextStep = "Read gtfs_catalog pages and prepare an explicit project-local configuration." });
        }
        if (operation is "gtfs_catalog")
        {
            var feed = Feed();
            string collection = Text("collection");
            if (collection is not ("routes" or "stops" or "calendars")) throw new InvalidDataException("Collection must be routes, stops or calendars.");
            // Defaults to offset 0 and limit 100; for example, offset 0 with limit 1 returns one
            // entry while count still reports the collection's full size.
            int offset = args["offset"]?.GetValue<int>() ?? 0, limit = args["limit"]?.GetValue<int>() ?? 100;
            if (offset < 0 || limit is < 1 or > 500) throw new InvalidDataException("Use nonnegative offset and limit 1..500.");
            var values = feed.Catalog[collection]?.AsArray() ?? [];
            return Json(new { collection, count = values.Count, offset, values = values.Skip(offset).Take(limit).ToArray(), sourceSha256 = feed.Catalog["sourceSha256"] });
        }
        if (operation is "prepare_gtfs")
        {
            var feed = Feed();
            var reviewed = TransitSimulationService_GPT.Read_GPT(Contained("configPath"));
            if (args.TryGetPropertyValue("supplyOnly", out var supplyOption))
            {
                // Only a JSON boolean is accepted; a string such as "true" fails
                // TryGetValue<bool>.
                if (supplyOption is not JsonValue supplyValue || !supplyValue.TryGetValue<bool>(out bool supplyOnly))
                    throw new InvalidDataException("supplyOnly must be a boolean.");
                // If the reviewed config also sets supplyOnly, it must be a boolean equal to the
                // option; when it is absent, the option is simply written into the in-memory
                // config.
                if (reviewed.TryGetPropertyValue("supplyOnly", out var reviewedOption) && (reviewedOption as JsonValue is not { } reviewedValue || !reviewedValue.TryGetValue<bool>(out bool reviewedSupplyOnly) || reviewedSupplyOnly != supplyOnly))
                    throw new InvalidDataException("The reviewed configuration and supplyOnly option differ.");
                reviewed["supplyOnly"] = supplyOnly;
            }
            string input = await TransitPreparation_GPT.PrepareFeed_GPT(project.ProjectDirectory, feed, reviewed);
            // Reads the prepared input back from disk to build the summary, so the summary
            // describes what was actually written.
            return Json(new { inputPath = input, format = "transit-hyperpath", summary = TransitSimulationService_GPT.Summary_GPT(TransitSimulationService_GPT.Read_GPT(Path.Combine(project.ProjectDirectory, input))) });
        }
        if (operation is "import")
        {
            string path = Contained("inputPath");
            var parsed = TransitSimulationService_GPT.Read_GPT(path);
            // Saves the parsed input as a new project artifact and returns Save_GPT's path, not
            // the path it was read from.
            string input = await TransitPreparation_GPT.Save_GPT(project, parsed);
            return Json(new { inputPath = input, format = "transit-hyperpath", summary = TransitSimulationService_GPT.Summary_GPT(parsed) });
        }
        if (operation is "report")
        {
            var (report, stale) = await TransitSimulationService_GPT.ReportPath_GPT(project.ProjectDirectory, Text("runId"));
            await Current();
            return Json(new { reportPath = report, stale, privacy = "Self-contained timetable HTML; opening it does not rerun the model." });
        }
        if (operation is "inspect_csv")
        {
            var table = TransitCsv_GPT.Read_GPT(Contained("sourcePath"), Text("delimiter"));
            await Current();
            // Returns headers, row count and delimiter but never the row contents.
            return Json(new { table.FileName, table.Headers, rowCount = table.Rows.Length, table.Delimiter });
        }
        if (operation is "convert_csv")
        {
            var config = TransitSimulationService_GPT.Read_GPT(Contained("configPath"));
            string source = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, config["sourcePath"]!.GetValue<string>());
            var table = TransitCsv_GPT.Read_GPT(source, config["delimiter"]!.GetValue<string>());
            // receipt holds the config's kind; the value "cohorts" later decides whether
            // departures are turned back into text.
            string receipt = config["kind"]!.GetValue<string>();
            string decimalSeparator = config["decimalSeparator"]!.GetValue<string>();
            var stops = config["stops"]!.AsArray().Select(n => n!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            var endpoints = config["endpoints"]!.AsArray().Select(n => n!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            var mapping = config["columns"]!.AsObject().ToDictionary(p => p.Key, p => p.Value!.GetValue<string>());
            bool matrix = config["layout"]?.GetValue<string>() == "matrix";
            // A matrix layout takes only the origin column plus an optional config-wide departure,
            // while the long layout uses the full column mapping and the stop set.
            var rows = matrix
                ? TransitCsv_GPT.Matrix_GPT(table, receipt, mapping["origin"], decimalSeparator, endpoints, config["departure"]?.GetValue<string>())
                : TransitCsv_GPT.Map_GPT(table, receipt, mapping, decimalSeparator, stops, endpoints);
            // The identity check sits between parsing and Retain_GPT, so no provenance or copied
            // source is written for a changed project.
            await Current();
            var provenance = TransitCsv_GPT.Retain_GPT(project.ProjectDirectory, table, receipt, mapping, decimalSeparator);
            provenance["layout"] = matrix ? "matrix" : "long";
            if (matrix) provenance["departure"] = config["departure"]?.DeepClone();
            // mapped.json goes in the same folder as the retained source artifact, and CreateNew
            // refuses to replace one that already exists.
            string folder = Path.GetDirectoryName(TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory, provenance["sourceArtifact"]!.GetValue<string>()))!;
            string output = Path.Combine(folder, "mapped.json");
            // The deep clone lets configurationRows receive string times while rows keep integer
            // seconds.
            var plan = rows.DeepClone().AsArray();
            if (receipt == "cohorts")
                foreach (var row in plan)
                {
                    int seconds = row!["departure"]!.GetValue<int>();
                    // Hours are not taken modulo 24, so service-day times past midnight keep their
                    // GTFS form: 90 000 seconds gives "25:00:00".
                    row["departure"] = $"{seconds / 3600:D2}:{seconds % 3600 / 60:D2}:{seconds % 60:D2}";
                }
            await using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write)) await JsonSerializer.SerializeAsync(stream, new { rows, configurationRows = plan, provenance }, TransportMethodsService.Options);
            // A second identity check after the write reports a project that changed during the
            // conversion.
            await Current();
            return Json(new { mappedPath = Path.GetRelativePath(project.ProjectDirectory, output), rowCount = rows.Count, provenance, privacy = "Rows remain local. Review endpoint scope. Use configurationRows in GTFS configuration (HH:mm:ss departures), rows in an explicit model (integer seconds); retain provenance with the study." });
        }
        throw new InvalidDataException("Unknown transit operation.");
    }
    /// <summary>
    /// Every result is serialized with the shared transport options, so all operations return JSON
    /// in the same shape conventions.
    /// </summary>
    internal static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, TransportMethodsService.Options);
}

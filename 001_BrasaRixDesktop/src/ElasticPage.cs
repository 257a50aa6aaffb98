/*
 * Serves the desktop page for elastic demand–supply loops: it supplies the embedded page script,
 * builds and stores graph drafts, and routes page operations. DispatchAsync checks the caller's
 * project identity and revision, then handles catalog, import, load, prepare and run operations,
 * passing most work to the transport-methods service with method "multimodal". Draft turns a flat
 * scenario input into a graph of demand blocks wired to a single supply block. CompileLegacyAsync
 * does the reverse: it validates the graph, flattens block rows back into the input's demand
 * arrays, and expands freight blocks from a stored matrix through FreightRows. All files are
 * written under the project's scenarios/elastic folder and referenced by project-relative paths.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.ElasticChains;
using BrasaRix;

namespace BrasaRix.Desktop;

internal static class ElasticPage
{
    /// <summary>
    /// Reads the embedded script on every access and wraps it in a script tag for inline use; if
    /// the resource is absent, the null stream makes the StreamReader constructor throw.
    /// </summary>
    internal static string Script
    {
        get
        {
            using var resource = typeof(ElasticPage).Assembly.GetManifestResourceStream(
                "BrasaRix.Desktop.Simulation.elastic-entry.js")!;
            using var text = new StreamReader(resource);
            return "<script>" + text.ReadToEnd() + "</script>";
        }
    }

    /// <summary>
    /// All replies and service arguments go through the transport-methods serializer options, so
    /// they share one JSON shape.
    /// </summary>
    static JsonElement J(object? value)
        => JsonSerializer.SerializeToElement(value, TransportMethodsService.Options);

    /// <summary>
    /// A missing or null field throws InvalidDataException; a present but non-string value throws
    /// from GetValue instead.
    /// </summary>
    static string Text(JsonNode? node)
        => node?.GetValue<string>() ?? throw new InvalidDataException("Missing model field.");

    static string PathIn(string root, string path)
        => TransitSimulationService_GPT.Contained_GPT(root, path);

    static JsonObject Read(string path)
        => TransitSimulationService_GPT.Read_GPT(path);

    /// <summary>
    /// Each call writes a new file named with a 32-hex-digit GUID plus the suffix, and
    /// FileMode.CreateNew means an existing file is never overwritten. The result is relative to
    /// the project, e.g. "scenarios/elastic/&lt;guid&gt;.input.json", and that form is what drafts
    /// store in inputPath and later resolve with PathIn.
    /// </summary>
    static async Task<string> Save(string project, string suffix, JsonObject value)
    {
        var directory = PathIn(project, "scenarios/elastic");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + suffix);
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        await JsonSerializer.SerializeAsync(file, value, TransportMethodsService.Options);
        return Path.GetRelativePath(project, path);
    }

    /// <summary>
    /// Lays the blocks out in a column at x=40, starting at y=35 and stepping by 180, beside one
    /// supply block at (560,160). With classes car and truck plus mode choices and transit demand,
    /// the blocks are road-1 at 35, road-2 at 215, modal at 395 and transit at 575. roadDemand,
    /// modeChoices and transitDemand must all be present in the input.
    /// </summary>
    internal static JsonObject Draft(string inputPath, JsonObject input)
    {
        var nodes = new JsonArray { new JsonObject { ["id"] = "supply", ["type"] = "supply", ["name"] = "Assegnazione strada + TPL", ["x"] = 560, ["y"] = 160 } };
        var edges = new JsonArray();
        int y = 35;
        // Creates one road block per distinct userClass, in first-seen order. Ids come from
        // nodes.Count, and because supply already sits at index 0, the first id is road-1.
        foreach (var group in input["roadDemand"]!.AsArray().GroupBy(r => Text(r!["userClass"])))
        {
            Add("road-" + nodes.Count, "road", "Domanda elastica · " + group.Key,
                new JsonArray(group.Select(r => r!.DeepClone()).ToArray()), y);
            y += 180;
        }
        if (input["modeChoices"]!.AsArray().Count > 0)
        {
            Add("modal", "modal", "Scelta modale", input["modeChoices"]!.DeepClone().AsArray(), y);
            y += 180;
        }
        if (input["transitDemand"]!.AsArray().Count > 0)
            Add("transit", "fixed-transit", "Domanda TPL fissa", input["transitDemand"]!.DeepClone().AsArray(), y);
        // The y parameter shadows the outer counter, so each block uses the value passed at its
        // call.
        void Add(string id, string type, string name, JsonArray rows, int y)
        {
            nodes.Add(new JsonObject { ["id"] = id, ["type"] = type, ["name"] = name, ["x"] = 40, ["y"] = y, ["rows"] = rows });
            edges.Add(new JsonObject { ["from"] = id, ["to"] = "supply", ["port"] = "demand" });
            // Fixed transit demand feeds the supply block but gets no cost edge back. This is
            // exactly the edge set CompileLegacyAsync requires.
            if (type != "fixed-transit") edges.Add(new JsonObject { ["from"] = "supply", ["to"] = id, ["port"] = "costs" });
        }
        return new JsonObject
        {
            ["schema"] = "brasarix.elastic-graph/1",
            ["name"] = "Ciclo domanda–offerta",
            ["inputPath"] = inputPath,
            ["outerControls"] = input["outerControls"]?.DeepClone() ?? new JsonObject(),
            ["innerControls"] = input["innerControls"]?.DeepClone() ?? new JsonObject(),
            ["nodes"] = nodes,
            ["edges"] = edges
        };
    }

    internal static async Task<JsonElement> DispatchAsync(JsonElement envelope)
    {
        var path = MatrixNativeCommands.Required(envelope, "projectPath");
        var op = MatrixNativeCommands.Required(envelope, "operation");
        var project = await BrasaRixProjectStore.InspectAsync(path);
        var args = JsonNode.Parse(envelope.GetProperty("arguments").GetRawText())!.AsObject();
        // Optimistic concurrency: every operation except catalog must send the projectId and
        // revision it last saw, and a mismatch rejects the request before anything is written.
        if (op != "catalog" && (Text(args["expectedProjectId"]) != project.ProjectId || args["expectedRevision"]!.GetValue<long>() != project.Revision))
            throw new InvalidOperationException("The project changed; refresh Multimodal.");
        // The caller's values are replaced with the server's canonical directory and identity
        // before they are forwarded to other services.
        args["projectPath"] = project.ProjectDirectory;
        args["expectedProjectId"] = project.ProjectId;
        args["expectedRevision"] = project.Revision;
        if (op.StartsWith("day-", StringComparison.Ordinal)) return await MultimodalLabCalendar.DispatchAsync(project, op, J(args));
        if (op == "catalog")
        {
            // Lists the 100 most recently written drafts. Each file is read for its name, so one
            // draft without a string name makes the whole catalog fail.
            var drafts = Directory.Exists(PathIn(path, "scenarios/elastic"))
                ? Directory.GetFiles(PathIn(path, "scenarios/elastic"), "*.elastic.json")
                    .OrderByDescending(File.GetLastWriteTimeUtc).Take(100)
                    .Select(f => new { path = Path.GetRelativePath(path, f), name = Text(Read(f)["name"]), updated = File.GetLastWriteTimeUtc(f) }).ToArray()
                : [];
            var catalog = await MatrixStore.CatalogAsync(path);
            // Offers freight matrices only from runs at the current revision whose report has a
            // freight or transportMethods section. Only the "total" layer qualifies, and only when
            // it has no missing or unavailable cells.
            var freight = catalog.Runs.Where(r => r.SourceRevision == project.Revision && r.Report is { } rr && (rr.TryGetProperty("freight", out _) || rr.TryGetProperty("transportMethods", out _)))
                .SelectMany(r => r.Layers.Where(l => l.Id == "total" && l.MissingCells == 0 && l.UnavailableCells == 0)
                    .Select(l => new { runId = r.RunId, layerId = l.Id, name = l.Name, unit = l.Unit, zones = r.ZoneCount, created = r.CreatedUtc }));
            List<JsonElement> runs = [];
            // Pages through the transport-methods catalog until nextOffset is null or the offset
            // reaches 1000. Only multimodal runs are kept, and Clone detaches each element from
            // its page's document so it can outlive it.
            for (int? offset = 0; offset is int value && value < 1000;)
            {
                args["offset"] = offset;
                var page = await TransportMethodsAsync("catalog", args);
                runs.AddRange(page.GetProperty("runs").EnumerateArray()
                    .Where(r => r.GetProperty("manifest").GetProperty("method").GetString() == "multimodal").Select(r => r.Clone()));
                var token = page.GetProperty("nextOffset");
                offset = token.ValueKind == JsonValueKind.Null ? null : token.GetInt32();
            }
            // elasticRuns is ordered by the createdUtc string, descending.
            return J(new { projectId = project.ProjectId, revision = project.Revision, projectName = project.Name, drafts, freight, elasticRuns = runs.OrderByDescending(r => r.GetProperty("manifest").GetProperty("createdUtc").GetString()) });
        }
        if (op == "example")
        {
            // Creates a separate demo project rather than changing the current one, and returns
            // that project's path.
            var created = await CreateExampleAsync();
            return J(new { path = created });
        }
        if (op == "import")
        {
            // selectedFile is read as given, without PathIn. A copy is saved into the project, and
            // "prepare" runs on that copy before the draft is built; if prepare throws, the input
            // copy stays on disk but no draft file is written.
            var input = Read(Text(args["selectedFile"]));
            var relative = await Save(path, ".input.json", input);
            args["inputPath"] = relative; args["method"] = "multimodal";
            await TransportMethodsAsync("prepare", args);
            var draft = Draft(relative, input);
            return J(new { draftPath = await Save(path, ".elastic.json", draft), draft, context = Context(input) });
        }
        if (op == "load")
        {
            // Both the draft path and the inputPath it stores are resolved inside the project
            // directory.
            JsonObject draft = Read(PathIn(path, Text(args["path"]))), input = Read(PathIn(path, Text(draft["inputPath"])));
            args["inputPath"] = draft["inputPath"]!.DeepClone(); args["method"] = "multimodal";
            await TransportMethodsAsync("prepare", args);
            return J(new { draft, context = Context(input) });
        }
        if (op == "prepare")
        {
            // Every prepare compiles the submitted draft and saves two new files, the compiled
            // input and the draft itself, so repeated prepares accumulate files.
            var input = args["draft"]!.AsObject();
            var compiled = await CompileAsync(project, input);
            var relative = await Save(path, ".input.json", compiled);
            args["inputPath"] = relative; args["method"] = "multimodal";
            var prepared = await TransportMethodsAsync("prepare", args);
            var draft = await Save(path, ".elastic.json", input);
            return J(new { inputPath = relative, inputSha256 = prepared.GetProperty("inputSha256"), available = prepared.GetProperty("workerReady"), draftPath = draft, nodeCount = input["nodes"]!.AsArray().Count });
        }
        // "start" only tags the request as multimodal. The other operations first require that the
        // run belongs to the elastic loop.
        if (op is "start" or "job" or "cancel" or "result")
        {
            if (op == "start") args["method"] = "multimodal";
            else
            {
                var run = Text(args["runId"]);
                // Requiring the 32-hex-digit "N" GUID form keeps the run id to plain hex digits
                // before it is joined into the manifest path.
                if (!Guid.TryParseExact(run, "N", out _)) throw new InvalidDataException("Invalid run.");
                if (Text(Read(PathIn(path, "results/transport-methods/" + run + "/manifest.json"))["method"]) != "multimodal")
                    throw new InvalidDataException("This run is not an Elastic loop.");
            }
            return await TransportMethodsAsync(op, args);
        }
        throw new InvalidDataException("Unsupported Elastic operation.");
    }

    /// <summary>
    /// Summarises the input for the page: distinct access zones, arc and bus-path counts, the user
    /// and class lists, the period id, and the evidence text as boundary.
    /// </summary>
    static object Context(JsonObject input)
        => new { classes = input["road"]!["classes"], zones = input["source"]!["access"]!.AsArray().Select(a => Text(a!["zone"])).Distinct(), users = input["users"], period = Text(input["source"]!["periodId"]), arcs = input["road"]!["arcs"]!.AsArray().Count, routes = input["busPaths"]!.AsArray().Count, boundary = Text(input["evidence"]) };

    /// <summary>
    /// Dispatch compiles through NativeCompilation; CompileLegacyAsync is the in-file compiler with
    /// the same signature.
    /// </summary>
    internal static Task<JsonObject> CompileAsync(BrasaRixProjectIdentity p, JsonObject draft)
        => NativeCompilation.CompileAsync(p, draft);

    /// <summary>
    /// Checks the graph schema, checks that the base input still matches the project revision, and
    /// flattens the blocks into road, modal and transit rows. It then requires the edges to match
    /// the required set exactly, validates the controls and every row, and writes the results back
    /// into the loaded input.
    /// </summary>
    internal static async Task<JsonObject> CompileLegacyAsync(BrasaRixProjectIdentity p, JsonObject draft)
    {
        if (Text(draft["schema"]) != "brasarix.elastic-graph/1") throw new InvalidDataException("Unknown graph format.");
        JsonObject input = Read(PathIn(p.ProjectDirectory, Text(draft["inputPath"])));
        var source = input["source"]!;
        if (Text(source["expectedProjectId"]) != p.ProjectId || source["expectedRevision"]!.GetValue<long>() != p.Revision) throw new InvalidOperationException("Stale base scenario.");
        JsonArray nodes = draft["nodes"]!.AsArray(), edges = draft["edges"]!.AsArray();
        // Block ids must be unique, there must be 2 to 64 blocks, and there may be at most 128
        // edges.
        if (nodes.Count is < 2 or > 64 || edges.Count > 128 || nodes.Select(n => Text(n!["id"])).Distinct().Count() != nodes.Count) throw new InvalidDataException("Use 2–64 unique model blocks.");
        JsonNode[] supply = nodes.Where(n => Text(n!["type"]) == "supply").ToArray()!;
        if (supply.Length != 1) throw new InvalidDataException("Il ciclo richiede un solo blocco di assegnazione.");
        string sid = Text(supply[0]["id"]);
        HashSet<string> required = [];
        JsonArray road = [], modal = [], transit = [];
        foreach (var n in nodes.Where(n => Text(n!["type"]) != "supply"))
        {
            string id = Text(n!["id"]), type = Text(n["type"]);
            if (type is not ("road" or "modal" or "freight" or "fixed-transit")) throw new InvalidDataException("Unsupported model block.");
            // Required edges are keyed "from|to|port": every block sends demand to the supply
            // block, and every elastic block also gets costs back.
            required.Add(id + "|" + sid + "|demand");
            if (type != "fixed-transit") required.Add(sid + "|" + id + "|costs");
            JsonArray rows;
            // Freight blocks hold no rows of their own; their rows are generated from the matrix
            // and treated as road demand.
            if (type == "freight") rows = await FreightRows(p, input, n.AsObject());
            else rows = n["rows"]!.DeepClone().AsArray();
            // Each block must produce between 1 and 40,000 rows.
            if (rows.Count is 0 or > 40000) throw new InvalidDataException("Ogni modello richiede dati di domanda: massimo 40.000 righe.");
            int local = 0;
            foreach (var r in rows)
            {
                // Elastic rows get ids unique across the graph, e.g. road-1/0 and road-1/1, while
                // fixed-transit rows keep their own fields.
                if (type != "fixed-transit") r!["id"] = id + "/" + local++;
                (type == "modal" ? modal : type == "fixed-transit" ? transit : road).Add(r!.DeepClone());
            }
        }
        var actual = edges.Select(e => Text(e!["from"]) + "|" + Text(e["to"]) + "|" + Text(e["port"])).ToArray();
        // The edges must equal the required set exactly, with no duplicates, omissions or extras.
        if (actual.Distinct().Count() != actual.Length || !required.SetEquals(actual)) throw new InvalidDataException("Collegamenti incompleti o incompatibili. Ogni domanda deve alimentare l’assegnazione; i modelli elastici devono ricevere i costi di ritorno.");
        var o = draft["outerControls"]!.AsObject(); var i = draft["innerControls"]!.AsObject();
        // A missing key becomes NaN and fails the finite check, so every checked control or field
        // is mandatory. The value is returned for further checks.
        double Check(JsonObject a, string k, double min, double max) { var value = a[k] is null ? double.NaN : a[k]!.Deserialize<double>(); if (!double.IsFinite(value) || value < min || value > max) throw new InvalidDataException("Controllo non valido: " + k); return value; }
        double outer = Check(o, "maximumIterations", 1, 5000), inner = Check(i, "maximumIterations", 1, 100000);
        // Iteration limits must be whole numbers, so 10.5 is rejected even though it lies within
        // range.
        if (outer % 1 != 0 || inner % 1 != 0) throw new InvalidDataException("Use integer iteration limits.");
        // averaging must be in 0..1 and a whole number, which leaves only 0 or 1.
        Check(o, "costTolerance", 1e-10, .1); Check(o, "demandTolerance", 1e-10, .1); Check(o, "relaxation", .001, 1); if (Check(o, "averaging", 0, 1) % 1 != 0) throw new InvalidDataException("Invalid averaging method.");
        Check(i, "tolerance", 1e-10, .1);
        var zones = input["source"]!["access"]!.AsArray().Select(a => Text(a!["zone"])).ToHashSet();
        var classes = input["road"]!["classes"]!.AsArray().Select(c => Text(c!["id"])).ToHashSet();
        var users = input["users"]!.AsArray().Select(c => Text(c!["id"])).ToHashSet();
        // Origin and destination must both be scenario access zones and must differ.
        void pair(JsonNode r) { if (!zones.Contains(Text(r["origin"])) || !zones.Contains(Text(r["destination"])) || Text(r["origin"]) == Text(r["destination"])) throw new InvalidDataException("Select distinct origin/destination zones from the scenario."); }
        void demand(JsonNode r, HashSet<string> set) { if (!set.Contains(Text(r["userClass"]))) throw new InvalidDataException("Unknown demand class."); }
        // Validation runs on the flattened rows, so freight-derived rows are checked with the same
        // rules as road rows.
        foreach (var r in road) { pair(r!); demand(r!, classes); Check(r!.AsObject(), "baseVehiclesPerHour", 0, 1e9); Check(r.AsObject(), "referenceSeconds", .001, 1e9); Check(r.AsObject(), "elasticity", 0, 100); }
        foreach (var x in transit) { pair(x!); demand(x!, users); Check(x!.AsObject(), "passengersPerHour", 0, 1e9); }
        foreach (var d in modal)
        {
            pair(d!); Check(d!.AsObject(), "personsPerHour", 0, 1e9); Check(d.AsObject(), "scaleSeconds", .001, 1e9);
            var alternatives = d["alternatives"]!.AsArray();
            if (alternatives.Count < 2 || alternatives.Select(a => Text(a!["id"])).Distinct().Count() != alternatives.Count) throw new InvalidDataException("Modal choice requires at least two uniquely named alternatives.");
            foreach (var a in alternatives)
            {
                string mode = Text(a!["mode"]);
                if (mode is not ("road" or "transit")) throw new InvalidDataException("Unknown transport mode.");
                // Road alternatives must name a road class; transit alternatives must name a
                // transit user.
                demand(a, mode == "road" ? classes : users); Check(a.AsObject(), "constantSeconds", -1e9, 1e9);
                var occupancy = Check(a.AsObject(), "personsPerVehicle", .001, 10000);
                if (mode == "transit" && occupancy != 1) throw new InvalidDataException("TPL demand remains in persons: use occupancy 1.");
            }
        }
        // Overwrites the loaded input's demand arrays and controls, and returns that input as the
        // compiled scenario.
        input["roadDemand"] = road; input["modeChoices"] = modal; input["transitDemand"] = transit; input["outerControls"] = o.DeepClone(); input["innerControls"] = i.DeepClone();
        return input;
    }

    /// <summary>
    /// Converts the "total" layer of a freight matrix run into road demand rows for one road class,
    /// at the block's elasticity and reference cost.
    /// </summary>
    static async Task<JsonArray> FreightRows(BrasaRixProjectIdentity p, JsonObject input, JsonObject node)
    {
        string runId = Text(node["matrixRunId"]), user = Text(node["userClass"]);
        double hours = node["periodHours"]!.GetValue<double>(), elasticity = node["elasticity"]!.GetValue<double>(), reference = node["referenceSeconds"]!.GetValue<double>();
        if (!double.IsFinite(hours) || hours <= 0 || !double.IsFinite(elasticity) || elasticity < 0 || !double.IsFinite(reference) || reference <= 0) throw new InvalidDataException("Freight requires reviewed positive hours/reference cost and nonnegative elasticity.");
        var catalog = await MatrixStore.CatalogAsync(p.ProjectDirectory);
        // Single throws when the run id is missing or appears more than once.
        var run = catalog.Runs.Single(r => r.RunId == runId);
        if (run.SourceRevision != p.Revision || run.ProjectId != p.ProjectId || run.ZoneCount > 500 || run.Report is not { } report || !(report.TryGetProperty("freight", out _) || report.TryGetProperty("transportMethods", out _))) throw new InvalidDataException("Select a current freight matrix (up to 500 zones).");
        var layer = run.Layers.Single(l => l.Id == "total");
        if (layer.MissingCells > 0 || layer.UnavailableCells > 0 || !layer.Unit.StartsWith("vehicles/", StringComparison.Ordinal)) throw new InvalidDataException("Complete vehicle-leg matrix required.");
        // An hourly matrix must use periodHours 1. For other vehicles/ units, cells are divided by
        // hours, e.g. vehicles/day with periodHours 24 turns a cell of 48 into 2 per hour.
        if (layer.Unit == "vehicles/hour" && hours != 1) throw new InvalidDataException("Hourly freight matrices require periodHours=1.");
        if (!input["road"]!["classes"]!.AsArray().Any(c => Text(c!["id"]) == user)) throw new InvalidDataException("Choose an existing road class for freight.");
        var zones = input["source"]!["access"]!.AsArray().Select(a => Text(a!["zone"])).ToHashSet();
        var rows = new JsonArray();
        // Reads the matrix in 100×100 tiles; for 250 zones, rows and columns start at 0, 100 and
        // 200, and the last tile is 50 wide.
        for (int row = 0; row < run.ZoneCount; row += 100)
        for (int column = 0; column < run.ZoneCount; column += 100)
        {
            var window = await MatrixStore.WindowAsync(p.ProjectDirectory, runId, "total", row, Math.Min(100, run.ZoneCount - row), column, Math.Min(100, run.ZoneCount - column));
            if (window.Rows.Concat(window.Columns).Any(z => !zones.Contains(z.Id))) throw new InvalidDataException("Le zone freight non coincidono con il modello: serve una matrice già ricondotta alle stesse zone.");
            var origins = window.Rows.ToDictionary(z => z.Ordinal, z => z.Id);
            var destinations = window.Columns.ToDictionary(z => z.Ordinal, z => z.Id);
            // Intra-zone and zero cells produce no row; a null, negative or non-finite value
            // rejects the whole matrix.
            foreach (var cell in window.Cells.Where(c => c.Origin != c.Destination && c.Value != 0))
            {
                if (cell.Value is not { } value || !double.IsFinite(value) || value < 0) throw new InvalidDataException("Invalid freight cell.");
                rows.Add(new JsonObject { ["userClass"] = user, ["origin"] = origins[cell.Origin], ["destination"] = destinations[cell.Destination], ["baseVehiclesPerHour"] = value / hours, ["referenceSeconds"] = reference, ["elasticity"] = elasticity });
            }
        }
        return rows;
    }

    /// <summary>
    /// Builds a full demo project from the bundled recipe: a project with a saved transit plan, an
    /// input bound to that project's id and revision, a synthetic complete freight matrix, and a
    /// draft that includes a freight block.
    /// </summary>
    internal static async Task<string> CreateExampleAsync(string? parent = null)
    {
        var recipe = Read(ModuleExamples.Recipe("elastic-demo.json"));
        // The folder name combines the local time with 8 GUID hex digits, so two demos created in
        // the same second still get distinct folders.
        var path = Path.Combine(parent ?? ModuleExamples.WorkingRoot, "elastic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        var project = await BrasaRixProjectStore.CreateAsync(path, "elastic-" + Guid.NewGuid().ToString("N"), "ESEMPIO · Elastic urbano", J(recipe["model"]));
        var saved = await TransitDesignService.DispatchAsync("transit_design_save", J(new { projectPath = path, expectedProjectId = project.ProjectId, expectedRevision = project.Revision, document = recipe["plan"] }));
        // Rebinding source to the new project's id, revision and saved plan version lets the input
        // pass the stale-scenario check in CompileLegacyAsync.
        var input = recipe["input"]!.AsObject(); input["source"]!["projectPath"] = path; input["source"]!["expectedProjectId"] = project.ProjectId; input["source"]!["expectedRevision"] = project.Revision; input["source"]!["versionId"] = saved.GetProperty("document").GetProperty("versionId").GetString();
        var matrix = await MatrixStore.BeginAsync(path, project.Revision, J(recipe["model"]!["zones"]), J(new[] { new { id = "total", name = "ESEMPIO · Tratte merci", unit = "vehicles/hour", kind = "freight_vehicles" } }));
        var cells = new List<object?>();
        // Writes 5 vehicles/hour for every off-diagonal pair of origins and destinations 0–7, and
        // after each origin a cell with destination -1 and value "complete".
        for (int o = 0; o < 8; o++) { for (int d = 0; d < 8; d++) if (o != d) cells.Add(new { layerId = "total", origin = o, destination = d, value = 5 }); cells.Add(new { layerId = "total", origin = o, destination = -1, value = "complete" }); }
        await MatrixStore.AppendAsync(path, matrix, J(cells));
        await MatrixStore.CompleteAsync(path, matrix, J(new { provenance = new { source = "synthetic-elastic-demo", evidence = "Illustrative freight OD; not generated by an observed establishment census." } }));
        // The draft points at the saved input. The freight block is then added at y=395 with both
        // demand and cost edges, so the graph keeps the required edge set.
        var draft = Draft(await Save(path, ".input.json", input), input);
        draft["name"] = "ESEMPIO · Persone, modi e merci";
        draft["nodes"]!.AsArray().Add(new JsonObject { ["id"] = "goods", ["type"] = "freight", ["name"] = "Freight · matrice + elasticità", ["x"] = 40, ["y"] = 395, ["matrixRunId"] = matrix, ["userClass"] = "truck", ["periodHours"] = 1, ["elasticity"] = .2, ["referenceSeconds"] = 300 });
        draft["edges"]!.AsArray().Add(new JsonObject { ["from"] = "goods", ["to"] = "supply", ["port"] = "demand" });
        draft["edges"]!.AsArray().Add(new JsonObject { ["from"] = "supply", ["to"] = "goods", ["port"] = "costs" });
        await Save(path, ".elastic.json", draft);
        return path;
    }

    /// <summary>
    /// Maps a page operation to the service command by prefix, e.g. "prepare" becomes
    /// "transport_methods_prepare".
    /// </summary>
    internal static Task<JsonElement> TransportMethodsAsync(string operation, JsonObject a)
        => TransportMethodsService.DispatchAsync("transport_methods_" + operation, J(a));
}

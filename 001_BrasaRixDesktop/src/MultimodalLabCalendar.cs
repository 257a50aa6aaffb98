/*
 * Handles Multimodal day-to-day calendar requests for one project: it lists saved calendar runs,
 * previews or starts a new one, and forwards status, cancel and series requests to the shared
 * calendar service. Preview and start build a CalendarScenario from a saved multimodal joint
 * equilibrium. That run's manifest and status must match the project and revision, its input file
 * must match its stored SHA-256, and its result must have converged. ReadPopulation turns the
 * assigned trip ledgers into per-OD populations and an optional mode-choice setting, and
 * ReadService turns the shared supply into transit options. Each response is rebuilt as a
 * JsonElement using the CalendarFiles.Json options.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrasaRix.Calendar;

namespace BrasaRix.Desktop;

internal static class MultimodalLabCalendar
{
    /// <summary>
    /// The operation string selects the branch. Any operation other than catalog, preview or start
    /// needs a runId and a matching manifest before it can reach the unsupported-operation error.
    /// </summary>
    internal static async Task<JsonElement> DispatchAsync(
        BrasaRixProjectIdentity project,
        string operation,
        JsonElement args)
    {
        string root = project.ProjectDirectory;
        if (operation == "day-catalog")
        {
            string folder = TransitSimulationService_GPT.Contained_GPT(root, "scenarios/calendar");
            // Only folders named as 32-digit GUIDs ("N" format) count. The newest 100 by last
            // write time are taken before the manifests are filtered, so older matching runs
            // beyond that cut are never listed.
            return Json((Directory.Exists(folder)
                    ? Directory.EnumerateDirectories(folder)
                    : Enumerable.Empty<string>())
                .Where(f => Guid.TryParseExact(Path.GetFileName(f), "N", out _))
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .Take(100)
                .Select(f => Path.Combine(
                    CalendarFiles.Folder(root, Path.GetFileName(f)),
                    "manifest.json"))
                .Where(File.Exists)
                .Select(CalendarFiles.Read<CalendarManifest>)
                .Where(m => m.ProjectId == project.ProjectId
                            && m.Revision == project.Revision
                            && m.Scenario.SharedDemand is not null)
                .Select(m => new { m.RunId, m.CreatedUtc, m.Scenario.Name, m.Scenario.SourceRunId })
                .ToArray());
        }
        if (operation is "day-preview" or "day-start")
        {
            string runId = MatrixNativeCommands.Required(args, "staticRunId");
            // A JSON null for settings deserialises to null and is reported as unconfigured.
            var settings = JsonSerializer.Deserialize<Settings>(
                args.GetProperty("settings"), CalendarFiles.ScenarioJson)
                ?? throw new InvalidDataException("Configure the calendar before running it.");
            CalendarScenario scenario = CreateScenario(project, runId, settings);
            // The expected project id and revision travel with the scenario to the shared service.
            JsonElement dispatch = Json(new { expectedProjectId = project.ProjectId, expectedRevision = project.Revision, scenario });
            // Start returns the shared service response unchanged. Only preview is reshaped below.
            if (operation == "day-start")
                return await CalendarService.DispatchSharedAsync(root, "calendar_start", dispatch);
            JsonElement preview = await CalendarService.DispatchSharedAsync(root, "calendar_preview", dispatch);
            // Adds summary numbers from the built scenario. For example, two OD pairs carrying 120
            // and 80 persons per hour give pairs 2 and people 200.
            return Json(new
            {
                days = preview.GetProperty("days"),
                available = preview.GetProperty("available"),
                pairs = scenario.Multimodal!.Population.Length,
                people = scenario.Multimodal!.Population.Sum(p => p.PersonsPerHour),
                paired = scenario.Multimodal.ModeChoice
            });
        }

        string id = MatrixNativeCommands.Required(args, "runId");
        CalendarManifest manifest = CalendarFiles.Read<CalendarManifest>(
            Path.Combine(CalendarFiles.Folder(root, id), "manifest.json"));
        // Status, cancel and series act only on calendars of the current revision that were built
        // from shared demand.
        if (manifest.ProjectId != project.ProjectId || manifest.Revision != project.Revision
            || manifest.Scenario.SharedDemand is null)
            throw new InvalidOperationException("Select a current Multimodal Day-to-day result.");
        string sharedOp = operation switch
        {
            "day-status" => "calendar_status",
            "day-cancel" => "calendar_cancel",
            "day-series" => "calendar_series",
            _ => throw new InvalidDataException("Unsupported Multimodal calendar operation.")
        };
        // The caller's original args are forwarded unchanged, through DispatchAsync rather than
        // DispatchSharedAsync.
        JsonElement response = await CalendarService.DispatchAsync(root, sharedOp, args);
        return operation == "day-series"
            ? Json(new { points = response.GetProperty("points"),
                         status = response.GetProperty("status") })
            : Json(response.GetProperty("status"));
    }

    private static CalendarScenario CreateScenario(
        BrasaRixProjectIdentity project, string runId, Settings settings)
    {
        // The run id must be an "N"-format GUID before it is used to build a results path.
        if (!Guid.TryParseExact(runId, "N", out _))
            throw new InvalidDataException("Select a saved joint equilibrium.");
        string folder = TransitSimulationService_GPT.Contained_GPT(project.ProjectDirectory,
            "results/transport-methods/" + runId);
        JsonElement manifest = CalendarFiles.Read<JsonElement>(Path.Combine(folder, "manifest.json"));
        JsonElement status = CalendarFiles.Read<JsonElement>(Path.Combine(folder, "status.json"));
        // The run must be a multimodal method on this project and revision, with status published.
        if (manifest.GetProperty("method").GetString() != "multimodal"
            || manifest.GetProperty("projectId").GetString() != project.ProjectId
            || manifest.GetProperty("sourceRevision").GetInt64() != project.Revision
            || !status.GetProperty("published").GetBoolean())
            throw new InvalidDataException("Select a completed joint equilibrium on the current project revision.");
        string inputHash = manifest.GetProperty("inputSha256").GetString()!;
        using var input = File.OpenRead(Path.Combine(folder, "input.json"));
        // Inputs over 64 MiB are rejected. Convert.ToHexString returns uppercase, so the stored
        // hash is compared case-insensitively.
        if (input.Length > 64 * 1024 * 1024 || !Convert.ToHexString(SHA256.HashData(input))
            .Equals(inputHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The saved equilibrium input failed its integrity check.");
        // Hashing read the stream to its end, so it is rewound before parsing.
        input.Position = 0;
        using JsonDocument inputDocument = JsonDocument.Parse(input);
        JsonElement inputRoot = inputDocument.RootElement;
        // The result is read with a 256 MiB limit argument, and a non-converged equilibrium is
        // refused.
        JsonElement result = ResultBlob.Read(Path.Combine(folder, "result.json"), 256L * 1024 * 1024);
        if (!result.GetProperty("converged").GetBoolean())
            throw new InvalidDataException("The selected joint equilibrium did not converge.");
        (CalendarPopulation[] population, double occupancy, Choice? choice) =
            ReadPopulation(inputRoot, result);
        CalendarTransitOptions service = ReadService(inputRoot);
        // When no single mode choice was found, ModeChoice is false and the defaults apply: a
        // 300-second scale and zero constants.
        var multimodal = new CalendarMultimodalOptions(
            Road: true,
            Transit: true,
            DemandScope: "common",
            Evidence: StudioLocalization.Text(
                "Assigned demand from joint equilibrium") + " " + runId,
            Population: population,
            ModeChoice: choice is not null,
            ModeLearn: settings.ModeLearn,
            ModeChange: settings.ModeChange,
            ModeScaleSeconds: choice?.Scale ?? 300, RoadConstantSeconds: choice?.RoadConstant ?? 0,
            TransitConstantSeconds: choice?.TransitConstant ?? 0,
            RoadTimeWeight: 1, PersonsPerCar: occupancy,
            TransitMaximumIterations: 1000, TransitTolerance: 0.000001,
            Service: service);
        // SharedDemand stores the equilibrium run id and input hash. The catalog and later
        // operations use it to recognise these calendars.
        return new CalendarScenario(settings.Name, runId, settings.Start, settings.End,
            settings.DayLearn, settings.DayChange, 0, settings.Events, null, 5000,
            0.000001, multimodal) { SharedDemand = new(runId, inputHash) };
    }

    private static (CalendarPopulation[] Population, double Occupancy, Choice? Choice)
        ReadPopulation(JsonElement input, JsonElement result)
    {
        // Mode choices come from modeChoices plus the modeChoice of each demandChains entry, when
        // that property is an array.
        var choices = input.GetProperty("modeChoices").EnumerateArray().ToList();
        if (input.TryGetProperty("demandChains", out JsonElement chains)
            && chains.ValueKind == JsonValueKind.Array)
            choices.AddRange(chains.EnumerateArray().Select(chain => chain.GetProperty("modeChoice")));
        // Collects the distinct persons-per-vehicle values of all road alternatives.
        double[] occupancies = choices
            .SelectMany(choice => choice.GetProperty("alternatives").EnumerateArray())
            .Where(option => option.GetProperty("mode").GetString() == "road")
            .Select(option => option.GetProperty("personsPerVehicle").GetDouble())
            .Distinct().ToArray();
        if (occupancies.Length > 1)
            throw new InvalidDataException("Day-to-day requires one car occupancy in the shared demand configuration.");
        // With no road alternative, occupancy defaults to 1.
        double occupancy = occupancies.SingleOrDefault(1);
        // Per OD pair, Person accumulates road persons (vehicle trips times occupancy) and Trips
        // accumulates transit trips.
        var demand = new Dictionary<(string Origin, string Target), (double Person, double Trips)>();
        var classes = new HashSet<(string Mode, string User)>();
        foreach (JsonElement response in result.GetProperty("assignedDemand").EnumerateArray())
        foreach (JsonElement ledger in response.GetProperty("response").GetProperty("ledgers").EnumerateArray())
        {
            JsonElement identity = ledger.GetProperty("identity");
            string mode = identity.GetProperty("mode").GetString()!;
            // Only the "trips" component counts. The mode check comes after this, so non-trip
            // ledgers of any mode are ignored.
            if (identity.GetProperty("component").GetString() != "trips") continue;
            if (mode is not ("road" or "transit"))
                throw new InvalidDataException("Unsupported assigned trip mode.");
            foreach (var value in ledger.GetProperty("values").EnumerateObject())
            {
                double amount = value.Value.GetDouble();
                // A user class is recorded only when it has a positive amount.
                if (amount <= 0) continue;
                classes.Add((mode, identity.GetProperty("userClass").GetString()!));
                // Each value name is a JSON string array holding an origin and a different target.
                string[] parts = JsonSerializer.Deserialize<string[]>(value.Name) ?? [];
                if (parts.Length != 2 || parts[0] == parts[1])
                    throw new InvalidDataException("The equilibrium uses an invalid interzonal demand axis.");
                var key = (parts[0], parts[1]);
                var sum = demand.GetValueOrDefault(key);
                // For example, with occupancy 1.5, 10 road vehicle trips add 15 to Person, and 5
                // transit trips add 5 to Trips.
                demand[key] = mode == "road" ? (sum.Person + amount * occupancy, sum.Trips)
                                             : (sum.Person, sum.Trips + amount);
            }
        }
        // At most one user class per mode may carry positive trips.
        if (classes.GroupBy(c => c.Mode).Any(group => group.Count() > 1))
            throw new InvalidDataException("Day-to-day supports one road class and one passenger class. Use a compatible shared demand scenario.");
        // An empty demand set and one above 1,000 pairs are both refused.
        if (demand.Count is > 1000 or 0)
            throw new InvalidDataException("Day-to-day supports 1–1,000 assigned interzonal OD pairs.");
        // Pairs are sorted ordinally for a stable order. Continuing the example, 15 road and 5
        // transit give a total of 20 and a road share of 0.75.
        var population = demand
            .OrderBy(x => x.Key.Origin, StringComparer.Ordinal)
            .ThenBy(x => x.Key.Target, StringComparer.Ordinal)
            .Select(x => new CalendarPopulation(x.Key.Origin, x.Key.Target,
                x.Value.Person + x.Value.Trips, x.Value.Person / (x.Value.Person + x.Value.Trips)))
            .ToArray();

        // Choice is a record, so identical scale and constant triples collapse into one entry.
        var observedChoices = new HashSet<Choice>();
        foreach (JsonElement choice in choices)
        {
            var alternatives = choice.GetProperty("alternatives").EnumerateArray().ToArray();
            var road = alternatives.Where(a => a.GetProperty("mode").GetString() == "road").ToArray();
            var transit = alternatives.Where(a => a.GetProperty("mode").GetString() == "transit").ToArray();
            // If any choice lacks exactly one road and one transit alternative, mode choice is
            // dropped, but the population is still returned.
            if (road.Length != 1 || transit.Length != 1)
                return (population, occupancy, null);
            observedChoices.Add(new(choice.GetProperty("scaleSeconds").GetDouble(),
                road[0].GetProperty("constantSeconds").GetDouble(),
                transit[0].GetProperty("constantSeconds").GetDouble()));
        }
        // Direct road or transit demand also disables mode choice. Otherwise it is kept only when
        // every choice shares one triple.
        bool access = input.GetProperty("roadDemand").GetArrayLength() > 0
                      || input.GetProperty("transitDemand").GetArrayLength() > 0;
        return (population, occupancy, !access && observedChoices.Count == 1 ? observedChoices.Single() : null);
    }

    private static CalendarTransitOptions ReadService(JsonElement input)
    {
        JsonElement source = input.GetProperty("source");
        // busPaths refer to road arcs by index into this array.
        string[] roadIds = input.GetProperty("road").GetProperty("arcs")
            .EnumerateArray().Select(a => a.GetProperty("id").GetString()!).ToArray();
        CalendarPatternTimes[] times = JsonSerializer.Deserialize<CalendarPatternTimes[]>(
            source.GetProperty("times"), CalendarFiles.Json)!;
        // ToDictionary throws if two time entries share a PatternId.
        var supportedEvidence = times.ToDictionary(
            t => t.PatternId, t => t.Evidence);
        CalendarBusAlignment[] paths = input.GetProperty("busPaths")
            .EnumerateArray().Select(path =>
            {
                string pattern = path.GetProperty("pattern").GetString()!;
                return new CalendarBusAlignment(pattern, path.GetProperty("segment").GetInt32(),
                    path.GetProperty("roadArcs").EnumerateArray().Select(a => roadIds[a.GetInt32()]).ToArray(),
                    path.GetProperty("busPcu").GetDouble(), path.GetProperty("fixedSeconds").GetDouble(),
                    supportedEvidence.GetValueOrDefault(pattern) ?? "");
            }).ToArray();
        JsonElement[] users = input.GetProperty("users").EnumerateArray().ToArray();
        // Exactly one passenger user class is required, and its weights are used.
        if (users.Length != 1)
            throw new InvalidDataException("Day-to-day requires one passenger class in the shared supply.");
        // A missing weight property defaults to 1.
        double Weight(string name) => users[0].TryGetProperty(name, out var v) ? v.GetDouble() : 1;
        return new CalendarTransitOptions(
            source.GetProperty("versionId").GetString()!,
            source.GetProperty("periodId").GetString()!,
            "coupled",
            source.GetProperty("waitingAssumption").GetString()!,
            times,
            JsonSerializer.Deserialize<CalendarTransitAccess[]>(source.GetProperty("access"), CalendarFiles.Json)!,
            JsonSerializer.Deserialize<CalendarTransitWalk[]>(source.GetProperty("walks"), CalendarFiles.Json)!,
            paths, source.GetProperty("alightSeconds").GetDouble(),
            Weight("waitingWeight"), Weight("ridingWeight"), Weight("walkingWeight"));
    }

    /// <summary>
    /// Every response passes through here, so all results share the CalendarFiles.Json
    /// serialisation options.
    /// </summary>
    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value, CalendarFiles.Json);

    /// <summary>
    /// The user's calendar configuration. It is deserialised with CalendarFiles.ScenarioJson from
    /// the preview and start args.
    /// </summary>
    private sealed record Settings(
        string Name, DateOnly Start, DateOnly End, double DayLearn, double DayChange,
        double ModeLearn, double ModeChange, CalendarEvent[] Events);
    /// <summary>
    /// Value equality lets the HashSet in ReadPopulation detect when all choices agree.
    /// </summary>
    private sealed record Choice(double Scale, double RoadConstant, double TransitConstant);
}

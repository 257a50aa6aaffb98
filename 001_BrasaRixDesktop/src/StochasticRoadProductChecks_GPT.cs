/*
 * Drives the desktop's assignment commands end to end against a project on disk, and stops with
 * InvalidOperationException at the first expectation that fails. Every run follows one pattern.
 * The settings are saved as a static simulation study, reloaded and compared, and then launched. A
 * launch goes either directly through run_peak_assignment or, for named sessions, through
 * simulation_configure with a SHA-256 hash of the saved study file. The reopened result is then
 * checked against the launch response. CompareImplicitDistance_GPT measures implicit distance
 * dispersion against a physical-distance reference run. Run_GPT sweeps the catalogued stochastic
 * and deterministic methods, stop conditions and rejected settings, then writes JSON evidence.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.AssignmentContract_GPT;

namespace BrasaRix.Desktop;

internal static class StochasticRoadProductChecks_GPT
{
    /// <summary>
    /// Checks that the managed link solvers reproduce the physical-distance reference flows when
    /// distance dispersion is on. It then checks that switching to zero-flow dispersion moves flows
    /// away from that reference while the solvers still agree with each other. Every save and
    /// launch carries the caller's projectId and revision as the expected values.
    /// </summary>
    internal static async Task CompareImplicitDistance_GPT(string path,
        string projectId,
        long revision,
        string evidence,
        JsonElement catalog)
    {
        // SequenceEqual is order-sensitive, so the catalogue must list exactly these two modes in
        // this order; an extra or reordered entry fails the check.
        string[] solvers = ["adaptive_contraction", "nonlinear"];
        if (!catalog.GetProperty("distanceDispersion").GetProperty("solvers")
            .EnumerateArray().Select(value => value.GetString()).SequenceEqual(solvers))
            throw new InvalidOperationException(
                "The desktop exposes the wrong implicit distance dispersion modes.");
        // The catalogue and UI script are written before any run, so they are kept as evidence
        // even if a later comparison throws.
        await File.WriteAllTextAsync(Path.Combine(evidence, "stochastic-road-catalog.json"),
            catalog.GetRawText());
        await File.WriteAllTextAsync(Path.Combine(evidence, "stochastic-road-ui.js"),
            AssignmentEntry_GPT.Script);
        // The zero-flow runs use the catalogue's default residual tolerance rather than a fixed
        // value, and the pass bounds below scale with it.
        double zeroFlowTarget = catalog.GetProperty("variantDefaults")
            .GetProperty("residualTolerance").GetDouble();

        // The reference run uses the dedicated distance-logit algorithm, with four workers and a
        // small Anderson regularisation. Its arc flows are the baseline that every solver is
        // measured against.
        var reference = DistanceOptions("adaptive_contraction_distance_logit");
        reference["workers"] = 4;
        reference["fixedPointOptions"] = new JsonObject { ["andersonRegularization"] = 1e-5 };
        var baseline = await saveAndRunAsync(reference);
        double referenceResidual = baseline.GetProperty("relativeGap").GetDouble();
        var referenceFlows = ArcFlows(baseline);
        // The fixture network has four roads, so any other arc count means the reference result
        // cannot be compared arc by arc.
        if (referenceFlows.Count != 4 ||
            !double.IsFinite(referenceResidual) || referenceResidual > 1e-8)
            throw new InvalidOperationException(
                "The historical physical-distance method did not converge on the four-road fixture.");

        var comparisons = new JsonArray();
        Dictionary<int, double>? zeroFlowReference = null;
        foreach (string solver in solvers)
        {
            // Each solver starts from fresh distance options on managed_link. The absolute
            // tolerance of 1e-8 matches the reference residual bound.
            var options = DistanceOptions("managed_link");
            options["managedSolver"] = solver;
            options["distanceDispersion"] = true;
            options["stochasticOptions"] = new JsonObject { ["absoluteTolerance"] = 1e-8 };
            var result = await saveAndRunAsync(options);
            var method = result.GetProperty("method");
            var flows = ArcFlows(result);
            double residual = result.GetProperty("relativeGap").GetDouble();
            // Largest per-arc gap in veh/h. For example, reference flows of 1000 and 500 against
            // 1000.00001 and 499.99998 give 2e-5, which is exactly the limit.
            double difference = referenceFlows.Max(arc => Math.Abs(
                arc.Value - flows[arc.Key]));
            // Beyond the flows, the stored method must report distance dispersion and the solver
            // that was requested, so a silent fallback to another mode fails.
            if (flows.Count != referenceFlows.Count || difference > 2e-5 ||
                !double.IsFinite(residual) || residual > 1e-8 ||
                !method.GetProperty("distanceDispersion").GetBoolean() ||
                method.GetProperty("managedSolver").GetString() != solver)
                throw new InvalidOperationException(
                    $"{solver}: max arc difference {difference:G17}, residual {residual:G17}, reference {referenceResidual:G17}.");
            comparisons.Add(JsonSerializer.SerializeToNode(new
            {
                solver,
                maxArcDifference = difference,
                relativeGap = residual,
                historicalResidual = referenceResidual
            }));
            Console.WriteLine(
                $"PASS {solver}: max arc difference {difference:G9} veh/h, residual {residual:G9}, historical {referenceResidual:G9}.");

            // The same options object is reshaped in place for the zero-flow run. Distance
            // dispersion and the stochastic options are dropped, and maxIterations is removed so
            // that the default applies.
            options.Remove("distanceDispersion");
            options["zeroFlowDispersion"] = true;
            options.Remove("stochasticOptions");
            options.Remove("maxIterations");
            options["residualTolerance"] = zeroFlowTarget;
            var zeroFlow = await saveAndRunAsync(options);
            var zeroFlowMethod = zeroFlow.GetProperty("method");
            var zeroFlowArcs = ArcFlows(zeroFlow);
            double zeroFlowResidual = zeroFlow.GetProperty("relativeGap").GetDouble();
            double gpBaselineDifference = referenceFlows.Max(arc => Math.Abs(
                arc.Value - zeroFlowArcs[arc.Key]));
            // The first solver's zero-flow flows become the cross-solver reference. For that
            // solver solverDifference is therefore 0, and the second solver is measured against
            // the first.
            zeroFlowReference ??= zeroFlowArcs;
            double solverDifference = zeroFlowReference.Max(arc => Math.Abs(
                arc.Value - zeroFlowArcs[arc.Key]));
            // The pass rule requires the zero-flow flag with distance dispersion off, the
            // requested solver, a first-user teta of 25, and a finite residual at or below the
            // target. The solvers must agree within 2000 times the target; with a target of 1e-4
            // that is 0.2 veh/h. The flows must also differ from the physical-distance reference
            // by at least 1 veh/h.
            bool zeroFlowPasses = zeroFlowMethod.GetProperty("zeroFlowDispersion")
                .GetBoolean() &&
                !zeroFlowMethod.GetProperty("distanceDispersion").GetBoolean() &&
                zeroFlowMethod.GetProperty("managedSolver").GetString() == solver &&
                zeroFlowMethod.GetProperty("perceptionByUser")[0]
                    .GetProperty("teta").GetDouble() == 25 &&
                double.IsFinite(zeroFlowResidual) &&
                zeroFlowResidual <= zeroFlowTarget &&
                solverDifference <= 2000 * zeroFlowTarget &&
                gpBaselineDifference >= 1;
            if (!zeroFlowPasses)
                throw new InvalidOperationException(
                    $"{solver} at zero-flow cost: residual {zeroFlowResidual:G17}, difference across solvers {solverDifference:G17}, difference from physical distance {gpBaselineDifference:G17}.");
            comparisons.Add(JsonSerializer.SerializeToNode(new
            {
                solver,
                zeroFlowDispersion = true,
                zeroFlowResidual,
                zeroFlowTarget,
                maxDifferenceAcrossSolvers = solverDifference,
                maxDifferenceFromPhysicalDistance = gpBaselineDifference
            }));
            Console.WriteLine(
                $"PASS {solver} with zero-flow cost: residual {zeroFlowResidual:G9}, max difference across solvers {solverDifference:G9} veh/h.");
        }
        // One comparison entry is written per solver and mode, two per solver in all. The file is
        // written only after every check has passed.
        await File.WriteAllTextAsync(Path.Combine(evidence,
            "implicit-distance-comparison.json"), comparisons.ToJsonString());

        // Saves the options as a study named after the managed solver, or "Distance reference"
        // when no solver is set, and checks that the reloaded settings equal the options. It then
        // launches a run and returns the reopened assignment_results document, which holds arcs,
        // method and relativeGap.
        async Task<JsonElement> saveAndRunAsync(JsonObject options)
        {
            var save = await SimulationStudies.SaveAsync(path, new JsonObject
            {
                ["expectedProjectId"] = projectId,
                ["expectedRevision"] = revision,
                ["kind"] = "static",
                ["name"] = options["managedSolver"]?.GetValue<string>() ??
                    "Distance reference",
                ["settings"] = options.DeepClone()
            });
            // The comparison uses the live options object, which still matches the saved clone
            // because the project fields are added only to a separate copy below.
            if (!JsonNode.DeepEquals(SimulationStudies.Load(path,
                save["id"]!.GetValue<string>())["settings"], options))
                throw new InvalidOperationException(
                    "Distance dispersion did not survive saving the study.");
            // The project path and expected id and revision go only into the request copy, so they
            // never enter the stored study settings.
            var request = options.DeepClone().AsObject();
            request["projectPath"] = path;
            request["expectedProjectId"] = projectId;
            request["expectedRevision"] = revision;
            var response = await AssignmentNativeCommands.DispatchAsync(
                "run_peak_assignment", SimulationStudies.Element(request));
            string run = response.GetProperty("result")
                .GetProperty("assignmentRunId").GetString()!;
            return await AssignmentNativeCommands.DispatchAsync(
                "assignment_results", JsonSerializer.SerializeToElement(new
                {
                    projectPath = path,
                    assignmentRunId = run
                }));
        }
    }

    /// <summary>
    /// Runs the full product sweep. It covers five stochastic variants on CPU, and on CUDA when
    /// enabled, a Float32 Torch run, seven managed solvers per managed algorithm, forced
    /// iteration-limit and absolute-tolerance stops, and four deterministic methods. It then checks
    /// rejected deterministic portfolio settings. Every Require call and every expected rejection
    /// adds to checks, which is printed at the end.
    /// </summary>
    internal static async Task Run_GPT(string path, string projectId, long revision,
        string matrix, string evidence, JsonElement catalog)
    {
        int checks = 0;
        // The subject is written as the expectation, so a failure reports what should have held.
        void Require(bool valid, string subject)
        {
            ++checks;
            if (!valid) throw new InvalidOperationException(subject);
        }
        var methods = catalog.GetProperty("methods")
            .EnumerateArray().Select(item => item.GetProperty("id").GetString()!)
            .ToHashSet();
        string[] torch =
        [
            "torch_logit_anderson", "torch_logit_cg", "torch_logit_lsmr"
        ];
        string[] managed = ["managed_path", "managed_link"];
        // Builds default logit settings for one algorithm. Only managed_link (managed[1]) gets the
        // implicit path representation; every other algorithm is explicit unless a caller
        // overrides it.
        JsonObject receipt(string algorithm) => new()
        {
            ["algorithm"] = algorithm,
            ["choiceModel"] = "logit",
            ["pathRepresentation"] = algorithm == managed[1] ? "implicit" : "explicit",
            ["periodHours"] = 2,
            ["matrixRunId"] = matrix,
            ["layerIds"] = new JsonArray("car"),
            ["dailyPeakShare"] = 0.06,
            ["personsPerCar"] = 1,
            ["maxIterations"] = 200,
            ["dispersionSeconds"] = 30,
            ["residualTolerance"] = 1e-4,
            ["stochasticOptions"] = new JsonObject()
        };
        string[] deterministic =
            ["gradient_projection", "rg_diagonal", "rg_bisection", "fw"];
        // Four Torch ids and two managed ids would make six, but three Torch and two managed make
        // the five variants named in the message.
        Require(torch.Concat(managed).All(methods.Contains),
            "The desktop catalogue exposes all five variants.");
        Require(deterministic.All(methods.Contains),
            "The desktop catalogue offers GP, both explicit RG variants, and Frank–Wolfe.");
        var receipts = new JsonArray();

        // Saves, launches and verifies one configuration, then appends its launch result to
        // receipts. With requireConverged false, only a finite residual is required. With named
        // true, the run goes through a named simulation session. When expectedStop is given, a
        // portfolio run must record exactly that stop reason.
        async Task saveAndRunAsync(JsonObject options, bool requireConverged = true,
            bool named = false, string? expectedStop = null)
        {
            string algorithm = options["algorithm"]!.GetValue<string>();
            bool portfolio = AssignmentMethods_GPT.IsStochasticPortfolio_GPT(algorithm);
            // The engine label is the managed solver, defaulting to adaptive_armijo, for managed
            // algorithms. Otherwise it is the Torch device, defaulting to cpu, which also labels
            // deterministic runs that have no stochastic options.
            string engine = AssignmentMethods_GPT.IsManagedStochastic_GPT(algorithm)
                ? options["managedSolver"]?.GetValue<string>() ?? "adaptive_armijo"
                : options["stochasticOptions"]?["torchDevice"]?.GetValue<string>() ?? "cpu";
            // This changes the caller's options object before saving, so the saved and compared
            // settings include the cost deviation.
            if (portfolio && options["pathRepresentation"]!.GetValue<string>() == "explicit")
                options["costDeviation"] = 3;
            // A named session takes demand from components and a period window instead of a matrix
            // run, so the matrix-based keys are removed first. Portfolio methods use the road-user
            // component and the others use congested-user.
            if (named)
                foreach (string key in new[]
                {
                    "matrixRunId", "layerIds", "dailyPeakShare", "personsPerCar"
                })
                    options.Remove(key);
            if (named)
            {
                options["componentIds"] = new JsonArray(portfolio ? "road-user" : "congested-user");
                options["periodStart"] = "07:00";
                options["periodEnd"] = "09:00";
            }
            var save = await SimulationStudies.SaveAsync(path, new JsonObject
            {
                ["expectedProjectId"] = projectId,
                ["expectedRevision"] = revision,
                ["kind"] = "static",
                ["name"] = algorithm + " · " + engine,
                ["settings"] = options.DeepClone()
            });
            string id = save["id"]!.GetValue<string>();
            Require(JsonNode.DeepEquals(SimulationStudies.Load(path, id)["settings"],
                options), "Study options survive storage.");
            var request = options.DeepClone().AsObject();
            request["projectPath"] = path;
            request["expectedProjectId"] = projectId;
            request["expectedRevision"] = revision;
            JsonElement response;
            JsonElement arcs;
            if (named)
            {
                // The hash is taken over the saved study.json bytes as lowercase hex. The
                // configure call sends it with the simulation id as the definition reference.
                string definitionPath = Path.Combine(path, "studies",
                    "simulations", id, "study.json");
                string configuredHash;
                using (var definition = File.OpenRead(definitionPath))
                    configuredHash = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(definition)).ToLowerInvariant();
                var configured = await SimulationNativeTools.DispatchAsync(
                    "simulation_configure", JsonSerializer.SerializeToElement(new
                    {
                        mode = "static",
                        action = "run",
                        projectPath = path,
                        expectedProjectId = projectId,
                        expectedRevision = revision,
                        definitionReference = new
                        {
                            simulationId = id,
                            characteristicsHash = configuredHash
                        }
                    }));
                var run = configured.GetProperty("run");
                var result = SimulationStudies.Result(path, id, run.GetProperty("id").GetString()!);
                var catalog = result["catalog"]!["runs"]!.AsArray();
                // The reopened session result must be complete, hold exactly one run, and carry
                // convergence data. That single run entry is then used as the stored result for
                // the checks below.
                Require(run.GetProperty("state").GetString() == "completed" &&
                    catalog.Count == 1 && result["convergence"] != null,
                    "Named session reopens its completed result and convergence.");
                arcs = SimulationStudies.Element(catalog[0]!.AsObject());
                response = configured.GetProperty("response");
            }
            else
            {
                response = await AssignmentNativeCommands.DispatchAsync(
                    "run_peak_assignment", SimulationStudies.Element(request));
                string run = response.GetProperty("result")
                    .GetProperty("assignmentRunId").GetString()!;
                arcs = await AssignmentNativeCommands.DispatchAsync(
                    "assignment_results", JsonSerializer.SerializeToElement(new
                    {
                        projectPath = path,
                        assignmentRunId = run
                    }));
                // Only the direct launch path checks the four-road arc count; the named path
                // checks the session catalogue instead.
                Require(arcs.GetProperty("arcs").GetArrayLength() == 4,
                    "Persisted result reopens with all roads.");
            }
            var result1 = response.GetProperty("result");
            var storedMethod = result1.GetProperty("method");
            Require(storedMethod.GetProperty("algorithm").GetString() == algorithm,
                "Worker executed selected algorithm.");
            Require(result1.GetProperty("iterations").GetInt32() > 0,
                "The solver produced an iteration history.");
            double residual = result1.GetProperty("relativeGap").GetDouble();
            // The message includes the algorithm, engine and residual, so a failing run shows
            // which one missed.
            Require(double.IsFinite(residual) &&
                (!requireConverged || storedMethod.GetProperty("converged").GetBoolean()),
                "Expected convergence result: " + algorithm + "/" + engine + " " + residual);
            // Demand served differs by method family: 600 for portfolio methods and 2000 for the
            // others, within 1e-6.
            Require(Math.Abs(result1.GetProperty("served").GetDouble() -
                (portfolio ? 600 : 2000)) < 1e-6, "Interzonal demand served.");
            if (AssignmentMethods_GPT.IsTorch_GPT(algorithm))
            {
                Require(storedMethod.GetProperty("torchDevice").GetString() ==
                    engine, "Selected Torch backend used.");
                // When no precision is requested, the worker must report Float64.
                Require(storedMethod.GetProperty("torchPrecision").GetString() ==
                    (options["stochasticOptions"]?["torchPrecision"]?.GetValue<string>() ?? "Float64"),
                    "Selected Torch precision used.");
                Require(storedMethod.GetProperty("pathCount").GetInt32() >= 2,
                    "Two or more generated paths loaded.");
            }
            else if (portfolio)
            {
                Require(storedMethod.GetProperty("managedSolver").GetString() ==
                    engine, "Selected managed mode used.");
            }
            else if (algorithm == "gradient_projection")
            {
                Require(storedMethod.GetProperty("options")
                    .GetProperty("genericGradientProjection").GetBoolean(),
                    "Implicit GP uses the shared projection kernel.");
            }
            else if (algorithm == "fw")
            {
                Require(storedMethod.GetProperty("pathRepresentation")
                    .GetString() == "implicit" &&
                    storedMethod.GetProperty("certificate").GetString() ==
                    "independent-full-network-dijkstra",
                    "Frank–Wolfe certifies implicit full-network flows.");
            }
            else
            {
                // This branch takes whatever deterministic algorithm remains after GP and
                // Frank–Wolfe, so the RG variants must report explicit paths with column
                // generation.
                Require(storedMethod.GetProperty("pathRepresentation")
                    .GetString() == "explicit" &&
                    storedMethod.GetProperty("columnGeneration").GetBoolean(),
                    "Deterministic RG uses its explicit path provider.");
            }
            if (portfolio)
            {
                Require(storedMethod.GetProperty("choiceModel")
                    .GetString() == "logit",
                    "The saved variant uses Logit.");
                string observedStop = storedMethod
                    .GetProperty("solverStopReason").GetString()!;
                double requestedTolerance = options["residualTolerance"]!
                    .GetValue<double>();
                Require(!string.IsNullOrWhiteSpace(observedStop) &&
                    (expectedStop == null || observedStop == expectedStop),
                    $"Recorded actual stop reason for {algorithm}/{engine}. Expected {expectedStop}, observed {observedStop}.");
                // The stored converged flag must equal residual <= requested tolerance. For
                // example, residual 2e-4 against tolerance 1e-4 must be stored as not converged,
                // which keeps the flag consistent for runs that are not required to converge.
                Require(storedMethod.GetProperty("residualTolerance").GetDouble() ==
                    requestedTolerance && storedMethod
                    .GetProperty("converged").GetBoolean() ==
                    residual <= requestedTolerance,
                    "Relative convergence follows the final reload and the requested tolerance.");
            }
            var storedResult = arcs.GetProperty("method");
            Require(storedResult.GetProperty("algorithm").GetString() == algorithm,
                "Native result reopens with the original method ID.");
            if (portfolio)
            {
                var tolerances = arcs.GetProperty("method");
                // The reopened result must match the launch response exactly: exact equality is
                // used for the stop reason, the tolerance and the relative gap, with no rounding
                // allowed.
                Require(tolerances.GetProperty("solverStopReason").GetString() ==
                    storedMethod.GetProperty("solverStopReason").GetString() &&
                    tolerances.GetProperty("residualTolerance").GetDouble() ==
                    storedMethod.GetProperty("residualTolerance").GetDouble() &&
                    arcs.GetProperty("relativeGap").GetDouble() == residual,
                    "Saved result preserves the stop reason, exact residual and requested tolerance.");
                Console.WriteLine($"{algorithm} {engine}: stop={tolerances.GetProperty("solverStopReason").GetString()}, target={tolerances.GetProperty("residualTolerance").GetDouble():G5}");
            }
            receipts.Add(JsonNode.Parse(result1.GetRawText()));
            Console.WriteLine(algorithm + " " + engine + ": " +
                residual.ToString("G5") + " (" +
                result1.GetProperty("iterations").GetInt32() + " iterations)");
        }
        // Every Torch variant runs on CPU. The same options object is then switched to CUDA only
        // when BRASARIX_TEST_TORCH_CUDA is exactly "1".
        foreach (var algorithm in torch)
        {
            var cpu = receipt(algorithm);
            cpu["stochasticOptions"]!["torchDevice"] = "cpu";
            await saveAndRunAsync(cpu);
            if (Environment.GetEnvironmentVariable(
                "BRASARIX_TEST_TORCH_CUDA") != "1")
                continue;
            cpu["stochasticOptions"]!["torchDevice"] = "cuda";
            await saveAndRunAsync(cpu);
        }
        // A single Float32 run on the first Torch variant loosens the absolute tolerance to 0.001,
        // and the precision check above confirms the worker used Float32.
        var torchOptions = receipt(torch[0]);
        torchOptions["stochasticOptions"]!["torchPrecision"] = "Float32";
        torchOptions["stochasticOptions"]!["absoluteTolerance"] = 0.001;
        await saveAndRunAsync(torchOptions);
        // Two managed algorithms times seven solvers give 14 runs. msa is the only solver not
        // required to converge, and nonlinear runs go through the named session path.
        foreach (var algorithm in managed)
        {
            foreach (var solver in (string[])["adaptive_armijo", "nonlinear", "km", "msa",
                "barzilai_borwein", "trust_contraction", "adaptive_contraction"])
            {
                var options = receipt(algorithm);
                options["managedSolver"] = solver;
                if (solver == "km") options["stochasticOptions"]!["fixedDamping"] = 0.5;
                if (solver == "nonlinear")
                {
                    options["stochasticOptions"]!["managedLinearIterations"] = 24;
                    options["stochasticOptions"]!["managedCentralDifferences"] = false;
                }
                await saveAndRunAsync(options, solver != "msa", solver == "nonlinear");
            }
        }
        // One iteration, a 1e-8 relative target and a 1e-12 absolute target make every portfolio
        // variant stop on the iteration limit, so convergence is not required.
        foreach (var algorithm in managed.Concat(torch))
        {
            var options = receipt(algorithm);
            options["maxIterations"] = 1;
            options["residualTolerance"] = 1e-8;
            options["stochasticOptions"]!["absoluteTolerance"] = 1e-12;
            await saveAndRunAsync(options, false,
                expectedStop: "iteration-limit");
        }
        // An absolute tolerance of 1 with a strict 1e-8 relative target makes the managed solvers
        // stop on the absolute criterion first.
        foreach (var algorithm in managed)
        {
            var options = receipt(algorithm);
            options["residualTolerance"] = 1e-8;
            options["stochasticOptions"]!["absoluteTolerance"] = 1;
            await saveAndRunAsync(options, false,
                expectedStop: "absolute-tolerance-reached");
        }
        // The deterministic methods drop the logit-only settings and use a 1e-7 gap tolerance.
        // They run as converged named sessions, with implicit paths for GP and Frank–Wolfe and
        // explicit paths for the RG variants.
        foreach (var algorithm in deterministic)
        {
            var options = receipt(algorithm);
            options["choiceModel"] = "deterministic";
            options["pathRepresentation"] = algorithm is
                "gradient_projection" or "fw" ? "implicit" : "explicit";
            options.Remove("dispersionSeconds");
            options.Remove("residualTolerance");
            options.Remove("stochasticOptions");
            options["gapTolerance"] = 1e-7;
            await saveAndRunAsync(options, true, true);
        }

        var catalogueRequest = JsonSerializer.SerializeToElement(new
        {
            projectPath = path
        });
        var catalogue = await AssignmentNativeCommands.DispatchAsync(
            "assignment_catalog", catalogueRequest);
        // The run count is taken before the rejection loop, so the check at the end can prove that
        // no rejected request created a run.
        int runsBefore = catalogue.GetProperty("runs").GetArrayLength();
        // Each portfolio variant with a deterministic choice model must be rejected at three
        // layers: the worker parser, study saving, and launching. Only an ArgumentException with
        // this exact message counts. The InvalidOperationException thrown on acceptance is not
        // caught by these filters, so it ends the sweep.
        foreach (var algorithm in managed.Concat(torch))
        {
            var wrong = receipt(algorithm);
            wrong["choiceModel"] = "deterministic";
            wrong.Remove("dispersionSeconds");
            wrong.Remove("residualTolerance");
            try
            {
                AssignmentMethods_GPT.Read_GPT(SimulationStudies.Element(wrong));
                throw new InvalidOperationException(
                    "Worker parser allowed a deterministic portfolio method.");
            }
            catch (ArgumentException ex)
                when (ex.Message == "Check the simulation parameters.")
            {
                ++checks;
            }
            try
            {
                await SimulationStudies.SaveAsync(path, new JsonObject
                {
                    ["expectedProjectId"] = projectId,
                    ["expectedRevision"] = revision,
                    ["kind"] = "static",
                    ["name"] = "Rejected deterministic study",
                    ["settings"] = wrong.DeepClone()
                });
                throw new InvalidOperationException(
                    "The product saved a deterministic portfolio study.");
            }
            catch (ArgumentException ex)
                when (ex.Message == "Check the simulation parameters.")
            {
                ++checks;
            }
            // The project fields are added only for the launch attempt; the save attempt above
            // used the settings without them.
            wrong["projectPath"] = path;
            wrong["expectedProjectId"] = projectId;
            wrong["expectedRevision"] = revision;
            try
            {
                await AssignmentNativeCommands.DispatchAsync(
                    "run_peak_assignment",
                    SimulationStudies.Element(wrong));
                throw new InvalidOperationException(
                    "The product launched a deterministic portfolio method.");
            }
            catch (ArgumentException ex)
                when (ex.Message == "Check the simulation parameters.")
            {
                ++checks;
            }
        }
        catalogue = await AssignmentNativeCommands.DispatchAsync(
            "assignment_catalog", catalogueRequest);
        Require(catalogue.GetProperty("runs").GetArrayLength() == runsBefore,
            "Rejected requests leave saved results intact.");
        // The receipts hold every launch result in run order. The catalogue and UI script files
        // use the same names as in CompareImplicitDistance_GPT, so they are rewritten here.
        await File.WriteAllTextAsync(Path.Combine(evidence,
            "stochastic-road-results.json"), receipts.ToJsonString());
        await File.WriteAllTextAsync(Path.Combine(evidence,
            "stochastic-road-catalog.json"), catalog.GetRawText());
        await File.WriteAllTextAsync(Path.Combine(evidence,
            "stochastic-road-ui.js"), AssignmentEntry_GPT.Script);
        Console.WriteLine($"PASS {checks} stochastic road product checks.");
    }

    /// <summary>
    /// Named-session options keyed by component and period window rather than a matrix run, with
    /// 1000 iterations and a 1e-8 residual target. Callers adjust them per run.
    /// </summary>
    internal static JsonObject DistanceOptions(string algorithm) => new()
    {
        ["algorithm"] = algorithm,
        ["choiceModel"] = "logit",
        ["pathRepresentation"] = "implicit",
        ["periodHours"] = 2,
        ["periodStart"] = "07:00",
        ["periodEnd"] = "09:00",
        ["componentIds"] = new JsonArray("congested-user"),
        ["maxIterations"] = 1000,
        ["residualTolerance"] = 1e-8
    };

    /// <summary>
    /// Maps each arc's link ordinal to its flow in veh/h. ToDictionary throws if two arcs share an
    /// ordinal.
    /// </summary>
    internal static Dictionary<int, double> ArcFlows(JsonElement run) =>
        run.GetProperty("arcs").EnumerateArray().ToDictionary(
            arc => arc.GetProperty("linkOrdinal").GetInt32(),
            arc => arc.GetProperty("flowVehiclesPerHour").GetDouble());
}

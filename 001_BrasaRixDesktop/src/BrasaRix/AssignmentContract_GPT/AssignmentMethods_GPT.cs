/*
 * Validates JSON assignment requests and publishes a catalog describing the options they may
 * carry. Read_GPT turns request arguments into AssignmentSettings_GPT: it rejects edited presets,
 * checks the route-choice variant through ReadVariant_GPT, fills defaults for profile, workers,
 * iterations, gap and time budget, checks their ranges, and rejects keys the chosen algorithm does
 * not take. RequireOperational_GPT is a narrower gate for the algorithms offered for operational
 * runs and reuses the same preset and variant checks. The constants and predicates group algorithm
 * ids into TorchSharp and managed stochastic families, which steer defaults and limits throughout.
 * Every rejection is an ArgumentException.
 */
using System.Text.Json;

namespace BrasaRix.AssignmentContract_GPT;

internal static class AssignmentMethods_GPT
{
    /// <summary>
    /// Algorithm ids compared by exact, case-sensitive string matching against the request's
    /// "algorithm" value; the catalog publishes the same strings, so changing one changes the
    /// accepted request format.
    /// </summary>
    internal const string ManagedPath_GPT = "managed_path";
    internal const string ManagedLink_GPT = "managed_link";
    internal const string TorchAnderson_GPT = "torch_logit_anderson";
    internal const string TorchCg_GPT = "torch_logit_cg";
    internal const string TorchLsmr_GPT = "torch_logit_lsmr";
    /// <summary>
    /// Shared rejection text for requests that fall outside the supported combinations, used where
    /// no more specific message is given.
    /// </summary>
    internal const string OperationalMessage_GPT = "Check the simulation parameters.";

    /// <summary>
    /// Pattern matching on a null string yields false, so a missing algorithm is never classed as
    /// stochastic by these predicates.
    /// </summary>
    internal static bool IsManagedStochastic_GPT(string algorithm) =>
        algorithm is ManagedPath_GPT or ManagedLink_GPT;
    /// <summary>
    /// The stochastic portfolio is the three TorchSharp ids plus the two managed ids; membership
    /// decides Logit defaults, larger iteration budgets and the keys that are forbidden.
    /// </summary>
    internal static bool IsStochasticPortfolio_GPT(string algorithm) =>
        IsTorch_GPT(algorithm) || IsManagedStochastic_GPT(algorithm);

    internal static bool IsTorch_GPT(string algorithm) =>
        algorithm is TorchAnderson_GPT or TorchCg_GPT or TorchLsmr_GPT;

    /// <summary>
    /// Display labels for the TorchSharp ids, also used for the catalog's algorithm names; any
    /// other id throws rather than getting a blank label.
    /// </summary>
    internal static string TorchName_GPT(string algorithm) => algorithm switch
    {
        TorchAnderson_GPT => "TorchSharp · Logit · Anderson",
        TorchCg_GPT => "TorchSharp · Logit · CG",
        TorchLsmr_GPT => "TorchSharp · Logit · LSMR",
        _ => throw new ArgumentException("Unknown TorchSharp assignment method.")
    };

    /// <summary>
    /// Maps a morning period length to its end time; the double is matched exactly, so 2 gives
    /// "09:00", 3 gives "10:00", and 2.5 throws.
    /// </summary>
    internal static string PeriodEnd_GPT(double hours) => hours switch
    {
        2 => "09:00",
        3 => "10:00",
        _ => throw new ArgumentException("Select a two- or three-hour morning period.")
    };

    /// <summary>
    /// Builds an anonymous object describing the accepted options; several numbers repeat the
    /// defaults Read_GPT fills in, such as 200 iterations for TorchSharp, 1000 for the managed
    /// solvers, and 8 workers, 1e-8 gap, 180 seconds and 10000 iterations for bush methods, so
    /// those should change together.
    /// </summary>
    internal static object Catalog_GPT() => new
    {
        version = "2026-11-17.3",
        periods = new { first = 10, second = 20, third = 30 },
        reachability = new
        {
            value = false,
            reason = "Optional approximation; topology pruning and compatible series contraction always run."
        },
        objectives = new[] { "deterministic", "logit" },
        representations = new[] { "implicit", "explicit" },
        stochasticPerception = new { measurementIntervalSeconds = 10, standardDeviationSeconds = 1.0, minimumStandardDeviationSeconds = 0.1, residualTolerance = 0.0001 },
        torchSharp = new { versions = new[] { TorchAnderson_GPT, TorchCg_GPT, TorchLsmr_GPT }, maxIterations = 200 },
        managedSolvers = new { marker = ManagedPath_GPT, markerLink = ManagedLink_GPT, maxIterations = 1000, names = StochasticRoadOptions_GPT.ManagedSolvers },
        qualification = true,
        tailoredOptions = new { adaptiveContraction = new[] { "adaptive_contraction", "nonlinear" } },
        stochasticPortfolio = new[]
        {
            new { id = "logit-implicit-ac", name = "Logit · Implicit · AdaptiveContraction", surface = ManagedLink_GPT, solver = "adaptive_contraction", options = Array.Empty<string>() },
            new { id = "logit-explicit-ac", name = "Logit · Explicit · AdaptiveContraction", surface = ManagedPath_GPT, solver = "adaptive_contraction", options = Array.Empty<string>() },
            new { id = "logit-implicit-nk", name = "Logit · Implicit · NewtonKrylov", surface = ManagedLink_GPT, solver = "nonlinear", options = Array.Empty<string>() },
            new { id = "logit-torch-ad", name = "Logit · Explicit · Torch AD", surface = TorchCg_GPT, solver = (string?)null, options = new[] { TorchCg_GPT, TorchLsmr_GPT } },
            new { id = "logit-torch-ac", name = "Logit · Explicit · Torch AC", surface = TorchAnderson_GPT, solver = (string?)null, options = Array.Empty<string>() }
        },
        managedSolverDefinitions = StochasticRoadOptions_GPT.Definitions,
        algorithms = new[]
        {
            new { id = "adaptive_contraction_distance_logit", name = "AdaptiveContraction · Logit", detail = "Stochastic road equilibrium with per-user distance-scaled perception and Anderson acceleration." },
            new { id = TorchAnderson_GPT, name = TorchName_GPT(TorchAnderson_GPT), detail = "Explicit-path Logit with Anderson acceleration." },
            new { id = TorchCg_GPT, name = TorchName_GPT(TorchCg_GPT), detail = "Explicit-path Logit with nonlinear least squares and conjugate gradients on the normal equations." },
            new { id = TorchLsmr_GPT, name = TorchName_GPT(TorchLsmr_GPT), detail = "Explicit-path Logit with nonlinear least squares and direct LSMR." },
            new { id = ManagedPath_GPT, name = "Managed Path", detail = "Logit equilibrium in explicit path flows with the selected managed solver." },
            new { id = ManagedLink_GPT, name = "Managed Link", detail = "Logit equilibrium in destination-link flows with the selected managed solver." },
            new { id = "rg_diagonal", name = "RG (diagonal)", detail = "Final reduced-gradient revision with diagonal OD curvature." },
            new { id = "rg_bisection", name = "RG (bisection)", detail = "Explicit paths with cost-only bisection and independent gap verification." },
            new { id = "tapas", name = "TAPAS (Newton)", detail = "Paired alternative segments with cost derivatives." },
            new { id = "algorithm_b", name = "Algorithm B (Newton)", detail = "Destination-bush segment correction with cost derivatives." },
            new { id = "gradient_projection", name = "Gradient Projection", detail = "Deterministic splitting-rate projection on the common graph contract." },
            new { id = "fw", name = "Frank–Wolfe", detail = "Deterministic implicit assignment with shortest-path loading and a line search." },
            new { id = "luce", name = "LUCE", detail = "Modified LUCE–TAPAS hybrid with feasible objective-subspace history; not the unmodified published LUCE." },
            new { id = "rigid_capacity", name = "Rigid capacity", detail = "Capacity-constrained equilibrium with additional waiting times and an augmented-Lagrangian outer algorithm." }
        },
        profiles = new[]
        {
            new { id = "sparse", name = "Sparse", detail = "Partial trees and sparse maintenance; qualified on Italy." },
            new { id = "dense", name = "Dense", detail = "Full support; qualified on Philadelphia and Birmingham. Native costs remain unchanged." }
        },
        intersectionControl = new
        {
            defaultMethod = "bpr_hcm",
            delayFormulas = new[] { "webster", "hcm", "akcelik", "bpr_hcm" },
            detail = "Fixed-time approach supply, per-intersection overrides. Webster uses a tangent continuation; HCM/Akcelik assume zero initial queue. No spillback."
        },
        recommended = new { algorithm = "luce", maxIterations = 100 },
        advanced = AssignmentOptionCatalog_GPT.Catalog_GPT(),
        bushDefaults = new { profile = "sparse", workers = 8, gapTolerance = 1e-8, maxSeconds = 180, maxIterations = 10000 },
        scope = "Single-class static car assignment, 07:00–09:00 or 07:00–10:00." +
            " Bush methods require reachable demand and monotone separable costs." +
            " Fixed zero-cost DAGs are exact; zero-cost cycles are rejected." +
            " Workers parallelize trees/discovery; flow corrections remain serial."
    };

    /// <summary>
    /// Validation only: it returns nothing and discards the variant that ReadVariant_GPT builds. A
    /// missing algorithm reaches the whitelist as null, matches no pattern and throws the
    /// operational message. "msa" and the bisection variants of TAPAS and Algorithm B accepted by
    /// Read_GPT are not in this list.
    /// </summary>
    internal static void RequireOperational_GPT(JsonElement args)
    {
        RequireVerifiedPreset_GPT(args);
        var algorithm = args.TryGetProperty("algorithm", out var value) ? value.GetString() : null;
        if (!IsStochasticPortfolio_GPT(algorithm!) && algorithm is not ("rg" or "fw" or "rg_diagonal"
            or "algorithm_b" or "rg_bisection" or "tapas" or "luce" or "gradient_projection" or "rigid_capacity"
            or "adaptive_contraction_distance_logit"))
            throw new ArgumentException(OperationalMessage_GPT);
        // Stochastic and Frank–Wolfe requests get the full variant check here; other listed
        // algorithms are only checked against the whitelist and the RG key rule below.
        if (IsStochasticPortfolio_GPT(algorithm!))
            ReadVariant_GPT(args);
        if (algorithm is "fw")
            ReadVariant_GPT(args);
        // The "is" pattern binds tighter than "&&", so the key scan runs only for the three RG
        // ids; any of those keys present, whatever its value, rejects the request.
        if (algorithm is "rg" or "rg_diagonal" or "rg_bisection" && new[]
            {
                "maximumPaths", "costDeviation", "pathPenalty", "residualTolerance"
            }.Any(key => args.TryGetProperty(key, out _)))
            throw new ArgumentException("RG generates improving paths directly. Historical MSA path-generation and flow-residual controls are not RG parameters.");
    }

    /// <summary>
    /// The order matters: preset and variant checks run before any default is filled, so a bad
    /// variant fails with its specific message before the general range check.
    /// </summary>
    internal static AssignmentSettings_GPT Read_GPT(JsonElement args)
    {
        RequireVerifiedPreset_GPT(args);
        ReadVariant_GPT(args);
        BrasaRix.Transport.RoadManeuverPolicy.AssignmentOverride(args);
        // A missing key yields the fallback, while a key present as JSON null throws with the key
        // name as message; a wrong JSON type throws from System.Text.Json instead.
        string Text(string key, string fallback) => args.TryGetProperty(key, out var v) ? v.GetString() ?? throw new ArgumentException(key) : fallback;
        int Integer(string key, int fallback) => args.TryGetProperty(key, out var v) ? v.GetInt32() : fallback;
        double Number(string key, double fallback) => args.TryGetProperty(key, out var v) ? v.GetDouble() : fallback;
        bool Has(string key) => args.TryGetProperty(key, out _);
        var algorithm = Text("algorithm", "msa");
        var profile = Text("profile", "sparse");
        var stochasticAlgorithm = IsStochasticPortfolio_GPT(algorithm);
        // Frank–Wolfe defaults to a single worker, every other algorithm to 8.
        var workers = Integer("workers", algorithm == "fw" ? 1 : 8);
        // Default budget by family, e.g. "torch_logit_cg" gets 200, "managed_link" 1000, "msa" or
        // "fw" 100, and "tapas" 10000.
        var maximumIterations = Integer("maxIterations",
            IsTorch_GPT(algorithm) ? 200 : stochasticAlgorithm ? 1000
            : algorithm is "msa" or "fw" ? 100 : 10000);
        var gap = Number("gapTolerance", 1e-8);
        var seconds = Number("maxSeconds", 180);
        if (!stochasticAlgorithm && algorithm is not ("msa" or "fw" or "rg" or "luce" or "tapas" or "algorithm_b"
            or "rg_diagonal" or "gradient_projection" or "rg_bisection" or "tapas_bisection"
            or "algorithm_b_bisection" or "vc_pbcd" or "rigid_capacity"
            or "adaptive_contraction_distance_logit"))
            throw new ArgumentException("Unknown assignment algorithm.");
        DistanceLogitOptions_GPT.Read(args);
        // Limits are inclusive: workers 1–64, gap 1e-12–0.01, seconds 1–86400; iterations are
        // capped at 2000 for stochastic and MSA runs and at 100000 for the rest.
        if (profile is not ("sparse" or "dense") || workers is < 1 or > 64
            || maximumIterations is < 1 || maximumIterations > (stochasticAlgorithm || algorithm == "msa" ? 2000 : 100000)
            || !double.IsFinite(gap) || gap is < 1e-12 or > .01
            || !double.IsFinite(seconds) || seconds is < 1 or > 86400)
            throw new ArgumentException("Invalid assignment profile, workers, gap or budget.");
        // Defaults are still filled in for MSA, but supplying any bush control explicitly is
        // rejected.
        if (algorithm == "msa" && (Has("profile") || Has("workers") || Has("gapTolerance") || Has("maxSeconds")))
            throw new ArgumentException("Profile, workers, gapTolerance and maxSeconds are bush controls; omit them for MSA.");
        // Stochastic methods run on fixed solver presets, so bush controls and the distance-logit
        // and fixed-point blocks are refused outright.
        if (stochasticAlgorithm && new[] { "profile", "workers", "gapTolerance", "maxSeconds", "distanceLogit", "fixedPointOptions" }.Any(Has))
            throw new ArgumentException(OperationalMessage_GPT);
        StochasticRoadOptions_GPT.Read(args, algorithm);
        AssignmentAdvancedOptions_GPT.Read_GPT(args, AssignmentOptionCatalog_GPT.Definitions_GPT);
        // An absent flag means false; a present non-boolean value throws from GetBoolean.
        var principalNetworkOnly = args.TryGetProperty("principalNetworkOnly", out var principal) && principal.GetBoolean();
        // Absent or explicit null gives no demand law; otherwise the element is deserialized with
        // web defaults, i.e. camelCase, case-insensitive property names.
        var demandLaw = args.TryGetProperty("demandLaw", out var demandProperty)
            && demandProperty.ValueKind != JsonValueKind.Null
            ? JsonSerializer.Deserialize<ImplicitAssignment_GPT.ElasticDemandLaw_GPT>(
                demandProperty, new JsonSerializerOptions(JsonSerializerDefaults.Web)) : null;
        // The law is validated before the algorithm check, so an invalid law is reported as such
        // even when the algorithm would also reject it.
        demandLaw?.Validate_GPT();
        if (demandLaw is not null && algorithm != "rigid_capacity")
            throw new ArgumentException("Elastic demand requires the rigid-capacity equilibrium method.");
        return new AssignmentSettings_GPT(algorithm, profile, workers, gap, seconds,
            maximumIterations, principalNetworkOnly) { DemandLaw = demandLaw };
    }

    /// <summary>
    /// Only an absent key or an empty object passes; null, an array or any object with a property
    /// throws.
    /// </summary>
    private static void RequireVerifiedPreset_GPT(JsonElement args)
    {
        if (args.TryGetProperty("algorithmOptions", out var options)
            && (options.ValueKind != JsonValueKind.Object || options.EnumerateObject().Any()))
            throw new ArgumentException("Internal parameters use the verified preset and cannot be edited.");
    }

    /// <summary>
    /// Returns the route-choice variant and also serves as the validator for the other entry
    /// points. Stochastic ids default to Logit with the representation fixed by their id; all
    /// others default to deterministic implicit.
    /// </summary>
    internal static AssignmentVariant_GPT ReadVariant_GPT(JsonElement args)
    {
        string Text(string key, string fallback) => args.TryGetProperty(key, out var value)
            ? value.GetString() ?? throw new ArgumentException(key) : fallback;
        double Number(string key, double fallback) => args.TryGetProperty(key, out var value)
            ? value.GetDouble() : fallback;
        var algorithm = Text("algorithm", "msa");
        // Presence alone triggers the checks: even "false" on a non-"managed_link" algorithm
        // throws. The value must be a JSON boolean and "managedSolver" must be
        // "adaptive_contraction" or "nonlinear".
        bool Flag(string key)
        {
            if (!args.TryGetProperty(key, out var value)) return false;
            var managedPath = args.TryGetProperty("managedSolver", out var solver)
                && solver.GetString() is "adaptive_contraction" or "nonlinear";
            if (algorithm != ManagedLink_GPT
                || !managedPath || value.ValueKind is not (JsonValueKind.False or JsonValueKind.True))
                throw new ArgumentException("Distance dispersion requires implicit Managed Logit with AdaptiveContraction or Newton–Krylov.");
            var enabled = value.GetBoolean();
            // When enabled, road users must come from a "componentIds" array, and a fixed
            // "dispersionSeconds" must be absent because the spread is derived per user.
            if (enabled && (!args.TryGetProperty("componentIds", out var roles)
                || roles.ValueKind != JsonValueKind.Array
                || args.TryGetProperty("dispersionSeconds", out _)))
                throw new ArgumentException("Variable dispersion uses a variance coefficient and minimum deviation from the selected road users in Demand.");
            return enabled;
        }
        bool Has(string key) => args.TryGetProperty(key, out _);
        var stochasticPortfolio = IsStochasticPortfolio_GPT(algorithm);
        // Only "managed_link" is implicit; this value is used only as the stochastic default and
        // required match.
        var pathRepresentation = algorithm == ManagedLink_GPT ? "implicit" : "explicit";
        var choiceModel = Text("choiceModel", stochasticPortfolio ? "logit" : "deterministic");
        var variantPath = Text("pathRepresentation", stochasticPortfolio ? pathRepresentation : "implicit");
        // A stochastic request may restate its choice model and representation but not change
        // them, e.g. "managed_path" with "implicit" throws.
        if (stochasticPortfolio && (choiceModel != "logit" || variantPath != pathRepresentation))
            throw new ArgumentException(OperationalMessage_GPT);
        // Both flags are evaluated before the conflict test, so an invalid flag throws its own
        // message first.
        var dispersion = Flag("distanceDispersion");
        var zeroFlowDispersion = Flag("zeroFlowDispersion");
        if (dispersion && zeroFlowDispersion)
            throw new ArgumentException("Select one dispersion reference.");
        if (algorithm == "fw" && (choiceModel != "deterministic" || variantPath != "implicit"
            || new[] { "profile", "workers", "dispersionSeconds", "maximumPaths", "costDeviation", "pathPenalty", "residualTolerance", "distanceLogit", "fixedPointOptions" }.Any(Has)))
            throw new ArgumentException(OperationalMessage_GPT);
        // This id is not in the stochastic portfolio, so choiceModel defaults to deterministic and
        // the caller must pass "logit" explicitly. The returned variant holds fixed path controls
        // (10 paths, deviation 1, penalty 0.1) with only the residual taken from the request.
        if (algorithm == "adaptive_contraction_distance_logit")
        {
            if (!args.TryGetProperty("componentIds", out var roleIds) || roleIds.ValueKind != JsonValueKind.Array
                || variantPath != "implicit" || choiceModel != "logit"
                || Has("dispersionSeconds") || Has("maximumPaths") || Has("costDeviation")
                || Has("pathPenalty"))
                throw new ArgumentException("AdaptiveContraction requires implicit Logit and road users from Demand.");
            var residual = Number("residualTolerance", 1e-4);
            if (!double.IsFinite(residual) || residual is < 1e-8 or > .01)
                throw new ArgumentException("Invalid relative flow-residual target.");
            return new AssignmentVariant_GPT("logit", "implicit", 0, 10, 1, 0.1, residual, false, false);
        }
        if (choiceModel is not ("deterministic" or "logit") || variantPath is not ("implicit" or "explicit"))
            throw new ArgumentException("Unknown route choice or path representation.");
        // MSA, the RG family and VC-PBCD may take other combinations; the bush methods must stay
        // deterministic and implicit.
        if (!stochasticPortfolio && (choiceModel != "deterministic" || variantPath != "implicit")
            && algorithm is not ("msa" or "rg" or "rg_diagonal" or "rg_bisection" or "vc_pbcd"))
            throw new ArgumentException("LUCE, TAPAS and Algorithm B require deterministic implicit assignment.");
        // Because non-stochastic requests default to "implicit", RG and VC-PBCD callers must send
        // "pathRepresentation": "explicit".
        if (algorithm is "rg" or "rg_diagonal" or "rg_bisection" or "vc_pbcd" && (choiceModel != "deterministic" || variantPath != "explicit"))
            throw new ArgumentException("RG and VC-PBCD require deterministic explicit paths.");
        var dispersionSeconds = Number("dispersionSeconds", 0);
        var costDeviation = Number("costDeviation", 1);
        var pathPenalty = Number("pathPenalty", .1);
        var residualTolerance = Number("residualTolerance", 1e-4);
        var maximumPaths = args.TryGetProperty("maximumPaths", out var maximumPathsValue) ? maximumPathsValue.GetInt32() : 10;
        // Logit without a dispersion flag needs 0 < seconds ≤ 86400; deterministic choice, or
        // Logit with a flag, needs exactly 0. A Logit request that omits the value gets 0 and
        // throws.
        if (!double.IsFinite(dispersionSeconds) || (choiceModel == "logit"
                && !dispersion && !zeroFlowDispersion
                ? dispersionSeconds <= 0 || dispersionSeconds > 86400 : dispersionSeconds != 0))
            throw new ArgumentException("Logit requires a reviewed positive perception standard deviation in seconds; deterministic choice requires zero.");
        // Ranges are inclusive except pathPenalty, which must be above 0; the defaults of 10, 1,
        // 0.1 and 1e-4 all pass.
        if (maximumPaths is < 1 or > 100
            || !double.IsFinite(costDeviation) || costDeviation is < 0 or > 10
            || !double.IsFinite(pathPenalty) || pathPenalty <= 0 || pathPenalty > 10
            || !double.IsFinite(residualTolerance) || residualTolerance is < 1e-8 or > .01)
            throw new ArgumentException("Invalid path generation or residual controls.");
        // Path-generation keys are refused on implicit variants even when their values are in
        // range.
        if (variantPath == "implicit" && (Has("maximumPaths") || Has("costDeviation") || Has("pathPenalty")))
            throw new ArgumentException("Path generation controls apply only to explicit paths.");
        if (choiceModel == "deterministic" && variantPath == "implicit" && Has("residualTolerance"))
            throw new ArgumentException("Residual tolerance applies only to explicit or stochastic variants.");
        return new AssignmentVariant_GPT(choiceModel, variantPath, dispersionSeconds,
            maximumPaths, costDeviation, pathPenalty, residualTolerance,
            dispersion, zeroFlowDispersion);
    }
}

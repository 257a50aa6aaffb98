/*
 * Defines the tunable settings of the stochastic assignment solvers and turns a JSON argument
 * object into a checked set of values. Each option lists the solver modes it applies to. Read
 * picks a mode: the submitted managed solver, Armijo as the managed default, or the algorithm name
 * itself. It then fills every option that applies to that mode with its default and overwrites
 * those with submitted values after type and range checks. The typed getters read the stored JSON
 * elements, and a closing record holds choice-model and path settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrasaRix.AssignmentContract_GPT;
internal sealed class StochasticRoadOptions_GPT
{
    internal const string Armijo = "adaptive_armijo";
    internal const string Nonlinear = "nonlinear";
    internal const string Msa = "msa";
    internal const string Km = "km";
    internal const string Barzilai = "barzilai_borwein";
    internal const string Trust = "trust_contraction";
    internal const string Contraction = "adaptive_contraction";
    /// <summary>
    /// These Torch mode names are not in Managed, so they pass Read only when the algorithm string
    /// itself becomes the mode.
    /// </summary>
    private const string TorchAnderson = "torch_logit_anderson";
    private const string TorchCg = "torch_logit_cg";
    private const string TorchLsmr = "torch_logit_lsmr";
    private static readonly string[] Torch = { TorchAnderson, TorchCg, TorchLsmr };
    private static readonly string[] TorchNonlinear = { TorchCg, TorchLsmr };
    private static readonly string[] Managed =
    {
        Armijo, Nonlinear, Msa, Km, Barzilai, Trust, Contraction
    };
    private static readonly string[] ManagedAnderson =
    {
        Armijo, Km, Barzilai, Trust, Contraction
    };
    /// <summary>
    /// Options scoped to Anderson apply to six modes: the five managed Anderson-capable solvers
    /// plus TorchAnderson.
    /// </summary>
    private static readonly string[] Anderson = ManagedAnderson.Concat(new[] { TorchAnderson }).ToArray();
    /// <summary>
    /// The Value entries follow the Managed names in the same order; only the last three are
    /// flagged BomAdvanced.
    /// </summary>
    internal static readonly object[] ManagedSolvers =
    {
        new { Value = Armijo, Label = "Adaptive Armijo", BomAdvanced = false },
        new { Value = Nonlinear, Label = "Newton–Krylov (Jacobian-free)", BomAdvanced = false },
        new { Value = Msa, Label = "MSA", BomAdvanced = false },
        new { Value = Km, Label = "Krasnosel’skii–Mann", BomAdvanced = false },
        new { Value = Barzilai, Label = "Barzilai–Borwein", BomAdvanced = true },
        new { Value = Trust, Label = "TrustContraction", BomAdvanced = true },
        new { Value = Contraction, Label = "AdaptiveContraction", BomAdvanced = true }
    };

    /// <summary>
    /// Ids must stay unique per mode, because Read builds a dictionary keyed by Id from the options
    /// that apply and ToDictionary throws on a repeated key. Labels may repeat, as the two "Maximum
    /// linear iterations" entries show. The first five entries pass advanced = false, and every
    /// later one takes the default of true.
    /// </summary>
    internal static readonly StochasticRoadOption_GPT[] Definitions =
    {
        Choice("torchDevice", "TorchSharp device", "cpu", new[] { "cpu", "cuda" }, Torch, false),
        Choice("torchPrecision", "TorchSharp precision", "Float64", new[] { "Float64", "Float32" }, Torch, false),
        Integer("andersonMemorySize", "Anderson memory", 5, 0, 50, Anderson, false),
        Number("fixedDamping", "Fixed damping", 0.5, 1e-12, 1, new[] { Km }, false),
        Number("absoluteTolerance", "Absolute flow RMSE target", 0.00001, 1e-12, 1, Managed.Concat(Torch).ToArray()),
        Number("andersonRegularization", "Anderson regularization", 0.00001, 0, 1, Anderson),
        Number("minimumDamping", "Minimum damping", 0.00001, 1e-12, 1, new[] { Armijo, Barzilai, Trust, Contraction }),
        Number("maximumDamping", "Maximum damping", 1, 1e-12, 1, new[] { Armijo, Barzilai, Trust, Contraction }),
        Number("dampingChange", "Adaptive damping change", 0.1, 1e-12, 1, new[] { Armijo, TorchAnderson }),
        Choice("msaSequence", "MSA step sequence", "Blum", new[] { "Blum", "Polyak", "Liu" }, new[] { Msa }),
        Number("msaIterationSpeed", "MSA iteration decay", 1, 0.000001, 10, new[] { Msa }),
        Number("msaAlphaSpeed", "MSA step scale", 1, 0.000001, 10, new[] { Msa }),
        BooleanOption("trustRegion", "Trust-region globalization", false, new[] { Nonlinear }),
        BooleanOption("curvatureInitialization", "Initialize damping from curvature", false, new[] { Nonlinear }),
        Integer("managedLinearIterations", "Maximum linear iterations", 50, 1, 1000, new[] { Nonlinear }),
        Number("managedLinearTolerance", "Linear residual tolerance", 0.0001, 1e-12, 0.99, new[] { Nonlinear }),
        Number("managedGmresDrop", "GMRES drop tolerance", 0.0000001, 1e-15, 0.99, new[] { Nonlinear }),
        BooleanOption("managedCentralDifferences", "Central differences", true, new[] { Nonlinear }),
        Number("contractionDecrease", "Adaptive contraction sufficient decrease", 0.0001, 1e-12, 0.99, new[] { Contraction }),
        Number("contractionBacktracking", "Adaptive contraction backtracking factor", 0.5, 0.000001, 0.999999, new[] { Contraction }),
        Integer("contractionBacktrackingLimit", "Maximum backtracking iterations", 1000, 1, 10000, new[] { Contraction }),
        Number("trustGoodDamping", "TrustContraction good damping", 0.2, 1e-12, 1, new[] { Trust }),
        Number("trustBadDamping", "TrustContraction bad damping", 1, 1e-12, 1, new[] { Trust }),
        Integer("torchLinearIterations", "Maximum linear iterations", 100, 1, 10000, TorchNonlinear),
        Number("torchLinearTolerance", "Linear residual tolerance", 0.000001, 1e-12, 1, TorchNonlinear),
        Integer("torchInnerIterations", "Maximum inner iterations", 10, 1, 1000, TorchNonlinear),
        Number("torchInitialLambda", "Initial Levenberg–Marquardt damping", 0.001, 1e-12, 1000000, TorchNonlinear),
        Number("torchLambdaFactor", "Levenberg–Marquardt damping factor", 10, 1.000001, 1000000, TorchNonlinear),
        BooleanOption("torchNielsen", "Nielsen damping update", true, TorchNonlinear),
        Number("torchMaximumRelativeStep", "Maximum relative step", 1, 0.000001, 1000, TorchNonlinear)
    };

    public StochasticRoadOptions_GPT(string mode, Dictionary<string, JsonElement> values)
    {
        Mode = mode;
        Values = values;
    }

    internal string Mode { get; }
    internal IReadOnlyDictionary<string, JsonElement> Values { get; }
    /// <summary>
    /// A key outside the options that apply to Mode throws KeyNotFoundException, since Values holds
    /// only those ids.
    /// </summary>
    internal double Number(string key) => Values[key].GetDouble();
    internal int Integer(string key) => Values[key].GetInt32();
    internal bool Boolean(string key) => Values[key].GetBoolean();
    internal string Text(string key) => Values[key].GetString()!;

    internal static StochasticRoadOptions_GPT? Read(JsonElement args, string algorithm)
    {
        var hasSolver = args.TryGetProperty("managedSolver", out var solverElement);
        var hasOptions = args.TryGetProperty("stochasticOptions", out var optionElement);
        var managed = AssignmentMethods_GPT.IsManagedStochastic_GPT(algorithm);
        // Algorithms outside the stochastic portfolio must carry neither property, and they get
        // null rather than an empty option set.
        if (!AssignmentMethods_GPT.IsStochasticPortfolio_GPT(algorithm))
        {
            if (hasSolver || hasOptions) throw new ArgumentException("Check the simulation parameters.");
            return null;
        }
        // A managedSolver is accepted only for managed algorithms and only as a string, and
        // stochasticOptions must be a JSON object.
        if (hasSolver && (!managed || solverElement.ValueKind != JsonValueKind.String)
            || hasOptions && optionElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Check the simulation parameters.");
        // A managed algorithm with no managedSolver resolves to "adaptive_armijo". A non-managed
        // portfolio algorithm such as "torch_logit_cg" becomes its own mode.
        var mode = managed ? hasSolver ? solverElement.GetString()! : Armijo : algorithm;
        // Only managed modes are checked against a list. A non-managed mode that matches no
        // Definitions entry ends up with an empty value set.
        if (managed && !Managed.Contains(mode)) throw new ArgumentException("Check the simulation parameters.");
        var applicable = Definitions.Where(option => option.Modes.Contains(mode))
            .ToDictionary(option => option.Id);
        // Defaults are serialized to JsonElement so that defaults and submitted values go through
        // the same getters. For example, the int default 5 becomes a JSON number that GetInt32
        // reads back.
        var values = applicable.ToDictionary(pair => pair.Key,
            pair => JsonSerializer.SerializeToElement(pair.Value.DefaultValue));
        if (hasOptions)
            foreach (var submitted in optionElement.EnumerateObject())
            {
                // One unknown, inapplicable or invalid entry rejects the whole request. If a name
                // repeats in the object, the later entry overwrites the earlier one.
                if (!applicable.TryGetValue(submitted.Name, out var option) || !Valid(option, submitted.Value))
                    throw new ArgumentException("Check the simulation parameters.");
                // Clone detaches the element from its parent JsonDocument, so the stored value
                // outlives that document.
                values[submitted.Name] = submitted.Value.Clone();
            }
        // minimumDamping and maximumDamping share the same mode list, so whenever the minimum is
        // present the maximum is too. A minimum of 0.5 with a maximum of 0.2 is rejected, while
        // equal values pass.
        if (values.TryGetValue("minimumDamping", out var minimum)
            && minimum.GetDouble() > values["maximumDamping"].GetDouble())
            throw new ArgumentException("Check the simulation parameters.");
        return new StochasticRoadOptions_GPT(mode, values);
    }

    /// <summary>
    /// An "integer" value such as 5.5, or one beyond Int32 range, fails TryGetInt32 and is
    /// rejected. Both numeric kinds use inclusive bounds. Every kind other than choice, boolean and
    /// integer is handled as a finite double.
    /// </summary>
    private static bool Valid(StochasticRoadOption_GPT option, JsonElement value) => option.Kind switch
    {
        "choice" => value.ValueKind == JsonValueKind.String && option.Choices.Contains(value.GetString()),
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var integer)
            && integer >= option.Minimum && integer <= option.Maximum,
        _ => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            && double.IsFinite(number) && number >= option.Minimum && number <= option.Maximum
    };

    /// <summary>
    /// Choice options store no numeric range, and they count as advanced unless false is passed.
    /// </summary>
    private static StochasticRoadOption_GPT Choice(string id, string label, string value, string[] choices,
        string[] modes, bool advanced = true) => new(id, label, "choice", value, null, null, choices, modes, advanced);

    private static StochasticRoadOption_GPT Number(string id, string label, double value, double minimum,
        double maximum, string[] modes, bool advanced = true)
        => new(id, label, "number", value, minimum, maximum, null, modes, advanced);

    private static StochasticRoadOption_GPT Integer(string id, string label, int value, int minimum, int maximum,
        string[] modes, bool advanced = true)
        => new(id, label, "integer", value, minimum, maximum, null, modes, advanced);

    /// <summary>
    /// Boolean options have no advanced parameter and are always marked advanced.
    /// </summary>
    private static StochasticRoadOption_GPT BooleanOption(string id, string label, bool value, string[] modes)
        => new(id, label, "boolean", value, null, null, null, modes, true);
}
internal sealed record AssignmentVariant_GPT(string ChoiceModel, string Paths, double DispersionSeconds,
    int MaximumPaths, double CostDeviation, double PathPenalty, double ResidualTolerance,
    bool DistanceDispersion = false, bool ZeroFlowDispersion = false)
{
    /// <summary>
    /// The variant is used unless both defaults hold. ("deterministic", "implicit") gives false,
    /// and ("deterministic", any other Paths value) gives true.
    /// </summary>
    internal bool UsesVariant => ChoiceModel != "deterministic" || Paths != "implicit";
}

// Stand-in for the base-model numerics engine's demand model: an origin-constrained gravity
// distribution over the modal skims with a logit mode split, origin by origin in zone order.
namespace BaseModelNumerics_GPT;

public sealed record DemandMode_GPT(string Id, double BetaTime, double Asc);

public enum DemandImpedance_GPT
{
    MinimumTime,
    Logsum
}

public sealed record DemandPurpose_GPT(string Id, double BetaFlow, double BetaCost, bool IncludeIntrazonal,
    double[] Generation, double[] Attraction, DemandImpedance_GPT Impedance);

/// <summary>Minutes holds one zone-by-zone row-major skim per mode; infinite cells are unavailable.</summary>
public sealed record DemandInput_GPT(string[] Zones, DemandMode_GPT[] Modes, DemandPurpose_GPT[] Purposes,
    double[][] Minutes, bool OmitZeroFlows);

public enum MathProfile_GPT
{
    BrowserQualified
}

public sealed record DemandComputeOptions_GPT(int MaxWorkers, long BudgetBytes, MathProfile_GPT Profile);

public enum DemandCellState_GPT
{
    Value,
    Zero,
    Unavailable,
    Complete,
    /// <summary>A cell that received routed demand; the same state as Value.</summary>
    Routed = Value
}

/// <summary>
/// One cell of one layer. Layers are numbered purpose by purpose: the purpose total, then one
/// layer per mode. A Complete record (destination -1) closes the origin's row of a layer.
/// </summary>
public sealed record DemandRecord_GPT(int LayerIndex, int Origin, int Destination, double Value, DemandCellState_GPT State);

public sealed record DemandRow_GPT(int PurposeIndex, int Origin, IReadOnlyList<DemandRecord_GPT> Records);

public sealed record DemandPurposeResult_GPT(string Id, double GeneratedTotal, double DistributedTotal,
    double UnservedTotal, double MassBalanceError, double[] ModeTotals, double ModalDistributedTotal,
    double ModalMassBalanceError, bool HasImpedanceSource, bool[] ModeHasImpedanceSource,
    double[] Accessibility, int[] UnservedOrigins);

public static class DemandNumerics_GPT
{
    /// <summary>
    /// Trips T(i,j) = G(i) · W(i,j) / Σ W(i,·), with W(i,j) = A(j)^betaFlow · exp(betaCost · c(i,j)),
    /// where c is the minimum modal time or minus the modal logsum. Each pair's trips split over
    /// the available modes by a logit of asc + betaTime · minutes. Origins with no weight are
    /// unserved. Accessibility is Σ W(i,·).
    /// </summary>
    public static DemandPurposeResult_GPT[] Compute_GPT(DemandInput_GPT input, DemandComputeOptions_GPT options,
        Action<DemandRow_GPT>? row, CancellationToken token, Action<int, int>? progress = null)
    {
        int zones = input.Zones.Length, modes = input.Modes.Length;
        if (input.Minutes.Length != modes || input.Minutes.Any(skim => skim.Length != (long)zones * zones))
            throw new InvalidDataException("Demand skims differ from the zone and mode axes.");
        if (options.MaxWorkers <= 0 || checked((long)zones * (modes + 2) * sizeof(double) * 4) > options.BudgetBytes)
            throw new InvalidDataException("Demand computation exceeds the admitted budget.");
        var results = new DemandPurposeResult_GPT[input.Purposes.Length];
        var modeHasSource = Enumerable.Range(0, modes).Select(m => input.Minutes[m].Any(double.IsFinite)).ToArray();
        var weight = new double[zones];
        var utility = new double[modes];
        for (int p = 0; p < input.Purposes.Length; p++)
        {
            var purpose = input.Purposes[p];
            if (purpose.Generation.Length != zones || purpose.Attraction.Length != zones)
                throw new InvalidDataException("Purpose generation and attraction differ from the zone axis.");
            double generated = 0, distributed = 0, unserved = 0;
            var modeTotals = new double[modes];
            var accessibility = new double[zones];
            var unservedOrigins = new List<int>();
            bool hasSource = false;
            int firstLayer = p * (modes + 1);
            for (int origin = 0; origin < zones; origin++)
            {
                token.ThrowIfCancellationRequested();
                double total = 0;
                for (int destination = 0; destination < zones; destination++)
                {
                    weight[destination] = 0;
                    if (origin == destination && !purpose.IncludeIntrazonal) continue;
                    if (Impedance(input, purpose, origin * zones + destination, utility) is not double cost) continue;
                    hasSource = true;
                    double size = purpose.Attraction[destination] <= 0 ? 0 : Math.Pow(purpose.Attraction[destination], purpose.BetaFlow);
                    double value = size * Math.Exp(purpose.BetaCost * cost);
                    weight[destination] = double.IsFinite(value) ? value : 0;
                    total += weight[destination];
                }
                accessibility[origin] = total;
                double production = purpose.Generation[origin];
                generated += production;
                bool served = total > 0;
                if (!served && production > 0) { unserved += production; unservedOrigins.Add(origin); }
                var records = row is null ? null : new List<DemandRecord_GPT>();
                var layers = records is null ? null : Enumerable.Range(0, modes + 1).Select(_ => new List<DemandRecord_GPT>()).ToArray();
                for (int destination = 0; destination < zones; destination++)
                {
                    int cell = origin * zones + destination;
                    bool available = (origin != destination || purpose.IncludeIntrazonal)
                        && Impedance(input, purpose, cell, utility) is not null;
                    double trips = served ? production * weight[destination] / total : 0;
                    distributed += trips;
                    double shareTotal = 0;
                    for (int m = 0; m < modes; m++) shareTotal += double.IsFinite(utility[m]) ? Math.Exp(utility[m]) : 0;
                    if (layers is not null) Add(layers[0], firstLayer, origin, destination, trips, available);
                    for (int m = 0; m < modes; m++)
                    {
                        double share = available && shareTotal > 0 && double.IsFinite(utility[m]) ? Math.Exp(utility[m]) / shareTotal : 0;
                        double modal = trips * share;
                        modeTotals[m] += modal;
                        if (layers is not null) Add(layers[m + 1], firstLayer + m + 1, origin, destination, modal,
                            available && double.IsFinite(input.Minutes[m][cell]));
                    }
                }
                if (layers is not null)
                {
                    for (int layer = 0; layer <= modes; layer++)
                    {
                        records!.AddRange(layers[layer]);
                        records.Add(new DemandRecord_GPT(firstLayer + layer, origin, -1, 0, DemandCellState_GPT.Complete));
                    }
                    row!(new DemandRow_GPT(p, origin, records!));
                }
                progress?.Invoke(p, origin + 1);
            }
            double modalDistributed = modeTotals.Sum();
            results[p] = new DemandPurposeResult_GPT(purpose.Id, generated, distributed, unserved,
                Math.Abs(generated - distributed - unserved), modeTotals, modalDistributed,
                Math.Abs(modalDistributed - distributed), hasSource, modeHasSource, accessibility, unservedOrigins.ToArray());
        }
        return results;

        void Add(List<DemandRecord_GPT> layer, int index, int origin, int destination, double value, bool available)
        {
            if (!available) layer.Add(new DemandRecord_GPT(index, origin, destination, 0, DemandCellState_GPT.Unavailable));
            else if (value > 0) layer.Add(new DemandRecord_GPT(index, origin, destination, value, DemandCellState_GPT.Value));
            else if (!input.OmitZeroFlows) layer.Add(new DemandRecord_GPT(index, origin, destination, 0, DemandCellState_GPT.Zero));
        }
    }

    /// <summary>Fills the modal utilities of one cell and returns its impedance, or null when no mode reaches it.</summary>
    static double? Impedance(DemandInput_GPT input, DemandPurpose_GPT purpose, int cell, double[] utility)
    {
        double minimum = double.PositiveInfinity, logsum = 0;
        for (int m = 0; m < input.Modes.Length; m++)
        {
            double minutes = input.Minutes[m][cell];
            utility[m] = double.IsFinite(minutes) ? input.Modes[m].Asc + input.Modes[m].BetaTime * minutes : double.NegativeInfinity;
            if (!double.IsFinite(minutes)) continue;
            minimum = Math.Min(minimum, minutes);
            logsum += Math.Exp(utility[m]);
        }
        if (!double.IsFinite(minimum)) return null;
        return purpose.Impedance == DemandImpedance_GPT.MinimumTime ? minimum : -Math.Log(logsum);
    }
}

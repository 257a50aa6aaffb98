// Stand-in for the freight engine's generation and city-goods tour models (FreightTransport_GPT).
// Generation multiplies establishment size by the movement rate of its type or nearest ancestor
// type. The tour models split each zone's movements into tours of the mean number of stops and
// distribute first, service and return legs with an exponential cost deterrence (M1 balances rows
// and columns, M2 and the sequential model constrain the origins only).
namespace FreightTransport_GPT;

public sealed record Establishment_GPT(string Id, string Zone, string Type, double? Size, string SizeUnit, string Evidence);
public sealed record MovementRate_GPT(string Type, string Chain, string Period, string Unit, double Rate, string Evidence);
public sealed record Movement_GPT(string Zone, double Count);
public sealed record FreightLeg_GPT(string Origin, string Destination, string VehicleClass, string Period, string Chain, double Vehicles, string Purpose, string? ModelId, string Evidence);
public sealed record CityGoodsResult_GPT(double[,] FirstLegs, double[,] ServiceLegs, double[,] ReturnLegs);

public static class Numerics_GPT
{
    public static void Positive_GPT(double value, string what) { if (!double.IsFinite(value) || value <= 0) throw new InvalidDataException(what + " must be positive and finite."); }
    public static void Nonnegative_GPT(IEnumerable<double> values, string what) { if (values.Any(v => !double.IsFinite(v) || v < 0)) throw new InvalidDataException(what + " must be non-negative and finite."); }
}

public static class Generation_GPT
{
    public static Movement_GPT[] Generate_GPT(Establishment_GPT[] establishments, MovementRate_GPT[] rates, Dictionary<string, string> hierarchy, string chain, string period)
    {
        var result = new List<Movement_GPT>();
        foreach (var e in establishments)
        {
            if (string.IsNullOrWhiteSpace(e.Id) || string.IsNullOrWhiteSpace(e.Zone) || string.IsNullOrWhiteSpace(e.Type) || string.IsNullOrWhiteSpace(e.Evidence)) throw new InvalidDataException("Each establishment needs an identity, a zone, a type and evidence.");
            if (e.Size is not { } size || !double.IsFinite(size) || size < 0) throw new InvalidDataException($"Establishment {e.Id} has no reviewed size.");
            // Walk up the type hierarchy until a rate for this chain, period and size unit exists.
            string? type = e.Type; var seen = new HashSet<string>(StringComparer.Ordinal); MovementRate_GPT? rate = null;
            while (type is not null && seen.Add(type))
            {
                rate = rates.FirstOrDefault(r => r.Type == type && r.Chain == chain && r.Period == period && r.Unit == e.SizeUnit);
                if (rate is not null) break;
                type = hierarchy.TryGetValue(type, out var parent) ? parent : null;
            }
            if (rate is null) throw new InvalidDataException($"No {chain}/{period} movement rate per {e.SizeUnit} for establishment type {e.Type}.");
            if (!double.IsFinite(rate.Rate) || rate.Rate < 0 || string.IsNullOrWhiteSpace(rate.Evidence)) throw new InvalidDataException($"The rate for {rate.Type} needs a non-negative value and evidence.");
            result.Add(new(e.Zone, size * rate.Rate));
        }
        return [.. result];
    }
}

public static class CityGoods_GPT
{
    public static CityGoodsResult_GPT M1_GPT(double[] amounts, double[] portals, double meanStops, double[,] cost, double beta, int maximumIterations, double tolerance, CancellationToken token = default) =>
        Tours(amounts, portals, meanStops, cost, beta, true, maximumIterations, tolerance, token);
    public static CityGoodsResult_GPT M2_GPT(double[] amounts, double[] portals, double meanStops, double[,] cost, double beta, CancellationToken token = default) =>
        Tours(amounts, portals, meanStops, cost, beta, false, 1, 0, token);
    public static CityGoodsResult_GPT Sequential_GPT(double[] amounts, double[] portals, double[] stopProbabilities, double[,] cost, double beta, CancellationToken token = default)
    {
        // P(S=k) for k = 1..K gives the mean number of stops per tour.
        double mean = stopProbabilities.Select((p, k) => p * (k + 1)).Sum();
        return Tours(amounts, portals, mean, cost, beta, false, 1, 0, token);
    }

    static CityGoodsResult_GPT Tours(double[] amounts, double[] portals, double meanStops, double[,] cost, double beta, bool balance, int maximumIterations, double tolerance, CancellationToken token)
    {
        int n = amounts.Length;
        if (portals.Length != n || cost.GetLength(0) != n || cost.GetLength(1) != n) throw new InvalidDataException("Amounts, portals and costs must share the zone axis.");
        Numerics_GPT.Nonnegative_GPT(amounts, "Zone movements"); Numerics_GPT.Nonnegative_GPT(portals, "Portal weights"); Numerics_GPT.Nonnegative_GPT([beta], "Distribution beta");
        if (!double.IsFinite(meanStops) || meanStops < 1) throw new InvalidDataException("Mean stops must be at least one.");
        double total = amounts.Sum(), portal = portals.Sum();
        if (total <= 0 || portal <= 0) throw new InvalidDataException("Positive movements and portal weights are required.");
        token.ThrowIfCancellationRequested();
        double tours = total / meanStops;
        var stopShare = amounts.Select(a => a / total).ToArray(); var portalShare = portals.Select(p => p / portal).ToArray();
        double[,] Distribute(double[] rows, double[] columns)
        {
            var m = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                for (int j = 0; j < n; j++) { m[i, j] = double.IsFinite(cost[i, j]) ? columns[j] * Math.Exp(-beta * cost[i, j]) : 0; sum += m[i, j]; }
                if (rows[i] > 0 && sum <= 0) throw new InvalidDataException("A zone with freight movements reaches no destination.");
                for (int j = 0; j < n; j++) m[i, j] = sum > 0 ? m[i, j] * rows[i] / sum : 0;
            }
            if (!balance) return m;
            // Furness balancing of the columns, then the rows, until both margins hold.
            for (int k = 0; k < maximumIterations; k++)
            {
                token.ThrowIfCancellationRequested();
                double error = 0;
                for (int j = 0; j < n; j++) { double s = 0; for (int i = 0; i < n; i++) s += m[i, j]; if (s > 0) for (int i = 0; i < n; i++) m[i, j] *= columns[j] / s; }
                for (int i = 0; i < n; i++) { double s = 0; for (int j = 0; j < n; j++) s += m[i, j]; if (s > 0) for (int j = 0; j < n; j++) m[i, j] *= rows[i] / s; error = Math.Max(error, Math.Abs(s - rows[i])); }
                if (error <= tolerance * Math.Max(1, tours)) return m;
            }
            return m;
        }
        var first = Distribute(portalShare.Select(p => p * tours).ToArray(), stopShare.Select(s => s * tours).ToArray());
        var service = Distribute(stopShare.Select(s => s * tours * (meanStops - 1)).ToArray(), stopShare.Select(s => s * tours * (meanStops - 1)).ToArray());
        var back = Distribute(stopShare.Select(s => s * tours).ToArray(), portalShare.Select(p => p * tours).ToArray());
        return new(first, service, back);
    }
}

// Stand-in for the land-use/transport engine's fixed-stock market model (LandUseTransport_GPT). A
// plain yearly step: a share of each market's occupants relocates, choosing zones by free space,
// accessibility to the other markets (exponential decay of travel minutes of the period in force)
// and relative rent; rents then follow each zone's occupancy against the market mean.
namespace LandUseTransport_GPT;

public sealed record Zone_GPT(string Id, string Name, double Longitude, double Latitude);
public sealed record Market_GPT(string Id, string Unit, double[] Capacity, double[] Occupied, double?[] MonthlyRentPerM2, double?[] SalePricePerM2, double AccessibilityWeight, double RentWeight, double RelocationRate, double PriceResponse);
public sealed record TransportPeriod_GPT(int Year, double?[][] Minutes, string Evidence);
public sealed record Scenario_GPT(string Name, int BaseYear, int Years, Zone_GPT[] Zones, Market_GPT[] Markets, TransportPeriod_GPT[] Transport, double AccessibilityDecay);
public sealed record MarketYear_GPT(string Id, double[] Occupied, double[] Vacant, double[] RentIndex, double?[] MonthlyRentPerM2, double?[] SalePricePerM2, double[] Accessibility);
public sealed record YearResult_GPT(int Year, int TransportYear, MarketYear_GPT[] Markets);
public sealed record Result_GPT(YearResult_GPT[] Years, string[] Assumptions);

public static class FixedUseModel_GPT
{
    static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }

    public static void Validate_GPT(Scenario_GPT scenario)
    {
        Require(scenario is not null && !string.IsNullOrWhiteSpace(scenario.Name) && scenario.Years is >= 1 and <= 100 && scenario.BaseYear is >= 1900 and <= 2200, "The scenario needs a name, a base year and 1-100 years.");
        Require(scenario!.Zones is { Length: > 0 and <= 5000 } && scenario.Zones.Select(z => z.Id).Distinct().Count() == scenario.Zones.Length && scenario.Zones.All(z => !string.IsNullOrWhiteSpace(z.Id) && double.IsFinite(z.Longitude) && double.IsFinite(z.Latitude)), "Zones need unique identifiers and coordinates.");
        int n = scenario.Zones.Length;
        Require(double.IsFinite(scenario.AccessibilityDecay) && scenario.AccessibilityDecay >= 0, "The accessibility decay must be non-negative.");
        Require(scenario.Markets is { Length: > 0 and <= 20 } && scenario.Markets.Select(m => m.Id).Distinct().Count() == scenario.Markets.Length, "Markets need unique identifiers.");
        foreach (var m in scenario.Markets)
        {
            Require(!string.IsNullOrWhiteSpace(m.Unit) && m.Capacity?.Length == n && m.Occupied?.Length == n && m.MonthlyRentPerM2?.Length == n && m.SalePricePerM2?.Length == n, $"Market {m.Id} needs one value per zone.");
            Require(m.Capacity!.Zip(m.Occupied!).All(p => double.IsFinite(p.First) && double.IsFinite(p.Second) && p.Second >= 0 && p.First >= p.Second), $"Market {m.Id}: occupancy must be non-negative and within capacity.");
            Require(m.MonthlyRentPerM2!.Concat(m.SalePricePerM2!).All(v => v is null || double.IsFinite(v.Value) && v > 0), $"Market {m.Id}: prices must be positive when given.");
            Require(new[] { m.AccessibilityWeight, m.RentWeight, m.PriceResponse }.All(v => double.IsFinite(v) && v >= 0) && m.RelocationRate is >= 0 and <= 1, $"Market {m.Id}: weights must be non-negative and the relocation rate within 0-1.");
        }
        Require(scenario.Transport is { Length: > 0 } && scenario.Transport.Select(t => t.Year).Distinct().Count() == scenario.Transport.Length && scenario.Transport.Min(t => t.Year) <= scenario.BaseYear, "Transport periods need distinct years, the first no later than the base year.");
        foreach (var t in scenario.Transport)
            Require(t.Minutes?.Length == n && t.Minutes.All(r => r?.Length == n && r.All(v => v is null || double.IsFinite(v.Value) && v >= 0)) && !string.IsNullOrWhiteSpace(t.Evidence), $"Transport {t.Year} needs a square matrix of non-negative minutes and evidence.");
    }

    internal static TransportPeriod_GPT PeriodFor(Scenario_GPT scenario, int year) => scenario.Transport.Where(t => t.Year <= year).OrderBy(t => t.Year).LastOrDefault() ?? scenario.Transport.OrderBy(t => t.Year).First();

    public static Result_GPT Run_GPT(Scenario_GPT scenario, CancellationToken token = default, Action<int>? progress = null)
    {
        Validate_GPT(scenario);
        int n = scenario.Zones.Length, markets = scenario.Markets.Length;
        var occupied = scenario.Markets.Select(m => (double[])m.Occupied.Clone()).ToArray();
        var rent = scenario.Markets.Select(_ => Enumerable.Repeat(100.0, n).ToArray()).ToArray();
        var years = new List<YearResult_GPT>();
        for (int step = 0; step <= scenario.Years; step++)
        {
            token.ThrowIfCancellationRequested();
            int year = scenario.BaseYear + step; progress?.Invoke(year);
            var period = PeriodFor(scenario, year);
            var access = new double[markets][];
            for (int m = 0; m < markets; m++)
            {
                // Accessibility to the occupants of the other markets (or of its own when alone).
                var mass = Enumerable.Range(0, n).Select(j => Enumerable.Range(0, markets).Where(k => k != m || markets == 1).Sum(k => occupied[k][j])).ToArray();
                var a = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, n).Sum(j => period.Minutes[i][j] is { } t ? mass[j] * Math.Exp(-scenario.AccessibilityDecay * t) : 0)).ToArray();
                double mean = a.Average();
                access[m] = a.Select(v => mean > 0 ? v / mean : 1).ToArray();
            }
            if (step > 0)
                for (int m = 0; m < markets; m++)
                {
                    var market = scenario.Markets[m];
                    var stay = occupied[m].Select(o => o * (1 - market.RelocationRate)).ToArray();
                    double pool = occupied[m].Sum() - stay.Sum();
                    var room = market.Capacity.Select((c, i) => c - stay[i]).ToArray();
                    var placed = new double[n];
                    // Movers go where the weighted free space is; zones that fill up pass the rest on.
                    for (int pass = 0; pass < n && pool > 1e-12; pass++)
                    {
                        var weight = Enumerable.Range(0, n).Select(i => room[i] - placed[i] > 1e-12 ? (room[i] - placed[i]) * Math.Pow(Math.Max(1e-9, access[m][i]), market.AccessibilityWeight) * Math.Pow(rent[m][i] / 100, -market.RentWeight) : 0).ToArray();
                        double total = weight.Sum(); if (total <= 0) break;
                        double left = 0;
                        for (int i = 0; i < n; i++) { double want = pool * weight[i] / total, take = Math.Min(want, room[i] - placed[i]); placed[i] += take; left += want - take; }
                        pool = left;
                    }
                    occupied[m] = stay.Select((s, i) => s + placed[i]).ToArray();
                    double rate = occupied[m].Sum() / Math.Max(1e-12, market.Capacity.Sum());
                    rent[m] = rent[m].Select((r, i) => Math.Max(1e-6, r * (1 + market.PriceResponse * ((market.Capacity[i] > 0 ? occupied[m][i] / market.Capacity[i] : rate) - rate)))).ToArray();
                }
            years.Add(new(year, period.Year, scenario.Markets.Select((market, m) => new MarketYear_GPT(market.Id, (double[])occupied[m].Clone(), market.Capacity.Select((c, i) => c - occupied[m][i]).ToArray(), (double[])rent[m].Clone(),
                market.MonthlyRentPerM2.Select((v, i) => v * rent[m][i] / 100).ToArray(), market.SalePricePerM2.Select((v, i) => v * rent[m][i] / 100).ToArray(), access[m])).ToArray()));
        }
        return new([.. years], ["Fixed floor space and job stock per zone; only occupancy and rents change.", "Accessibility uses the travel minutes of the transport period in force each year.", "Uncalibrated plain yearly relocation model."]);
    }
}

// Stand-in for the parking design engine's static study model (ParkingDesign_GPT): the study data
// types, the input contract and the example study. The records and their checks are real.
namespace ParkingDesign_GPT;

public sealed record Road_GPT(string Id, int From, int To, double Minutes, double CapacityPerHour, double Alpha, double Beta, double BackgroundVehiclesPerHour);
public sealed record Parking_GPT(string Id, int Node, int Spaces, double FeePerHour, double EntryMinutes, double ReservedSpaces);
public sealed record Access_GPT(string ParkingId, double Minutes);
public sealed record Demand_GPT(string Id, int Origin, double VehiclesPerHour, Access_GPT[] Walks, double? OutsideMinutes);
public sealed record Period_GPT(string Id, double Hours, double MeanStayHours, Demand_GPT[] Demand);
public sealed record Study_GPT(string Id, string Name, string Evidence, int NodeCount, Road_GPT[] Roads, Parking_GPT[] Parking, Period_GPT[] Periods, double ValueOfTimeEuroPerHour, double WalkingWeight);
public sealed record Controls_GPT(int MaximumIterations, double Tolerance);
/// <summary>Finite design alternatives for one facility: every listed tariff, each with every listed capacity.</summary>
public sealed record Search_GPT(string ParkingId, double[] FeesPerHour, int[]? Spaces = null);

public static class Contract_GPT
{
    public static void Validate_GPT(Study_GPT study, Controls_GPT controls)
    {
        if (study is null) throw new InvalidDataException("Missing parking study.");
        if (controls is null || controls.MaximumIterations is < 1 or > 100_000 || !(controls.Tolerance > 0 && controls.Tolerance < 1)) throw new InvalidDataException("Iterations must be 1-100,000 and the tolerance between 0 and 1.");
        Require(!string.IsNullOrWhiteSpace(study.Id) && !string.IsNullOrWhiteSpace(study.Name), "The study needs an identity and a name.");
        Require(study.NodeCount is > 0 and <= 1_000_000, "The node count must be positive.");
        Require(Positive(study.ValueOfTimeEuroPerHour) && Positive(study.WalkingWeight), "Value of time and walking weight must be positive.");
        Require(study.Roads is { Length: <= 100_000 } && study.Parking is { Length: > 0 and <= 1000 } && study.Periods is { Length: > 0 and <= 24 }, "The study needs roads, at least one facility and one to 24 periods.");
        Unique(study.Roads.Select(r => r.Id), "road");
        foreach (var road in study.Roads)
            Require(Node(study, road.From) && Node(study, road.To) && Positive(road.CapacityPerHour) && NonNegative(road.Minutes) && NonNegative(road.Alpha) && NonNegative(road.Beta) && NonNegative(road.BackgroundVehiclesPerHour), $"Road {road.Id} has an invalid node, time, capacity or delay curve.");
        Unique(study.Parking.Select(p => p.Id), "facility");
        foreach (var parking in study.Parking)
            Require(Node(study, parking.Node) && parking.Spaces >= 0 && NonNegative(parking.FeePerHour) && NonNegative(parking.EntryMinutes) && NonNegative(parking.ReservedSpaces) && parking.ReservedSpaces <= parking.Spaces, $"Facility {parking.Id} has an invalid node, capacity, tariff or entry time.");
        var facilities = study.Parking.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        Unique(study.Periods.Select(p => p.Id), "period");
        foreach (var period in study.Periods)
        {
            Require(Positive(period.Hours) && Positive(period.MeanStayHours) && period.Demand is { Length: <= 100_000 }, $"Period {period.Id} needs positive hours, a positive mean stay and demand.");
            Unique(period.Demand.Select(d => d.Id), "demand");
            foreach (var demand in period.Demand)
            {
                Require(Node(study, demand.Origin) && NonNegative(demand.VehiclesPerHour), $"Demand {demand.Id} has an invalid origin or rate.");
                Require(demand.Walks is not null && demand.Walks.All(w => facilities.Contains(w.ParkingId) && NonNegative(w.Minutes)) && demand.Walks.Select(w => w.ParkingId).Distinct().Count() == demand.Walks.Length, $"Demand {demand.Id} walks to unknown or repeated facilities.");
                Require(demand.Walks!.Length > 0 || demand.OutsideMinutes is not null, $"Demand {demand.Id} needs a facility or an outside alternative.");
                Require(demand.OutsideMinutes is null || NonNegative(demand.OutsideMinutes.Value), $"Demand {demand.Id} has an invalid outside cost.");
            }
        }
    }
    internal static bool Positive(double value) => double.IsFinite(value) && value > 0;
    internal static bool NonNegative(double value) => double.IsFinite(value) && value >= 0;
    internal static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    internal static void Unique(IEnumerable<string> ids, string kind)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids) Require(!string.IsNullOrWhiteSpace(id) && seen.Add(id), $"Each {kind} needs a unique identifier.");
    }
    static bool Node(Study_GPT study, int node) => node >= 0 && node < study.NodeCount;
}

// Stand-in for the parking design engine's entry points (ParkingDesign_GPT.ParkingDesign_GPT): the
// example study and the finite design search. The search evaluates every listed alternative with
// the equilibrium stand-in and keeps the converged one with the lowest time cost.
namespace ParkingDesign_GPT;

public sealed record DesignCandidate_GPT(string ParkingId, double FeePerHour, int Spaces, Parking_GPT[] Parking, bool Converged, double TimeCostEuroPerHour, double RevenueEuroPerHour, double OutsideVehiclesPerHour, EquilibriumResult_GPT Result);
public sealed record DesignResult_GPT(string Objective, bool SearchComplete, DesignCandidate_GPT[] Candidates, DesignCandidate_GPT? Best);

public static class ParkingDesign_GPT
{
    public static Study_GPT Example_GPT()
    {
        Demand_GPT[] Demand(string period, double north, double south) =>
        [
            new(period + ":north", 0, north, [new("Central", 2), new("Periphery", 10)], 45),
            new(period + ":south", 1, south, [new("Central", 2), new("Periphery", 10)], 45)
        ];
        return new("parking-example", "Central and peripheral parking", "Synthetic example: two origins, a central and a peripheral facility, two periods.", 4,
            [
                new("north-central", 0, 2, 9, 900, 0.15, 4, 300), new("south-central", 1, 2, 7, 900, 0.15, 4, 300),
                new("north-periphery", 0, 3, 5, 900, 0.15, 4, 200), new("south-periphery", 1, 3, 8, 900, 0.15, 4, 200),
                new("periphery-central", 3, 2, 4, 600, 0.15, 4, 100)
            ],
            [new("Central", 2, 150, 2, 2, 0), new("Periphery", 3, 200, 0.5, 1, 0)],
            [new("AM", 3, 2, Demand("AM", 30, 25)), new("PM", 4, 1, Demand("PM", 20, 15))],
            15, 1.5);
    }

    public static DesignResult_GPT Optimize_GPT(Study_GPT study, Search_GPT? search, Controls_GPT controls, CancellationToken token = default)
    {
        Contract_GPT.Validate_GPT(study, controls);
        if (search is null || search.FeesPerHour is not { Length: > 0 and <= 50 } || search.FeesPerHour.Any(f => !Contract_GPT.NonNegative(f))) throw new InvalidDataException("List one to 50 non-negative tariffs.");
        int facility = Array.FindIndex(study.Parking, p => p.Id == search.ParkingId);
        if (facility < 0) throw new InvalidDataException("The design facility is not in the study.");
        var spaces = search.Spaces is { Length: > 0 } listed ? listed : [study.Parking[facility].Spaces];
        if (spaces.Length > 50 || spaces.Any(s => s < study.Parking[facility].ReservedSpaces)) throw new InvalidDataException("List at most 50 capacities, none below the reserved spaces.");
        var candidates = new List<DesignCandidate_GPT>();
        foreach (double fee in search.FeesPerHour)
            foreach (int capacity in spaces)
            {
                token.ThrowIfCancellationRequested();
                var parking = study.Parking.Select((p, i) => i == facility ? p with { FeePerHour = fee, Spaces = capacity } : p).ToArray();
                var result = ParkingEquilibrium_GPT.Evaluate_GPT(study with { Parking = parking }, controls, token);
                candidates.Add(new(search.ParkingId, fee, capacity, parking, result.Converged, result.TimeCostEuroPerHour, result.RevenueEuroPerHour, result.Periods.Sum(p => p.OutsideVehiclesPerHour), result));
            }
        var best = candidates.Where(c => c.Converged).OrderBy(c => c.TimeCostEuroPerHour).ThenBy(c => c.FeePerHour).ThenBy(c => c.Spaces).FirstOrDefault();
        return new("time-cost", true, [.. candidates], best);
    }
}

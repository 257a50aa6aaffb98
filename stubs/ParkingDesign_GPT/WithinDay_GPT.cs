// Stand-in for the parking design engine's within-day model (ParkingDesign_GPT.WithinDay_GPT): a plain
// deterministic event simulation. Vehicles arrive evenly inside their windows, try their facilities in
// order (each full facility adds its search time), stay, and leave; vehicles that find no space are unserved.
namespace ParkingDesign_GPT;

public sealed record DayControls_GPT(int MaximumEvents);
public sealed record DayFacility_GPT(string Id, int Spaces, int InitialOccupied, double SearchMinutes);
public sealed record DayWindow_GPT(int StartMinute, int EndMinute, int Vehicles);
public sealed record DayDemand_GPT(string Id, string[] Preference, DayWindow_GPT[] Arrivals, double StayMinutes);
public sealed record WithinDayStudy_GPT(string Id, string Name, string Evidence, int DayStartMinute, int DayEndMinute, int ReportMinutes, DayFacility_GPT[] Facilities, DayDemand_GPT[] Demand);
public sealed record DayFacilityResult_GPT(string Id, int Spaces, int Arrivals, int Departures, int PeakOccupied, int FinalOccupied, int[] Occupied);
public sealed record WithinDayResult_GPT(bool Completed, int Events, int Vehicles, int Parked, int Unserved, double SearchMinutes, int ConservationError, int OccupancyBalanceError, int[] Minutes, DayFacilityResult_GPT[] Facilities);

public static class WithinDayContract_GPT
{
    public static void Validate_GPT(WithinDayStudy_GPT study, DayControls_GPT controls)
    {
        if (study is null) throw new InvalidDataException("Missing within-day study.");
        Contract_GPT.Require(controls is { MaximumEvents: > 0 and <= 10_000_000 }, "The event limit must be between 1 and 10,000,000.");
        Contract_GPT.Require(!string.IsNullOrWhiteSpace(study.Id) && !string.IsNullOrWhiteSpace(study.Name), "The within-day study needs an identity and a name.");
        Contract_GPT.Require(study.DayStartMinute >= 0 && study.DayEndMinute > study.DayStartMinute && study.DayEndMinute <= 2 * 1440 && study.ReportMinutes is > 0 and <= 240, "The day needs a start before its end and a report step of 1-240 minutes.");
        Contract_GPT.Require(study.Facilities is { Length: > 0 and <= 1000 } && study.Demand is { Length: <= 10_000 }, "The within-day study needs facilities.");
        Contract_GPT.Unique(study.Facilities.Select(f => f.Id), "facility");
        foreach (var facility in study.Facilities)
            Contract_GPT.Require(facility.Spaces >= 0 && facility.InitialOccupied >= 0 && facility.InitialOccupied <= facility.Spaces && Contract_GPT.NonNegative(facility.SearchMinutes), $"Facility {facility.Id} has invalid spaces, occupancy or search time.");
        var ids = study.Facilities.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        Contract_GPT.Unique(study.Demand.Select(d => d.Id), "demand");
        long vehicles = 0;
        foreach (var demand in study.Demand)
        {
            Contract_GPT.Require(demand.Preference is { Length: > 0 } && demand.Preference.All(ids.Contains) && demand.Preference.Distinct().Count() == demand.Preference.Length, $"Demand {demand.Id} needs known, distinct facilities.");
            Contract_GPT.Require(Contract_GPT.Positive(demand.StayMinutes) && demand.Arrivals is not null && demand.Arrivals.All(a => a.Vehicles >= 0 && a.StartMinute >= study.DayStartMinute && a.EndMinute > a.StartMinute && a.EndMinute <= study.DayEndMinute), $"Demand {demand.Id} has an invalid stay or arrival window.");
            vehicles += demand.Arrivals!.Sum(a => (long)a.Vehicles);
        }
        Contract_GPT.Require(2 * vehicles <= controls.MaximumEvents, "The day exceeds the event limit.");
    }
}

public static class WithinDay_GPT
{
    public static WithinDayStudy_GPT Example_GPT() => new("parking-day-example", "Within-day occupancy and search", "Synthetic example: morning commuters and midday visitors at two facilities.", 360, 1320, 30,
        [new("Central", 40, 5, 4), new("Periphery", 80, 10, 2)],
        [
            new("commuters", ["Central", "Periphery"], [new(420, 540, 60)], 480),
            new("visitors", ["Central", "Periphery"], [new(600, 780, 45), new(900, 1020, 30)], 90)
        ]);

    public static WithinDayResult_GPT Evaluate_GPT(WithinDayStudy_GPT study, DayControls_GPT controls, CancellationToken token = default)
    {
        WithinDayContract_GPT.Validate_GPT(study, controls);
        int facilities = study.Facilities.Length;
        var index = study.Facilities.Select((f, i) => (f.Id, i)).ToDictionary(f => f.Id, f => f.i, StringComparer.Ordinal);
        var occupied = study.Facilities.Select(f => f.InitialOccupied).ToArray();
        var peak = (int[])occupied.Clone(); var arrivals = new int[facilities]; var departures = new int[facilities];
        // Arrival events in time order; departures wait in a queue keyed by time.
        var arriving = study.Demand.SelectMany(d => d.Arrivals.SelectMany(w => Enumerable.Range(0, w.Vehicles).Select(i => (Time: w.StartMinute + (i + 0.5) * (w.EndMinute - w.StartMinute) / w.Vehicles, Demand: d))))
            .OrderBy(a => a.Time).ThenBy(a => a.Demand.Id, StringComparer.Ordinal).ToArray();
        var leaving = new PriorityQueue<int, double>();
        var minutes = Enumerable.Range(0, (study.DayEndMinute - study.DayStartMinute) / study.ReportMinutes + 1).Select(i => study.DayStartMinute + i * study.ReportMinutes).ToArray();
        var series = Enumerable.Range(0, facilities).Select(_ => new int[minutes.Length]).ToArray();
        int events = 0, parked = 0, unserved = 0, report = 0; double search = 0;
        void Leave(double until)
        {
            while (leaving.TryPeek(out int f, out double time) && time <= until) { leaving.Dequeue(); occupied[f]--; departures[f]++; events++; }
        }
        void Report(double until)
        {
            while (report < minutes.Length && minutes[report] <= until) { Leave(minutes[report]); for (int f = 0; f < facilities; f++) series[f][report] = occupied[f]; report++; }
        }
        foreach (var (time, demand) in arriving)
        {
            token.ThrowIfCancellationRequested();
            Report(time); Leave(time); events++;
            double extra = 0; bool found = false;
            foreach (var id in demand.Preference)
            {
                int f = index[id];
                if (occupied[f] < study.Facilities[f].Spaces)
                {
                    occupied[f]++; arrivals[f]++; peak[f] = Math.Max(peak[f], occupied[f]); parked++; found = true;
                    leaving.Enqueue(f, time + extra + demand.StayMinutes); break;
                }
                extra += study.Facilities[f].SearchMinutes;
            }
            search += extra;
            if (!found) unserved++;
        }
        Report(study.DayEndMinute); Leave(study.DayEndMinute);
        int vehicles = arriving.Length;
        int balance = Enumerable.Range(0, facilities).Sum(f => Math.Abs(study.Facilities[f].InitialOccupied + arrivals[f] - departures[f] - occupied[f]));
        return new(true, events, vehicles, parked, unserved, search, vehicles - parked - unserved, balance, minutes,
            study.Facilities.Select((f, i) => new DayFacilityResult_GPT(f.Id, f.Spaces, arrivals[i], departures[i], peak[i], occupied[i], series[i])).ToArray());
    }
}

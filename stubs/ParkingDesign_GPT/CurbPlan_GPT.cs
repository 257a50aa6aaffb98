// Stand-in for the parking design engine's multiclass curb model (ParkingDesign_GPT): plan records,
// the plan contract, the example plan, a plain seeded event simulation of curb use by user class,
// common-seed comparison and a finite lexicographic search over listed capacities and tariffs.
namespace ParkingDesign_GPT;

public sealed record CurbStreet_GPT(string Id, string Name, double X1, double Y1, double X2, double Y2, double LengthMetres);
public sealed record CurbPool_GPT(string PoolId, string Name, string Kind, string[] StreetIds, int Spaces);
public sealed record CurbRule_GPT(string RuleId, string PoolId, string[] Classes, int StartMinute, int EndMinute, double FeePerHour, double MaximumStayMinutes);
public sealed record CurbUser_GPT(string ClassId, string Name, string[] Pools, DayWindow_GPT[] Arrivals, double StayMinutes, double SearchMinutes);
public sealed record CurbPlan_GPT(string Id, string Name, string Evidence, int DayStartMinute, int DayEndMinute, int ReportMinutes, CurbStreet_GPT[] Streets, CurbPool_GPT[] Pools, CurbRule_GPT[] Rules, CurbUser_GPT[] Users);
public sealed record CurbClassResult_GPT(string ClassId, int Vehicles, int Parked, int Unserved, double SearchMinutes, double PaidEuro, int[] Occupied);
public sealed record CurbPoolResult_GPT(string PoolId, int Spaces, int Peak, int[] Occupied);
public sealed record CurbDay_GPT(bool Completed, int Vehicles, int Parked, int Unserved, double SearchMinutes, double PaidEuro, int ConservationError);
public sealed record CurbEvaluation_GPT(string PlanId, int Seed, int[] Minutes, CurbClassResult_GPT[] Classes, CurbPoolResult_GPT[] Pools, CurbDay_GPT Day);
public sealed record CurbEvaluationResult_GPT(CurbEvaluation_GPT Evaluation);
public sealed record CurbPlanComparison_GPT(string PlanId, string Name, CurbEvaluation_GPT[] Runs, double MeanUnserved, double MeanSearchMinutes);
public sealed record CurbComparisonResult_GPT(CurbPlanComparison_GPT[] Comparison);
public sealed record CurbPoolOption_GPT(string PoolId, int[] Spaces);
public sealed record CurbRuleOption_GPT(string RuleId, double[] FeesPerHour);
public sealed record CurbSearch_GPT(CurbPoolOption_GPT[] Pools, CurbRuleOption_GPT[] Rules, int[] Seeds, int MaximumEvaluations);
public sealed record CurbCandidate_GPT(CurbPool_GPT[] Pools, CurbRule_GPT[] Rules, double MeanUnserved, double MeanSearchMinutes, int Spaces, CurbEvaluation_GPT[] Runs);
public sealed record CurbDesign_GPT(bool SearchComplete, int Alternatives, CurbCandidate_GPT[] Candidates, CurbCandidate_GPT? Best);
public sealed record CurbOptimizationResult_GPT(CurbDesign_GPT Design);

public static class CurbContract_GPT
{
    public static void Validate_GPT(CurbPlan_GPT plan)
    {
        if (plan is null) throw new InvalidDataException("Missing curb plan.");
        Contract_GPT.Require(!string.IsNullOrWhiteSpace(plan.Id) && !string.IsNullOrWhiteSpace(plan.Name), "The curb plan needs an identity and a name.");
        Contract_GPT.Require(plan.DayStartMinute >= 0 && plan.DayEndMinute > plan.DayStartMinute && plan.DayEndMinute <= 2 * 1440 && plan.ReportMinutes is > 0 and <= 240, "The curb day needs a start before its end and a report step of 1-240 minutes.");
        Contract_GPT.Require(plan.Streets is { Length: <= 10_000 } && plan.Pools is { Length: > 0 and <= 1000 } && plan.Rules is { Length: <= 10_000 } && plan.Users is { Length: > 0 and <= 50 }, "The curb plan needs streets, pools, rules and user classes.");
        Contract_GPT.Unique(plan.Streets.Select(s => s.Id), "street");
        foreach (var street in plan.Streets) Contract_GPT.Require(Contract_GPT.Positive(street.LengthMetres) && new[] { street.X1, street.Y1, street.X2, street.Y2 }.All(double.IsFinite), $"Street {street.Id} needs a positive length and finite coordinates.");
        var streets = plan.Streets.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        Contract_GPT.Unique(plan.Pools.Select(p => p.PoolId), "pool");
        foreach (var pool in plan.Pools) Contract_GPT.Require(pool.Spaces >= 0 && pool.StreetIds is not null && pool.StreetIds.All(streets.Contains) && !string.IsNullOrWhiteSpace(pool.Kind), $"Pool {pool.PoolId} needs known streets, a kind and non-negative spaces.");
        var pools = plan.Pools.Select(p => p.PoolId).ToHashSet(StringComparer.Ordinal);
        Contract_GPT.Unique(plan.Users.Select(u => u.ClassId), "user class");
        var classes = plan.Users.Select(u => u.ClassId).ToHashSet(StringComparer.Ordinal);
        Contract_GPT.Unique(plan.Rules.Select(r => r.RuleId), "rule");
        foreach (var rule in plan.Rules)
            Contract_GPT.Require(pools.Contains(rule.PoolId) && rule.Classes is { Length: > 0 } && rule.Classes.All(classes.Contains) && rule.StartMinute >= 0 && rule.EndMinute > rule.StartMinute && Contract_GPT.NonNegative(rule.FeePerHour) && Contract_GPT.Positive(rule.MaximumStayMinutes), $"Rule {rule.RuleId} needs a known pool and classes, a time window, a tariff and a maximum stay.");
        foreach (var user in plan.Users)
            Contract_GPT.Require(user.Pools is { Length: > 0 } && user.Pools.All(pools.Contains) && Contract_GPT.Positive(user.StayMinutes) && Contract_GPT.NonNegative(user.SearchMinutes) && user.Arrivals is not null && user.Arrivals.All(a => a.Vehicles >= 0 && a.StartMinute >= plan.DayStartMinute && a.EndMinute > a.StartMinute && a.EndMinute <= plan.DayEndMinute), $"Class {user.ClassId} needs known pools, a stay, a search time and valid arrival windows.");
        Contract_GPT.Require(plan.Users.Sum(u => u.Arrivals!.Sum(a => (long)a.Vehicles)) <= 1_000_000, "The curb day exceeds one million vehicles.");
    }
}

public static class CurbExample_GPT
{
    public static CurbPlan_GPT Create_GPT()
    {
        // Two parallel streets crossed by five, split into fourteen curb segments of 100 m on a 100 m grid.
        var streets = new List<CurbStreet_GPT>();
        for (int i = 0; i < 4; i++) { streets.Add(new($"north-{i}", $"Via Nord {i + 1}", i * 100, 0, (i + 1) * 100, 0, 100)); streets.Add(new($"south-{i}", $"Via Sud {i + 1}", i * 100, 100, (i + 1) * 100, 100, 100)); }
        for (int i = 0; i < 5; i++) streets.Add(new($"cross-{i}", $"Traversa {i + 1}", i * 100, 0, i * 100, 100, 100));
        streets.Add(new("square", "Piazza", 150, 40, 250, 60, 100));
        CurbPool_GPT[] pools =
        [
            new("Blue-A", "Strisce blu nord", "general", ["north-0"], 12),
            new("Blue-B", "Strisce blu sud", "general", ["north-1", "south-0", "south-1", "south-2"], 30),
            new("Residents", "Residenti", "resident", ["north-2", "north-3", "south-3", "cross-1", "cross-2"], 40),
            new("Disabled", "Posti disabili", "disabled", ["square"], 3),
            new("Loading", "Carico e scarico", "loading", ["cross-0", "cross-3", "cross-4"], 4)
        ];
        CurbRule_GPT[] rules =
        [
            new("blue-a-day", "Blue-A", ["visitor", "commuter"], 480, 1200, 1.5, 120),
            new("blue-b-day", "Blue-B", ["visitor", "commuter", "resident"], 480, 1200, 1.0, 240),
            new("residents", "Residents", ["resident"], 0, 2880, 0, 1440),
            new("disabled", "Disabled", ["disabled"], 0, 2880, 0, 1440),
            new("loading", "Loading", ["delivery"], 420, 720, 0, 30)
        ];
        CurbUser_GPT[] users =
        [
            new("visitor", "Visitatori", ["Blue-A", "Blue-B"], [new(540, 720, 40), new(900, 1080, 30)], 75, 4),
            new("commuter", "Pendolari", ["Blue-B", "Blue-A"], [new(450, 540, 25)], 480, 6),
            new("resident", "Residenti", ["Residents", "Blue-B"], [new(1020, 1200, 35)], 600, 5),
            new("disabled", "Persone con disabilità", ["Disabled"], [new(600, 960, 4)], 90, 2),
            new("delivery", "Consegne", ["Loading"], [new(420, 690, 18)], 15, 3)
        ];
        return new("curb-example", "Curb allocation example", "Synthetic example: five user classes on fourteen curb segments.", 360, 1320, 30, [.. streets], pools, rules, users);
    }
}

public static class CurbSimulation_GPT
{
    public static CurbEvaluationResult_GPT Evaluate_GPT(CurbPlan_GPT plan, DayControls_GPT controls, CancellationToken token = default)
    {
        CurbContract_GPT.Validate_GPT(plan);
        Contract_GPT.Require(controls is { MaximumEvents: > 0 } && 2 * plan.Users.Sum(u => u.Arrivals.Sum(a => (long)a.Vehicles)) <= controls.MaximumEvents, "The curb day exceeds the event limit.");
        return new(Run(plan, 1, token));
    }

    public static CurbComparisonResult_GPT Compare_GPT(CurbPlan_GPT[] plans, int[] seeds, CancellationToken token = default)
    {
        foreach (var plan in plans) CurbContract_GPT.Validate_GPT(plan);
        return new(plans.Select(plan =>
        {
            var runs = seeds.Select(seed => Run(plan, seed, token)).ToArray();
            return new CurbPlanComparison_GPT(plan.Id, plan.Name, runs, runs.Average(r => r.Day.Unserved), runs.Average(r => r.Day.SearchMinutes));
        }).ToArray());
    }

    /// <summary>Seeded simulation: arrival times are jittered inside their even slots by the seed, so equal seeds give equal arrivals across plans.</summary>
    internal static CurbEvaluation_GPT Run(CurbPlan_GPT plan, int seed, CancellationToken token)
    {
        var random = new Random(seed);
        var pools = plan.Pools.Select((p, i) => (p.PoolId, i)).ToDictionary(p => p.PoolId, p => p.i, StringComparer.Ordinal);
        var minutes = Enumerable.Range(0, (plan.DayEndMinute - plan.DayStartMinute) / plan.ReportMinutes + 1).Select(i => plan.DayStartMinute + i * plan.ReportMinutes).ToArray();
        int poolCount = plan.Pools.Length, classCount = plan.Users.Length;
        var occupied = new int[poolCount]; var peak = new int[poolCount]; var classOccupied = new int[classCount];
        var poolSeries = Enumerable.Range(0, poolCount).Select(_ => new int[minutes.Length]).ToArray();
        var classSeries = Enumerable.Range(0, classCount).Select(_ => new int[minutes.Length]).ToArray();
        var vehicles = new int[classCount]; var parked = new int[classCount]; var unserved = new int[classCount]; var search = new double[classCount]; var paid = new double[classCount];
        var arriving = plan.Users.SelectMany((u, c) => u.Arrivals.SelectMany(w => Enumerable.Range(0, w.Vehicles).Select(i => (Time: w.StartMinute + (i + random.NextDouble()) * (w.EndMinute - w.StartMinute) / w.Vehicles, Class: c)).ToArray()))
            .OrderBy(a => a.Time).ThenBy(a => a.Class).ToArray();
        var leaving = new PriorityQueue<(int Pool, int Class), double>();
        int report = 0;
        void Leave(double until) { while (leaving.TryPeek(out var v, out double time) && time <= until) { leaving.Dequeue(); occupied[v.Pool]--; classOccupied[v.Class]--; } }
        void Report(double until)
        {
            while (report < minutes.Length && minutes[report] <= until)
            {
                Leave(minutes[report]);
                for (int p = 0; p < poolCount; p++) poolSeries[p][report] = occupied[p];
                for (int c = 0; c < classCount; c++) classSeries[c][report] = classOccupied[c];
                report++;
            }
        }
        foreach (var (time, c) in arriving)
        {
            token.ThrowIfCancellationRequested();
            Report(time); Leave(time);
            var user = plan.Users[c]; vehicles[c]++;
            double extra = 0; bool found = false;
            foreach (var poolId in user.Pools)
            {
                int p = pools[poolId];
                // A pool serves the class when a rule admits the class at the arrival minute and its maximum stay covers the visit.
                var rule = plan.Rules.Where(r => r.PoolId == poolId && r.Classes.Contains(user.ClassId) && r.StartMinute <= time && time < r.EndMinute && r.MaximumStayMinutes >= user.StayMinutes).OrderBy(r => r.FeePerHour).FirstOrDefault();
                if (rule is null) continue;
                if (occupied[p] < plan.Pools[p].Spaces)
                {
                    occupied[p]++; classOccupied[c]++; peak[p] = Math.Max(peak[p], occupied[p]); parked[c]++; found = true;
                    paid[c] += rule.FeePerHour * user.StayMinutes / 60;
                    leaving.Enqueue((p, c), time + extra + user.StayMinutes); break;
                }
                extra += user.SearchMinutes;
            }
            search[c] += extra;
            if (!found) unserved[c]++;
        }
        Report(plan.DayEndMinute);
        var classes = plan.Users.Select((u, c) => new CurbClassResult_GPT(u.ClassId, vehicles[c], parked[c], unserved[c], search[c], paid[c], classSeries[c])).ToArray();
        return new(plan.Id, seed, minutes, classes, plan.Pools.Select((p, i) => new CurbPoolResult_GPT(p.PoolId, p.Spaces, peak[i], poolSeries[i])).ToArray(),
            new(true, vehicles.Sum(), parked.Sum(), unserved.Sum(), search.Sum(), paid.Sum(), arriving.Length - parked.Sum() - unserved.Sum()));
    }
}

public static class CurbOptimization_GPT
{
    public static CurbOptimizationResult_GPT Optimize_GPT(CurbPlan_GPT plan, CurbSearch_GPT search, CancellationToken token = default)
    {
        CurbContract_GPT.Validate_GPT(plan);
        Contract_GPT.Require(search is { Pools: not null, Rules: not null, Seeds: { Length: > 0 and <= 20 }, MaximumEvaluations: > 0 and <= 1000 }, "The search needs pool and rule options, 1-20 seeds and 1-1000 evaluations.");
        foreach (var option in search.Pools) Contract_GPT.Require(plan.Pools.Any(p => p.PoolId == option.PoolId) && option.Spaces is { Length: > 0 } && option.Spaces.All(s => s >= 0), $"Pool option {option.PoolId} is unknown or lists no capacity.");
        foreach (var option in search.Rules) Contract_GPT.Require(plan.Rules.Any(r => r.RuleId == option.RuleId) && option.FeesPerHour is { Length: > 0 } && option.FeesPerHour.All(Contract_GPT.NonNegative), $"Rule option {option.RuleId} is unknown or lists no tariff.");
        // Every combination of the listed options, in listing order, up to the evaluation limit.
        IEnumerable<(CurbPool_GPT[] Pools, CurbRule_GPT[] Rules)> combinations = [(plan.Pools, plan.Rules)];
        foreach (var option in search.Pools)
            combinations = combinations.SelectMany(c => option.Spaces.Select(s => (c.Pools.Select(p => p.PoolId == option.PoolId ? p with { Spaces = s } : p).ToArray(), c.Rules)));
        foreach (var option in search.Rules)
            combinations = combinations.SelectMany(c => option.FeesPerHour.Select(f => (c.Pools, c.Rules.Select(r => r.RuleId == option.RuleId ? r with { FeePerHour = f } : r).ToArray())));
        long total = search.Pools.Aggregate(1L, (n, o) => n * o.Spaces.Length) * search.Rules.Aggregate(1L, (n, o) => n * o.FeesPerHour.Length);
        var candidates = combinations.Take(search.MaximumEvaluations).Select(c =>
        {
            token.ThrowIfCancellationRequested();
            var candidate = plan with { Pools = c.Pools, Rules = c.Rules };
            var runs = search.Seeds.Select(seed => CurbSimulation_GPT.Run(candidate, seed, token)).ToArray();
            return new CurbCandidate_GPT(c.Pools, c.Rules, runs.Average(r => r.Day.Unserved), runs.Average(r => r.Day.SearchMinutes), c.Pools.Sum(p => p.Spaces), runs);
        }).ToArray();
        // Lexicographic: fewest unserved vehicles, then least search, then fewest spaces.
        var best = candidates.OrderBy(c => c.MeanUnserved).ThenBy(c => c.MeanSearchMinutes).ThenBy(c => c.Spaces).FirstOrDefault();
        return new(new(total <= search.MaximumEvaluations, (int)Math.Min(int.MaxValue, total), candidates, best));
    }
}

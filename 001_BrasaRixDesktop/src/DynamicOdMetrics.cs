/*
 * Turns saved dynamic-assignment evidence into per-origin, per-destination, per-departure-interval
 * cohorts, then into report rows. PathCohorts follows each saved path's release through the
 * origin's requested and admitted cumulative curves and each road's entry and exit curves,
 * integrating waiting and travel time over the cohort's rank range. PolicyCohorts instead runs a
 * backward recursion over clock intervals on saved destination-arc flow proportions, solving
 * same-interval cycles with the SCC solver to get completion proportion, time and distance moments
 * for each node. Both return a Cohorts record, whose Rows method turns moments into means, delays
 * and a status.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DynamicAssignment;
using MultiRate_GPT = DynamicAssignment.MultiRate_GPT;
using Road = BrasaRix.Desktop.DynamicPerformance.Road;

namespace BrasaRix.Desktop;

/// <summary>Deterministic, non-cumulative OD evidence reconstructed from saved curves or saved policy only.</summary>
internal static class DynamicOdMetrics
{
    /// <summary>
    /// Builds the path cohorts and materialises their rows at once, so scope and status are
    /// computed here rather than lazily by the caller.
    /// </summary>
    internal static List<Row> Paths(JsonObject plan, DynamicPerformance.Evidence data, double[] clock) => PathCohorts(plan, data, clock).Rows().ToList();

    internal static Cohorts PathCohorts(JsonObject plan, DynamicPerformance.Evidence data, double[] clock)
    {
        // A plan without an "odPaths" array yields an empty "paths" result, not an error.
        if (plan["odPaths"] is not JsonArray paths) return new("paths", []);
        var roads = data.Roads.ToDictionary(r => r.Ordinal);
        var origins = data.Origins.ToDictionary(o => o.Id);
        // The intervals used below, and the Start and End of each cohort, come from
        // DynamicPerformance.ReportingClock with the saved horizon and 60.
        clock = DynamicPerformance.ReportingClock(plan, data.Horizon, 60);
        var releases = new DemandComponentReleases(plan, clock);
        // Half the processor count, kept between 1 and 8, so a 2-core machine gets 1 worker and
        // runs the sequential query.
        var workers = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        IEnumerable<Dictionary<(string, string, int), Totals>> partials = paths.Select(path =>
        {
            var local = new Dictionary<(string, string, int), Totals>();
            var physicalOrigin = path["origin"].ToString();
            var destination = path["destination"].ToString();
            var route = path["roadOrdinals"].AsArray().Select(v => roads[v.GetValue<int>()]).ToArray();
            // The saved referenceSeconds is used only when the plan is flagged wholeNetwork and
            // the path carries it; otherwise the reference is the sum of the route roads'
            // free-flow seconds.
            double guaranteedSeconds = (plan["wholeNetwork"]?.GetValue<bool>() ?? false) && path["referenceSeconds"] is { } reference
                ? JsonSerializer.Deserialize<double>(reference)
                : route.Sum(r => r.FreeSeconds);
            double referenceKilometres = route.Sum(r => r.LengthKm);
            // Release knowledge is coarser than admission knowledge: a census stores one half-open
            // interval and admission curves are right-continuous staircases. Each open clock
            // interval is one independent inverse-curve experiment; mixing one old knot with one
            // later staircase cohort would fabricate intermediate source states.
            for (int interval = 0; interval < clock.Length - 1; interval++)
            {
                double released = releases.Visit(path, interval);
                if (released <= 0) continue;
                // sourceOrigin and sourceDestination, when present, group paths under their
                // logical OD pair, while physicalOrigin still selects the admission curve.
                var cell = (path["sourceOrigin"]?.ToString() ?? physicalOrigin, path["sourceDestination"]?.ToString() ?? destination, interval);
                if (!local.TryGetValue(cell, out var accumulator)) local[cell] = accumulator = new();
                accumulator.Requested += released;
                accumulator.Reference += released * guaranteedSeconds;
                // The lookup happens only after positive release, so an origin without curves
                // fails only when it actually carries demand.
                var source = origins.GetValueOrDefault(physicalOrigin) ?? throw new InvalidOperationException("The OD origin has no saved admission curve.");
                double lowSource = source.Requested.Value(clock[interval]);
                double highSource = source.Requested.Value(clock[interval + 1]);
                if (highSource <= lowSource) throw new InvalidOperationException("Positive OD demand has no physical source release.");
                // Release is spread uniformly over the source rank range; e.g. 50 released while
                // requested rank rises from 100 to 300 gives a density of 0.25 per rank.
                double sourceDensity = released / (highSource - lowSource);
                // Ranks beyond what the origin admitted by the horizon never entered; with
                // admitted 250 at the horizon, the example admits (250 − 100) × 0.25 = 37.5.
                double highAdmission = Math.Min(highSource, source.Admitted.Value(data.Horizon));
                if (highAdmission <= lowSource) continue;
                accumulator.Admitted += (highAdmission - lowSource) * sourceDensity;
                double highArrival = highAdmission;
                // Maps a rank to its admission time, then through each road FIFO-style: the entry
                // count at time t is looked up on the exit curve to get the exit time; any step
                // leaving the horizon marks the rank as not arrived.
                double Arrival(double rank) { double t = source.Admitted.Inverse(rank); foreach (Road r in route) { t = r.Exit.Inverse(r.Entry.Value(t)); if (double.IsFinite(t) && t <= data.Horizon) continue; return double.PositiveInfinity; } return t; }
                // If the last interior rank arrives, every lower rank does too, because arrival is
                // monotone in rank; otherwise 48 bisection steps narrow the bracket by a factor of
                // 2^48 to the highest rank that still arrives.
                if (!double.IsFinite(Arrival(Interior(lowSource, highAdmission, 0.9999999999))))
                { double lowPole = lowSource, highPole = highAdmission; for (int n = 0; n < 48; n++) { double mid = (lowPole + highPole) / 2; if (double.IsFinite(Arrival(mid))) lowPole = mid; else highPole = mid; } highArrival = lowPole; }
                // Origin queueing delay of one rank: admission time minus request time.
                double Waiting(double rank) => source.Admitted.Inverse(rank) - source.Requested.Inverse(rank);
                // Travel time measured from the request, so it includes the origin wait as well as
                // the road time.
                double Travel(double rank) => Arrival(rank) - source.Requested.Inverse(rank);
                accumulator.WaitingTime += sourceDensity * Integrate(Waiting, lowSource, highAdmission);
                if (highArrival <= lowSource) continue;
                double arrived = (highArrival - lowSource) * sourceDensity;
                accumulator.Arrived += arrived;
                // Travel is integrated only up to highArrival, where Arrival is finite, so no
                // infinity enters the quadrature.
                accumulator.Time += sourceDensity * Integrate(Travel, lowSource, highArrival);
                // Rank is monotone along a path, so the transform is used only over finite complete work.
                accumulator.Distance += arrived * referenceKilometres;
            }
            return local;
        });
        // Parallel only with at least 8 paths; AsOrdered keeps partials in path order, so the
        // floating-point merge below sums in the same order as the sequential query.
        if (workers > 1 && paths.Count >= 8)
            partials = paths.AsParallel().AsOrdered().WithDegreeOfParallelism(workers).WithMergeOptions(ParallelMergeOptions.NotBuffered).Select(path =>
            {
                var local = new Dictionary<(string, string, int), Totals>();
                var physicalOrigin = path["origin"].ToString();
                var destination = path["destination"].ToString();
                var route = path["roadOrdinals"].AsArray().Select(v => roads[v.GetValue<int>()]).ToArray();
                double guaranteedSeconds = (plan["wholeNetwork"]?.GetValue<bool>() ?? false) && path["referenceSeconds"] is { } reference ? JsonSerializer.Deserialize<double>(reference) : route.Sum(r => r.FreeSeconds);
                double referenceKilometres = route.Sum(r => r.LengthKm);
                for (int interval = 0; interval < clock.Length - 1; interval++)
                {
                    double released = releases.Visit(path, interval);
                    if (released <= 0) continue;
                    var cell = (path["sourceOrigin"]?.ToString() ?? physicalOrigin, path["sourceDestination"]?.ToString() ?? destination, interval);
                    if (!local.TryGetValue(cell, out var accumulator)) local[cell] = accumulator = new();
                    accumulator.Requested += released; accumulator.Reference += released * guaranteedSeconds;
                    var source = origins.GetValueOrDefault(physicalOrigin) ?? throw new InvalidOperationException("The OD origin has no saved admission curve.");
                    double lowSource = source.Requested.Value(clock[interval]), highSource = source.Requested.Value(clock[interval + 1]);
                    if (highSource <= lowSource) throw new InvalidOperationException("Positive OD demand has no physical source release.");
                    double sourceDensity = released / (highSource - lowSource);
                    double highAdmission = Math.Min(highSource, source.Admitted.Value(data.Horizon));
                    if (highAdmission <= lowSource) continue;
                    accumulator.Admitted += (highAdmission - lowSource) * sourceDensity;
                    double highArrival = highAdmission;
                    double Arrival(double rank) { double t = source.Admitted.Inverse(rank); foreach (Road r in route) { t = r.Exit.Inverse(r.Entry.Value(t)); if (double.IsFinite(t) && t <= data.Horizon) continue; return double.PositiveInfinity; } return t; }
                    if (!double.IsFinite(Arrival(Interior(lowSource, highAdmission, 0.9999999999))))
                    { double lowPole = lowSource, highPole = highAdmission; for (int n = 0; n < 48; n++) { double mid = (lowPole + highPole) / 2; if (double.IsFinite(Arrival(mid))) lowPole = mid; else highPole = mid; } highArrival = lowPole; }
                    double Waiting(double rank) => source.Admitted.Inverse(rank) - source.Requested.Inverse(rank);
                    double Travel(double rank) => Arrival(rank) - source.Requested.Inverse(rank);
                    accumulator.WaitingTime += sourceDensity * Integrate(Waiting, lowSource, highAdmission);
                    if (highArrival <= lowSource) continue;
                    double arrived = (highArrival - lowSource) * sourceDensity;
                    accumulator.Arrived += arrived; accumulator.Time += sourceDensity * Integrate(Travel, lowSource, highArrival);
                    accumulator.Distance += arrived * referenceKilometres;
                }
                return local;
            });
        // Merges per-path dictionaries; several paths can share one key when they map to the same
        // logical pair and interval.
        var totals = new Dictionary<(string, string, int), Totals>();
        foreach (var partial in partials)
            foreach (var (key, source) in partial)
            {
                if (!totals.TryGetValue(key, out var target)) totals[key] = target = new();
                target.Requested += source.Requested;
                target.Admitted += source.Admitted;
                target.Arrived += source.Arrived;
                target.Time += source.Time;
                target.Reference += source.Reference;
                target.Distance += source.Distance;
                target.WaitingTime += source.WaitingTime;
                // A cell keeps its reference only while every contributing partial reports it as
                // known.
                target.ReferenceKnown &= source.ReferenceKnown;
            }
        // Ordinal sorting on origin and destination, then interval, gives the same row order on
        // every culture and run.
        return new("paths", totals.OrderBy(p => p.Key.Item1, StringComparer.Ordinal).ThenBy(p => p.Key.Item2, StringComparer.Ordinal).ThenBy(p => p.Key.Item3).Select(p =>
        {
            var ((origin, destination, interval), value) = (p.Key, p.Value);
            // Requested serves both as Released and as the weight that divides the reference
            // moment.
            return new Cohort(origin, destination, interval, clock[interval], clock[interval + 1], value.Requested, value.Admitted, value.Arrived, value.Time, value.ReferenceKnown ? value.Reference : null, value.Requested, value.Distance, value.WaitingTime);
        }).ToArray());
    }

    /// <summary>
    /// With fraction 0.9999999999, first 100 and last 250, the result sits 1.5e-8 below 250.
    /// </summary>
    private static double Interior(double first, double last, double fraction) =>
        // Keep an endpoint strictly inside the saved knot without inserting another knot.
        first + (last - first) * fraction;

    // Adaptive Simpson quadrature with Richardson correction: deterministic, tolerance 0.01 per
    // unit of rank, recursion depth at most 12. No Monte Carlo.
    private static double Integrate(Func<double, double> function, double first, double last)
    {
        // Clamps every sample strictly inside the range, so curve inverses are never evaluated
        // exactly on the range endpoints.
        double Evaluate(double rank) => function(Math.Clamp(rank, Interior(first,last,1e-10), Interior(first,last,0.9999999999)));
        double Recurse(double left, double right, double a, double middle, double j, double estimate, double tolerance, int depth)
        {
            // Samples the midpoints of both halves; the outer and middle values are reused from
            // the caller.
            double center=(left+right)/2, l=Evaluate((left+center)/2), k=Evaluate((center+right)/2);
            double leftPair=(center-left)*(a+4*l+middle)/6, rightPair=(right-center)*(middle+4*k+j)/6, score=leftPair+rightPair;
            // Accepts when the two-half estimate agrees with the whole within 15 times the
            // tolerance, or when depth runs out, adding the (score − estimate)/15 correction.
            if (depth==0||Math.Abs(score-estimate)<=15*tolerance) return score+(score-estimate)/15;
            // Each half gets half the tolerance, so the bound stays proportional to range width.
            return Recurse(left,center,a,l,middle,leftPair,tolerance/2,depth-1)+Recurse(center,right,middle,k,j,rightPair,tolerance/2,depth-1);
        }
        // Empty or reversed ranges contribute nothing.
        if (last <= first) return 0;
        double endpoint=Evaluate(first), quarter=Evaluate((first+last)/2), end=Evaluate(last);
        // Starting tolerance is 0.01 per unit of rank; a range of 150 ranks starts at 1.5.
        return Recurse(first,last,endpoint,quarter,end,(last-first)*(endpoint+4*quarter+end)/6,(last-first)*.01,12);
    }

    internal static Cohorts PolicyCohorts(JsonObject plan, double[] clock, DynamicAssignmentNetwork network, IArcTemporalKernel kernel, IReadOnlyDictionary<(string Destination, string Arc), IReadOnlyList<double>> commodityFlows, DynamicOdDemand[] demands, IReadOnlyDictionary<string, string> physicalOrigins = null)
    {
        // Index of the last clock entry; intervals run from 0 to terminal, and a cohort's end time
        // needs clock[interval + 1].
        int terminal = clock.Length - 1;
        // Physical links keyed by id; arcs absent from this table get zero baseline cost and zero
        // kilometres.
        var physical = plan["network"]["links"].AsArray().ToDictionary(l => l["id"].ToString());
        string[] nodes = network.Nodes.ToArray();
        var nodeIndex = nodes.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i);
        // Baseline arc cost is 3.6 × leng / sped; e.g. leng 1000 and sped 36 give 100.
        var arcs = network.Arcs.Select((a, i) => new StaticAssignmentEngine.ArcDefinition(nodeIndex[a.TailNodeId], nodeIndex[a.HeadNodeId], i, physical.TryGetValue(a.Id, out var j) ? 3.6 * j["leng"].GetValue<double>() / j["sped"].GetValue<double>() : 0)).ToArray();
        var graph = new StaticAssignmentEngine.DirectedGraph(nodes.Length, arcs);
        var path = new StaticAssignmentEngine.ShortestTreeWorkspace(graph);
        var cohorts = new List<Cohort>();
        // Optimality, not topology, licenses this clock loop: positive costs and saved reachability
        // make every option terminate at a later interval or destination-grade congested SCC.
        foreach (var destinationGroup in demands.GroupBy(d => d.DestinationNodeId))
        {
            // One shortest tree per destination, toward the destination node under baseline costs;
            // it supplies the reference distance for every demand in the group.
            var destination = destinationGroup.Key; path.Compute(nodeIndex[destination], graph.BaselineCosts());
            // Per interval and node: the fraction of departing mass that completes, and the time
            // and kilometre moments weighted by that fraction.
            var proportion = new double[terminal + 1, nodes.Length]; var time = new double[terminal + 1, nodes.Length]; var distance = new double[terminal + 1, nodes.Length];
            // Same-interval reentrances are deliberately exact same-clock fixed points; later exits are already solved.
            for (int interval = terminal; interval >= 0; interval--)
            {
                // The destination counts as completion for intervals before terminal only; at
                // terminal it is 0, so exits clamped into that interval add no completion.
                proportion[interval, nodeIndex[destination]] = interval < terminal ? 1 : 0;
                var immediateOptions = new List<(int Tail,int Head,int Exit,double Share,double Cost,double Distance)>();
                var sameIntervalEdges = new List<MultiRate_GPT.SameIntervalScc_GPT.Edge_GPT>();
                for (int tail = 0; tail < nodes.Length; tail++)
                {
                    if (nodes[tail] == destination) continue;
                    var outgoing = network.GetOutgoingArcs(nodes[tail]);
                    // Outgoing flows are normalised by their sum; flows 30 and 10 give shares 0.75
                    // and 0.25, and nodes with no positive flow are left at zero.
                    double mass = outgoing.Sum(a => commodityFlows.GetValueOrDefault((destination, a.Id))?[interval] ?? 0);
                    if (mass <= 0) continue;
                    foreach (var arc in outgoing)
                    {
                        double share = commodityFlows.GetValueOrDefault((destination, arc.Id))?[interval] ?? 0;
                        if (share <= 0) continue;
                        int head = nodeIndex[arc.HeadNodeId];
                        double kilometres = physical.TryGetValue(arc.Id, out var row) ? row["leng"].GetValue<double>()/1000 : 0;
                        foreach (var exit in kernel.GetExitShares(arc, interval))
                        {
                            int futureInterval = Math.Min(terminal, exit.ExitInterval);
                            // Exit shares split each arc share further; share 0.75 with exit
                            // shares 0.6 and 0.4 gives edge shares 0.45 and 0.3.
                            double edgeShare = share / mass * exit.Share;
                            immediateOptions.Add((tail, head, futureInterval, edgeShare, kernel.GetGeneralizedCost(arc, interval), kilometres));
                            // Exits in the current interval form a system among this interval's
                            // unknowns, handed to the SCC solver instead of read from a solved
                            // row.
                            if (futureInterval == interval) sameIntervalEdges.Add(new MultiRate_GPT.SameIntervalScc_GPT.Edge_GPT(tail, head, edgeShare));
                        }
                    }
                }
                var proportionRhs = new double[nodes.Length]; proportionRhs[nodeIndex[destination]] = interval < terminal ? 1 : 0;
                // Later exits read already-solved rows as constants; same-interval exits appear
                // only as solver edges.
                foreach (var option in immediateOptions) if (option.Exit > interval) proportionRhs[option.Tail] += option.Share * proportion[option.Exit,option.Head];
                // Proportion is solved before time and distance because both right-hand sides read
                // proportion at the current interval for same-interval exits.
                var psol=MultiRate_GPT.SameIntervalScc_GPT.SolveBackward_GPT(proportionRhs,sameIntervalEdges).Values_GPT; for (int i=0;i<nodes.Length;i++) proportion[interval,i]=psol[i];
                Array.Clear(proportionRhs);
                // Arc cost is weighted by the completion proportion from the head, so cost counts
                // only for mass that finally reaches the destination.
                foreach (var option in immediateOptions) proportionRhs[option.Tail] += option.Share * ((option.Exit > interval ? time[option.Exit,option.Head] : 0) + option.Cost * proportion[option.Exit,option.Head]);
                var tsol=MultiRate_GPT.SameIntervalScc_GPT.SolveBackward_GPT(proportionRhs,sameIntervalEdges).Values_GPT; for (int i=0;i<nodes.Length;i++) time[interval,i]=tsol[i];
                // The buffer is cleared because each pass accumulates into it with +=.
                Array.Clear(proportionRhs);
                foreach (var option in immediateOptions) proportionRhs[option.Tail] += option.Share * ((option.Exit > interval ? distance[option.Exit,option.Head] : 0) + option.Distance * proportion[option.Exit,option.Head]);
                var ksol=MultiRate_GPT.SameIntervalScc_GPT.SolveBackward_GPT(proportionRhs,sameIntervalEdges).Values_GPT; for (int i=0;i<nodes.Length;i++) distance[interval,i]=ksol[i];
            }
            // Demands departing at terminal are excluded because clock[terminal + 1] does not
            // exist; zero or negative volumes add no cohort.
            foreach (var demand in destinationGroup.Where(d=>d.DepartureInterval<terminal && d.Volume>0))
            {
                int origin = nodeIndex[demand.OriginNodeId], interval = demand.DepartureInterval;
                // Proportion is clamped into [0, 1] before scaling the volume.
                double admitted = Math.Clamp(proportion[interval,origin],0,1)*demand.Volume;
                // Policy flow vectors are destination-arc proportions, not physical stations.
                // Split the destination completion by the saved source portion of its first
                // destination-relevant arc; no physical route, census station or null-arc state is
                // invented.
                var first = physicalOrigins?.FirstOrDefault(p => network.GetArc(p.Value).TailNodeId == demand.OriginNodeId);
                string physicalOrigin = first?.Key ?? demand.OriginNodeId;
                double logicalVolume = demand.Volume, firstArcVolume = 0;
                if (first is { Key.Length: > 0 } firstArc)
                {
                    var arc = network.GetArc(firstArc.Value);
                    // Only exit shares landing before terminal count toward logicalVolume.
                    double exitShare = kernel.GetExitShares(arc, interval).Where(e => e.ExitInterval < terminal).Sum(e => e.Share);
                    logicalVolume = demand.Volume * Math.Clamp(exitShare, 0, 1);
                    // This holds the first arc's generalized cost; times logicalVolume it becomes
                    // the cohort's waiting moment.
                    firstArcVolume = kernel.GetGeneralizedCost(arc, interval);
                }
                // An unreachable origin gives a non-finite tree distance, and the reference moment
                // becomes null.
                double meters = path.Distance(origin);
                // Recovers volume from the clamp: proportion 0.8 and volume 50 give admitted 40
                // and split 50, while proportion 1.2 gives 50 / 1.2.
                double split = admitted > 0 ? admitted / proportion[interval,origin] : 0;
                // time and distance are already weighted by completion proportion, so multiplying
                // by split yields moments over completed volume.
                cohorts.Add(new(physicalOrigin, destination, interval, clock[interval], clock[interval+1], demand.Volume, logicalVolume, admitted, time[interval,origin]*split, double.IsFinite(meters) ? meters*demand.Volume : null, demand.Volume, distance[interval,origin]*split, firstArcVolume*logicalVolume));
            }
        }
        return new("policy", cohorts);
    }

    /// <summary>
    /// One report line; the nullable means stay null when nothing completed or no reference was
    /// known.
    /// </summary>
    internal sealed record Row(string Origin,string Destination,int DepartureInterval,double StartSeconds,double EndSeconds,double Requested,double Admitted,double Arrived,double Waiting,double InNetwork,double? MeanSeconds,double? ReferenceSeconds,double? DelaySeconds,double? MeanDistanceKm,double OriginWaitingSeconds,string Status,string Scope);
    /// <summary>
    /// Moments are sums that Rows divides by Completed, ReferenceWeight or Admitted to get means.
    /// </summary>
    internal sealed record Cohort(string Origin,string Destination,int Interval,double Start,double End,double Released,double Admitted,double Completed,double TravelMoment,double? ReferenceMoment,double ReferenceWeight,double DistanceMoment,double WaitingMoment);
    internal sealed record Cohorts(string Method, IReadOnlyList<Cohort> Values)
    {
        /// <summary>
        /// An unknown method throws only when Scope is read, which in Rows happens at first
        /// enumeration.
        /// </summary>
        internal string Scope => Method switch { "paths"=>"saved-static-path-shares; FIFO completion threshold; adaptive travel-time quadrature 0.01s target; uniform source mixing","policy"=>"saved-destination-flow-proportions; frozen-temporal-kernel","micro"=>"individual microscopic vehicle routes; boundary-node OD; physical-step stopped queue <= 1 km/h", _=>throw new InvalidDataException("Unsupported dynamic OD evidence.") };
        /// <summary>
        /// Lazy iterator: rows are computed, and errors raised, while the caller enumerates.
        /// </summary>
        internal IEnumerable<Row> Rows() {
            string scope=Scope;
            foreach (var c in Values) {
                double? mean=c.Completed>0?c.TravelMoment/c.Completed:null;
                double? reference=c.ReferenceWeight>0 && c.ReferenceMoment is {} x?x/c.ReferenceWeight:null;
                // Delay is null when either mean is null; status is "completed" within 1e-8 for
                // paths and 1e-7 otherwise, "waiting" for a non-policy cohort with nothing
                // admitted, else "incomplete".
                yield return new(c.Origin,c.Destination,c.Interval,c.Start,c.End,c.Released,c.Admitted,c.Completed,Math.Max(0,c.Released-c.Admitted),Math.Max(0,c.Admitted-c.Completed),mean,reference,mean-reference,c.Completed>0 ? c.DistanceMoment/c.Completed : null,c.Admitted>0 ? c.WaitingMoment/c.Admitted : 0,c.Completed>=c.Released-(Method=="paths"?1e-8:1e-7)?"completed":Method!="policy" && c.Admitted==0?"waiting":"incomplete",scope);
            }
        }
    }
    /// <summary>
    /// Mutable per-cell accumulator; ReferenceKnown starts true and is combined with AND during the
    /// merge.
    /// </summary>
    private sealed class Totals { internal double Requested, Admitted, Arrived, Time, Reference, Distance, WaitingTime; internal bool ReferenceKnown=true; }
}

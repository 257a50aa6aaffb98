// Stand-in for the static multimodal equilibrium engine's frequency-based transit assignment:
// a stop/route-node graph built from frequency patterns, zone access and walking links, and
// fixed-cost optimal-strategy routing (common lines with exponential headways) per destination.
using TransportData;

namespace StaticMultimodal.Equilibrium_GPT;

/// <summary>A line pattern: its stops in order, the running seconds between them and its frequency.</summary>
public sealed record FrequencyPattern_GPT(string Id, string[] Stops, double[] RunSeconds, double DeparturesPerHour);

public sealed record TransitWalk_GPT(string From, string To, double Seconds);

/// <summary>Whether passengers may board or alight at one stop occurrence of a pattern.</summary>
public sealed record FrequencyPermissions_GPT(string Pattern, int Occurrence, bool Boarding = true, bool Alighting = true);

/// <summary>The riding arc of one pattern segment, from stop occurrence Segment to Segment + 1.</summary>
public sealed record TransitRun_GPT(string Pattern, int Segment, int Arc);

/// <summary>
/// The graph with one origin and one destination node per zone. Frequencies are per second on
/// boarding arcs and infinite elsewhere.
/// </summary>
public sealed record FrequencyGraphResult_GPT(TransportGraph Graph, string[] Zones, int[] Origins, int[] Destinations,
    TransitRun_GPT[] Runs, double[] Frequencies);

public static class DirectionalFrequencyGraph_GPT
{
    /// <summary>
    /// Nodes: one per stop, one per pattern stop occurrence, and an origin and a destination per
    /// zone. Arcs: zone to stop (access seconds) and stop to zone (egress seconds) when finite,
    /// walks between stops, boarding (stop to occurrence, costing the transfer seconds, at the
    /// pattern frequency), alighting (occurrence to stop) and riding between occurrences.
    /// </summary>
    public static FrequencyGraphResult_GPT Build_GPT(string[] stopIds, FrequencyPattern_GPT[] patterns, TransitAccess_GPT[] access,
        TransitWalk_GPT[] walks, double transferSeconds, bool exactLoadingMetadata = false) =>
        FrequencyGraphBuilder.Build(stopIds, patterns, access, null, walks, transferSeconds);
}

public static class FrequencyGraph_GPT
{
    public static FrequencyGraphResult_GPT Build_GPT(string[] stopIds, FrequencyPattern_GPT[] patterns, TransitAccess_GPT[] access,
        TransitWalk_GPT[] walks, double transferSeconds) =>
        FrequencyGraphBuilder.Build(stopIds, patterns, access, null, walks, transferSeconds);
}

public static class RestrictedFrequencyGraph_GPT
{
    public static FrequencyGraphResult_GPT Build_GPT(string[] stopIds, FrequencyPattern_GPT[] patterns, TransitAccess_GPT[] access,
        FrequencyPermissions_GPT[] permissions, TransitWalk_GPT[] walks, double transferSeconds, bool exactLoadingMetadata = false) =>
        FrequencyGraphBuilder.Build(stopIds, patterns, access, permissions, walks, transferSeconds);
}

static class FrequencyGraphBuilder
{
    internal static FrequencyGraphResult_GPT Build(string[] stopIds, FrequencyPattern_GPT[] patterns, TransitAccess_GPT[] access,
        FrequencyPermissions_GPT[]? permissions, TransitWalk_GPT[] walks, double transferSeconds)
    {
        if (!double.IsFinite(transferSeconds) || transferSeconds < 0)
            throw new InvalidDataException("Transfer seconds must be finite and nonnegative.");
        var stops = stopIds.Select((id, index) => (id, index)).ToDictionary(x => x.id, x => x.index, StringComparer.Ordinal);
        if (stops.Count != stopIds.Length) throw new InvalidDataException("Stop identifiers must be unique.");
        int Stop(string id) => stops.TryGetValue(id, out int index) ? index : throw new InvalidDataException("Unknown stop: " + id);
        var allowed = permissions?.ToDictionary(p => (p.Pattern, p.Occurrence));
        var tails = new List<int>(); var heads = new List<int>(); var kinds = new List<LinkEnum>();
        var times = new List<double>(); var frequencies = new List<double>();
        int Arc(int tail, int head, LinkEnum kind, double seconds, double frequency = double.PositiveInfinity)
        {
            tails.Add(tail); heads.Add(head); kinds.Add(kind); times.Add(seconds); frequencies.Add(frequency);
            return tails.Count - 1;
        }
        int nodes = stopIds.Length;
        var runs = new List<TransitRun_GPT>();
        foreach (var pattern in patterns)
        {
            if (pattern.Stops.Length < 2 || pattern.RunSeconds.Length != pattern.Stops.Length - 1
                || pattern.RunSeconds.Any(s => !double.IsFinite(s) || s < 0) || !(pattern.DeparturesPerHour > 0) || !double.IsFinite(pattern.DeparturesPerHour))
                throw new InvalidDataException("Pattern " + pattern.Id + " needs two or more stops, one running time per segment and a positive frequency.");
            int first = nodes;
            nodes += pattern.Stops.Length;
            for (int i = 0; i < pattern.Stops.Length; i++)
            {
                var rule = allowed?.GetValueOrDefault((pattern.Id, i));
                int stop = Stop(pattern.Stops[i]);
                if (i < pattern.Stops.Length - 1 && rule?.Boarding != false)
                    Arc(stop, first + i, LinkEnum.Bo, transferSeconds, pattern.DeparturesPerHour / 3600);
                if (i > 0 && rule?.Alighting != false) Arc(first + i, stop, LinkEnum.Fo, 0);
                if (i > 0) runs.Add(new TransitRun_GPT(pattern.Id, i - 1, Arc(first + i - 1, first + i, LinkEnum.FixedTransitRoute_IMP, pattern.RunSeconds[i - 1])));
            }
        }
        foreach (var walk in walks)
        {
            if (!double.IsFinite(walk.Seconds) || walk.Seconds < 0) throw new InvalidDataException("Walking seconds must be finite and nonnegative.");
            Arc(Stop(walk.From), Stop(walk.To), LinkEnum.Walk, walk.Seconds);
        }
        var zones = access.Select(a => a.Zone).Distinct(StringComparer.Ordinal).ToArray();
        var origins = zones.Select((_, z) => nodes + 2 * z).ToArray();
        var destinations = zones.Select((_, z) => nodes + 2 * z + 1).ToArray();
        var zoneIndex = zones.Select((id, z) => (id, z)).ToDictionary(x => x.id, x => x.z, StringComparer.Ordinal);
        nodes += 2 * zones.Length;
        foreach (var connector in access)
        {
            int zone = zoneIndex[connector.Zone], stop = Stop(connector.Stop);
            if (double.IsNaN(connector.AccessSeconds) || double.IsNaN(connector.EgressSeconds) || connector.AccessSeconds < 0 || connector.EgressSeconds < 0)
                throw new InvalidDataException("Access and egress seconds must be nonnegative.");
            if (double.IsFinite(connector.AccessSeconds)) Arc(origins[zone], stop, LinkEnum.FixedTransitAccess_IMP, connector.AccessSeconds);
            if (double.IsFinite(connector.EgressSeconds)) Arc(stop, destinations[zone], LinkEnum.FixedTransitAccess_IMP, connector.EgressSeconds);
        }
        var graph = new TransportGraph(nodes, tails.ToArray(), heads.ToArray(), kinds.ToArray(), times.ToArray());
        return new FrequencyGraphResult_GPT(graph, zones, origins, destinations, runs.ToArray(), frequencies.ToArray());
    }
}

/// <summary>A user class with its waiting, riding and walking weights.</summary>
public sealed record TransitUser_GPT(string Id, double WaitingWeight, double RidingWeight, double WalkingWeight);

/// <summary>Hourly passengers of one user class between two graph nodes.</summary>
public sealed record StaticTrip_GPT(string User, int Origin, int Destination, double PassengersPerHour);

/// <summary>Arc passengers per hour by user class, in the order of the users.</summary>
public sealed record TransitResult_GPT(bool Converged, int Iterations, double FlowResidual, double ConservationError, double[][] PassengersPerHour);

public sealed class FrequencyTransit_GPT
{
    readonly FrequencyGraphResult_GPT network;
    readonly TransitUser_GPT[] users;

    public FrequencyTransit_GPT(FrequencyGraphResult_GPT network, TransitUser_GPT[] users)
    {
        this.network = network;
        this.users = users;
        if (users.Length == 0 || users.Select(u => u.Id).Distinct(StringComparer.Ordinal).Count() != users.Length
            || users.Any(u => !(u.WaitingWeight > 0 && u.RidingWeight > 0 && u.WalkingWeight > 0)))
            throw new InvalidDataException("Transit users need unique ids and positive weights.");
    }

    double Cost(TransitUser_GPT user, int arc)
    {
        var kind = network.Graph.kind[arc];
        double weight = kind == LinkEnum.FixedTransitRoute_IMP ? user.RidingWeight : kind == LinkEnum.Bo ? user.WaitingWeight : user.WalkingWeight;
        return weight * network.Graph.time[arc];
    }

    /// <summary>
    /// Optimal strategy towards one destination: expected seconds from every node, and the
    /// attractive arcs. A boarding arc joins the strategy of its stop when it shortens the
    /// expected time; the waiting of the combined lines is 1 / Σ frequency.
    /// </summary>
    (double[] Seconds, double[] NodeFrequency, bool[] Attractive) Strategy(TransitUser_GPT user, int destination, CancellationToken token)
    {
        var graph = network.Graph;
        var seconds = new double[graph.nNodes];
        var frequency = new double[graph.nNodes];
        var attractive = new bool[graph.nLinks];
        Array.Fill(seconds, double.PositiveInfinity);
        seconds[destination] = 0;
        var queue = new PriorityQueue<int, double>();
        foreach (int arc in graph.n_bs[destination]) queue.Enqueue(arc, Cost(user, arc));
        var done = new bool[graph.nLinks];
        while (queue.TryDequeue(out int arc, out double through))
        {
            if (done[arc]) continue;
            done[arc] = true;
            token.ThrowIfCancellationRequested();
            int tail = graph.tail[arc];
            if (through >= seconds[tail]) continue;
            double rate = network.Frequencies[arc];
            if (double.IsPositiveInfinity(rate))
            {
                // A walking, riding or connector arc that is faster replaces the whole strategy of
                // its tail.
                foreach (int other in graph.n_fs[tail]) attractive[other] = false;
                seconds[tail] = through; frequency[tail] = double.PositiveInfinity;
            }
            else if (!double.IsPositiveInfinity(frequency[tail]))
            {
                double waitingWeight = user.WaitingWeight;
                seconds[tail] = frequency[tail] == 0
                    ? waitingWeight / rate + through
                    : (frequency[tail] * seconds[tail] + rate * through) / (frequency[tail] + rate);
                frequency[tail] += rate;
            }
            else continue;
            attractive[arc] = true;
            foreach (int incoming in graph.n_bs[tail])
                if (!done[incoming]) queue.Enqueue(incoming, seconds[tail] + Cost(user, incoming));
        }
        return (seconds, frequency, attractive);
    }

    public TransitResult_GPT Solve_GPT(IReadOnlyList<StaticTrip_GPT> trips, double[]? initialFlows = null, Action<int>? progress = null,
        CancellationToken cancellation = default)
    {
        var graph = network.Graph;
        var flows = users.Select(_ => new double[graph.nLinks]).ToArray();
        double demanded = 0, delivered = 0;
        foreach (var group in trips.GroupBy(t => (t.User, t.Destination)))
        {
            int user = Array.FindIndex(users, u => u.Id == group.Key.User);
            if (user < 0) throw new InvalidDataException("Unknown transit user: " + group.Key.User);
            var (seconds, frequency, attractive) = Strategy(users[user], group.Key.Destination, cancellation);
            var volume = new double[graph.nNodes];
            foreach (var trip in group)
            {
                if (!double.IsFinite(trip.PassengersPerHour) || trip.PassengersPerHour < 0) throw new InvalidDataException("Trips must be finite and nonnegative.");
                demanded += trip.PassengersPerHour;
                if (double.IsFinite(seconds[trip.Origin])) volume[trip.Origin] += trip.PassengersPerHour;
            }
            // Load along the attractive arcs in topological order (a node only after every node
            // sending volume to it): each node splits its volume over its attractive boarding
            // arcs by frequency, or sends it along its single attractive arc.
            var pending = new int[graph.nNodes];
            for (int a = 0; a < graph.nLinks; a++) if (attractive[a]) pending[graph.head[a]]++;
            var ready = new Queue<int>(Enumerable.Range(0, graph.nNodes).Where(n => pending[n] == 0));
            while (ready.TryDequeue(out int node))
            {
                foreach (int arc in graph.n_fs[node]) if (attractive[arc] && --pending[graph.head[arc]] == 0) ready.Enqueue(graph.head[arc]);
                if (volume[node] == 0 || node == group.Key.Destination) continue;
                foreach (int arc in graph.n_fs[node].Where(a => attractive[a]))
                {
                    double share = double.IsPositiveInfinity(frequency[node]) ? 1 : network.Frequencies[arc] / frequency[node];
                    flows[user][arc] += volume[node] * share;
                    volume[graph.head[arc]] += volume[node] * share;
                }
            }
            delivered += volume[group.Key.Destination];
            progress?.Invoke(1);
        }
        // Fixed costs need a single loading. Trips from nodes that cannot reach their destination
        // are not loaded; the error compares the demand with what reached destinations, and the
        // loading converged when that error is within tolerance.
        double error = Math.Abs(demanded - delivered) / Math.Max(1, demanded);
        return new TransitResult_GPT(error <= 1e-9, 1, error, error, flows);
    }

    /// <summary>Expected seconds from each origin to each destination, origin-major; infinite when unreachable.</summary>
    public double[] Skim_GPT(TransitResult_GPT solution, string user, int[] origins, int[] destinations)
    {
        var traveller = users.FirstOrDefault(u => u.Id == user) ?? throw new InvalidDataException("Unknown transit user: " + user);
        var result = new double[origins.Length * destinations.Length];
        for (int d = 0; d < destinations.Length; d++)
        {
            var seconds = Strategy(traveller, destinations[d], CancellationToken.None).Seconds;
            for (int o = 0; o < origins.Length; o++) result[o * destinations.Length + d] = seconds[origins[o]];
        }
        return result;
    }
}

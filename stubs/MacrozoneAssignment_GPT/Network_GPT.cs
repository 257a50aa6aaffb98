// Stand-in for the macrozone assignment engine's road network types: directed arcs, BPR link
// supply, turn rules and the expansion of a network into a turn-aware (arc-to-arc) graph.
namespace MacrozoneAssignment_GPT;

public readonly record struct Arc_GPT(int Tail, int Head);

public sealed class Network_GPT
{
    public Network_GPT(int nodeCount, IEnumerable<Arc_GPT> arcs)
    {
        NodeCount = nodeCount;
        Arcs = arcs.ToArray();
        if (nodeCount <= 0 || Arcs.Any(arc => (uint)arc.Tail >= nodeCount || (uint)arc.Head >= nodeCount))
            throw new InvalidDataException("Network arcs must join nodes of the network.");
    }

    public int NodeCount { get; }
    public Arc_GPT[] Arcs { get; }
}

/// <summary>
/// BPR link supply per arc: travel time = FreeTime · (1 + Alpha · (flow / Capacity)^Beta).
/// </summary>
public sealed record Supply_GPT(double[] FreeTime, double[] Capacity, double[] Alpha, double[] Beta);

/// <summary>A transition from one arc into the next, with its delay in minutes, or banned.</summary>
public readonly record struct TurnRule_GPT(int FromArc, int ToArc, double DelayMinutes, bool Banned);

public sealed record TurnExpansionResult_GPT(Network_GPT Graph, Supply_GPT Supply, double[] ArcKm,
    int[] Origins, int[] Destinations, int TransitionCount);

public static class TurnExpansion_GPT
{
    /// <summary>
    /// Every arc a becomes its own entry node 2a and exit node 2a+1 and keeps its index, so link
    /// results still map to the source arcs. Transition arcs join the exit of an arc to the entry
    /// of each arc leaving its head, unless a rule bans that turn; a rule's delay becomes the
    /// transition's free time. Each origin and destination gets a new node joined to the arcs
    /// leaving or entering its original node.
    /// </summary>
    public static TurnExpansionResult_GPT Build_GPT(int nodeCount, Arc_GPT[] arcs, Supply_GPT supply,
        double[] distances, int[] origins, int[] destinations, TurnRule_GPT[] turns, int maximumTransitions)
    {
        if (supply.FreeTime.Length != arcs.Length || distances.Length != arcs.Length)
            throw new InvalidDataException("Supply and distances must cover every arc.");
        var rules = new Dictionary<(int, int), TurnRule_GPT>();
        foreach (var turn in turns)
            if ((uint)turn.FromArc >= arcs.Length || (uint)turn.ToArc >= arcs.Length || arcs[turn.FromArc].Head != arcs[turn.ToArc].Tail)
                throw new InvalidDataException("A turn rule must join consecutive arcs.");
            else rules[(turn.FromArc, turn.ToArc)] = turn;
        var leaving = Enumerable.Range(0, arcs.Length).ToLookup(a => arcs[a].Tail);
        var entering = Enumerable.Range(0, arcs.Length).ToLookup(a => arcs[a].Head);
        var expanded = Enumerable.Range(0, arcs.Length).Select(a => new Arc_GPT(2 * a, 2 * a + 1)).ToList();
        var time = supply.FreeTime.ToList(); var capacity = supply.Capacity.ToList();
        var alpha = supply.Alpha.ToList(); var beta = supply.Beta.ToList(); var km = distances.ToList();
        void Transition(int tail, int head, double minutes)
        {
            if (expanded.Count - arcs.Length >= maximumTransitions)
                throw new InvalidDataException("Turn expansion exceeds the transition limit.");
            expanded.Add(new Arc_GPT(tail, head)); time.Add(minutes); capacity.Add(double.PositiveInfinity);
            alpha.Add(0); beta.Add(beta.Count > 0 ? beta[0] : 4); km.Add(0);
        }
        for (int from = 0; from < arcs.Length; from++)
            foreach (int to in leaving[arcs[from].Head])
            {
                var rule = rules.GetValueOrDefault((from, to));
                if (rule.Banned && rules.ContainsKey((from, to))) continue;
                Transition(2 * from + 1, 2 * to, rules.ContainsKey((from, to)) ? rule.DelayMinutes : 0);
            }
        int transitions = expanded.Count - arcs.Length;
        int next = 2 * arcs.Length;
        var newOrigins = new int[origins.Length]; var newDestinations = new int[destinations.Length];
        for (int zone = 0; zone < origins.Length; zone++)
        {
            newOrigins[zone] = next++;
            foreach (int arc in leaving[origins[zone]]) Transition(newOrigins[zone], 2 * arc, 0);
        }
        for (int zone = 0; zone < destinations.Length; zone++)
        {
            newDestinations[zone] = next++;
            foreach (int arc in entering[destinations[zone]]) Transition(2 * arc + 1, newDestinations[zone], 0);
        }
        return new TurnExpansionResult_GPT(new Network_GPT(next, expanded),
            new Supply_GPT(time.ToArray(), capacity.ToArray(), alpha.ToArray(), beta.ToArray()),
            km.ToArray(), newOrigins, newDestinations, transitions);
    }
}

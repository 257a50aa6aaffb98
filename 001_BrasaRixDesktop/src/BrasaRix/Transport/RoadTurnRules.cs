/*
 * Holds turn delays keyed by from/via/to road ids, where a delay of -2 marks a permitted exit that
 * excludes all other exits of its from/via pair. Delay applies that exclusion as -1, ProjectOnto
 * filters the rules to a road set, and Expand replaces the -2 rules with explicit -1 entries.
 */
namespace BrasaRix.Transport;

internal sealed record RoadTurnRule(string From, string Via, string To, double Delay);

internal sealed class RoadTurnRules
{
    /// <summary>
    /// Lookups of absent triples fall back to 0.
    /// </summary>
    private readonly Dictionary<(string, string, string), double> delays = [];
    private readonly Dictionary<(string, string), HashSet<string>> onlyTargets = [];

    internal RoadTurnRules(IEnumerable<RoadTurnRule> turns)
    {
        foreach (var (From, Via, To, Delay) in turns)
        {
            // Repeated triples and NaN or infinite delays reject the whole list.
            if (!double.IsFinite(Delay) || !delays.TryAdd((From, Via, To), Delay))
                throw new ArgumentException("Turn rules must have finite delays and unique from/via/to triples.");
            if (Delay == -2d)
            {
                if (!onlyTargets.TryGetValue((From, Via), out var targets))
                    onlyTargets.Add((From, Via), targets = []);
                targets.Add(To);
            }
        }
    }

    internal double Delay(string from, string via, string to)
    {
        // For example, only (A,B,C) makes (A,B,D) return -1 even if that triple has its own rule.
        if (onlyTargets.TryGetValue((from, via), out var targets) && !targets.Contains(to))
            return -1d;
        var delay = delays.GetValueOrDefault((from, via, to));
        // The -2 marker itself costs 0.
        return delay == -2d ? 0d : delay;
    }

    internal RoadTurnRule[] ProjectOnto(IEnumerable<(string From, string To)> roads)
    {
        var pairs = roads.ToHashSet();
        // A group is incomplete if its entry road or any allowed exit road is absent.
        var incomplete = onlyTargets.Where(item => !pairs.Contains(item.Key)
            || item.Value.Any(to => !pairs.Contains((item.Key.Item2, to)))).Select(item => item.Key).ToHashSet();
        // Both legs must be in the road set, and the -2 rules of incomplete groups are also
        // dropped.
        return delays.Where(item => pairs.Contains((item.Key.Item1, item.Key.Item2))
            && pairs.Contains((item.Key.Item2, item.Key.Item3))
            && (item.Value != -2d || !incomplete.Contains((item.Key.Item1, item.Key.Item2))))
            .Select(item => new RoadTurnRule(item.Key.Item1, item.Key.Item2, item.Key.Item3, item.Value)).ToArray();
    }

    internal RoadTurnRule[] Expand(IEnumerable<(string From, string To)> roads)
    {
        var destinations = roads.Distinct().GroupBy(r => r.From).ToDictionary(
            g => g.Key, g => g.Select(r => r.To).ToArray());
        // Delay turns a non-marker rule at a restricted pair into -1.
        var expanded = delays.Where(p => p.Value != -2d)
            .ToDictionary(p => p.Key, p => new RoadTurnRule(p.Key.Item1, p.Key.Item2, p.Key.Item3,
                Delay(p.Key.Item1, p.Key.Item2, p.Key.Item3)));
        foreach (var (pair, allowed) in onlyTargets)
        {
            if (!destinations.TryGetValue(pair.Item2, out var continuations)
                || allowed.Any(t => !continuations.Contains(t)))
                throw new ArgumentException("A mandatory turn has no matching outgoing road.");
            // Only (A,B,C) with roads B-C and B-D adds (A,B,D,-1), and the -2 rule itself is not
            // emitted.
            foreach (var continuation in continuations)
                if (!allowed.Contains(continuation))
                    expanded[(pair.Item1, pair.Item2, continuation)] = new RoadTurnRule(
                        pair.Item1, pair.Item2, continuation, -1d);
        }
        return expanded.Values.ToArray();
    }
}

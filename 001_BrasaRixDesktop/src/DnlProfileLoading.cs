/*
 * Loads a dynamic assignment network when routing shares change over time, and summarises the
 * result per node. NeedsCohortQueues reports whether any origin with positive volume has shares
 * that vary between time bins. Load splits the clock into finer sub-steps and passes per-interval
 * shares to a loader. TerminalCounts turns the loader's cumulative admission and exit curves into
 * per-interval counts per node.
 */
using DynamicAssignment;
using System.Linq;

namespace BrasaRix.Desktop;

internal static class DnlProfileLoading
{
    internal static bool NeedsCohortQueues(DynamicAssignmentNetwork network, AggregateDynamicRouting routing, int bins)
    {
        // Origins without positive volume are skipped. Every outgoing arc plus the empty arc id is
        // compared against bin 0 within 1e-10; bins must be at least 1, and with exactly 1 nothing
        // is compared.
        foreach (var (node, values) in routing.OriginVolumes)
        {
            if (!values.Any(value => value > 0)) { continue; }
            foreach (var arc in network.GetOutgoingArcs(node).Select(a => a.Id).Append(""))
            {
                var first = routing.GetShare(node, "", arc, 0);
                if (Enumerable.Range(1, bins - 1).Any(k => Math.Abs(routing.GetShare(node, "",
                    arc, k) - first) > 1e-10)) { return true; }
            }
        }
        return false;
    }

    internal static AggregateGltmResult Load(DynamicAssignmentNetwork network, double[] clock, AggregateGltmArc[] arcs,
        AggregateDynamicRouting routing, CancellationToken token)
    {
        // The sub-step is 99% of the shortest arc's time at the larger of vmax and jwav, capped at
        // 1. For example, 50 m at 90 gives 50·3.6/90 = 2, then 1.98, which is capped to 1. An
        // empty arcs array makes Min throw.
        var step = Math.Min(1, 0.99 * arcs.Min(a => a.LengthMetres * 3.6 / Math.Max(a.Diagram.vmax, a.Diagram.jwav)));
        var predicted = Enumerable.Range(0, clock.Length - 1).Sum(k => (long)Math.Ceiling((clock[k + 1] - clock[k]) / step));
        // The loading work is bounded by sub-steps times arcs; above 5,000,000 the call is refused
        // with a message naming other methods.
        if (predicted * arcs.Length > 5_000_000L)
        {
            throw new InvalidDataException("DNL with changing source routes exceeds the supported loading size. Choose TRE or DUE.");
        }
        var microBoundaries = new List<double>((int)predicted + 1) { clock[0] };
        for (var k = 0; k < clock.Length - 1; k++)
        {
            var segments = (int)Math.Ceiling((clock[k + 1] - clock[k]) / step);
            for (var i = 1; i <= segments; i++)
            {
                // Each interval is split into equal segments, and the last boundary is set to the
                // clock value itself so rounding cannot drift. For example, 0–2.5 with step 1
                // gives 0.833…, 1.666… and 2.5.
                microBoundaries.Add(i == segments ? clock[k + 1] : clock[k] + (clock[k + 1] - clock[k]) * i / segments);
            }
        }
        // For each node, the share function lists every outgoing arc plus the empty arc id for the
        // requested interval.
        var shares = new SignalGltmRouting_GPT(network, clock.Length - 1,
            routing.OriginVolumes.ToDictionary(p => p.Key, p => p.Value.ToArray()),
            (node, incoming, k) => network.GetOutgoingArcs(node).Select(a => new DynamicArcRoutingShare(a.Id, routing.GetShare(node, incoming, a.Id, k))).Append(new DynamicArcRoutingShare("", routing.GetShare(node, incoming, "", k))).ToArray(),
            0);
        // The loading call takes no token, so cancellation is only observed before and after it.
        token.ThrowIfCancellationRequested();
        var loaded = new SignalGltmNetworkLoader_GPT(network, clock, microBoundaries, arcs, null, null).Load_GPT(shares);
        token.ThrowIfCancellationRequested();
        return loaded;
    }

    internal static object TerminalCounts(DynamicAssignmentNetwork network, double[] clock,
        AggregateGltmResult physical, AggregateDynamicRouting routing)
    {
        var count = clock.Length - 1;
        var incoming = network.Arcs.GroupBy(a => a.HeadNodeId)
            .ToDictionary(g => g.Key, g => g.ToArray());
        return network.Nodes.Select(node =>
        {
            // Counts are differences of cumulative curves at consecutive clock points, clamped at
            // zero. Arrivals weight each incoming arc's exits by its share toward the empty arc
            // id. Every node needs an OriginAdmissions entry, and rows with zero totals are
            // dropped.
            var admissions = Enumerable.Range(0, count)
                .Select(k => Math.Max(0, physical.OriginAdmissions[node].ValueAt(clock[k + 1]) -
                    physical.OriginAdmissions[node].ValueAt(clock[k]))).ToArray();
            var arrivals = Enumerable.Range(0, count).Select(k => (incoming.GetValueOrDefault(node) ?? [])
                .Sum(a => Math.Max(0, physical.Exits[a.Id].ValueAt(clock[k + 1]) - physical.Exits[a.Id].ValueAt(clock[k])) *
                    routing.GetShare(node, a.Id, "", k))).ToArray();
            return new { node, admissions, arrivals };
        }).Where(row => row.admissions.Sum() + row.arrivals.Sum() > 0).ToArray();
    }
}

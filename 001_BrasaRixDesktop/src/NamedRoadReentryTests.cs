/*
 * Runs self-checks that throw InvalidOperationException whenever the fringe helper or the
 * named-road re-entry rule returns anything other than the expected result.
 */
namespace BrasaRix.Desktop;

static class NamedRoadReentryTests
{
    /// <summary>Covers the numeric retained fringe rule and one boundary pair that its generic arc reset cannot cross.</summary>
    internal static void Run()
    {
        var fringe = new RoadBoundaryFringe([[(12, 42), (12, 42.01), (12.01, 42.01), (12.01, 42), (12, 42)]], 42);
        // A point 0.001 west of the square is expected to be near it, and a point 0.01 west is
        // not.
        if (!fringe.Near(11.999, 42.005) || fringe.Near(11.99, 42.005)) throw new InvalidOperationException("Exterior fringe distance changed.");
        var sea = new HashSet<long> { 2, 3, 4, 5, 6 };
        var residential = new Dictionary<string, string> { ["highway"] = "residential", ["oneway"] = "-1" };
        foreach (var (id, refs) in new (int, long[])[] { (1, [2, 3]), (2, [4, 3]), (3, [5, 6]), (4, [4, 7]) })
            fringe.ObserveExterior(new OsmPbfWay(id, residential, []), refs, sea);
        // Only ways 1 and 2 are expected. Way 2 must start at node 4 and keep oneway=-1.
        var reachable = fringe.ConnectedTo([2]);
        if (!reachable.Select(w => w.Id).SequenceEqual([1, 2]) || reachable[1].Refs[0] != 4 || reachable[1].Tags["oneway"] != "-1")
            throw new InvalidOperationException("Fringe reachability, range or direction changed.");

        var rule = new NamedRoadReentry();
        var tags = new Dictionary<string, string> { ["highway"] = "primary", ["name"] = "Via Roma", ["oneway"] = "yes" };
        var inside = new HashSet<long> { 1, 9 };
        // This boundary gives anchors 2 and 3 with start 1. The next gives anchor 7 with start 9,
        // so the corridor has two starts.
        rule.ObserveBoundary(tags, [1, 2, 3], inside);
        rule.ObserveBoundary(tags, [7, 9], inside);
        if (!rule.HasPairedAccesses()) throw new InvalidOperationException("Missing boundary pair.");

        void Way(long id, string name, long[] refs)
        {
            long previous = 0;
            // Each node is packed as a zigzag delta in one byte. The checked cast throws if a step
            // exceeds a byte.
            var packed = refs.Select(node => { var delta = node - previous; previous = node; return checked((byte)((delta << 1) ^ (delta >> 63))); }).ToArray();
            rule.ObserveExterior(new OsmPbfWay(id, new Dictionary<string, string>(tags) { ["name"] = name }, packed));
        }
        // Way 100 matches despite its case. Way 104 has another name, 105 touches no anchor, 102
        // dead-ends at node 10, and 103 only links anchors 2 and 3, which share a start.
        Way(100, "via roma", [3, 4, 5]); Way(101, "Via Roma", [7, 6, 5]); Way(102, "Via Roma", [3, 10]);
        Way(103, "Via Roma", [2, 11, 3]); Way(104, "Via Nuova", [3, 12, 7]); Way(105, "Via Roma", [20, 21]);

        // From anchor 3 the walk follows 100 to node 5, where only 100 and 101 meet, then follows
        // 101 to anchor 7, so exactly 100 and 101 return.
        var modified = rule.Resolve(default).OrderBy(w => w.Id).ToArray();
        if (!modified.Select(w => w.Id).SequenceEqual([100, 101]) || !modified[1].Refs.SequenceEqual([7, 6, 5])
            || modified[1].Tags["oneway"] != "yes")
            throw new InvalidOperationException("Road re-entry changed the selected corridor or its source direction.");
    }
}

/*
 * Groups roads by name, ignoring case, and for each name records the outside nodes where a
 * boundary-crossing road leaves the inside node set. It then collects exterior ways with the same
 * name and keeps only the stretches that link two accesses coming from different inside starts.
 * ObserveBoundary has to run before ObserveExterior, because exterior ways are stored only for
 * names already seen crossing. HasPairedAccesses then drops names that have a single start.
 * Resolve walks the graph of the remaining ways and returns trimmed copies of the ways it used.
 */
namespace BrasaRix.Desktop;

/// <summary>Keeps exterior runs of key named roads when a boundary kills one side of the generic arc rule.</summary>
internal sealed class NamedRoadReentry
{
    /// <summary>
    /// Keys are trimmed names, so "Via Roma" and "via roma" share one corridor.
    /// </summary>
    readonly Dictionary<string, Corridor> corridors = new(StringComparer.OrdinalIgnoreCase);

    sealed class Corridor
    {
        /// <summary>
        /// Maps an outside node to the inside node most recently passed before it. Broken becomes
        /// true once the node is reached from two different inside nodes, and it stays true.
        /// </summary>
        internal readonly Dictionary<long, (long Start, bool Broken)> Anchors = [];
        internal readonly List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Refs)> Ways = [];
    }

    /// <summary>Drops corridors whose selected boundary accesses are not a start/end pair; without names the old fringe must only inspect ways.</summary>
    internal bool HasPairedAccesses()
    {
        // Looping over a ToArray snapshot lets entries be removed during the loop. Every corridor
        // has an anchor, because a way with both inside and outside nodes has an
        // inside-then-outside step in one scan direction, so First has a value.
        foreach (var item in corridors.ToArray())
        {
            var anchors = item.Value.Anchors.Values;
            var first = anchors.First().Start;
            // A corridor is removed when every anchor is unbroken and all share one start, for
            // example anchors 2 and 3 both reached from inside node 1.
            if (!anchors.Any(a => a.Broken || a.Start != first)) corridors.Remove(item.Key);
        }

        return corridors.Count > 0;
    }

    static string? Name(IReadOnlyDictionary<string, string> tags)
    {
        // Only highway ways that are not area=yes count. Missing or blank names give null and are
        // ignored.
        if (!tags.ContainsKey("highway") || tags.GetValueOrDefault("area") == "yes") return null;
        var name = tags.GetValueOrDefault("name")?.Trim();
        return name is { Length: > 0 } ? name : null;
    }

    static void Anchor(int index, int step, long[] refs, HashSet<long> inside, Corridor corridor)
    {
        // start tracks the latest inside node seen in this direction, so every later outside node
        // gets an anchor, not only the adjacent one.
        long? start = null;
        for (; index >= 0 && index < refs.Length; index += step)
        {
            var id = refs[index];
            if (inside.Contains(id)) { start = id; continue; }
            if (start is not long entry) continue;
            if (corridor.Anchors.TryGetValue(id, out var old))
                corridor.Anchors[id] = (old.Start, old.Broken || old.Start != entry);
            else
                corridor.Anchors.Add(id, (entry, false));
        }
    }

    internal void ObserveBoundary(IReadOnlyDictionary<string, string> tags, long[] refs, HashSet<long> inside)
    {
        var name = Name(tags);
        // Ways wholly inside or wholly outside have no access and create no corridor.
        if (name is null || refs.All(inside.Contains) || !refs.Any(inside.Contains)) return;
        if (!corridors.TryGetValue(name, out var corridor)) corridors.Add(name, corridor = new Corridor());
        // Scanning in both directions catches the outside nodes on either side of an inside
        // stretch.
        Anchor(0, 1, refs, inside, corridor);
        Anchor(refs.Length - 1, -1, refs, inside, corridor);
    }

    internal void ObserveExterior(OsmPbfWay way)
    {
        var name = Name(way.Tags);
        if (name is not null && corridors.TryGetValue(name, out var corridor))
        {
            var refs = OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas);
            // A way with fewer than two nodes cannot form a span.
            if (refs.Length >= 2) corridor.Ways.Add((way.Id, way.Tags, refs));
        }
    }

    internal List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Refs)> Resolve(CancellationToken token)
    {
        var modified = new List<(long, IReadOnlyDictionary<string, string>, long[])>();
        foreach (var corridor in corridors.Values)
        {
            token.ThrowIfCancellationRequested();
            var degree = new HashSet<long>();
            // Break nodes are every anchor plus any node seen twice among the corridor's ways,
            // which covers junctions, shared ends and repeats within one way.
            var breakNode = corridor.Anchors.Keys.ToHashSet();
            foreach (var way in corridor.Ways)
                foreach (var node in way.Refs)
                    if (!degree.Add(node)) breakNode.Add(node);

            var incident = new Dictionary<long, List<NamedRoadReentry.Span>>();
            void Attach(long node, NamedRoadReentry.Span span)
            {
                if (!incident.TryGetValue(node, out var spans)) incident.Add(node, spans = []);
                spans.Add(span);
            }

            // Cut runs at boundary accesses and wherever the corridor's own ways meet or fork.
            for (var w = 0; w < corridor.Ways.Count; w++)
            {
                var refs = corridor.Ways[w].Refs;
                var first = 0;
                // Spans run between consecutive break nodes. A way's last node always closes a
                // span, while its first node opens one without being a break.
                for (var i = 1; i < refs.Length; i++)
                    if (i == refs.Length - 1 || breakNode.Contains(refs[i])) { var span = new NamedRoadReentry.Span(w, first, i); Attach(refs[first], span); Attach(refs[i], span); first = i; }
            }

            var ranges = new Dictionary<int, (int First, int Last)>();
            foreach (var (entry, (start, broken)) in corridor.Anchors)
                if (incident.TryGetValue(entry, out var starts))
                    foreach (var initial in starts)
                    {
                        List<NamedRoadReentry.Span> path = [];
                        var previous = entry;
                        var span = initial;
                        while (true)
                        {
                            path.Add(span);
                            var refs = corridor.Ways[span.Way].Refs;
                            previous = previous == refs[span.First] ? refs[span.Last] : refs[span.First];
                            // At a non-anchor end the walk continues only when exactly two spans
                            // meet there. A dead end or a fork stops the walk without recording
                            // anything.
                            if (!corridor.Anchors.TryGetValue(previous, out var end)) { var next = incident[previous]; if (next.Count != 2) break; span = next[0] == span ? next[1] : next[0]; continue; }
                            // Returning to the entry, or reaching an unbroken anchor with the same
                            // start, loops back to the same access and is dropped.
                            if (previous == entry || (!broken && !end.Broken && start == end.Start)) break;
                            foreach (var used in path)
                            {
                                // Each way's kept range grows to cover every span used by any
                                // successful walk, so paths found from both ends are merged.
                                var old = ranges.GetValueOrDefault(used.Way, (used.First, used.Last));
                                ranges[used.Way] = (Math.Min(old.First, used.First), Math.Max(old.Last, used.Last));
                            }
                            break;
                        }
                    }

            foreach (var (way, (first, last)) in ranges)
            {
                var selected = corridor.Ways[way];
                // The slice keeps the way's node order and tags, so one-way direction is
                // unchanged.
                modified.Add((selected.Id, selected.Tags, selected.Refs[first..(last + 1)]));
            }
        }

        return modified;
    }

    readonly record struct Span(int Way, int First, int Last);
}

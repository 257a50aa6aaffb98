// Stand-in for the DynamicAssignment engine: a static directed graph and a shortest-tree
// workspace (Dijkstra towards a root) used for reference distances.
namespace DynamicAssignment;

public static class StaticAssignmentEngine
{
    public sealed record ArcDefinition(int Tail, int Head, int Index, double Cost);

    public sealed class DirectedGraph
    {
        public DirectedGraph(int nodeCount, IReadOnlyList<ArcDefinition> arcs)
        {
            if (nodeCount < 0) throw new ArgumentOutOfRangeException(nameof(nodeCount));
            NodeCount = nodeCount;
            Arcs = arcs.ToArray();
            foreach (var arc in Arcs)
                if ((uint)arc.Tail >= (uint)nodeCount || (uint)arc.Head >= (uint)nodeCount || !(arc.Cost >= 0))
                    throw new ArgumentException("Arc endpoints must be graph nodes and costs non-negative.");
            Incoming = Enumerable.Range(0, nodeCount).Select(n => Arcs.Where(a => a.Head == n).ToArray()).ToArray();
        }

        public int NodeCount { get; }
        public IReadOnlyList<ArcDefinition> Arcs { get; }
        internal ArcDefinition[][] Incoming { get; }

        /// <summary>The arc costs the graph was built with, by arc position.</summary>
        public double[] BaselineCosts() => Arcs.Select(a => a.Cost).ToArray();
    }

    /// <summary>Shortest distances from every node to a root.</summary>
    public sealed class ShortestTreeWorkspace
    {
        private readonly DirectedGraph graph;
        private readonly double[] distance;

        public ShortestTreeWorkspace(DirectedGraph graph)
        {
            this.graph = graph ?? throw new ArgumentNullException(nameof(graph));
            distance = new double[graph.NodeCount];
        }

        public void Compute(int root, IReadOnlyList<double> costs)
        {
            if ((uint)root >= (uint)graph.NodeCount) throw new ArgumentOutOfRangeException(nameof(root));
            if (costs.Count != graph.Arcs.Count) throw new ArgumentException("One cost per arc is needed.");
            Array.Fill(distance, double.PositiveInfinity);
            distance[root] = 0;
            var queue = new PriorityQueue<int, double>();
            queue.Enqueue(root, 0);
            while (queue.TryDequeue(out int node, out double d))
            {
                if (d > distance[node]) continue;
                foreach (var arc in graph.Incoming[node])
                {
                    double next = d + costs[graph.Arcs.Count == 0 ? 0 : IndexOf(arc)];
                    if (next < distance[arc.Tail]) { distance[arc.Tail] = next; queue.Enqueue(arc.Tail, next); }
                }
            }
        }

        private int IndexOf(ArcDefinition arc) => arc.Index >= 0 && arc.Index < graph.Arcs.Count && ReferenceEquals(graph.Arcs[arc.Index], arc)
            ? arc.Index : graph.Arcs.ToList().IndexOf(arc);

        /// <summary>Distance from a node to the root of the last computed tree.</summary>
        public double Distance(int node) => distance[node];
    }
}

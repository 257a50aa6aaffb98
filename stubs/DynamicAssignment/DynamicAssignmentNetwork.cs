// Stand-in for the DynamicAssignment engine: the directed network, arcs, OD demand and the small
// routing records the desktop program passes to and from the dynamic loaders and solvers.
using TransportData;

namespace DynamicAssignment;

/// <summary>A directed arc between two node ids.</summary>
public sealed record DynamicAssignmentArc(string Id, string TailNodeId, string HeadNodeId);

/// <summary>A directed network. Arcs are kept in ordinal id order; nodes in ordinal order.</summary>
public sealed class DynamicAssignmentNetwork
{
    private readonly Dictionary<string, DynamicAssignmentArc> byId;
    private readonly Dictionary<string, DynamicAssignmentArc[]> outgoing;
    private readonly Dictionary<string, DynamicAssignmentArc[]> incoming;

    public DynamicAssignmentNetwork(IEnumerable<DynamicAssignmentArc> arcs)
    {
        ArgumentNullException.ThrowIfNull(arcs);
        var list = arcs.ToList();
        byId = new Dictionary<string, DynamicAssignmentArc>(StringComparer.Ordinal);
        foreach (var arc in list)
        {
            if (string.IsNullOrEmpty(arc.Id) || string.IsNullOrEmpty(arc.TailNodeId) || string.IsNullOrEmpty(arc.HeadNodeId))
                throw new ArgumentException("Dynamic arcs need an id, a tail and a head.");
            if (!byId.TryAdd(arc.Id, arc)) throw new ArgumentException("Duplicate dynamic arc id: " + arc.Id);
        }
        Arcs = list.OrderBy(a => a.Id, StringComparer.Ordinal).ToArray();
        Nodes = Arcs.SelectMany(a => new[] { a.TailNodeId, a.HeadNodeId }).Distinct().Order(StringComparer.Ordinal).ToArray();
        outgoing = Arcs.GroupBy(a => a.TailNodeId).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        incoming = Arcs.GroupBy(a => a.HeadNodeId).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
    }

    public IReadOnlyList<DynamicAssignmentArc> Arcs { get; }
    public IReadOnlyList<string> Nodes { get; }

    public bool ContainsNode(string node) => node is not null && (outgoing.ContainsKey(node) || incoming.ContainsKey(node));

    public DynamicAssignmentArc GetArc(string id) =>
        byId.TryGetValue(id, out var arc) ? arc : throw new KeyNotFoundException("Unknown dynamic arc: " + id);

    public IReadOnlyList<DynamicAssignmentArc> GetOutgoingArcs(string node) =>
        outgoing.TryGetValue(node, out var arcs) ? arcs : Array.Empty<DynamicAssignmentArc>();

    internal IReadOnlyList<DynamicAssignmentArc> GetIncomingArcs(string node) =>
        incoming.TryGetValue(node, out var arcs) ? arcs : Array.Empty<DynamicAssignmentArc>();
}

/// <summary>Volume leaving an origin towards a destination during one departure interval.</summary>
public sealed record DynamicOdDemand(string OriginNodeId, string DestinationNodeId, int DepartureInterval, double Volume);

/// <summary>The share of a node's flow sent to one outgoing arc ("" is the exit).</summary>
public sealed record DynamicArcRoutingShare(string ArcId, double Share);

/// <summary>A single-arc routing decision.</summary>
public sealed record DynamicRoutingDecision(string ArcId);

/// <summary>The share of an interval's entries onto an arc that leaves it in a given interval.</summary>
public sealed record ArcExitShare(int ExitInterval, double Share);

/// <summary>Arc travel-time kernel of a dynamic equilibrium.</summary>
public interface IArcTemporalKernel
{
    IReadOnlyList<ArcExitShare> GetExitShares(DynamicAssignmentArc arc, int entryInterval);
    double GetGeneralizedCost(DynamicAssignmentArc arc, int entryInterval);
    double ResolutionTransferVehicles_GPT { get; }
}

public enum DynamicEquilibriumStatus
{
    Converged,
    IterationLimit,
    Cancelled
}

/// <summary>How a link takes part in the loading.</summary>
public enum AggregateLinkPerformance
{
    Physical,
    VirtualConnector,
    VirtualStoreAndForward,
    VirtualReservedCapacity_GPT
}

/// <summary>Physical parameters of one arc for the aggregate loading.</summary>
public sealed record AggregateGltmArc(string ArcId, double LengthMetres, FundamentalDiagram Diagram, AggregateLinkPerformance Performance)
{
    /// <summary>Free-flow running time in seconds (length in metres, speed in km/h).</summary>
    internal double FreeFlowSeconds => Diagram.vmax > 0 ? LengthMetres * 3.6 / Diagram.vmax : 0;
}

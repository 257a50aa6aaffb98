// Stand-in for the DynamicAssignment engine: aggregate (destination-free) node splitting rates
// per routing interval, with the origin volumes released at each node.
namespace DynamicAssignment;

/// <summary>
/// For every node, interval and input ("" for the node's own origin) the shares of flow sent to
/// each outgoing arc and to the exit (""), plus the volume released at the node per interval.
/// </summary>
public sealed class AggregateDynamicRouting
{
    private const string Tag = "AggregateRoutingCheckpoint_GPT";
    private readonly Dictionary<string, NodeRows> rows;

    private sealed record NodeRows(string[] Inputs, string[] Outputs, double[][][] Shares);

    private AggregateDynamicRouting(int intervals, double completed,
        Dictionary<string, IReadOnlyList<double>> origins, Dictionary<string, NodeRows> rows)
    {
        IntervalCount = intervals;
        LocalCompletedVolume = completed;
        OriginVolumes = origins;
        this.rows = rows;
    }

    /// <summary>Builds a routing from origin volumes and a share function (node, input, interval, output).</summary>
    internal AggregateDynamicRouting(DynamicAssignmentNetwork network, int intervalCount,
        IReadOnlyDictionary<string, double[]> originVolumes, Func<string, string, int, string, double> share)
        : this(intervalCount, 0, new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal),
            new Dictionary<string, NodeRows>(StringComparer.Ordinal))
    {
        ArgumentNullException.ThrowIfNull(network);
        if (intervalCount < 1) throw new ArgumentOutOfRangeException(nameof(intervalCount));
        var origins = (Dictionary<string, IReadOnlyList<double>>)OriginVolumes;
        foreach (string node in network.Nodes)
        {
            var volumes = originVolumes.TryGetValue(node, out var v) ? v : new double[intervalCount];
            if (volumes.Length != intervalCount) throw new ArgumentException("Origin volumes need one value per interval.");
            origins[node] = volumes.ToArray();
            var inputs = network.GetIncomingArcs(node).Select(a => a.Id).Append("").ToArray();
            var outputs = network.GetOutgoingArcs(node).Select(a => a.Id).Append("").ToArray();
            var shares = inputs.Select(input => Enumerable.Range(0, intervalCount)
                .Select(k => outputs.Select(output => share(node, input, k, output)).ToArray()).ToArray()).ToArray();
            rows[node] = new NodeRows(inputs, outputs, shares);
        }
    }

    public int IntervalCount { get; }
    /// <summary>Volume already completed before the loading starts.</summary>
    public double LocalCompletedVolume { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<double>> OriginVolumes { get; }

    /// <summary>The share sent from an input of a node to an output in an interval; 0 for unknown pairs.</summary>
    public double GetShare(string node, string incomingArcId, string outgoingArcId, int interval)
    {
        if (!rows.TryGetValue(node, out var row)) return outgoingArcId == "" ? 1 : 0;
        int input = Array.IndexOf(row.Inputs, incomingArcId ?? "");
        int output = Array.IndexOf(row.Outputs, outgoingArcId ?? "");
        if (input < 0 || output < 0) return 0;
        interval = Math.Clamp(interval, 0, IntervalCount - 1);
        return row.Shares[input][interval][output];
    }

    /// <summary>Reads a routing written as: tag, version, intervals, completed, initial, arcs, then per network node its origin volumes and share rows.</summary>
    public static AggregateDynamicRouting ReadCheckpoint_GPT(DynamicAssignmentNetwork network, BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(reader);
        if (reader.ReadString() != Tag) throw new InvalidDataException("Not an aggregate routing checkpoint.");
        int version = reader.ReadInt32();
        if (version != 1) throw new InvalidDataException("Unsupported aggregate routing checkpoint version.");
        int intervals = reader.ReadInt32();
        if (intervals < 1) throw new InvalidDataException("A routing checkpoint needs at least one interval.");
        // The initial volume that follows the completed one is not used by the loading.
        double completed = reader.ReadDouble(); reader.ReadDouble();
        int arcCount = reader.ReadInt32();
        if (arcCount != network.Arcs.Count) throw new InvalidDataException("Routing checkpoint arcs differ from the network.");
        for (int i = 0; i < arcCount; i++)
        {
            string id = reader.ReadString(), tail = reader.ReadString(), head = reader.ReadString();
            var arc = network.Arcs[i];
            if (arc.Id != id || arc.TailNodeId != tail || arc.HeadNodeId != head)
                throw new InvalidDataException("Routing checkpoint arc differs from the network: " + id);
        }
        var origins = new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal);
        var rows = new Dictionary<string, NodeRows>(StringComparer.Ordinal);
        foreach (string node in network.Nodes)
        {
            if (reader.ReadString() != node) throw new InvalidDataException("Routing checkpoint nodes differ from the network.");
            var volumes = new double[intervals];
            for (int k = 0; k < intervals; k++)
            {
                volumes[k] = reader.ReadDouble();
                if (!double.IsFinite(volumes[k]) || volumes[k] < 0) throw new InvalidDataException("Invalid origin volume at " + node);
            }
            origins[node] = volumes;
            var inputs = network.GetIncomingArcs(node).Select(a => a.Id).Append("").ToArray();
            var outputs = network.GetOutgoingArcs(node).Select(a => a.Id).Append("").ToArray();
            var shares = new double[inputs.Length][][];
            for (int i = 0; i < inputs.Length; i++)
            {
                shares[i] = new double[intervals][];
                for (int k = 0; k < intervals; k++)
                {
                    shares[i][k] = new double[outputs.Length];
                    for (int o = 0; o < outputs.Length; o++)
                    {
                        double value = reader.ReadDouble();
                        if (!double.IsFinite(value) || value < 0) throw new InvalidDataException("Invalid routing share at " + node);
                        shares[i][k][o] = value;
                    }
                }
            }
            rows[node] = new NodeRows(inputs, outputs, shares);
        }
        return new AggregateDynamicRouting(intervals, completed, origins, rows);
    }
}


namespace BrasaRix.Desktop;

internal enum RegionalPbfBlockKind { Empty, Nodes, Ways, Relations, ChangeSets }

internal readonly record struct RegionalPbfBlock(RegionalPbfBlockKind Kind, byte[] Data);

/// <summary>One pass over a regional PBF, block by block; each block is decoded only when a caller reads it.</summary>
internal sealed class RegionalPbfCutter(Stream input)
{
    /// <summary>With either test set, ReadNodes yields only the nodes that pass one of them.</summary>
    internal Func<(double Longitude, double Latitude), bool>? Contains { get; init; }
    internal Func<(double Longitude, double Latitude), bool>? Fringe { get; init; }

    internal void Blocks(Action<RegionalPbfBlock> onBlock, CancellationToken cancellationToken)
        => OsmPbfReader.ReadBlocks(input, data => onBlock(new(OsmPbfReader.FirstElementField(data) switch
        {
            1 or 2 => RegionalPbfBlockKind.Nodes,
            3 => RegionalPbfBlockKind.Ways,
            4 => RegionalPbfBlockKind.Relations,
            5 => RegionalPbfBlockKind.ChangeSets,
            _ => RegionalPbfBlockKind.Empty
        }, data)), null, cancellationToken);

    internal List<(long Id, (double Longitude, double Latitude) Location)> ReadNodes(RegionalPbfBlock block)
    {
        var nodes = new List<(long Id, (double Longitude, double Latitude) Location)>();
        OsmPbfReader.ReadPrimitiveBlock(block.Data, null, node =>
        {
            var location = (node.Longitude, node.Latitude);
            if ((Contains is null && Fringe is null) || Contains?.Invoke(location) == true || Fringe?.Invoke(location) == true)
                nodes.Add((node.Id, location));
        }, null, CancellationToken.None, null);
        return nodes;
    }

    internal List<(long Id, IReadOnlyDictionary<string, string> Tags, long[] Nodes)> ReadWays(RegionalPbfBlock block)
        => ReadPbfWays(block).Select(way => (way.Id, way.Tags, OsmPbfReader.DecodeReferenceDeltas(way.PackedReferenceDeltas))).ToList();

    /// <summary>Ways with their references still packed, for passes that decode only the ways they keep.</summary>
    internal List<OsmPbfWay> ReadPbfWays(RegionalPbfBlock block)
    {
        var ways = new List<OsmPbfWay>();
        OsmPbfReader.ReadPrimitiveBlock(block.Data, ways.Add, null, null, CancellationToken.None, null);
        return ways;
    }

    internal List<OsmPbfRelation> ReadRelations(RegionalPbfBlock block)
    {
        var relations = new List<OsmPbfRelation>();
        OsmPbfReader.ReadPrimitiveBlock(block.Data, null, null, null, CancellationToken.None, relations.Add);
        return relations;
    }
}

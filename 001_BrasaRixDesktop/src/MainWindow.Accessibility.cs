/*
 * Immutable records describe a road graph, with nodes, roads, zones and turns linked by string
 * ids, and parking facility inputs tied to a node id.
 */
namespace BrasaRix.Desktop;

internal sealed record ParkingSourceNode(string Id, double Longitude, double Latitude);
internal sealed record ParkingSourceRoad(string Id, string From, string To, double Minutes, double Capacity);
internal sealed record ParkingSourceZone(string Id, string Node, double? AccessMinutes);
/// <summary>
/// A turn names three nodes, From, Via and To, and its delay is in seconds, while road and access
/// times are in minutes.
/// </summary>
internal sealed record ParkingSourceTurn(string From, string Via, string To, double DelaySeconds);
internal sealed record ParkingSourceGraph(
    string ProjectId,
    string Name,
    long Revision,
    ParkingSourceNode[] Nodes,
    ParkingSourceRoad[] Roads,
    ParkingSourceZone[] Zones,
    ParkingSourceTurn[] Turns,
    double Alpha,
    double Beta,
    int ExcludedRoads);
internal sealed record ParkingFacilityInput(
    string Id,
    string NodeId,
    int Spaces,
    double FeePerHour,
    string Evidence,
    double EntryMinutes = 0d);

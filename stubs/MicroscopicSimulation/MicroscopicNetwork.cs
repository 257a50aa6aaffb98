// Stand-in for the MicroscopicSimulation engine: lanes, lane connections, vehicles and frames.
namespace MicroscopicSimulation;

/// <summary>One lane of a link: length in metres and speed limit in m/s.</summary>
public sealed record LaneSegment(string Id, string LinkId, int LaneIndex, double Length, double SpeedLimit);

/// <summary>A permitted move from the end of one lane to the start of another.</summary>
public sealed record LaneConnection(string FromLaneId, string ToLaneId);

/// <summary>Lanes and their connections. Signal plans and map geometry are not modelled by the stand-in.</summary>
public sealed class MicroscopicNetwork
{
    public MicroscopicNetwork(IEnumerable<LaneSegment> lanes, IEnumerable<LaneConnection> connections, object? signalPlans = null, object? mapGeometry = null)
    {
        Lanes = lanes.ToArray();
        Connections = connections.ToArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lane in Lanes)
        {
            if (!ids.Add(lane.Id)) throw new ArgumentException("Duplicate lane id: " + lane.Id);
            if (!(lane.Length > 0) || !(lane.SpeedLimit > 0)) throw new ArgumentException("Lane length and speed limit must be positive: " + lane.Id);
        }
        foreach (var c in Connections)
            if (!ids.Contains(c.FromLaneId) || !ids.Contains(c.ToLaneId)) throw new ArgumentException("A lane connection names an unknown lane.");
    }

    public IReadOnlyList<LaneSegment> Lanes { get; }
    public IReadOnlyList<LaneConnection> Connections { get; }
}

/// <summary>Desired speed in m/s.</summary>
public sealed class DriverProfile
{
    public double DesiredSpeed { get; set; } = 13.9;
}

/// <summary>A vehicle to insert: its route is a list of link ids starting with the link of its lane.</summary>
public sealed class VehicleState
{
    public VehicleState(string vehicleId, string userGroupId, DriverProfile driver, IReadOnlyList<string> route, string laneId,
        double position, double speed, double length = 4.5)
    {
        VehicleId = vehicleId; UserGroupId = userGroupId; Driver = driver ?? new DriverProfile(); Route = route.ToArray();
        LaneId = laneId; Position = position; Speed = speed; Length = length;
    }

    public string VehicleId { get; }
    public string UserGroupId { get; }
    public DriverProfile Driver { get; }
    public IReadOnlyList<string> Route { get; }
    public string LaneId { get; set; }
    public double Position { get; set; }
    public double Speed { get; set; }
    public double Length { get; }
}

public sealed record VehicleSnapshot(string VehicleId, string UserGroupId, string LinkId, int LaneIndex, double Position, double Speed);

public sealed record SimulationFrame(double Time, IReadOnlyList<VehicleSnapshot> Vehicles);

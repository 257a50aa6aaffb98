// Stand-in for the MicroscopicSimulation engine: a fixed-step car-following simulator. Vehicles
// follow their leader with the intelligent driver model, stop at the end of a lane until the
// next link of their route (through a connection, and a green gate if any) has room, and leave
// the network at the end of their route.
namespace MicroscopicSimulation.HighPerformance;

public sealed class CompactSimulationOptions
{
    public bool EnableParallelLaneUpdates { get; set; }
    /// <summary>Per link id: whether (from lane index, to link id, time) may move now.</summary>
    public IReadOnlyDictionary<string, Func<int, string, double, bool>>? DirectSignalGates_GPT { get; set; }
}

public struct CompactVehicleSnapshot
{
    public string VehicleId;
    public string LinkId;
    public int LaneIndex;
    public double Position;
    public double Speed;
}

public struct CompactLaneMeasurement
{
    public string LinkId;
    /// <summary>Vehicles that entered the lane so far.</summary>
    public long CumulativeArrivals;
    /// <summary>Vehicles that left the lane so far.</summary>
    public long CumulativeDepartures;
}

public sealed class CompactTimeStepSimulator
{
    private const double MaxAcceleration = 1.5, ComfortDeceleration = 2, Headway = 1.2, MinimumGap = 2;

    private sealed class Lane
    {
        internal required LaneSegment Segment;
        internal readonly List<Vehicle> Vehicles = new(); // front (largest position) first
        internal readonly List<Lane> Next = new();
        internal long Arrivals, Departures;
    }

    private sealed class Vehicle
    {
        internal required VehicleState Source;
        internal required Lane Lane;
        internal int RouteIndex;
        internal double Position, Speed;
    }

    private readonly Lane[] lanes;
    private readonly Dictionary<string, Lane> byId;
    private readonly CompactSimulationOptions options;

    public CompactTimeStepSimulator(MicroscopicNetwork network, double timeStep, CompactSimulationOptions options)
    {
        ArgumentNullException.ThrowIfNull(network);
        if (!(timeStep > 0)) throw new ArgumentOutOfRangeException(nameof(timeStep));
        TimeStep = timeStep;
        this.options = options ?? new CompactSimulationOptions();
        lanes = network.Lanes.Select(l => new Lane { Segment = l }).ToArray();
        byId = lanes.ToDictionary(l => l.Segment.Id, StringComparer.Ordinal);
        foreach (var c in network.Connections) byId[c.FromLaneId].Next.Add(byId[c.ToLaneId]);
    }

    public double Time { get; private set; }
    public double TimeStep { get; }
    public int VehicleCount { get; private set; }
    public int LaneCount => lanes.Length;
    /// <summary>(vehicle id, from link id or "" on admission, to link id or null on arrival, time).</summary>
    public Action<string, string, string?, double>? LinkTransitionObserver_GPT { get; set; }

    /// <summary>Inserts the vehicle on its lane if the lane has room behind its last vehicle.</summary>
    public bool TryAddVehicle(VehicleState vehicle)
    {
        ArgumentNullException.ThrowIfNull(vehicle);
        if (!byId.TryGetValue(vehicle.LaneId, out var lane)) throw new ArgumentException("Unknown lane: " + vehicle.LaneId);
        int routeIndex = vehicle.Route.ToList().IndexOf(lane.Segment.LinkId);
        if (routeIndex < 0) throw new ArgumentException("A vehicle's route must contain the link of its lane.");
        if (!Fits(lane, vehicle.Position, vehicle.Length)) return false;
        var v = new Vehicle { Source = vehicle, Lane = lane, RouteIndex = routeIndex, Position = vehicle.Position, Speed = Math.Max(0, vehicle.Speed) };
        lane.Vehicles.Add(v);
        lane.Vehicles.Sort((a, b) => b.Position.CompareTo(a.Position));
        VehicleCount++;
        LinkTransitionObserver_GPT?.Invoke(vehicle.VehicleId, "", lane.Segment.LinkId, Time);
        return true;
    }

    private static bool Fits(Lane lane, double position, double length)
    {
        foreach (var other in lane.Vehicles)
        {
            double rear = other.Position - other.Source.Length;
            if (other.Position >= position && rear < position + MinimumGap) return false;
            if (other.Position < position && position - length < other.Position + MinimumGap) return false;
        }
        return true;
    }

    /// <summary>Advances every vehicle by one step, front vehicles of each lane first.</summary>
    public void StepSimulation()
    {
        double dt = TimeStep, next = Time + dt;
        var moves = new List<(Vehicle Vehicle, Lane? Target, double Overshoot)>();
        foreach (var lane in lanes)
        {
            for (int i = 0; i < lane.Vehicles.Count; i++)
            {
                var v = lane.Vehicles[i];
                double desired = Math.Max(0.1, Math.Min(v.Source.Driver.DesiredSpeed, lane.Segment.SpeedLimit));
                double gap, leaderSpeed;
                Lane? target = null;
                if (i > 0)
                {
                    var leader = lane.Vehicles[i - 1];
                    gap = leader.Position - leader.Source.Length - v.Position; leaderSpeed = leader.Speed;
                }
                else
                {
                    bool last = Ends(lane, v);
                    target = last ? null : Target(lane, v);
                    gap = last || target is not null ? double.PositiveInfinity : lane.Segment.Length - v.Position + MinimumGap;
                    leaderSpeed = 0;
                }
                // Intelligent driver model acceleration.
                double dv = v.Speed - leaderSpeed;
                double wanted = MinimumGap + Math.Max(0, v.Speed * Headway + v.Speed * dv / (2 * Math.Sqrt(MaxAcceleration * ComfortDeceleration)));
                double interaction = double.IsPositiveInfinity(gap) ? 0 : Math.Pow(wanted / Math.Max(gap, 0.1), 2);
                double acceleration = MaxAcceleration * (1 - Math.Pow(v.Speed / desired, 4) - interaction);
                double speed = Math.Max(0, v.Speed + acceleration * dt);
                double advance = speed * dt;
                if (!double.IsPositiveInfinity(gap)) advance = Math.Min(advance, Math.Max(0, gap - MinimumGap + MinimumGap * (i == 0 ? 1 : 0)));
                if (i > 0) advance = Math.Min(advance, Math.Max(0, lane.Vehicles[i - 1].Position - lane.Vehicles[i - 1].Source.Length - MinimumGap / 4 - v.Position));
                v.Speed = advance / dt;
                v.Position += advance;
                if (i == 0 && v.Position >= lane.Segment.Length)
                {
                    bool last = Ends(lane, v);
                    if (last || target is not null) moves.Add((v, target, v.Position - lane.Segment.Length));
                    else { v.Position = lane.Segment.Length; v.Speed = 0; }
                }
            }
        }
        foreach (var (v, target, overshoot) in moves)
        {
            var from = v.Lane;
            from.Vehicles.Remove(v);
            from.Departures++;
            if (target is null || !Fits(target, Math.Min(overshoot, target.Segment.Length), v.Source.Length))
            {
                if (target is not null) { from.Departures--; from.Vehicles.Insert(0, v); v.Position = from.Segment.Length; v.Speed = 0; continue; }
                VehicleCount--;
                LinkTransitionObserver_GPT?.Invoke(v.Source.VehicleId, from.Segment.LinkId, null, next);
                continue;
            }
            v.Lane = target; v.RouteIndex++; v.Position = Math.Min(overshoot, target.Segment.Length);
            target.Vehicles.Add(v);
            target.Vehicles.Sort((a, b) => b.Position.CompareTo(a.Position));
            target.Arrivals++;
            LinkTransitionObserver_GPT?.Invoke(v.Source.VehicleId, from.Segment.LinkId, target.Segment.LinkId, next);
        }
        Time = next;
    }

    // A route ends at its last link, or where no lane connection leads to its next link.
    private static bool Ends(Lane lane, Vehicle v) =>
        v.RouteIndex + 1 >= v.Source.Route.Count || !lane.Next.Any(c => c.Segment.LinkId == v.Source.Route[v.RouteIndex + 1]);

    // The connected lane of the next route link with the most room at its start, if its gate is green.
    private Lane? Target(Lane lane, Vehicle v)
    {
        string nextLink = v.Source.Route[v.RouteIndex + 1];
        if (options.DirectSignalGates_GPT?.TryGetValue(lane.Segment.LinkId, out var gate) == true && !gate(lane.Segment.LaneIndex, nextLink, Time))
            return null;
        Lane? best = null; double room = double.NegativeInfinity;
        foreach (var candidate in lane.Next)
        {
            if (candidate.Segment.LinkId != nextLink) continue;
            double free = candidate.Vehicles.Count == 0 ? candidate.Segment.Length : candidate.Vehicles[^1].Position - candidate.Vehicles[^1].Source.Length;
            if (free >= v.Source.Length + MinimumGap && free > room) { room = free; best = candidate; }
        }
        return best;
    }

    public int CopyVehicleSnapshots(CompactVehicleSnapshot[] target)
    {
        int n = 0;
        foreach (var lane in lanes)
            foreach (var v in lane.Vehicles)
                target[n++] = new CompactVehicleSnapshot { VehicleId = v.Source.VehicleId, LinkId = lane.Segment.LinkId, LaneIndex = lane.Segment.LaneIndex, Position = v.Position, Speed = v.Speed };
        return n;
    }

    public void CopyLaneMeasurements(CompactLaneMeasurement[] target)
    {
        for (int i = 0; i < lanes.Length; i++)
            target[i] = new CompactLaneMeasurement { LinkId = lanes[i].Segment.LinkId, CumulativeArrivals = lanes[i].Arrivals, CumulativeDepartures = lanes[i].Departures };
    }

    public SimulationFrame CreateFrame() => new(Time, lanes.SelectMany(l => l.Vehicles.Select(v =>
        new VehicleSnapshot(v.Source.VehicleId, v.Source.UserGroupId, l.Segment.LinkId, l.Segment.LaneIndex, v.Position, v.Speed))).ToArray());
}

// Stand-in for the DynamicAssignment engine: a fixed-time signal gate on a road exit.
namespace DynamicAssignment.MultiRate_GPT;

/// <summary>A road exit that is open during one green window of each cycle.</summary>
public sealed class FixedSignalGate_GPT
{
    public FixedSignalGate_GPT(double cycleSeconds, double greenStartSeconds, double greenSeconds)
    {
        if (!(cycleSeconds > 0) || !(greenSeconds >= 0) || greenSeconds > cycleSeconds || !double.IsFinite(greenStartSeconds))
            throw new ArgumentOutOfRangeException(nameof(cycleSeconds));
        CycleSeconds = cycleSeconds;
        GreenStartSeconds = ((greenStartSeconds % cycleSeconds) + cycleSeconds) % cycleSeconds;
        GreenSeconds = greenSeconds;
    }

    public double CycleSeconds { get; }
    public double GreenStartSeconds { get; }
    public double GreenSeconds { get; }

    /// <summary>Vehicles the exit can serve between two times at a saturation flow in veh/h.</summary>
    public double ServiceVehicles_GPT(double from, double to, double saturationVehiclesPerHour)
    {
        if (!(to > from)) return 0;
        if (double.IsPositiveInfinity(saturationVehiclesPerHour)) return GreenTime(from, to) > 0 ? double.PositiveInfinity : 0;
        return GreenTime(from, to) * saturationVehiclesPerHour / 3600;
    }

    // Green seconds within [from, to]: green cycles are [start + n·C, start + n·C + G].
    private double GreenTime(double from, double to)
    {
        double total = 0;
        double first = Math.Floor((from - GreenStartSeconds) / CycleSeconds) - 1;
        for (double n = first; GreenStartSeconds + n * CycleSeconds < to; n++)
        {
            double start = GreenStartSeconds + n * CycleSeconds, end = start + GreenSeconds;
            total += Math.Max(0, Math.Min(end, to) - Math.Max(start, from));
        }
        return total;
    }
}

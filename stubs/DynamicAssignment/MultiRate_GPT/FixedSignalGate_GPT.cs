// Stand-in for the DynamicAssignment engine: a fixed-time signal gate on a road exit. The loaders
// take gates by road and ask each for its service, but the program builds none, so the stand-in
// holds only that service, of an exit that stays open.
namespace DynamicAssignment.MultiRate_GPT;

public sealed class FixedSignalGate_GPT
{
    /// <summary>Vehicles the exit can serve between two times at a saturation flow in veh/h.</summary>
    public double ServiceVehicles_GPT(double from, double to, double saturationVehiclesPerHour) =>
        !(to > from) ? 0 : double.IsPositiveInfinity(saturationVehiclesPerHour) ? double.PositiveInfinity : (to - from) * saturationVehiclesPerHour / 3600;
}

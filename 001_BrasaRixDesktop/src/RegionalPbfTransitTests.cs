/*
 * Runs each transit check in order and stops at the first failure by throwing
 * InvalidOperationException with that rule's message; a full pass returns an already completed
 * task, so callers can await it with other test runs.
 */
namespace BrasaRix.Desktop;

/// <summary>The public transport rules of a regional extract; throws on the first broken rule.</summary>
internal static class RegionalPbfTransitTests
{
    internal static Task Run()
    {
        // The message states the rule as it should hold, so the exception text names the rule that
        // broke.
        static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        Check(RegionalPbfTransit.IsRouteType("bus") && RegionalPbfTransit.IsRouteType("ferry"), "Served route types are kept.");
        Check(!RegionalPbfTransit.IsRouteType("hiking") && !RegionalPbfTransit.IsRouteType(null), "Other route types are left out.");
        var transit = new RegionalPbfTransit();
        Check(transit.HasStop(new Dictionary<string, string> { ["highway"] = "bus_stop" }), "A bus stop is a stop.");
        Check(transit.HasStop(new Dictionary<string, string> { ["railway"] = "tram_stop" }), "A tram stop is a stop.");
        Check(!transit.HasStop(new Dictionary<string, string> { ["highway"] = "primary" }), "A road is not a stop.");
        return Task.CompletedTask;
    }
}

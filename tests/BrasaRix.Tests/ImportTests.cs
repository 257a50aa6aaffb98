using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class ImportTests
{
    [Fact]
    public void NamedRoadReentrySelfTestPasses() => NamedRoadReentryTests.Run();

    private static Dictionary<string, object?> Traversal(Dictionary<string, object?> properties, string mode, string side) =>
        (Dictionary<string, object?>)((Dictionary<string, object?>)((Dictionary<string, object?>)properties["modal_traversal"]!)[mode]!)[side]!;

    private static Dictionary<string, object?> Apply(Dictionary<string, string> tags, Dictionary<string, string>? node = null, string? country = "IT", string direction = "forward")
    {
        var properties = new Dictionary<string, object?>();
        OsmModalPolicy.Apply(properties, tags, [new(), node ?? new()], country, direction);
        return properties;
    }

    [Fact]
    public void ModalPolicyFollowsTheAccessHierarchyPerSourceDirection()
    {
        // bicycle:forward opens only the way's drawing direction; access=no closes the rest.
        var bike = Apply(new() { ["highway"] = "residential", ["access"] = "no", ["bicycle:forward"] = "yes" });
        Assert.True((bool)Traversal(bike, "bike", "forward")["allowed"]!);
        Assert.False((bool)Traversal(bike, "bike", "backward")["allowed"]!);
        Assert.False((bool)Traversal(bike, "car", "forward")["allowed"]!);
        // motorcar=no closes cars only, and a closed direction has no mean car speed.
        var car = Apply(new() { ["highway"] = "residential", ["motorcar"] = "no", ["motorcycle"] = "yes" }, direction: "backward");
        Assert.Null(car["velo"]);
        Assert.Equal(25.0, Traversal(car, "motorcycle", "backward")["navigation_speed_kmh"]);
        // A oneway road closes the reverse direction to cars but not to pedestrians.
        var oneway = Apply(new() { ["highway"] = "residential", ["oneway"] = "yes" });
        Assert.False((bool)Traversal(oneway, "car", "backward")["allowed"]!);
        Assert.True((bool)Traversal(oneway, "walk", "backward")["allowed"]!);
    }

    [Fact]
    public void ModalPolicyAppliesNodeControlsAndCycleInfrastructureBySide()
    {
        // A dismount node makes cyclists push, which needs pedestrian access of the way.
        var closed = Apply(new() { ["highway"] = "residential", ["foot"] = "no" }, new() { ["bicycle"] = "dismount" });
        Assert.Equal("push", Traversal(closed, "bike", "forward")["travel_mode"]);
        Assert.False((bool)Traversal(closed, "bike", "forward")["allowed"]!);
        var pushed = Apply(new() { ["highway"] = "residential" }, new() { ["bicycle"] = "dismount" });
        Assert.Equal(4.5, Traversal(pushed, "bike", "forward")["navigation_speed_kmh"]);
        // A left cycle lane serves the forward direction where traffic keeps left, the reverse one elsewhere.
        var lane = new Dictionary<string, string> { ["highway"] = "residential", ["cycleway:left"] = "lane" };
        Assert.Equal(.65, Traversal(Apply(lane, country: "GB"), "bike", "forward")["choice_factor"]);
        Assert.Equal(1.0, Traversal(Apply(lane, country: "IT"), "bike", "forward")["choice_factor"]);
        Assert.Equal(.65, Traversal(Apply(lane, country: "IT"), "bike", "backward")["choice_factor"]);
        // Signals and access tags split the way; a plain node does not.
        Assert.True(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["highway"] = "traffic_signals" }));
        Assert.True(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["foot"] = "no" }));
        Assert.False(OsmModalPolicy.IsControlNode(new Dictionary<string, string> { ["highway"] = "bus_stop" }));
    }
}

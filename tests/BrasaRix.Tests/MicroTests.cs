using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class MicroTests
{
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), "brx-micro-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    [Fact]
    public async Task SimulationReadinessSelfTest() => await SimulationReadinessTests.RunAsync(Temp());

    [Fact]
    public async Task SimulationPresentationSavesVersionedValidatedState()
    {
        var model = System.Text.Json.Nodes.JsonNode.Parse("{\"nodes\":[{\"id\":\"n\"}],\"links\":[{\"id\":\"l\"}],\"zones\":[{\"id\":\"a\"}],\"users\":{\"u\":{}}}");
        var path = (await BrasaRixProjectStore.CreateAsync(Path.Combine(Temp(), "p"), "micro", "micro", System.Text.Json.JsonSerializer.SerializeToElement(model))).ProjectDirectory;
        var identity = await BrasaRixProjectStore.InspectAsync(path);
        System.Text.Json.JsonElement Args(int version, object? state = null) => System.Text.Json.JsonSerializer.SerializeToElement(new { expectedProjectId = identity.ProjectId, expectedRevision = identity.Revision, scope = "micro", version, state });
        // Before any save the read answers the defaults at version 0.
        var first = await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0));
        Assert.Equal(0, first.GetProperty("version").GetInt32());
        var state = new { directionGap = 5.0, layers = new { flows = new { visible = true, opacity = 0.5 } } };
        await ResultsStore.DispatchAsync(path, "simulation_presentation_save", Args(0, state));
        var saved = await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0));
        Assert.Equal(1, saved.GetProperty("version").GetInt32());
        Assert.Equal(0.5, saved.GetProperty("state").GetProperty("layers").GetProperty("flows").GetProperty("opacity").GetDouble());
        // A state outside the allowed ranges is refused and the saved version stays.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResultsStore.DispatchAsync(path, "simulation_presentation_save", Args(1, new { layers = new { flows = new { opacity = 2.0 } } })));
        Assert.Equal(1, (await ResultsStore.DispatchAsync(path, "simulation_presentation_read", Args(0))).GetProperty("version").GetInt32());
    }

    [Fact]
    public void MicroOdPageGroupsWholeRunDeparturesByTheAggregationInterval()
    {
        var output = Temp();
        var request = System.Text.Json.Nodes.JsonNode.Parse("{\"network\":{\"links\":[{\"id\":\"a\",\"sourceOrdinal\":0,\"tail\":\"o\",\"head\":\"d\",\"leng\":100,\"sped\":36,\"lanes\":1,\"capa\":1800}]},\"clock\":[0,600],\"startSeconds\":0,\"endSeconds\":600,\"boundaryVolumes\":[[10]],\"boundaryVehicles\":10,\"turns\":[[[]]],\"flows\":[{\"meanTravelTimeSeconds\":[10]}]}")!.AsObject();
        var sim = MicroscopicSubnetworkSimulation.Simulate(request);
        var temp = Path.Combine(output, "t"); Directory.CreateDirectory(temp);
        DynamicPerformanceStore.SaveState(output, temp, sim);
        var state = DynamicIndicatorArchive.Open(output, System.Text.Json.JsonSerializer.SerializeToElement(sim["indicatorState"]));
        System.Text.Json.JsonElement Page(object args) => DynamicIndicatorQueries.Read(output, System.Text.Json.JsonSerializer.SerializeToElement(new { id = "micro-run" }), state, "dynamic_od_page", System.Text.Json.JsonSerializer.SerializeToElement(args), () => []);
        // The ten vehicles depart across the 600 s run: the default 300 s grouping gives two
        // departure intervals of the one OD pair, a 600 s grouping one; both keep all ten.
        var rows = Page(new { draw = 1 }).GetProperty("data").EnumerateArray().ToArray();
        Assert.Equal([0, 1], rows.Select(r => r.GetProperty("departureInterval").GetInt32()));
        Assert.Equal(10, rows.Sum(r => r.GetProperty("requested").GetDouble()), 9);
        var whole = Page(new { draw = 1, aggregationSeconds = 600 }).GetProperty("data");
        Assert.Equal(1, whole.GetArrayLength());
        Assert.Equal(10, whole[0].GetProperty("requested").GetDouble(), 9);
        Assert.Throws<InvalidDataException>(() => Page(new { aggregationSeconds = 90 }));
    }
}

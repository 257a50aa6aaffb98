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
}

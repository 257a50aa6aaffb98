using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class StudioPagesTests
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>A studio window's page as it loads it: index.html and every file it names, from the content host (a file not served throws).</summary>
    static async Task<string> PageAsync(HttpClient client, string studio)
    {
        string page = await client.GetStringAsync($"/{studio}-studio/index.html");
        foreach (Match file in Regex.Matches(page, "(?:src|href)=\"([^\"]+)\""))
            page += await client.GetStringAsync(new Uri(new Uri(client.BaseAddress!, $"/{studio}-studio/"), file.Groups[1].Value));
        return page;
    }

    /// <summary>The command names a page's scripts send (every request names its command literally).</summary>
    static string[] Sent(string page) => Regex.Matches(page, @"request\('([a-z_]+)'").Select(m => m.Groups[1].Value).Distinct().ToArray();

    static async Task<string?> Refusal(Func<Task> call)
    {
        try { await call(); return null; }
        catch (Exception error) { return error.Message; }
    }

    [Fact]
    public async Task ContentHostServesTheStudioWindowsPagesFromTheirResources()
    {
        await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        foreach (var studio in new[] { "simulation", "freight", "luti", "terrain" })
        {
            Assert.Contains("</html>", await PageAsync(client, studio));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/{studio}-studio/not-shipped.js")).StatusCode);
        }
        // The Simulation page carries the window's own static assignment dialog.
        Assert.Contains("globalThis.openBrasaRixAssignment=openAssignment", await client.GetStringAsync("/simulation-studio/index.html"));
    }

    [Fact]
    public async Task EachStudioPageSendsOnlyCommandsItsWindowAnswers()
    {
        await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        var freight = Sent(await PageAsync(client, "freight"));
        var luti = Sent(await PageAsync(client, "luti"));
        var terrain = Sent(await PageAsync(client, "terrain"));
        var simulation = Sent(await PageAsync(client, "simulation"));
        Assert.Contains("transport_methods_start", freight);
        Assert.Contains("luti_start", luti);
        Assert.Contains("start_terrain_build", terrain);
        Assert.Contains("run_peak_assignment", simulation);
        // The Freight, LUTI and Terrain windows refuse a command their services do not handle.
        Assert.All(freight, command => Assert.True(FreightMethods.Handles(command) || FreightService.Handles(command), command));
        Assert.All(luti, command => Assert.True(LutiService.Handles(command), command));
        Assert.All(terrain, command => Assert.True(command == "choose_terrain_sources" || TerrainService.Handles(command), command));
        // The Simulation session answers each name (an unsaved project stops the native ones
        // before they run), and the routing it forwards to knows each one.
        var session = new SimulationStudioSession(Json(new { expectedProjectId = "p", expectedRevision = 1 }),
            (_, _) => Task.FromResult(Json(new { ok = true, project = new { expectedProjectId = "p", expectedRevision = 1 }, models = Array.Empty<object>() })),
            (command, args) => DesktopCommandRouter.DispatchAsync(command, args, null));
        foreach (var command in simulation)
        {
            Assert.NotEqual("Unsupported simulation-window command.", await Refusal(() => session.DispatchAsync(command, Json(new { }))));
            if (command != "status")
                Assert.DoesNotContain("Unknown desktop command", await Refusal(() => DesktopCommandRouter.DispatchAsync(command, Json(new { }), null)) ?? "");
        }
    }
}

/*
 * Checks the desktop shell against the front-end folder copied beside the test binaries. The first
 * test parses command-line options, starts the content host on that folder through the root
 * locator, and then fetches the page, its configuration script and a regional extract read from a
 * temporary project. The second test runs the road-direction self-test. RepositoryRoot walks up
 * from the binaries to the checkout, and EvteRiaRoot is shared with the StartTests fixtures.
 */
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class ShellTests
{
    /// <summary>
    /// The front-end copy in the build output. RecordingShell and several StartTests use it as
    /// their root too.
    /// </summary>
    internal static string EvteRiaRoot => Path.Combine(AppContext.BaseDirectory, "EvteRiaRoot");

    internal static string RepositoryRoot
    {
        get
        {
            // Climbs one parent per step and stops when Parent is null at the filesystem root. The
            // first ancestor holding stubs/EvteRiaRoot is returned, and running out of parents
            // throws.
            for (var cursor = new DirectoryInfo(AppContext.BaseDirectory); cursor is not null; cursor = cursor.Parent)
                if (Directory.Exists(Path.Combine(cursor.FullName, "stubs", "EvteRiaRoot"))) return cursor.FullName;
            throw new DirectoryNotFoundException("The repository root was not found.");
        }
    }

    [Fact]
    public async Task ContentHostServesTheEvteRiaPageWithTheDesktopBridge()
    {
        // The root given on the command line still passes through EvteRiaRootLocator.Find, so a
        // folder without the expected files would fail here, not at the first request.
        var options = DesktopOptions.Parse(["--evteria-root", EvteRiaRoot, "--agent-pipe", "test-pipe"]);
        Assert.Equal("test-pipe", options.AgentPipe);
        await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(options.EvteRiaRoot));
        using var client = new HttpClient { BaseAddress = host.BaseAddress };
        var page = await client.GetStringAsync("/");
        Assert.Contains("evteria-desktop-window-bridge", page);
        Assert.Contains("window.BrasaRixLicence", page);
        Assert.Contains("CONFIGURATION_BRASARIX.js?v=desktop-preview", page);
        var configuration = await client.GetStringAsync("/Configurations/CONFIGURATION_BRASARIX.js");
        Assert.Contains("APP_CONFIG", configuration);
        // The extract endpoint takes the project folder as an escaped query value and is expected
        // to return the cached study-area file's text unchanged.
        var project = Directory.CreateTempSubdirectory("brasarix-extract-").FullName;
        Directory.CreateDirectory(Path.Combine(project, "cache", "regional-pbf"));
        await File.WriteAllTextAsync(Path.Combine(project, "cache", "regional-pbf", "study-area-osm.json"), "{\"nodes\":[]}");
        Assert.Equal("{\"nodes\":[]}", await client.GetStringAsync("/brasarix/regional-pbf-extract?projectPath=" + Uri.EscapeDataString(project)));
    }

    [Fact]
    public void RoadDirectionPresenceSelfTestPasses() => RoadDirectionPresenceTests.Run();
}

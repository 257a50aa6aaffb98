/*
 * Serves three municipality polygons from a GeoJSON file through a Python script, then runs the
 * fetch_european_lau_items route against that script. The test reads the script's address from its
 * first output line and passes it, with a download folder, as environment variables. It checks
 * which municipalities the route returns and that the download folder keeps one cached GeoJSON
 * file.
 */
using System.Diagnostics;
using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;
using static BrasaRix.Tests.RoutingJobTests;

namespace BrasaRix.Tests;

/// <summary>
/// The municipalities of a study area's box fetched through the routing from the LAU items
/// service stand-in, which BRASARIX_LAU_ITEMS_URL points at. It sets the process environment as
/// LabsTests does, so it runs in its collection.
/// </summary>
[Collection("transit-node")]
public sealed class LauServiceJobTests
{
    /// <summary>
    /// Each feature's id is also its name, and its closed three-corner ring spans lon to lon + 0.1
    /// and lat to lat + 0.05.
    /// </summary>
    static object Municipality(string id, double lon, double lat) => new { type = "Feature", properties = new { gisco_id = id, lau_name = id },
        geometry = new { type = "Polygon", coordinates = new[] { new[] { new[] { lon, lat }, new[] { lon + .1, lat }, new[] { lon + .1, lat + .05 }, new[] { lon, lat } } } } };

    [Fact]
    public async Task MunicipalitiesMeetingTheBoxComeFromTheItemsServiceAndAreCached()
    {
        string root = Directory.CreateTempSubdirectory("brasarix-lau-").FullName, file = Path.Combine(root, "lau.geojson"), path = Path.Combine(root, "project");
        File.WriteAllText(file, JsonSerializer.Serialize(new { type = "FeatureCollection",
            features = new[] { Municipality("IT_058091", 12.45, 41.88), Municipality("IT_001272", 7.6, 45.0), Municipality("IT_058047", 12.58, 41.93) } }));
        // Standard output is redirected so that the served address can be read back; the finally
        // block kills the process even when an assertion fails.
        using var service = Process.Start(new ProcessStartInfo(LabsTests.Python(), [Path.Combine(ShellTests.RepositoryRoot, "stubs", "LauService", "lau_service.py"), file, "0"]) { RedirectStandardOutput = true })!;
        try
        {
            // This waits until the script prints its first line, so the routes run only after the
            // service has started.
            string items = (await service.StandardOutput.ReadLineAsync())!;
            await LabsTests.With(new() { ["BRASARIX_LAU_ITEMS_URL"] = items, ["BRASARIX_DOWNLOAD_DIRECTORY"] = Path.Combine(root, "Download") }, async () =>
            {
                await Route("create_project", new { projectPath = path, name = "Study area", model = new { } });
                var fetched = await Route("fetch_european_lau_items", new { projectPath = path, bbox = new[] { 12.40, 41.85, 12.60, 41.95 } });
                // The box 12.40–12.60 by 41.85–41.95 meets IT_058091 (12.45–12.55, 41.88–41.93)
                // and the corner of IT_058047 (12.58, 41.93), but not IT_001272 near 7.6, 45.0.
                // File order is kept.
                Assert.Equal(["IT_058091", "IT_058047"], fetched.GetProperty("result").GetProperty("features").EnumerateArray()
                    .Select(feature => feature.GetProperty("properties").GetProperty("gisco_id").GetString()));
                Assert.Single(Directory.GetFiles(Path.Combine(root, "Download", "AdministrativeAreas"), "*.geojson"));
            });
        }
        finally { service.Kill(); }
    }
}

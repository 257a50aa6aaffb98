using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

// The lab pages shipped in the executable send only what their windows answer. The window code does
// not run here: a name the window handles itself is read from its source, every other name goes
// through the service or route the window hands it to. Sets BRASARIX_TRANSIT_NODE, as ImportTests does.
[Collection("transit-node")]
public sealed class LabPagesTests
{
    private static string Resource(string name)
    {
        using var stream = typeof(ParkingLabService).Assembly.GetManifestResourceStream("BrasaRix.Desktop." + name)
            ?? throw new FileNotFoundException("The page file is not embedded: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string Source(string file) => File.ReadAllText(Path.Combine(ShellTests.RepositoryRoot, "001_BrasaRixDesktop", "src", file));

    private static string[] Names(string text, params string[] patterns) =>
        patterns.SelectMany(pattern => Regex.Matches(text, pattern).Select(match => match.Groups[1].Value)).Distinct().ToArray();

    // The page's index, the files it loads, and its script.
    private static string Page(string folder, string script)
    {
        var index = Resource(folder + ".index.html");
        foreach (var file in Names(index, "(?:src|href)=\"([^\"]+)\"")) Resource(folder + "." + file);
        return index + Resource(folder + "." + script);
    }

    // Runs started by the check may still be writing their records for a moment.
    private static async Task DeleteAsync(DirectoryInfo folder)
    {
        for (var attempt = 0; ; attempt++)
            try { folder.Delete(true); return; }
            catch (IOException) when (attempt < 50) { await Task.Delay(100); }
    }

    private static async Task<string> Module(string folder, string type)
    {
        var path = Path.Combine(folder, type);
        await new ModuleProjectStore(Path.Combine(folder, "modules"), Path.Combine(folder, "module-projects.json")).CreateAsync(path, type, type);
        return path;
    }

    // Sends each name the window does not handle itself through its service: an unknown name is
    // refused as "Unknown ... operation."; any other answer or error means the name was recognised.
    private static async Task AnsweredAsync(string page, string window, Func<string, Task<object>> arguments, Func<JsonElement, Task<JsonElement>> service)
    {
        var names = Names(page, "data-(?:op|job)=\"([a-z-]+)\"", "operation: '([a-z-]+)'");
        Assert.NotEmpty(names);
        foreach (var name in names.Where(name => !window.Contains($"op==\"{name}\"")))
        {
            var error = await Record.ExceptionAsync(async () => await service(JsonSerializer.SerializeToElement(await arguments(name))));
            Assert.False(error?.Message is { } message && Regex.IsMatch(message, "^Unknown .*operation\\.$"), name + ": " + error?.Message);
        }
    }

    [Fact]
    public async Task ParkingAndSignalPagesSendOnlyOperationsTheirWindowsAnswer()
    {
        var folder = Directory.CreateTempSubdirectory("brasarix-labpages-");
        try
        {
            var parking = await Module(folder.FullName, "parking_design");
            Task<JsonElement> Parking(object args) => ParkingLabService.DispatchAsync(JsonSerializer.SerializeToElement(args));
            // A saved curb plan and its inventory, so that every inventory name reaches its own branch.
            var cityHash = (await Parking(new { operation = "city-save", moduleProjectPath = parking, study = await Parking(new { operation = "city-example" }) })).GetProperty("hash").GetString();
            await Parking(new { operation = "inventory-init", moduleProjectPath = parking, cityHash });
            await AnsweredAsync(Page("Parking", "parking.js"), Source("ParkingLabWindow.cs"), async name => new
            {
                operation = name,
                moduleProjectPath = parking,
                study = await Parking(new { operation = (name.StartsWith("day-") ? "day-" : name.StartsWith("city-") ? "city-" : "") + "example" }),
                expectedHash = name.StartsWith("inventory-") ? (await Parking(new { operation = "inventory-read", moduleProjectPath = parking })).GetProperty("version").GetString() : null,
                cityHash,
                jobId = Guid.NewGuid().ToString("N"),
            }, ParkingLabService.DispatchAsync);

            var signal = await Module(folder.FullName, "signal_design");
            var study = await SignalLabService.DispatchAsync(JsonSerializer.SerializeToElement(new { operation = "example" }));
            await AnsweredAsync(Page("Signal", "signal.js"), Source("SignalLabWindow.cs"),
                name => Task.FromResult<object>(new { operation = name, moduleProjectPath = signal, study, jobId = Guid.NewGuid().ToString("N") }),
                SignalLabService.DispatchAsync);
        }
        finally { await DeleteAsync(folder); }
    }

    [Fact]
    public async Task EvteRiaLabPageLoadsItsScriptsAndReachesEveryRouteAndMessageItsWindowReads()
    {
        var folder = Directory.CreateTempSubdirectory("brasarix-labpages-");
        var previous = Environment.GetEnvironmentVariable("BRASARIX_TRANSIT_NODE");
        Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", "node");
        var project = await BrasaRixProjectStore.CreateAsync(Path.Combine(folder.FullName, "project"), "lab-pages", "Lab pages", JsonSerializer.SerializeToElement(new { }));
        var session = await EvteRiaLabs.OpenAsync(project.ProjectDirectory, "accessibility");
        try
        {
            await using var host = await EvteRiaContentHost.StartAsync(EvteRiaRootLocator.Find(ShellTests.EvteRiaRoot));
            using var client = new HttpClient { BaseAddress = host.BaseAddress };
            var page = await client.GetStringAsync("/evteria-labs/" + session.Token + "/index.html");
            foreach (var file in Names(page, "(?:src|href)=\"(/results-studio/[^\"]+)\""))
                Assert.True((await client.GetAsync(file)).IsSuccessStatusCode, file);
            var script = Resource("Results.evteria-lab.js");
            var window = Source("EvteRiaLabWindow.cs");

            // Each action the window asks of brasaRixLabAction, and each message the page posts.
            foreach (var action in Names(window, "ActionAsync\\(\"([a-z]+)\"")) Assert.Contains($"async {action}(", script);
            foreach (var type in Names(script, "post\\('([a-z-]+)'", "type: '([a-z-]+)'")) Assert.Contains($"kind==\"{type}\"", window);

            // A lab archive saved as the artifact and chosen for import, then every route the script calls.
            var archive = Path.Combine(folder.FullName, "lab.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) zip.CreateEntry("model.json");
            session.ImportPath = archive;
            var routes = Names(script, "get\\('([a-z-]+)'\\)", "apiBase\\}/([a-z-]+)`");
            Assert.Contains("save", routes);
            using var body = new ByteArrayContent(File.ReadAllBytes(archive)) { Headers = { ContentType = new MediaTypeHeaderValue("application/zip") } };
            using var save = new HttpRequestMessage(HttpMethod.Post, $"/evteria-labs/{session.Token}/save") { Content = body, Headers = { { "X-BrasaRix-Lab", session.Token } } };
            Assert.True((await client.SendAsync(save)).IsSuccessStatusCode);
            foreach (var route in routes.Where(route => route != "save"))
                Assert.True((await client.GetAsync($"/evteria-labs/{session.Token}/{route}")).IsSuccessStatusCode, route);
        }
        finally
        {
            EvteRiaLabs.Close(session);
            Environment.SetEnvironmentVariable("BRASARIX_TRANSIT_NODE", previous);
            await DeleteAsync(folder);
        }
    }
}

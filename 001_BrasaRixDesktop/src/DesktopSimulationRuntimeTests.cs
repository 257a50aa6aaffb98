/*
 * Runs an end-to-end check of the desktop simulation path against a started content host. It first
 * confirms that the served settings and scripts carry the desktop rewrites. It then posts two
 * fixture inputs through the simulation endpoint and checks fixed properties of their results.
 * Finally it confirms that invalid input, an unknown operation and a foreign Origin get the
 * expected refusals. Each Check throws on its first failure or prints PASS, and RunAsync turns any
 * exception into exit code 1.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static class DesktopSimulationRuntimeTests
{
    internal static async Task<int> RunAsync(string cityRoot, string fixture)
    {
        try
        {
            await using var host = await EvteRiaContentHost.StartAsync(cityRoot);
            // The long timeout is needed because each POST waits for a complete native simulation
            // run.
            using var client = new HttpClient { BaseAddress = host.BaseAddress, Timeout = TimeSpan.FromMinutes(5) };
            // Reading through the host checks the api_url that the client actually receives.
            var settings = await client.GetStringAsync("TransportModel/Configuration/settings.json");
            using (var document = JsonDocument.Parse(settings))
            {
                var api = document.RootElement.GetProperty("app_specs").GetProperty("api_url").GetString();
                Check(api == "/brasarix/simulation/", "same-origin simulation endpoint");
            }
            var browser = await client.GetStringAsync("TransportModel/SimulationServer.js");
            // These strings are the replacement texts from BrowserScript, so each check passes
            // only if the served script contains the rewritten guard.
            Check(browser.Contains("app.config.desktop !== true && response?.error"), "microscopic manual startup disabled");
            Check(browser.Contains("app.config.desktop !== true && json?.error?.name"), "static manual startup disabled");
            var dynamic = await client.GetStringAsync("TransportModel/BrasaRix/SimulationModels.js");
            Check(dynamic.Contains("app.config.desktop !== true && rawResponse?.error"), "dynamic manual startup disabled");
            // Each pair gives an operation, sent as the whole escaped query, and the fixture file
            // posted as its body; the § separators travel percent-encoded.
            foreach (var (command, name) in new[] {
                ("BuildAndMicrosimulateNetwork§300§0.1§0.5", "microscopic-input.json"),
                ("BuildAndDynamicallyAssignNetwork", "gltm-input.json") })
            {
                using var response = await client.PostAsync(
                    $"/brasarix/simulation/post?{Uri.EscapeDataString(command)}",
                    new StringContent(await File.ReadAllTextAsync(Path.Combine(fixture, name)),
                        System.Text.Encoding.UTF8, "application/json"));
                // The heartbeat spaces before the JSON do not disturb parsing, because JSON
                // permits leading whitespace.
                response.EnsureSuccessStatusCode();
                using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                Check(!result.RootElement.TryGetProperty("error", out _), $"native calculation: {name}");
                if (name.StartsWith("microscopic", StringComparison.Ordinal))
                {
                    // These counts are specific to the microscopic fixture; changing that fixture
                    // file means updating both numbers.
                    Check(result.RootElement.GetProperty("loadedVehicles").GetInt32() == 83,
                        "all 83 corridor departures loaded");
                    Check(result.RootElement.GetProperty("frames").GetArrayLength() == 601, "601 trajectory frames");
                }
                else
                {
                    Check(result.RootElement.GetProperty("ok").GetBoolean(), "GLTM result returned");
                    Check(result.RootElement.GetProperty("result").GetProperty("converged").GetBoolean(), "GLTM convergence");
                }
            }
            // The status is not checked here; only the error name must be DesktopSimulationError,
            // which is the name the runtime writes when the worker reports an error.
            using var invalid = await client.PostAsync("/brasarix/simulation/post?BuildAndMicrosimulateNetwork",
                new StringContent("invalid", System.Text.Encoding.UTF8, "application/json"));
            using (var result = JsonDocument.Parse(await invalid.Content.ReadAsStringAsync()))
            {
                Check(result.RootElement.GetProperty("error").GetProperty("name").GetString() == "DesktopSimulationError",
                    "invalid input has native failure, not server recovery");
            }
            // Unknown must be refused with 400 by the operation check, before any worker starts.
            using var unsupported = await client.PostAsync("/brasarix/simulation/post?Unknown",
                new StringContent("{}"));
            Check(unsupported.StatusCode == HttpStatusCode.BadRequest, "unsupported operation refused");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "/brasarix/simulation/post?BuildAndMicrosimulateNetwork");
            // The operation is valid, so a 403 here can only come from the Origin comparison.
            request.Headers.Add("Origin", "https://unrelated.invalid");
            request.Content = new StringContent("{}");
            using var crossOrigin = await client.SendAsync(request);
            Check(crossOrigin.StatusCode == HttpStatusCode.Forbidden, "cross-origin request refused");
            return 0;
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine(failure);
            return 1;
        }
    }

    /// <summary>
    /// The exception message is the check's name, so the catch in RunAsync prints which expectation
    /// failed.
    /// </summary>
    private static void Check(bool condition, string name)
    {
        if (!condition) { throw new InvalidDataException(name); }
        Console.WriteLine($"PASS {name}");
    }
}

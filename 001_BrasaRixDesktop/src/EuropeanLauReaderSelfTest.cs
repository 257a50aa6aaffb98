/*
 * Tests EuropeanLauReader against a fake HTTP handler that serves paged GeoJSON, so no network is
 * used. RunAsync expects two pages to merge into 101 features. It then expects
 * InvalidDataException when the pages fall short of the advertised total and when the bounding box
 * is reversed. Any unmet expectation throws InvalidOperationException.
 */
namespace BrasaRix.Desktop;

using System.Net;
using System.Text.Json;

internal static class EuropeanLauReaderSelfTest
{
    internal static async Task RunAsync()
    {
        using var client = new HttpClient(new FixtureHandler());
        using var request = JsonDocument.Parse("{\"bbox\":[9,45,10,46]}");
        var complete = await EuropeanLauReader.ReadAsync(request.RootElement, client);
        // 101 is the first page's 100 features (indexes 0 to 99) plus the single feature served
        // for the offset=100 request.
        if (complete.GetProperty("features").GetArrayLength() != 101)
        {
            throw new InvalidOperationException("The European municipality reader did not combine all bounded pages.");
        }

        using var incompleteClient = new HttpClient(new FixtureHandler(true));
        try
        {
            // In incomplete mode every page holds one feature while numberMatched still claims
            // 101, so the reader must reject the short list.
            _ = await EuropeanLauReader.ReadAsync(request.RootElement, incompleteClient);
            throw new InvalidOperationException("An incomplete municipality list was accepted.");
        }
        catch (InvalidDataException)
        {
        }

        // Swaps 9 and 10 relative to the valid box above, so the first value exceeds the third.
        using var invalidRequest = JsonDocument.Parse("{\"bbox\":[10,45,9,46]}");
        try
        {
            _ = await EuropeanLauReader.ReadAsync(invalidRequest.RootElement, client);
            throw new InvalidOperationException("An invalid municipality bounding box was accepted.");
        }
        catch (InvalidDataException)
        {
        }
    }

    private sealed class FixtureHandler : HttpMessageHandler
    {
        private readonly bool incomplete;

        internal FixtureHandler(bool incomplete = false) => this.incomplete = incomplete;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Only a query containing "offset=100" counts as the second page; any other request is
            // served as offset 0.
            var offset = request.RequestUri?.Query.Contains("offset=100", StringComparison.Ordinal) == true ? 100 : 0;
            // Complete mode yields 100 features at offset 0 and 1 at offset 100; incomplete mode
            // yields one on each page.
            var features = Enumerable.Range(offset, incomplete ? 1 : offset == 0 ? 100 : 1)
                .Select(index => new
                {
                    type = "Feature",
                    properties = new { gisco_id = $"IT_{index:000000}", lau_name = $"Comune {index}" },
                    geometry = new
                    {
                        type = "Polygon",
                        coordinates = new[] { new[] { new[] { 9.0, 45.0 }, new[] { 9.1, 45.0 }, new[] { 9.1, 45.1 }, new[] { 9.0, 45.0 } } },
                    },
                });
            var payload = JsonSerializer.Serialize(new { type = "FeatureCollection", numberMatched = 101, features });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json"),
            });
        }
    }
}

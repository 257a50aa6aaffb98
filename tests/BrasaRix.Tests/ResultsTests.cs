using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class ResultsTests
{
    [Fact]
    public async Task ReportSchemaAnswersThroughTheAgentDispatcher()
    {
        await using var agent = new BrasaRixNativeAgentService();
        var result = await agent.TryDispatchAsync("report_schema", JsonSerializer.SerializeToElement(new { }));
        Assert.True(result.Handled);
    }
}

using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class MicroTests
{
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), "brx-micro-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    [Fact]
    public async Task SimulationReadinessSelfTest() => await SimulationReadinessTests.RunAsync(Temp());
}

using System.Text.Json;
using BrasaRix.Desktop;
using Xunit;

namespace BrasaRix.Tests;

public sealed class StoreTests
{
    static JsonElement Payload(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void RowCodecDirectGeometrySelfTestPasses() => BrasaRixRowCodecDirectGeometryTests.Run();

    [Fact]
    public async Task NativePeerFolderInitializesPairsAndReportsJobs()
    {
        var folder = Directory.CreateTempSubdirectory("brasarix-peer-").FullName;
        try
        {
            var key = Convert.ToBase64String(new byte[32]);
            var init = await NativePeerFileService.DispatchAsync("native-init", Payload(new { folder, projectId = "project-1", key }));
            Assert.True(init.GetProperty("success").GetBoolean());
            var state = await NativePeerFileService.DispatchAsync("native-state", Payload(new { folder }));
            Assert.Equal("project-1", state.GetProperty("result").GetProperty("projectId").GetString());
            Assert.Equal(key, state.GetProperty("result").GetProperty("key").GetString());
            var pairing = await NativePeerFileService.DispatchAsync("native-pairing-open", Payload(new { folder, pairingId = "pair-1", key, projectId = "project-1" }));
            Assert.Equal("project-1", pairing.GetProperty("result").GetProperty("id").GetString());
            var closed = await NativePeerFileService.DispatchAsync("native-pairing-close", Payload(new { folder, pairingId = "pair-1" }));
            Assert.True(closed.GetProperty("result").GetProperty("closed").GetBoolean());
            var job = await NativePeerFileService.DispatchAsync("native-job", Payload(new { folder, id = "unknown-job" }));
            Assert.Equal("missing", job.GetProperty("result").GetProperty("state").GetString());
            // Another project cannot take over the folder, and unknown operations are refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => NativePeerFileService.DispatchAsync("native-init", Payload(new { folder, projectId = "project-2" })));
            await Assert.ThrowsAsync<InvalidDataException>(() => NativePeerFileService.DispatchAsync("native-unknown", Payload(new { folder })));
        }
        finally
        {
            NativePeerFileService.CloseStoresForTests();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void NativePeerContractRejectsUnsafeIdentifiersAndPaths()
    {
        Assert.Equal("peer-1", NativePeerContract.Id("peer-1"));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Id(".."));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Id("a/b"));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Relative("a/../b"));
        Assert.Throws<InvalidDataException>(() => NativePeerContract.Hash("ABC"));
        var root = Path.GetTempPath();
        Assert.StartsWith(Path.GetFullPath(root), NativePeerContract.Under(root, "x/y"));
        using var first = JsonDocument.Parse("{\"b\":1,\"a\":{\"d\":2,\"c\":3}}");
        using var second = JsonDocument.Parse("{ \"a\": {\"c\":3,\"d\":2}, \"b\": 1 }");
        Assert.Equal(NativePeerContract.CanonicalRecord(first.RootElement), NativePeerContract.CanonicalRecord(second.RootElement));
    }
}

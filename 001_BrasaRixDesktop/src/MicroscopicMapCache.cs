using System.Text.Json;
namespace BrasaRix.Desktop;
/// <summary>
/// One canonical moving-map payload per saved sampling.  A cached map is only handed out while its
/// sampling registration is still current; stale entries are dropped on read.
/// </summary>
internal static class MicroscopicMapCache
{
    internal static long Hits { get; private set; }
    private static readonly object Sync = new();
    private static readonly Dictionary<string, JsonElement> Maps = new(StringComparer.Ordinal);
    internal static bool TryRead(BrasaRixProjectIdentity project, string key, out JsonElement map)
    {
        map = default;
        if (key is null)
            return false;
        lock (Sync)
        {
            if (!Maps.TryGetValue(key, out var cached))
                return false;
            // Validity follows the sampling key stored inside the payload, not the lookup key;
            // Remember only stores maps that have one.
            var registered = cached.GetProperty("sampling").GetProperty("key").GetString();
            if (!MicroscopicTrajectories.IsRegisteredCurrent(project, registered))
            {
                // A stale entry is evicted here, so it is checked only once and never counted as a
                // hit.
                Maps.Remove(key);
                return false;
            }
            Hits++;
            map = cached;
            return true;
        }
    }
    internal static void Remember(string key, JsonElement map)
    {
        // Maps without a sampling, or with a "legacy:" sampling key, are never cached.
        if (key is null
            || !map.TryGetProperty("sampling", out var sampling)
            || sampling.GetProperty("key").GetString()!.StartsWith("legacy:", StringComparison.Ordinal))
            return;
        lock (Sync)
            Maps[key] = map;
    }
}

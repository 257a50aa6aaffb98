using System.Collections.Concurrent;

namespace BrasaRix.Desktop;

/// <summary>A pairing window: while open, a peer holding the key may bind to this folder's project.</summary>
internal sealed partial class NativePeerStore
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> pairings = new(StringComparer.Ordinal);

    /// <summary>
    /// Binds the folder (first use) or checks/stores the key (existing binding), then keeps the
    /// pairing open until its deadline; 0 or less means the default of ten minutes, at most one hour.
    /// </summary>
    internal object PairingOpen(string pairingId, string key, string? sourcePath, string? projectId, string? nativeProjectId, int deadlineSeconds)
    {
        pairingId = NativePeerContract.Id(pairingId);
        NativePeerBinding binding = projectId != null ? Initialize(projectId, key, sourcePath, nativeProjectId) : Serial(() => { BootstrapKey(key, nativeProjectId); return Binding(); });
        var deadline = DateTimeOffset.UtcNow.AddSeconds(deadlineSeconds <= 0 ? 600 : Math.Min(deadlineSeconds, 3600));
        foreach (var expired in pairings.Where(pair => pair.Value < DateTimeOffset.UtcNow)) pairings.TryRemove(expired.Key, out _);
        pairings[pairingId] = deadline;
        return new { pairingId, deadline = deadline.ToString("O"), format = binding.Format, id = binding.ProjectId, nativeProjectId = binding.NativeProjectId };
    }

    internal object PairingClose(string pairingId) => new { closed = pairings.TryRemove(NativePeerContract.Id(pairingId), out var deadline) && deadline >= DateTimeOffset.UtcNow };
}

/*
 * Maps a workspace status reply, plus a count of native writes still pending, to whether closing
 * may release the workspace, must wait, or may offer saving.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>Translates one bounded project-state response into the workspace shutdown policy. Only a positively clean response is release-capable; unavailable, partial or active state is preserved.</summary>
internal sealed record WorkspaceCloseDecision(bool Clean, bool Busy, bool CanSave);

internal static class WorkspaceClosePolicy
{
    internal static WorkspaceCloseDecision Read(JsonElement response, int pendingNativeWrites = 0)
    {
        if (pendingNativeWrites > 0) return new(false, true, false);
        // A malformed or failed reply yields all false: not clean, but not busy either.
        if (response.ValueKind != JsonValueKind.Object || !response.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
            !response.TryGetProperty("workspace", out var state) || state.ValueKind != JsonValueKind.Object) return new(false, false, false);
        if (!state.TryGetProperty("busy", out var busy) || busy.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !state.TryGetProperty("pendingWrites", out var pending) || pending.ValueKind != JsonValueKind.Number || !pending.TryGetInt32(out var count) || count < 0)
            return new(false, false, false);
        // Active work takes precedence over dirty state and blocks saving.
        if (busy.ValueKind == JsonValueKind.True || count > 0) return new(false, true, false);
        // Clean requires dirty to be present and exactly false, so {busy:false,pendingWrites:0}
        // without dirty gives Clean false.
        var clean = state.TryGetProperty("dirty", out var dirty) && dirty.ValueKind == JsonValueKind.False;
        var canSave = state.TryGetProperty("canSave", out var save) && save.ValueKind == JsonValueKind.True;
        return new(clean, false, canSave);
    }
}

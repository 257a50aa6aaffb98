using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// A native agent dispatch: Handled is false when no native handler claims the command (Result is
/// then default), so the caller can hand the command on.
/// </summary>
internal sealed record NativeAgentDispatchResult(bool Handled, JsonElement Result);

/// <summary>An agent command after the desktop adapter has mapped its name and arguments.</summary>
internal sealed record PreparedAgentCommand(string Command, JsonElement Arguments);

/// <summary>One line the agent pipe reads: the caller's request id, the command and its arguments.</summary>
internal sealed record AgentBridgeRequest(string? RequestId, string? Command, JsonElement Arguments);

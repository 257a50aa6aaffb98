namespace BrasaRix.Desktop;

/// <summary>
/// The simulation server operations that the desktop worker authors: the operation name is the
/// percent-decoded query up to its first '§', after which the operation's own parameters follow.
/// </summary>
internal static class SimulationServerContract
{
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "BuildAndMicrosimulateNetwork",
        "BuildAndDynamicallyAssignNetwork",
    };

    internal static bool Supports(string operation) =>
        Operations.Contains(Uri.UnescapeDataString(operation).Split('§')[0]);
}

/*
 * Hands the assignment commands that AssignmentNativeCommands claims to its dispatcher.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>assignment_methods|catalog|results|features, run_peak_assignment: AssignmentNativeCommands.</summary>
    static partial void RouteAssignment(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // An unclaimed command leaves routed null, so RouteFamilies goes on to the next family.
        if (AssignmentNativeCommands.Handles(command)) routed = AssignmentNativeCommands.DispatchAsync(command, arguments);
    }
}

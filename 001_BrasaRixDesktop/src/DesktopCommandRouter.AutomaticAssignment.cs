/*
 * Sends the automatic-assignment job commands to AutomaticAssignmentJobs_GPT when it claims them.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class DesktopCommandRouter
{
    /// <summary>automatic_assignment_*: AutomaticAssignmentJobs_GPT.</summary>
    static partial void RouteAutomaticAssignment(string command, JsonElement arguments, IDesktopShell? shell, ref Task<JsonElement>? routed)
    {
        // Unclaimed commands leave routed null for the families tried after this one.
        if (AutomaticAssignmentJobs_GPT.Handles_GPT(command)) routed = AutomaticAssignmentJobs_GPT.Dispatch_GPT(command, arguments);
    }
}

/*
 * Hooks the automatic assignment jobs into the class's shared command check and dispatch,
 * producing a reply only when no earlier part has already set one.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal static partial class AssignmentNativeCommands
{
    static partial void HandlesAutomatic(string command, ref bool handled) =>
        handled |= AutomaticAssignmentJobs_GPT.Handles_GPT(command);

    static partial void DispatchAutomatic(string command, JsonElement args, ref Task<JsonElement>? reply)
    {
        if (reply is null && AutomaticAssignmentJobs_GPT.Handles_GPT(command)) reply = AutomaticAssignmentJobs_GPT.Dispatch_GPT(command, args);
    }
}

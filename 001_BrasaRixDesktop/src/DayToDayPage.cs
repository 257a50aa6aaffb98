/*
 * Routes Day-To-Day page requests. The catalog operation goes straight to the results store. Every
 * other operation first checks that the caller's expected project id and revision match the
 * project on disk, then dispatches to the calendar service, the results store or an inline
 * response.
 */
using System.IO;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// Native command boundary for the Day-To-Day page.
/// </summary>
internal static class DayToDayPage
{
    internal static string Script
    {
        get
        {
            // The embedded script is read afresh on each access and wrapped in a script tag for
            // inline use.
            using var stream = typeof(DayToDayPage).Assembly.GetManifestResourceStream(
                "BrasaRix.Desktop.Simulation.day-to-day-entry.js")!;
            using var reader = new StreamReader(stream);
            return "<script>" + reader.ReadToEnd() + "</script>";
        }
    }

    internal static async Task<JsonElement> DispatchAsync(JsonElement envelope)
    {
        var path = MatrixNativeCommands.Required(envelope, "projectPath");
        var command = MatrixNativeCommands.Required(envelope, "operation");
        var args = envelope.GetProperty("arguments");

        if (command == "catalog")
            return await ResultsStore.DispatchAsync(path, command, args);

        var project = await BrasaRixProjectStore.InspectAsync(path);
        var revision = args.GetProperty("expectedProjectId");
        // Both the project id and the revision must match. Otherwise the request is refused with
        // InvalidOperationException before any command runs.
        if (revision.GetString() == project.ProjectId
            && args.GetProperty("expectedRevision").GetInt64() == project.Revision)
        {
            // Calendar commands are checked first, so a name the calendar service handles never
            // reaches the later branches.
            if (CalendarService.Handles(command))
                return await CalendarService.DispatchAsync(path, command, args);
            if (command is "map" or "convergence" or "save_corridor")
                return await ResultsStore.DispatchAsync(path, command, args);
            if (command == "analysis")
                return JsonSerializer.SerializeToElement(new
                {
                    observedAtUtc = DateTime.UtcNow.ToString("O"),
                    revision = project.Revision
                });
            if (command == "example")
                return JsonSerializer.SerializeToElement(new
                {
                    text = await ModuleExamples.CreateAsync("results")
                });
            // An unknown operation on a current project throws InvalidDataException, which is
            // distinct from the changed-project error.
            throw new InvalidDataException("Unsupported Day-To-Day operation.");
        }
        throw new InvalidOperationException(
            "Il progetto è cambiato. Aggiorna Day-To-Day prima di continuare.");
    }
}

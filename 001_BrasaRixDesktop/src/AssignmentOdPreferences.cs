/*
 * Reads or saves the OD result columns selected in the workspace, on a thread-pool thread and
 * under a process-wide lock. The "get" action returns the stored columns. The "save" action checks
 * the requested list before passing it to the workspace store. When the workspace reports
 * presentations as unavailable, the reply has available set to false and a reason.
 */
namespace BrasaRix.Desktop;

using System.IO;
using System.Text.Json;

internal static class AssignmentOdPreferences
{
    private static readonly object Sync = new();
    private static string SettingsPath => Environment.GetEnvironmentVariable("BRASARIX_OD_COLUMNS_SETTINGS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moving Projects", "BrasaRix", "assignment-od-columns.json");
    internal static Task<JsonElement> DispatchAsync(JsonElement args) => Task.Run(() =>
    {
        lock (Sync)
        {
            if (WorkspaceStore.ReadAssignmentPresentations() is { available: true } database)
            {
                var databaseAction = args.GetProperty("action").GetString();
                var columns = database.columns;
                if (databaseAction == "get") return JsonSerializer.SerializeToElement(new { available = true, columns });
                if (databaseAction != "save") throw new InvalidDataException("Invalid selector action.");
                var requested = args.GetProperty("columns").EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
                // The request must list distinct names taken from the stored columns, in any
                // order. With stored a, b, c, the list c, a is accepted and a, a is rejected.
                if (requested.Length > columns.Length || requested.Length != requested.Distinct().Count() || requested.Any(column => !columns.Contains(column))) throw new InvalidDataException("Invalid OD columns.");
                // A save that the workspace store reports as failed becomes an exception rather
                // than an unavailable reply.
                return WorkspaceStore.SaveAssignmentPresentations(database.columns, requested) ? JsonSerializer.SerializeToElement(new { available = true, columns = requested }) : throw new InvalidDataException("Static OD presentations are unavailable.");
            }
            return JsonSerializer.SerializeToElement(new { available = false, reason = "Static OD presentations are unavailable." });
        }
    });
}

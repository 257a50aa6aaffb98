/*
 * Runs an optional maintenance step after a save and turns its expected failures into a warning
 * string instead of an exception; a null result means the step finished.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class PostCommitMaintenance
{
    internal static async Task<string?> RunAsync(Func<Task> maintenance)
    {
        try { await maintenance(); return null; }
        catch (Exception exception) when (exception is OperationCanceledException or SqliteException or IOException
                                                     or UnauthorizedAccessException or InvalidOperationException)
        {
            string warning = "Project saved. Optional database checkpoint did not complete; the committed revision remains durable. " +
                             exception.Message;
            Trace.TraceWarning(warning);
            return warning;
        }
    }
}

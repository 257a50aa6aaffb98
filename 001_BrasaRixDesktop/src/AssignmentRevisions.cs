/*
 * Finds the span of revisions over which an assignment stays valid: from the current revision it
 * steps back over each consecutive revision whose only journal entry is a workspace-metadata save.
 * Includes then tests a revision against that span.
 */
namespace BrasaRix.Desktop;

using Microsoft.Data.Sqlite;
using System.Data.Common;

internal readonly record struct AssignmentRevisions(long First, long Current)
{
    internal bool Includes(long revision) => revision >= First && revision <= Current;

    internal static AssignmentRevisions Read(SqliteConnection db, long current, SqliteTransaction? tx = null)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='change_journal'";
        // Without a change_journal table, the span is just the current revision.
        var first = current;
        if (command.ExecuteScalar() is not null)
        {
            // Rows come newest first, and each row equal to first lowers it by one. For example,
            // current 7 with rows 7, 6, 4 gives First 5, because 4 breaks the run.
            command.CommandText = """
                SELECT revision FROM change_journal WHERE revision <= $current
                GROUP BY revision HAVING COUNT(*)=1 AND MIN(operation)='save_workspace_metadata'
                ORDER BY revision DESC
                """;
            command.Parameters.AddWithValue("$current", current);
            using var reader = command.ExecuteReader();
            while (first > 1 && reader.Read() && reader.GetInt64(0) == first) first--;
        }
        return new(first, current);
    }

    internal static AssignmentRevisions Read(BrasaRixProjectIdentity project)
    {
        // Opened read-only, so reading the span cannot change the project.
        using var db = BrasaRixProjectStore.OpenConnection(project.DatabasePath, SqliteOpenMode.ReadOnly);
        db.Open();
        return Read(db, project.Revision);
    }
}

/*
 * Compacts the stored results of one project after checking that its id and revision have not
 * changed. On a thread-pool task it passes finished calendar scenario folders to
 * CalendarResultArchive.MigrateLegacy and passes the native curve files named by within-day
 * subnetwork results to NativeGltmArchive.CompressExisting. It then activates the static archive
 * for the newest assignment run, vacuums the SQLite database and checkpoints it. The read-only
 * connection used to gather this work is closed before the read-write connection opens. The
 * returned anonymous object reports each item, the database sizes before and after, and the
 * elapsed time.
 */
using System.IO;

namespace BrasaRix.Desktop;

internal static class ResultArchiveMaintenance
{
    internal static async Task<object> RunAsync(string path,string expectedProject,long expectedRevision)
    {
        var project=await BrasaRixProjectStore.InspectAsync(path);
        // A mismatch with the caller's expected id or revision throws before any archive work
        // starts, so a project edited or replaced since the caller chose it is left alone.
        if(project.ProjectId!=expectedProject||project.Revision!=expectedRevision)throw new InvalidOperationException("The project changed before archive optimization.");
        return await Task.Run(()=>
        {
            var watch=System.Diagnostics.Stopwatch.StartNew();
            var calendar=new List<object>();
            var nativeFiles=new List<object>();
            var calendarDirectory=Path.Combine(project.ProjectDirectory,"scenarios","calendar");
            // Only directories directly under scenarios/calendar are visited, and a missing
            // calendar folder just leaves the calendar list empty.
            if(Directory.Exists(calendarDirectory))foreach(var scenarioDirectory in Directory.EnumerateDirectories(calendarDirectory))
            {
                var scenario=Path.GetFileName(scenarioDirectory);
                // Format N is 32 hex digits without hyphens, so directories with any other name
                // are ignored.
                if(!Guid.TryParseExact(scenario,"N",out _))continue;
                var folder=BrasaRix.Calendar.CalendarFiles.Folder(project.ProjectDirectory,scenario);
                if(!File.Exists(Path.Combine(folder,"manifest.json"))||!File.Exists(Path.Combine(folder,"status.json")))continue;
                var manifest=BrasaRix.Calendar.CalendarFiles.Read<BrasaRix.Calendar.CalendarManifest>(Path.Combine(folder,"manifest.json"));
                var progress=BrasaRix.Calendar.CalendarFiles.Read<BrasaRix.Calendar.CalendarProgress>(Path.Combine(folder,"status.json"));
                // A scenario is skipped if it belongs to another project, came from a different
                // engine, or is in any of the four active states listed.
                if(manifest.ProjectId!=expectedProject||manifest.Engine!="research-2025.FixedPointAssignmentModelPath.calendar-v2-static-baseline"||progress.State is "queued" or "preparing" or "equilibrating" or "running")continue;
                // FileShare.None holds run.lock exclusively while MigrateLegacy runs, and the
                // constructor throws if another handle already has the file open. The using var
                // releases the lock at the end of each iteration.
                using var exclusive=new FileStream(Path.Combine(folder,"run.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                calendar.Add(new{scenarioId=scenario,item=BrasaRix.Calendar.CalendarResultArchive.MigrateLegacy(folder)});
            }
            string? assignment=null;
            using(var connection=BrasaRixProjectStore.OpenConnection(project.DatabasePath,Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly))
            {
                connection.Open();
                using var command=connection.CreateCommand();
                command.CommandText="SELECT 1 FROM sqlite_master WHERE name='ms_assignment_runs'";
                // Probing sqlite_master first means a database without the table leaves the result
                // empty instead of failing the query.
                if(command.ExecuteScalar()is not null)
                {
                    // Only the newest run by created_utc is taken. With no rows, ExecuteScalar
                    // returns null and assignment stays null.
                    command.CommandText="SELECT run_id FROM ms_assignment_runs WHERE project_id=$project ORDER BY created_utc DESC LIMIT 1";
                    command.Parameters.AddWithValue("$project",expectedProject);
                    assignment=command.ExecuteScalar() as string;
                }
                // The command object is reused, so the $project parameter is cleared before the
                // next statement.
                command.Parameters.Clear();
                command.CommandText="SELECT 1 FROM sqlite_master WHERE name='ms_within_day_subnetworks'";
                if(command.ExecuteScalar()is not null)
                {
                    command.CommandText="SELECT latest_json FROM ms_within_day_subnetworks WHERE latest_json IS NOT NULL";
                    using var reader=command.ExecuteReader();
                    while(reader.Read())
                    {
                        using var result=System.Text.Json.JsonDocument.Parse(reader.GetString(0));
                        // Rows without nativeCurves are skipped. Once that property is present,
                        // GetProperty throws if path, byteLength or sha256 is absent.
                        if(!result.RootElement.TryGetProperty("nativeCurves",out var curves))continue;
                        var source=NativeGltmArchive.Reader.Contained(project.ProjectDirectory,curves.GetProperty("path").GetString());
                        nativeFiles.Add(NativeGltmArchive.CompressExisting(source,curves.GetProperty("byteLength").GetInt64(),curves.GetProperty("sha256").GetString()));
                    }
                }
            }
            // The size is taken before activation and VACUUM, so the before and after figures
            // cover both steps.
            var beforeDatabase=new FileInfo(project.DatabasePath).Length;
            if(assignment is not null)StaticResultArchive.Activate(project.ProjectDirectory,assignment);
            using(var scrub=BrasaRixProjectStore.OpenConnection(project.DatabasePath,Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite))
            {
                scrub.Open();
                using var command=scrub.CreateCommand();
                // In WAL mode VACUUM's output goes to the WAL file. The TRUNCATE checkpoint copies
                // it back and empties the WAL, so the main file length reflects the result.
                command.CommandText="VACUUM";
                command.ExecuteNonQuery();
                command.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";
                command.ExecuteNonQuery();
            }
            return new{projectId=expectedProject,revision=expectedRevision,calendar,nativeFiles,databaseBytesBefore=beforeDatabase,databaseBytesAfter=new FileInfo(project.DatabasePath).Length,elapsedSeconds=watch.Elapsed.TotalSeconds};
        });
    }
}

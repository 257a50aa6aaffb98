// Stand-in for the assignment worker's OD readers, which the desktop program loads from this
// assembly (AssignmentOdMemoryRuntime binds WithinDayImplicitCut_GPT.ReadOdInMemory_GPT and
// ReadSessionOd). A run that stored no OD rows gets them derived here: its demand (the run's road
// users or published matrix layers, or the session's demand) on the shortest routes of its saved link times. Each row goes
// to the caller's receive callback; the return value is the scope text of the rows.
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace BrasaRix.AssignmentWorker;

internal static class WithinDayImplicitCut_GPT
{
    internal static string ReadOdInMemory_GPT(string project, string owner, long revision, string run, Action<string, string, string, string, string, int, double[]> receive)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Path.GetFullPath(project), "project.sqlite"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        Owned(db, "main", owner, revision);
        var roads = ProjectRoads.Read(db, "main");
        return roads.OdRows(PublishedMatrix.OfRun(db, "main", owner, run, roads), Seconds(db, roads, run), receive);
    }

    internal static string ReadSessionOd(string project, string owner, long revision, string run, string database, Lazy<byte[]> checkpoint, string? demand, Action<string, string, string, string, string, int, double[]> receive)
    {
        using var db = SessionRoadAssignment.Open(database, project);
        Owned(db, "project", owner, revision);
        Source(db, run, owner);
        var session = JsonNode.Parse(demand ?? throw new InvalidDataException("The session holds no OD demand."))!.AsObject();
        if (session["runId"]?.GetValue<string>() != run) throw new InvalidDataException("The session demand belongs to another run.");
        var roads = ProjectRoads.Read(db, "project");
        var pairs = session["pairs"]!.AsArray().Select(pair => (pair![0]!.GetValue<string>(), pair[1]!.GetValue<string>(), pair[2]!.GetValue<double>()));
        return roads.OdRows(pairs, Seconds(db, roads, run), receive);
    }

    static void Owned(SqliteConnection db, string schema, string owner, long revision)
    {
        if (ProjectRoads.Identity(db, schema) != (owner, revision)) throw new InvalidOperationException("The source project changed. Refresh Results Studio before continuing.");
    }

    /// <summary>The run's demand source: its matrix run id and its layer (road user) ids.</summary>
    static (string Matrix, string Layers) Source(SqliteConnection db, string run, string owner)
    {
        using var read = db.CreateCommand();
        read.CommandText = "SELECT matrix_run_id,layer_ids_json FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project";
        read.Parameters.AddWithValue("$run", run);
        read.Parameters.AddWithValue("$project", owner);
        using var rows = read.ExecuteReader();
        if (!rows.Read()) throw new InvalidOperationException("The assignment run is absent.");
        return (rows.GetString(0), rows.GetString(1));
    }

    /// <summary>The run's final link seconds in graph order; a link the run did not load keeps its free-flow time.</summary>
    static double[] Seconds(SqliteConnection db, ProjectRoads roads, string run)
    {
        var saved = new Dictionary<int, double>();
        using (var read = db.CreateCommand())
        {
            read.CommandText = "SELECT link_ordinal,travel_time_seconds FROM ms_assignment_arcs WHERE run_id=$run AND travel_time_seconds IS NOT NULL";
            read.Parameters.AddWithValue("$run", run);
            using var rows = read.ExecuteReader();
            while (rows.Read()) saved[rows.GetInt32(0)] = rows.GetDouble(1);
        }
        return roads.Arcs.Select((arc, index) => saved.GetValueOrDefault(roads.Ordinals[index], arc.FreeSeconds)).ToArray();
    }
}

// Stand-in for the assignment worker's reader of published demand matrices: the daily person
// layers of one matrix run, as the desktop's MatrixStore writes them in the project database
// (ms_matrix_runs, ms_matrix_layers, and the origin rows in ms_matrix_rows or, for storage
// version 1, the cells in ms_matrix_cells), turned into hourly cars between zones with the run's
// peak share, persons per car and period hours. Rows are decoded with the desktop's own row codec.
using BrasaRix.Desktop;
using Microsoft.Data.Sqlite;

namespace BrasaRix.AssignmentWorker;

internal static class PublishedMatrix
{
    internal static List<(string Origin, string Destination, double Vehicles)> Demand(SqliteConnection db, string schema, string projectId, string runId,
        IReadOnlyList<string> layers, double dailyPeakShare, double personsPerCar, double periodHours, string[] zones)
    {
        if (layers.Count == 0 || layers.Distinct(StringComparer.Ordinal).Count() != layers.Count)
            throw new InvalidDataException("Choose one or more distinct car-demand layers.");
        if (!(dailyPeakShare > 0 && dailyPeakShare <= 1) || !(personsPerCar >= 1) || !(periodHours > 0 && periodHours <= 24))
            throw new InvalidDataException("Peak share, car occupancy and period duration must be explicit, finite and physically valid.");
        int count, version;
        using (var read = db.CreateCommand())
        {
            read.CommandText = $"SELECT zone_count,storage_version FROM {schema}.ms_matrix_runs WHERE run_id=$run AND project_id=$project AND state='published'";
            read.Parameters.AddWithValue("$run", runId);
            read.Parameters.AddWithValue("$project", projectId);
            using var rows = read.ExecuteReader();
            if (!rows.Read()) throw new InvalidDataException("The published matrix is absent.");
            (count, version) = (rows.GetInt32(0), rows.GetInt32(1));
        }
        if (count != zones.Length) throw new InvalidDataException("Current zones no longer match the published OD matrix axes.");
        double factor = dailyPeakShare / personsPerCar / periodHours;
        var demand = new List<(string, string, double)>();
        void Cell(int origin, int destination, double? value, string status)
        {
            if ((uint)origin >= count || (uint)destination >= count) throw new InvalidDataException("Demand coordinates exceed matrix axes.");
            if (status == "missing") throw new InvalidDataException("Demand has missing cells.");
            if (value is double persons && persons > 0 && status != "unavailable") demand.Add((zones[origin], zones[destination], persons * factor));
        }
        foreach (string layer in layers)
        {
            using var read = db.CreateCommand();
            read.CommandText = version == 1
                ? $"SELECT origin,destination,value,status FROM {schema}.ms_matrix_cells WHERE run_id=$run AND layer_id=$layer AND destination>=0"
                : $"SELECT origin,payload FROM {schema}.ms_matrix_rows WHERE run_id=$run AND layer_id=$layer AND sealed=1 ORDER BY origin";
            read.Parameters.AddWithValue("$run", runId);
            read.Parameters.AddWithValue("$layer", layer);
            using var rows = read.ExecuteReader();
            while (rows.Read())
            {
                if (version == 1) { Cell(rows.GetInt32(0), rows.GetInt32(1), rows.IsDBNull(2) ? null : rows.GetDouble(2), rows.GetString(3)); continue; }
                var raw = MatrixRowEnvelope.DecodeForValidation((byte[])rows.GetValue(1), count, version);
                for (int destination = 0; destination < count; destination++)
                {
                    var cell = MatrixRowCodec.ReadCell(raw, destination);
                    Cell(rows.GetInt32(0), destination, cell.Value, cell.Status);
                }
            }
        }
        return demand;
    }

    /// <summary>
    /// The demand of a saved run: its road users' inline matrices, or the layers of the published
    /// matrix run it was assigned from with the peak conversion stored with the run.
    /// </summary>
    internal static List<(string Origin, string Destination, double Vehicles)> OfRun(SqliteConnection db, string schema, string projectId, string run, ProjectRoads roads)
    {
        using var read = db.CreateCommand();
        read.CommandText = "SELECT matrix_run_id,layer_ids_json,daily_peak_share,persons_per_car,period_hours FROM ms_assignment_runs WHERE run_id=$run AND project_id=$project";
        read.Parameters.AddWithValue("$run", run);
        read.Parameters.AddWithValue("$project", projectId);
        using var rows = read.ExecuteReader();
        if (!rows.Read()) throw new InvalidOperationException("The assignment run is absent.");
        string matrix = rows.GetString(0);
        var layers = System.Text.Json.JsonSerializer.Deserialize<string[]>(rows.GetString(1)) ?? [];
        if (matrix == "model-users") return ProjectRoads.Demand(db, schema, layers, roads.ZoneIds);
        if (rows.IsDBNull(2) || rows.IsDBNull(3) || rows.IsDBNull(4)) throw new InvalidDataException("The run keeps no peak conversion of its matrix.");
        return Demand(db, schema, projectId, matrix, layers, rows.GetDouble(2), rows.GetDouble(3), rows.GetDouble(4), roads.ZoneIds);
    }
}

/*
 * Reads one saved day of a calendar simulation run and returns it as a paged JSON table, either
 * per-arc traffic state or origin-destination demand. It inspects the project, checks the request
 * against it and loads the run's manifest, rejecting a manifest whose project id or revision
 * differs from the current project. Arc rows join archived flow and travel time with link
 * attributes from the project's SQLite database, opened read-only. Demand rows come from a derived
 * assignment archive when one loads, otherwise from the ms_assignment_od table for the scenario's
 * source run, and are scaled by that date's demand multiplier.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrasaRix.Calendar;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

internal static class CalendarResultTables
{
    internal static Task<JsonElement> ReadAsync(string projectPath, bool arcs, JsonElement args)
    {
        return Task.Run(async () =>
        {
            BrasaRixProjectIdentity identity = await BrasaRixProjectStore.InspectAsync(projectPath);

            SimulationStudies.Check(identity, JsonSerializer.SerializeToNode(args)!.AsObject());

            string runId = args.GetProperty("runId").GetString()!;

            string folder = CalendarFiles.Folder(identity.ProjectDirectory, runId);

            CalendarManifest manifest = CalendarFiles.Read<CalendarManifest>(Path.Combine(folder, "manifest.json"));

            if (manifest.ProjectId != identity.ProjectId || manifest.Revision != identity.Revision) throw new InvalidOperationException("The saved calendar belongs to another project revision.");

            int day = args.GetProperty("day").GetInt32();

            // Accepts -1 up to the inclusive span of the scenario, so a scenario running from the
            // 1st to the 3rd of a month allows days -1, 0, 1 and 2.
            if (day < -1 || day > manifest.Scenario.End.DayNumber - manifest.Scenario.Start.DayNumber) throw new ArgumentOutOfRangeException(nameof(day));

            CalendarResultArchive.Day archive = CalendarArcHistory.ReadDay(CalendarResultArchive.DayPath(folder, day));

            List<JsonObject> rows = [];

            // The derived OD archive is loaded only for demand requests, before the database
            // connection is opened.
            AssignmentOdStore.Archive? derived = !arcs
                ? await AssignmentOdResults.LoadDerivedAsync(projectPath, manifest.Scenario.SourceRunId)
                : null;

            using SqliteConnection sqlite = BrasaRixProjectStore.OpenConnection(identity.DatabasePath, SqliteOpenMode.ReadOnly);

            sqlite.Open();

            if (arcs)
            {
                using var links = sqlite.CreateCommand();

                links.CommandText =
                    "SELECT ordinal,leng,sped,capa FROM links";

                // Keyed by link ordinal; NULL columns become 0, which later turns the dependent
                // output fields into nulls.
                Dictionary<int, (double Length, double Speed, double Capacity)> geometry = [];

                using (SqliteDataReader reader = links.ExecuteReader())
                {
                    while (reader.Read())

                        geometry[reader.GetInt32(0)] = (
                            reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
                            reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                            reader.IsDBNull(3) ? 0 : reader.GetDouble(3));
                }

                foreach (CalendarArc current in archive.Arcs)
                {
                    // An arc with no matching link leaves the tuple at all zeros, so its reference
                    // time, capacity and ratios all come out null.
                    geometry.TryGetValue(current.Ordinal, out (double Length, double Speed, double Capacity) value);
                    // Free-flow time in seconds from length and a km/h speed: length 1000 at speed
                    // 36 gives 3.6 × 1000 / 36 = 100 seconds. A speed of zero or less leaves no
                    // reference.
                    double? reference = value.Speed > 0
                        ? 3.6 * value.Length / value.Speed
                        : null;

                    // The link's base capacity is scaled by the day's archived factor; a result of
                    // zero or less nulls the capacity, volume-to-capacity and overload fields.
                    double capacity = value.Capacity * current.CapacityFactor;

                    rows.Add(new JsonObject {
                        ["ordinal"] = current.Ordinal,
                        ["flow"] = current.Flow,
                        ["travelTimeSeconds"] = current.TimeSeconds,
                        ["referenceSeconds"] = reference,
                        ["delaySeconds"] =
                            current.TimeSeconds is null
                            || reference is null
                                ? null
                                : current.TimeSeconds.Value
                                  - reference.Value,
                        ["congestionRatio"] =
                            reference is > 0
                            && current.TimeSeconds is not null
                                ? current.TimeSeconds.Value / reference.Value
                                : null,
                        ["capacityVehiclesPerHour"] =
                            capacity > 0 ? capacity : null,
                        ["volumeCapacityRatio"] =
                            capacity > 0 ? current.Flow / capacity : null,
                        ["referenceSpeedKph"] =
                            value.Speed > 0 ? value.Speed : null,
                        ["overloaded"] =
                            capacity > 0 ? current.Flow > capacity : null,
                        ["scope"] = "Saved daily state"});
                }

                // Arc rows pass no column list to the pager, unlike the demand rows below.
                return ArcResultsTable.Page(rows, args, null);
            }

            // Day -1 stands for the date just before the scenario starts.
            DateOnly date = day >= 0 ? manifest.Scenario.Start.AddDays(day) : manifest.Scenario.Start.AddDays(-1);

            // Uses the value of the one active "demand" entry for the date, or 1 when none is
            // active; SingleOrDefault throws if two are active. Day -1 on a scenario that starts
            // empty yields 0, so every demand is zeroed. Example: a base demand of 500 with an
            // active value of 1.2 is reported as 600.
            double multiplier = day >= 0 || !CalendarFiles.StartsEmpty(manifest.Scenario)
                ? CalendarFiles.Active(manifest.Scenario, date).SingleOrDefault(e => e.Kind == "demand")?.Value ?? 1
                : 0;

            string[] columns = ["origin", "destination", "origin_name", "destination_name", "demand"];

            // A derived archive, when present, takes precedence and the table query is skipped.
            if (derived is not null)
            {
                foreach (AssignmentOdRow row in derived.Rows)

                    rows.Add(new JsonObject
                          {
                              ["origin"] = row.Origin,
                              ["destination"] = row.Destination,
                              ["origin_name"] = row.OriginName,
                              ["destination_name"] = row.DestinationName,
                              ["demand"] = row.Demand * multiplier
                          });

                return ArcResultsTable.Page(rows, args, columns);
            }

            using var command = sqlite.CreateCommand();

            command.CommandText =
                "SELECT origin,destination,origin_name,destination_name,demand FROM ms_assignment_od WHERE run_id=$run";

            // The source run id is bound as a parameter rather than spliced into the SQL text.
            command.Parameters.AddWithValue(
                "$run",
                manifest.Scenario.SourceRunId);

            using (SqliteDataReader matrix = command.ExecuteReader())
            {
                while (matrix.Read())

                    rows.Add(new JsonObject
                          {
                              ["origin"] = matrix.GetString(0),
                              ["destination"] = matrix.GetString(1),
                              ["origin_name"] = matrix.IsDBNull(2)
                                                    ? null
                                                    : matrix.GetString(2),
                              ["destination_name"] = matrix.IsDBNull(3)
                                                         ? null
                                                         : matrix.GetString(3),
                              ["demand"] = matrix.GetDouble(4) * multiplier
                          });
            }

            return ArcResultsTable.Page(rows, args, columns);
        });
    }
}

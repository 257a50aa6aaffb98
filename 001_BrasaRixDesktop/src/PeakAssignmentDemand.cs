/*
 * Validates selected daily person-demand layers of a published SQLite OD matrix and converts each
 * positive cell into an hourly vehicle rate, which it passes to a caller-supplied callback.
 * StreamAsync checks the arguments and runs Stream on the thread pool. Stream does all its reads
 * inside one transaction: it checks the run's project and zone axes and each layer's metadata,
 * then reads cells either from per-origin row blobs (storage versions 2 and 3) or from per-cell
 * rows. A local function adds to running totals shared by all layers. The streamed daily sum must
 * match the layers' published totals before the summary is returned.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrasaRix.Desktop;

/// <summary>
/// Converts selected daily person-demand layers into one hourly vehicle-rate
/// matrix. Each selected layer must be published, in daily-person units and
/// complete; this consumer never fills missing matrix cells.
/// </summary>
[SuppressMessage(
    "Design",
    "MA0048:File name must match type name",
    Justification = "The streaming implementation has one top-level summary and settings type."
)]
internal static class PeakAssignmentDemand
{
    /// <summary>
    /// The conversion factor is DailyPeakShare / PersonsPerCar / PeriodHours. For example, a share
    /// of 0.1, 1.25 persons per car and a 2-hour period give 0.08 / 2 = 0.04 vehicles per hour for
    /// each daily person trip.
    /// </summary>
    internal sealed record Settings(
        double DailyPeakShare,
        double PersonsPerCar,
        double PeriodHours
    );

    /// <summary>
    /// PositivePairs and UnavailablePairs are summed over layers, so a pair that is positive in two
    /// layers counts twice. PeakVehicleTrips is HourlyVehicleRate multiplied by PeriodHours.
    /// </summary>
    internal sealed record Summary(
        int Zones,
        long PositivePairs,
        double DailyPersonTrips,
        double PeakVehicleTrips,
        double HourlyVehicleRate,
        long UnavailablePairs
    );

    internal static async Task<Summary> StreamAsync(
        string projectPath,
        string runId,
        IReadOnlyList<string> layerIds,
        Settings settings,
        Action<int, int, double> addHourlyVehicles,
        CancellationToken cancellationToken = default
    )
    {
        // Duplicates are detected with ordinal comparison because a repeated layer would be
        // streamed twice and its demand doubled. Ids differing only in case count as distinct.
        if (
            layerIds.Count == 0
            || layerIds.Distinct(StringComparer.Ordinal).Count() != layerIds.Count
        )
        {
            throw new ArgumentException(
                "Choose one or more distinct car-demand layers.",
                nameof(layerIds)
            );
        }
        // The valid ranges are a share in (0, 1], at least one person per car, and a period in (0,
        // 24] hours. NaN and infinities fail the IsFinite tests before the range tests are
        // reached.
        if (
            !double.IsFinite(settings.DailyPeakShare)
            || settings.DailyPeakShare <= 0d
            || settings.DailyPeakShare > 1d
            || !double.IsFinite(settings.PersonsPerCar)
            || settings.PersonsPerCar < 1d
            || !double.IsFinite(settings.PeriodHours)
            || settings.PeriodHours <= 0d
            || settings.PeriodHours > 24d
        )
        {
            throw new ArgumentException(
                "Peak share, car occupancy and period duration must be explicit, finite and physically valid.",
                nameof(settings)
            );
        }
        ArgumentNullException.ThrowIfNull(addHourlyVehicles);
        // The token goes both to Task.Run, so an already-cancelled token stops the work from
        // starting, and to Stream, which checks it between layers, rows and cells.
        return await Task.Run(
            () => Stream(projectPath, runId, layerIds, settings, addHourlyVehicles, cancellationToken),
            cancellationToken
        );
    }

    private static Summary Stream(
        string projectPath,
        string runId,
        IReadOnlyList<string> layerIds,
        Settings settings,
        Action<int, int, double> addHourlyVehicles,
        CancellationToken token
    )
    {
        using SqliteConnection connection = MatrixStore.OpenAssignmentRead(projectPath);
        using SqliteTransaction transaction = connection.BeginTransaction();
        // The run metadata, the zone list and the cell reads all share one transaction, so every
        // check runs against the same stored matrix.
        MatrixStoreRun run = MatrixStore.ReadAssignmentRun(connection, transaction, runId);
        if (run.ProjectId != MatrixStore.AssignmentProjectId(connection, transaction))
            throw new InvalidDataException("The published matrix belongs to another project.");
        // The published axes own this extent.
        List<string> currentZoneIds = [];
        using (SqliteCommand zoneCommand = connection.CreateCommand())
        {
            zoneCommand.Transaction = transaction;
            zoneCommand.CommandText = "SELECT element_id FROM zones ORDER BY ordinal";
            using SqliteDataReader zones = zoneCommand.ExecuteReader();
            while (zones.Read())
                currentZoneIds.Add(zones.GetString(0));
        }
        // Origin and destination indices are positions on the ordered zone axis. A changed count
        // or fingerprint would map the indices to different zones.
        if (
            currentZoneIds.Count != run.ZoneCount
            || MatrixStore.Fingerprint(currentZoneIds) != run.ZoneFingerprint
        )
            throw new InvalidDataException(
                "Current zones no longer match the published OD matrix axes."
            );

        // The caller's order of layers is kept. SingleOrDefault also throws if the run lists the
        // same layer id more than once.
        MatrixStoreLayer[] layers = [.. layerIds.Select(id =>
            run.Layers.SingleOrDefault(layer => layer.Id == id) ??
                throw new InvalidDataException("Unknown matrix layer: " + id))];
        foreach (MatrixStoreLayer layer in layers)
        {
            // Four spellings of the daily-person unit are accepted. The implicit status must be
            // "zero" and there must be no missing cells, so any cell that is not stored means zero
            // demand.
            if (!(layer.Unit is "person/day" or "people/day" or "persons/day" or "daily_person_trips")
                || layer.ImplicitStatus != "zero"
                || layer.MissingCells != 0
            )
                throw new InvalidDataException(layer.Id +
                    " is not a complete daily-person demand layer with implicit zero cells.");
            if (layer.Total < 0d || !double.IsFinite(layer.Total))
                throw new InvalidDataException(layer.Id + " has an invalid total.");
        }

        int zoneCount = run.ZoneCount;
        double factor = settings.DailyPeakShare /
            settings.PersonsPerCar / settings.PeriodHours;
        long positive = 0;
        long unavailable = 0;
        double daily = 0d;
        double hourly = 0d;
        // Both storage paths call this helper. It calls the callback once for each positive cell
        // of each layer, so a pair that appears in several layers reaches the callback several
        // times.
        void ForwardCell(int origin, int destination, double persons)
        {
            if (!double.IsFinite(persons))
                throw new InvalidDataException("Demand contains a non-finite flow.");
            // For example, 250 daily persons multiplied by a factor of 0.04 give 10 vehicles per
            // hour.
            double rate = persons * factor;
            if (!double.IsFinite(rate))
                throw new InvalidDataException("Peak conversion overflowed.");
            addHourlyVehicles(origin, destination, rate);
            daily += persons;
            hourly += rate;
            positive++;
        }

        foreach (MatrixStoreLayer layer in layers)
        {
            token.ThrowIfCancellationRequested();
            // Versions 2 and 3 store one payload per origin. Any other version falls through to
            // the per-cell table below.
            if (run.StorageVersion is 2 or 3)
            {
                using SqliteCommand rows = connection.CreateCommand();
                rows.Transaction = transaction;
                rows.CommandText =
                    "SELECT origin,sealed,stored,length(payload),payload " +
                    "FROM ms_matrix_rows WHERE run_id=$run AND layer_id=$layer ORDER BY origin";
                rows.Parameters.AddWithValue("$run", runId);
                rows.Parameters.AddWithValue("$layer", layer.Id);
                using SqliteDataReader reader = rows.ExecuteReader();
                for (int sequence = 0; sequence < zoneCount; sequence++)
                {
                    token.ThrowIfCancellationRequested();
                    // Exactly one sealed row is required for each origin, in order from 0 to
                    // zoneCount - 1. A gap, a reordering or a row whose sealed value is not 1 all
                    // fail here.
                    if (!reader.Read() || reader.GetInt32(0) != sequence ||
                        reader.GetInt32(1) != 1)
                        throw new InvalidDataException("A published demand origin is missing or incomplete.");
                    // The stored byte length is checked before the payload is decoded.
                    MatrixRowEnvelope.CheckStoredLength(
                        reader.GetInt64(3),
                        zoneCount,
                        run.StorageVersion
                    );
                    byte[] rowData = MatrixRowEnvelope.DecodeForValidation(
                        (byte[])reader.GetValue(4),
                        zoneCount,
                        run.StorageVersion,
                        token
                    );
                    MatrixRowShape shape =
                        MatrixRowCodec.Validate(rowData, zoneCount);
                    // The row's stored column must match the number of stored cells that the codec
                    // finds in the decoded row.
                    if (shape.Stored != reader.GetInt32(2))
                        throw new InvalidDataException("A demand origin has inconsistent cell counts.");
                    // Every destination is read. Unavailable cells are counted and skipped,
                    // missing cells throw, and zero cells are skipped without calling the
                    // callback.
                    for (int destination = 0; destination < zoneCount; destination++)
                    {
                        MatrixRowCodec.RowCell cell = MatrixRowCodec.ReadCell(rowData, destination);
                        if (cell.Status == "unavailable")
                        {
                            unavailable++;
                            continue;
                        }
                        if (cell.Status == "missing")
                            throw new InvalidDataException("Demand has missing cells.");
                        if (cell.Value < 0d)
                            throw new InvalidDataException("Demand contains a negative flow.");
                        if (cell.Value > 0d)
                            ForwardCell(sequence, destination, cell.Value!.Value);
                    }
                }
                // After zoneCount rows, any further row can only have an origin at or beyond
                // zoneCount.
                if (reader.Read())
                    throw new InvalidDataException("Demand contains an out-of-range origin.");
                // This skips the per-cell path for row-stored layers.
                continue;
            }

            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT origin,destination,value,status FROM ms_matrix_cells " +
                "WHERE run_id=$run AND layer_id=$layer AND destination>=0 " +
                "ORDER BY origin,destination";
            command.Parameters.AddWithValue("$run", runId);
            command.Parameters.AddWithValue("$layer", layer.Id);
            using SqliteDataReader cells = command.ExecuteReader();
            while (cells.Read())
            {
                token.ThrowIfCancellationRequested();
                int origin = cells.GetInt32(0);
                int destination = cells.GetInt32(1);
                string status = cells.GetString(3);
                // Casting to uint turns a negative index into a very large value, so one
                // comparison checks both bounds; for example, -1 becomes 4294967295.
                if ((uint)origin >= zoneCount || (uint)destination >= zoneCount)
                    throw new InvalidDataException("Demand coordinates exceed matrix axes.");
                if (status == "unavailable")
                {
                    unavailable++;
                    continue;
                }
                if (status == "missing")
                    throw new InvalidDataException("Demand has missing cells.");
                // Null values pass both checks and contribute nothing, exactly like zeros.
                if (!cells.IsDBNull(2) && cells.GetDouble(2) < 0d)
                    throw new InvalidDataException("Demand contains a negative flow.");
                if (!cells.IsDBNull(2) && cells.GetDouble(2) > 0d)
                    ForwardCell(origin, destination, cells.GetDouble(2));
            }
        }
        // The tolerance is 1e-8 relative to the expected total, and 1e-8 absolute when the total
        // is below 1. For example, an expected total of 5,000,000 allows a difference of 0.05.
        double expectedDaily = layers.Sum(layer => layer.Total);
        if (Math.Abs(daily - expectedDaily) >
            Math.Max(1d, expectedDaily) * 1e-8)
            throw new InvalidDataException("Streamed demand does not conserve the published matrix totals.");
        // Multiplying the hourly sum by PeriodHours gives peak-period vehicle trips: 10 vehicles
        // per hour over 2 hours gives 20.
        return new Summary(zoneCount, positive, daily, hourly * settings.PeriodHours, hourly, unavailable);
    }
}

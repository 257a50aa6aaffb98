/*
 * Finds the time window of a project's car demand from a model demand snapshot. ReadAsync keeps
 * CAR components with a positive multiplier and stops on any diagnostic for a CAR user. It then
 * scans each kept component's step profile for steps with a positive value. The earliest start and
 * latest end of those steps form the period, which Clock formats and which is returned with the
 * component ids and the length in hours.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class CalendarEmptySource
{
    internal const string Id = "empty-network";

    internal static async Task<Demand> ReadAsync(string path, long revision)
    {
        ModelDemand.Snapshot demand = await ModelDemand.LoadAsync(path, revision);
        ModelDemand.Component[] cars =
        [
            .. demand.Components.Where(component =>
                string.Equals(component.TransportSystem, "CAR", StringComparison.OrdinalIgnoreCase)
                && component.Multiplier > 0),
        ];
        // Diagnostics abort the read only when their user's tsys is CAR; all others are ignored.
        foreach (var (userId, message) in demand.Diagnostics)
        {
            if (string.Equals(demand.Users[userId]?["tsys"]?.ToString(), "CAR", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(message);
        }

        if (cars.Length == 0)
            throw new InvalidDataException("The project has no prepared car demand components.");
        List<double> starts = [];
        List<double> ends = [];
        foreach (var component in cars)
        {
            // Each end_time closes a step that begins at the previous end, the first at zero, and
            // end_value holds that step's demand.
            JsonArray timepoints = component.Profile["end_time"]!.AsArray();
            JsonArray values = component.Profile["end_value"]!.AsArray();
            double start = 0;
            for (int index = 0; index < timepoints.Count; index++)
            {
                string label = timepoints[index]!.ToString();
                // The end of the day is mapped straight to 86400 seconds rather than passed to
                // TimeSpan.Parse.
                double end = label is "24:00" or "24:00:00"
                    ? TimeSpan.FromHours(24).TotalSeconds
                    : TimeSpan.Parse(label, CultureInfo.InvariantCulture).TotalSeconds;
                if (double.Parse(values[index]!.ToString(), CultureInfo.InvariantCulture) > 0)
                {
                    starts.Add(start);
                    ends.Add(end);
                }
                start = end;
            }
        }

        if (starts.Count == 0)
            throw new InvalidDataException("The project car demand has no active temporal interval.");
        // For example, end_time 06:00, 09:00, 24:00 with values 0, 5, 0 gives one active step from
        // 21600 to 32400 seconds, so the period is 06:00 to 09:00, 3 hours. Gaps between active
        // steps stay inside the period.
        double periodStart = starts.Min();
        double periodEnd = ends.Max();
        return new Demand(
            [.. cars.Select(component => component.Id)],
            Clock(periodStart),
            Clock(periodEnd),
            (periodEnd - periodStart) / 3600);
    }

    /// <summary>
    /// The hh format drops whole days, so exactly one day is written as 24:00 instead of 00:00.
    /// </summary>
    internal static string Clock(double seconds) =>
        seconds == TimeSpan.FromDays(1).TotalSeconds
            ? "24:00"
            : TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    internal sealed record Demand(
        string[] ComponentIds,
        string PeriodStart,
        string PeriodEnd,
        double PeriodHours);
}

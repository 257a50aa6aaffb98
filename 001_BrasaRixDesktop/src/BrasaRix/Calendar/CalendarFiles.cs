using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRix.Calendar;

/// <summary>
/// Files of the day-by-day calendar: each run lives in scenarios/calendar/&lt;32 hex id&gt; of its
/// project, with manifest.json, status.json, series.json and the day archive results.bin.
/// </summary>
public static class CalendarFiles
{
    public const int MaximumDays = 100;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Scenarios and other calendar inputs sent by pages; the same names as Json.
    /// </summary>
    public static readonly JsonSerializerOptions ScenarioJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The run folder. Only a 32-hex-digit id passes, so the folder is always one segment below the
    /// project's calendar folder.
    /// </summary>
    public static string Folder(string projectDirectory, string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid calendar identity.");
        string project = Path.GetFullPath(projectDirectory);
        if (!Directory.Exists(project)) throw new DirectoryNotFoundException("The project folder is unavailable.");
        return Path.Combine(project, "scenarios", "calendar", id);
    }

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("Empty calendar file: " + Path.GetFileName(path));

    /// <summary>
    /// Writes through a sibling temporary file, so a reader never sees half a file.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        string temporary = path + ".writing-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Json));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Road-only calendars run the static baseline engine; multimodal ones the modal engine.
    /// </summary>
    public static string EngineFor(CalendarScenario scenario) => scenario.Multimodal is null
        ? "research-2025.FixedPointAssignmentModelPath.calendar-v2-static-baseline"
        : "research-2025.FixedPointAssignmentModelPath.calendar-multimodal-v1";

    /// <summary>
    /// A calendar whose initial state is "empty" has no demand before its first day.
    /// </summary>
    public static bool StartsEmpty(CalendarScenario scenario) => scenario.InitialState == "empty";

    /// <summary>
    /// Events active on a date. Dates are half-open: an event runs from Start up to, not including,
    /// End; a null End never ends.
    /// </summary>
    public static CalendarEvent[] Active(CalendarScenario scenario, DateOnly date) =>
        scenario.Events.Where(e => e.Start <= date && (e.End is null || date < e.End)).ToArray();

    public static void Validate(CalendarScenario scenario)
    {
        // Transit-only calendars have no road reference.
        if (scenario is null || string.IsNullOrWhiteSpace(scenario.Name) || scenario.Name.Length > 200 || (scenario.Multimodal?.Road ?? true) && string.IsNullOrWhiteSpace(scenario.SourceRunId))
            throw new InvalidDataException("Name the calendar and select its road reference.");
        int days = scenario.End.DayNumber - scenario.Start.DayNumber + 1;
        if (days is < 1 or > MaximumDays) throw new InvalidDataException($"A calendar covers 1–{MaximumDays} days.");
        if (!Fraction(scenario.DayLearn) || !Fraction(scenario.DayChange) || !double.IsFinite(scenario.Teta) || scenario.Teta < 0 ||
            scenario.InitialTeta is { } teta && (!double.IsFinite(teta) || teta < 0) ||
            scenario.InitialMaximumIterations is < 1 or > 100_000 || !double.IsFinite(scenario.InitialTolerance) || scenario.InitialTolerance <= 0)
            throw new InvalidDataException("Invalid learning, reconsideration or initial equilibrium parameters.");
        if (scenario.InitialState is not (null or "equilibrium" or "empty"))
            throw new InvalidDataException("Unknown initial calendar state.");
        if (scenario.Events is null || scenario.Events.Length > 1000 || scenario.Events.Select(e => e?.Id).Distinct().Count() != scenario.Events.Length)
            throw new InvalidDataException("Calendar events need unique ids (at most 1000).");
        foreach (var e in scenario.Events)
        {
            if (e is null || string.IsNullOrWhiteSpace(e.Id) || e.End is { } end && end <= e.Start || !double.IsFinite(e.Value) || e.Value < 0 ||
                e.BusTimeFactor is { } factor && (!double.IsFinite(factor) || factor <= 0))
                throw new InvalidDataException("Invalid calendar event: " + e?.Id);
            bool known = e.Kind is "closure" or "capacity" or "bus_priority" or "demand" || e.Kind?.StartsWith("transit_", StringComparison.Ordinal) == true;
            if (!known) throw new InvalidDataException("Unknown calendar event kind: " + e.Kind);
            if (e.Kind != "demand" && string.IsNullOrWhiteSpace(e.LinkId)) throw new InvalidDataException("Calendar event needs its road or pattern: " + e.Id);
            if (e.Kind == "bus_priority" && (e.BusTimeFactor is null || string.IsNullOrWhiteSpace(e.Evidence)))
                throw new InvalidDataException("Bus priority needs an explicit evidenced bus time factor.");
        }
        // Several demand events on one date would make the day's multiplier ambiguous.
        for (var date = scenario.Start; date <= scenario.End; date = date.AddDays(1))
            if (Active(scenario, date).Count(e => e.Kind == "demand") > 1)
                throw new InvalidDataException("Only one demand event may be active on a date.");
        CalendarMultimodalValidation.Validate(scenario.Multimodal);
    }

    private static bool Fraction(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
}

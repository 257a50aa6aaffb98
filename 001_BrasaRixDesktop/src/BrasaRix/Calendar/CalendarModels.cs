/*
 * Records for a calendar run: the scenario inputs, a manifest pairing run identity with its
 * scenario, and a progress snapshot, all shaped for System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace BrasaRix.Calendar;

public sealed record CalendarScenario(
    string Name,
    string SourceRunId,
    DateOnly Start,
    DateOnly End,
    double DayLearn,
    double DayChange,
    double Teta,
    CalendarEvent[] Events,
    double? InitialTeta = null,
    int InitialMaximumIterations = 5000,
    double InitialTolerance = 1e-6,
    CalendarMultimodalOptions? Multimodal = null)
{
    /// <summary>
    /// Redeclaring the positional Multimodal parameter with a setter makes it the only scenario
    /// member that can change after construction; the initializer copies the constructor argument
    /// in.
    /// </summary>
    public CalendarMultimodalOptions? Multimodal { get; set; } = Multimodal;

    /// <summary>
    /// These three init-only properties are outside the constructor, so they are set through an
    /// object initializer, and each is omitted from written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InitialState { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RouteRepresentation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CalendarDemandSource? SharedDemand { get; init; }
}

public sealed record CalendarManifest(
    string RunId,
    string ProjectId,
    long Revision,
    string CreatedUtc,
    string Engine,
    string Fingerprint,
    CalendarScenario Scenario);

/// <summary>
/// Every member after TotalDays defaults to null, so a snapshot can carry only the counters known
/// so far.
/// </summary>
public sealed record CalendarProgress(
    string State,
    int CompletedDays,
    int TotalDays,
    string? Error = null,
    int? InitialIterations = null,
    int? InitialMaximumIterations = null,
    double? InitialRelativeGap = null,
    double? ElapsedSeconds = null,
    int? PreparedPairs = null,
    int? TotalPairs = null,
    int? Paths = null,
    long? PathArcEntries = null);

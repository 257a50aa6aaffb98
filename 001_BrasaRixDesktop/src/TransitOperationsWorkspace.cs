/*
 * Immutable records describing a transit design pattern and its optional drawing, road-alignment
 * and calendar-timing data.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaRix.Desktop;

/// <summary>
/// The last three parameters default to null, so a pattern can be built without drawing, alignment
/// or timing.
/// </summary>
internal sealed record TransitDesignPattern(
    string Id,
    string Name,
    string SourceRouteId,
    string[] StopIds,
    string[] SegmentIds,
    string VehicleTypeId,
    string ReversePatternId,
    double? RunningMinutes,
    double? TurnaroundMinutes,
    string EngineeringStatus,
    string EngineeringNote,
    Dictionary<string, double> Frequencies,
    TransitDesignGeometry? Drawing = null,
    TransitRoadAlignment? RoadAlignment = null,
    TransitCalendarTiming? CalendarTiming = null);

internal sealed record TransitRoadAlignment(
    string[] LinkIds,
    double FixedMinutes,
    string Evidence);

internal sealed record TransitCalendarTiming(
    string RunId,
    int Day,
    string Date,
    double? BaselineMinutes,
    double? RunningMinutes,
    string AlignmentHash,
    int PeriodStart,
    int PeriodEnd);

/// <summary>
/// Stops and segments stay as raw JsonElement values, not typed records.
/// </summary>
internal sealed record TransitDesignGeometry(JsonElement[] Stops, JsonElement[] Segments);

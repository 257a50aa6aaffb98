/*
 * Immutable records describe a transit design: a named plan for one day type with periods,
 * vehicles, patterns and protected stop ids, plus rows for issues, per-pattern supply and
 * per-vehicle-type fleet, keyed by period id.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed record TransitDesignPlan(
    string Name,
    string DayType,
    string Notes,
    TransitDesignPeriod[] Periods,
    TransitDesignVehicle[] Vehicles,
    TransitDesignPattern[] Patterns,
    string[] ProtectedStopIds,
    Dictionary<string, bool>? BusAccess = null);

internal sealed record TransitDesignIssue(
    string Code,
    string Scope,
    string Severity,
    string Message);

internal sealed record TransitDesignSupply(
    string PatternId,
    string PeriodId,
    double Departures,
    double OfferedPlaces,
    double? ServiceKilometres,
    double? ServiceHours);

/// <summary>
/// Required is nullable while Available is a plain int, so a row can give an available count with
/// no required figure.
/// </summary>
internal sealed record TransitDesignFleet(
    string VehicleTypeId,
    string PeriodId,
    double? Required,
    int Available);

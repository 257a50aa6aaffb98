namespace BrasaRix.Calendar;

/// <summary>
/// One road arc on one calendar day: flow in vehicles per hour and congested time, both as the day's
/// route choice left them; the supply factors of the events active that day; and the bus time
/// (null while closed). The archive stores the fields in this order.
/// </summary>
public sealed record CalendarArc(
    int Ordinal,
    double Flow,
    double? TimeSeconds,
    bool Closed,
    double CapacityFactor,
    double TimeFactor,
    double? BusTimeSeconds,
    bool BusPriority);

/// <summary>
/// One point of series.json: the day's date ("yyyy-MM-dd") and its demand accounting in vehicles
/// per hour. Forced counts demand moved off a closed route, voluntary the demand that changed route
/// by choice. Modal is set only for multimodal calendars.
/// </summary>
public sealed record CalendarSummary(
    string Date,
    double Demand,
    double Served,
    double Unserved,
    double Intrazonal,
    double Forced,
    double Voluntary,
    CalendarModalSummary? Modal = null);

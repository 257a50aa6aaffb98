/*
 * Immutable record of a dated, typed event tied to a link id.
 */
namespace BrasaRix.Calendar;

public sealed record CalendarEvent(string Id, string Title, DateOnly Start, DateOnly? End,
    string Kind, string LinkId, double Value = 1, double? BusTimeFactor = null, string Evidence = null);

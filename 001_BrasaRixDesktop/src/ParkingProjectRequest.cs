/*
 * Immutable records gather the inputs for one parking study: walk links, demand periods and
 * facilities, together with the project path and the project id and revision the request expects.
 */
namespace BrasaRix.Desktop;
internal sealed record ParkingWalkInput(string DestinationZoneId, string ParkingId, double Minutes, string Evidence);
/// <summary>
/// OutsideMinutes and ModalSplitEvidence may be omitted and then default to null.
/// </summary>
internal sealed record ParkingPeriodInput(string Id, string Purpose, string MatrixRunId, string[] LayerIds, double DailyShare, double PersonsPerCar, double Hours, double MeanStayHours, double? OutsideMinutes = null, string? ModalSplitEvidence = null);
/// <summary>
/// WalkingWeight defaults to 1.0 when not given.
/// </summary>
internal sealed record ParkingProjectRequest(string ProjectPath, string ExpectedProjectId, long ExpectedRevision, string StudyId, string Name, string Evidence,
    ParkingFacilityInput[] Facilities, ParkingWalkInput[] Walks, ParkingPeriodInput[] Periods, double ValueOfTimeEuroPerHour, double WalkingWeight = 1.0);

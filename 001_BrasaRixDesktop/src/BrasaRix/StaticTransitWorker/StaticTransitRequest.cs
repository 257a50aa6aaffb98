/*
 * Defines immutable records carrying the inputs to, and the result of, a static transit network
 * computation.
 */
namespace BrasaRix.StaticTransitWorker;

/// <summary>
/// Record equality compares the array members by reference, not by element contents.
/// </summary>
public sealed record NativeTransitRequest(
    string ProjectPath,
    string ExpectedProjectId,
    long ExpectedRevision,
    string VersionId,
    string PeriodId,
    string WaitingAssumption,
    ReviewedPatternTimes[] Times,
    StaticMultimodal.Equilibrium_GPT.TransitAccess_GPT[] Access,
    StaticMultimodal.Equilibrium_GPT.TransitWalk_GPT[] Walks,
    double AlightSeconds);

/// <summary>
/// Pairs the computed frequency-graph network with its project, revision, period, minute window and
/// hashes.
/// </summary>
public sealed record NativeTransitSnapshot(
    string Context,
    string ProjectId,
    long Revision,
    string VersionId,
    string PeriodId,
    int StartMinute,
    int EndMinute,
    string DesignHash,
    string InputHash,
    StaticMultimodal.Equilibrium_GPT.FrequencyGraphResult_GPT Network);

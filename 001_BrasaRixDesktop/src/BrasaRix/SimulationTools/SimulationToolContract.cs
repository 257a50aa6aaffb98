/*
 * Describes the simulation tools as a fixed table. Each row maps a mode and an action to the
 * backend command that carries it out, with a plain-text note of the expected arguments and
 * whether the row writes. Only two incoming command names are handled here. Callers pick rows by
 * mode, and transit rows serve both the frequency and schedule modes.
 */
namespace BrasaRix.SimulationTools;

internal static class SimulationToolContract
{
    internal const string Inspect = "simulation_inspect";
    internal const string Configure = "simulation_configure";
    /// <summary>
    /// The is pattern compares the strings exactly, so the match is case-sensitive.
    /// </summary>
    internal static bool Handles(string command) => command is Inspect or Configure;
    /// <summary>
    /// Transit rows are shared, so a transit catalog row matches "schedule" or "frequency", while a
    /// static row matches only "static".
    /// </summary>
    internal static bool MatchesMode(Operation operation, string mode) => operation.Mode == mode || (operation.Mode == "transit" && mode is "frequency" or "schedule");
    /// <summary>
    /// Several transit rows share the transit_study command and differ only by Action, so a lookup
    /// needs Action as well as Command to tell them apart. Arguments is descriptive text, not a
    /// schema, and nothing here checks it.
    /// </summary>
    internal static readonly Operation[] Operations =
    {
        new("static", "catalog", "static_study_catalog", "None. Returns settings, fingerprints and current executions."),
        new("static", "demand", "demand_model_read", "None. Returns native demand users and components."),
        new("static", "save", "static_study_save", "name, settings (the run_peak_assignment options without project identity), optional studyId and expectedStudyFingerprint for an update.", true),
        new("static", "run", "study_static_run", "studyId and expectedStudyFingerprint from the current catalogue.", true),
        new("dynamic", "catalog", "within_day_catalog", "Optional sourceStaticRunId; returns definitions, source keys, qualified references and areas."),
        new("dynamic", "save", "within_day_save", "name, sourceStaticRunId, expectedSourceKey, calculationMethod (dnl, due or tre), startSeconds, endSeconds, odIntervalMinutes, optional polygon or subnetworkAreaId, componentIds, assignmentTimeProfile, freeFlowThresholdPercent, physicalLoadingOnly and coupledStaticDynamic; for updates include id and version.", true),
        new("dynamic", "run", "within_day_run", "id, version, sourceStaticRunId and expectedSourceKey from the saved definition and current catalogue.", true),
        new("micro", "catalog", "subnetwork_catalog", "Optional microSource from the selected current catalogue entry; returns definitions and compatible source references."),
        new("micro", "save", "subnetwork_save", "name, startSeconds, endSeconds, odIntervalMinutes, microSource, expectedSourceKey, optional polygon or subnetworkAreaId; for updates include id and version.", true),
        new("micro", "run", "subnetwork_run", "id, version, microSource and expectedSourceKey from the saved definition and current catalogue.", true),
        new("day", "save", "day_study_save", "scenario from calendar_preview, optional studyId and expectedStudyFingerprint for an update.", true),
        new("transit", "catalog", "transit_study", "None. Lists the selected frequency or schedule mode's inputs, jobs and saved results."),
        new("transit", "read", "transit_study", "inputPath from the catalogue. Returns settings, source constraints and inputSha256. Frequency method IDs: standard, luce, gradient_projection, simple-deterministic, rigid_capacity. Schedule IDs: simple-deterministic, luce, split-gp."),
        new("transit", "prepare_project", "transit_study", "None. Prepares the selected mode from the current project service and demand.", true),
        new("transit", "save", "transit_study", "inputPath, expectedInputSha256, name, createNew, settings from read with the selected fields changed.", true),
        new("transit", "run", "transit_study", "inputPath and expectedInputSha256 from save or read; returns a runId for transport_methods_job.", true),
        new("map", "read", "simulation_presentation_read", "scope (static, dynamic, micro, frequency or schedule); returns the current style state and version."),
        new("map", "save", "simulation_presentation_save", "scope, version from read, and full state with updated direction gap, outlines, layers or transitDisplay.", true)
    };

    /// <summary>
    /// Writes defaults to false; only the save, run and prepare_project rows pass true.
    /// </summary>
    internal sealed record Operation(string Mode, string Action, string Command, string Arguments, bool Writes = false);
}

namespace BrasaRix.Desktop;

/// <summary>Whether a project holds the inputs a dynamic or a microscopic simulation needs.</summary>
sealed record SimulationReadiness(string ProjectId, long Revision, bool DynamicInputsReady, bool MicroscopicInputsReady, bool OsmPreparationRequired);

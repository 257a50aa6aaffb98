/*
 * Declares the async contract for behavioural runtime jobs: synthetic validation, calibration and
 * tabular source inspection. Each job is scoped to a project id and revision, can be cancelled,
 * and returns raw JSON.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal interface IBehaviouralRuntimeRunner
{
    Task<JsonElement> RunSyntheticValidationAsync(
        string projectId,
        long projectRevision,
        CancellationToken cancellationToken);

    Task<JsonElement> RunCalibrationAsync(
        string projectId,
        long projectRevision,
        string operation,
        JsonElement evidence,
        string sourceFileSha256,
        CancellationToken cancellationToken);

    Task<JsonElement> InspectTabularSourceAsync(
        string projectId,
        long projectRevision,
        JsonElement source,
        string sourceFileSha256,
        CancellationToken cancellationToken);
}

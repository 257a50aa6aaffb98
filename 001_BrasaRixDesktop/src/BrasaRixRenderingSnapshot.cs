/*
 * Immutable record that bundles a project's directory, database path, identity, revision, raw JSON
 * model and rendering projection.
 */
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixRenderingSnapshot(
    string ProjectDirectory,
    string DatabasePath,
    string ProjectId,
    string Name,
    long Revision,
    JsonElement Model,
    BrasaRixRenderingProjection Projection);

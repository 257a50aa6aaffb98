/*
 * Records for entity mutations: per-collection old and new JSON, geometry repairs, and a result
 * that combines the project, changed collections, entity count, dirty extent, render and history
 * changes.
 */
namespace BrasaRix.Desktop;

internal sealed record BrasaRixRenderEntityMutation(string Collection, string OldJson, string NewJson);
internal sealed record BrasaRixGeometryRepair(string Collection, string ElementId, string Method);

internal sealed record BrasaRixEntityMutationResult(BrasaRixProjectIdentity Project, IReadOnlyList<string> ChangedCollections, int ChangedEntities, BrasaRixSpatialExtent DirtyExtent, IReadOnlyList<BrasaRixRenderEntityMutation> RenderChanges, IReadOnlyList<BrasaRixRenderEntityMutation> HistoryChanges, IReadOnlyList<BrasaRixGeometryRepair>? GeometryRepairs = null);

using System.Text.Json.Nodes;
using BrasaRix.Desktop;

namespace BrasaRix.ElasticChains;

/// <summary>
/// Compiles an Elastic graph draft ("brasarix.elastic-graph/1": road, modal, freight and
/// fixed-transit blocks feeding one assignment block) into the multimodal loop input, merged into
/// the draft's saved base scenario. The graph rules are the page's: unique blocks, exactly the
/// demand and cost links, bounded controls and rows.
/// </summary>
internal static class NativeCompilation
{
    internal static Task<JsonObject> CompileAsync(BrasaRixProjectIdentity project, JsonObject draft) =>
        ElasticPage.CompileLegacyAsync(project, draft);
}

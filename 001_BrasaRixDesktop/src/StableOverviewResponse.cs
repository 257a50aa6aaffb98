/*
 * Patches the map controller's JavaScript source so that, once a complete overview exists, the
 * controller draws one pooled overview tile instead of streaming tiles. Compose applies five
 * exact-text replacements through Replace, each of which throws if its anchor is absent. It then
 * appends Script, which defines the functions the inserted calls depend on. The patches coordinate
 * through shared controller state: stableOverviewActive, stableOverview and stableSettleTimer.
 */
#pragma warning disable CA1416 // confined to Windows builds of the desktop-only executable.

namespace BrasaRix.Desktop;

/// <summary>Provides and composes a project-local response for the stable basemap transition.</summary>
internal static class StableOverviewResponse
{
    /// <summary>
    /// brasaRixHasStableOverview needs a ready, non-empty overview whose zoom is at or above a
    /// finite minimum original-geometry zoom. The layer builder bumps styleRevision only when the
    /// deck layer signature changes and pools the overview just once. It then stacks geometry
    /// first, optional arrow symbols next, and points last.
    /// </summary>
    internal const string Script=
        "function brasaRixHasStableOverview(controller) {\n"+
        "  const manifest=controller.manifest;\n"+
        "  return controller.overviewReady===true && controller.overview.size>0\n"+
        "    && Number.isFinite(manifest.originalGeometryMinimumZoom)\n"+
        "    && manifest.overviewZoom>=manifest.originalGeometryMinimumZoom;\n"+
        "}\n"+
        "function brasaRixStableOverviewLayers(map,controller,manifest) {\n"+
        "  const zoom=controller.currentZoom=getBrasaRixMapZoom(map);\n"+
        "  const styleSignature=JSON.stringify([Object.values(map.layers??{}).filter(layer=>layer.deck)\n"+
        "    .map(layer=>[layer.id,layer.visible,composeDeckLayerDefinition(layer)]),map.brasaRixNetworkView]);\n"+
        "  if(styleSignature!==controller.stableStyleSignature){\n"+
        "    controller.stableStyleSignature=styleSignature;controller.styleRevision=(controller.styleRevision??0)+1;\n"+
        "  }\n"+
        "  if(!controller.stableOverview){\n"+
        "    controller.overviewVisible=new Set(controller.overview.keys());\n"+
        "    controller.stableOverview=poolBrasaRixOverview(controller);\n"+
        "  }\n"+
        "  controller.stableOverviewActive=true;\n"+
        "  controller.retainedTiles=[];\n"+
        "  const tile=controller.stableOverview,layers=[];\n"+
        "  layers.push(...createBrasaRixTileLayers(map,brasaRixTileGeometryPass(tile,false),'brasarix-stable-overview',{},zoom));\n"+
        "  const symbols=createBrasaRixStableArrowSource(map,manifest,controller);\n"+
        "  if(symbols)layers.push(symbols);\n"+
        "  layers.push(...createBrasaRixTileLayers(map,brasaRixTileGeometryPass(tile,true),'brasarix-stable-overview/points',{},zoom));\n"+
        "  return layers;\n"+
        "}";

    internal static string Compose(string source)
    {
        source=Replace(source,
                       "controller.source = () => {\n      if (controller.disposed) return [];",
                       "controller.source = () => {\n      if (controller.disposed) return [];\n      if (brasaRixHasStableOverview(controller)) return brasaRixStableOverviewLayers(map, controller, manifest);");
        source=Replace(source,"controller.isViewportReady = () => {",
                       "controller.isViewportReady = () => {\n      if (controller.stableOverviewActive) return true;");
        // Adds the stable tile to the resident and visible sets before byte totals are summed, so
        // the totals that follow include it.
        source=Replace(source,"  const sumBytes = tiles =>",
                       "  if (controller.stableOverviewActive && controller.stableOverview) { resident.add(controller.stableOverview); visible.add(controller.stableOverview); }\n  const sumBytes = tiles =>");
        // Each interaction restarts a 100 ms timer, so onViewportLoad receives the stable overview
        // only once interactions pause, and never after disposal.
        source=Replace(source,
                       "      controller.interactionRevision++;\n      controller.scheduleRender();",
                       "      controller.interactionRevision++;\n      controller.scheduleRender();\n      if (controller.stableOverviewActive) {\n        clearTimeout(controller.stableSettleTimer);\n        controller.stableSettleTimer = setTimeout(() => { if (!controller.disposed) void controller.onViewportLoad([{content: controller.stableOverview}]); }, 100);\n      }");
        // Disposal cancels any pending settle timer and drops the pooled overview reference.
        source=Replace(source,"      controller.disposed = true;",
                       "      controller.disposed = true;\n      clearTimeout(controller.stableSettleTimer);\n      controller.stableOverview = null;");
        return source+"\n"+Script;
    }

    private static string Replace(string source,string before,string after)
    {
        // Anchors are written with \n, so if the source contains any CRLF they are converted to
        // match. Every occurrence is then replaced, not only the first.
        string newline=source.Contains("\r\n",StringComparison.Ordinal)?"\r\n":"\n";
        before=before.Replace("\n",newline,StringComparison.Ordinal);
        after=after.Replace("\n",newline,StringComparison.Ordinal);
        if(!source.Contains(before,StringComparison.Ordinal)) throw new InvalidOperationException("Stable overview integration changed.");
        return source.Replace(before,after,StringComparison.Ordinal);
    }
}

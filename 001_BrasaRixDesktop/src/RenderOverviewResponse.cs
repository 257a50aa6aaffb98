/*
 * Rewrites a JavaScript render script so that overview tiles arrive in one binary batch request
 * instead of one fetch per tile. It also makes the visible overview tiles merge into a single
 * pooled tile before they are drawn. Compose finds fixed source fragments, throws if a required
 * one is missing, puts in replacement code and then appends the Loader functions. The loader fills
 * controller.overview and its byte count after the first presentation settles. The pooling
 * function reads controller.overviewVisible and caches its merged tile in
 * controller.pooledOverview until the sorted visible keys change or the overview is cleared.
 */
namespace BrasaRix.Desktop;

internal static class RenderOverviewResponse
{
    /// <summary>
    /// The first function reads an 8-byte little-endian header: a fixed magic value, then a tile
    /// count from 0 to 512 that must equal manifest.overviewTiles.length. Each tile then has a
    /// 16-byte z, x, y, length record and its payload, so two tiles of 100 and 200 bytes need
    /// exactly 340 bytes. Keys are deleted from the expected set as they are read, so duplicate or
    /// unlisted tiles throw. A 404 returns false so the caller can fall back. The second function
    /// merges same-named groups into tightly packed arrays: a Float32 attribute with a 12-byte
    /// stride and size 2 gives step 3 and keeps two of every three values.
    /// </summary>
    internal const string Loader=
"async function loadBrasaRixOverviewBatch(controller, endpoint, manifest) {\n"+
"  const began = performance.now(), response = await fetch(endpoint + '/overview', {signal: controller.abortController.signal});\n"+
"  if (response.status === 404) return false;\n"+
"  if (!response.ok) throw new Error('The prepared rendering overview could not be read.');\n"+
"  const buffer = await response.arrayBuffer();\n"+
"  if (controller.disposed || controller.abortController.signal.aborted) return true;\n"+
"  if (buffer.byteLength < 8 || buffer.byteLength > 8 * 1024 * 1024 + 512 * 16 + 8) throw new Error('Invalid overview byte budget.');\n"+
"  const view = new DataView(buffer), count = view.getInt32(4, true);\n"+
"  if (view.getUint32(0, true) !== 0x31564f4d || count !== manifest.overviewTiles.length || count > 512 || count < 0) throw new Error('Invalid overview header.');\n"+
"  const expected = new Set(manifest.overviewTiles.map(t => t.join('/'))), decoded = new Map();\n"+
"  let offset = 8, payloadBytes = 0;\n"+
"  for (let i = 0; i < count; i++) {\n"+
"    if (offset + 16 > buffer.byteLength) throw new Error('Truncated overview header.');\n"+
"    const z = view.getInt32(offset, true), x = view.getInt32(offset + 4, true), y = view.getInt32(offset + 8, true), length = view.getInt32(offset + 12, true), key = [z,x,y].join('/');\n"+
"    offset += 16;\n"+
"    if (length < 0 || offset + length > buffer.byteLength || !expected.delete(key)) throw new Error('Invalid overview tile.');\n"+
"    const tile = decodeBrasaRixTile(buffer.slice(offset, offset + length), manifest.version >= 6);\n"+
"    if (!tile) throw new Error('Invalid overview geometry.');\n"+
"    decoded.set(key, tile); payloadBytes += tile.byteLength; offset += length;\n"+
"  }\n"+
"  if (offset !== buffer.byteLength || expected.size) throw new Error('Incomplete overview.');\n"+
"  controller.overview = decoded; controller.residentOverviewBytes = payloadBytes;\n"+
"  controller.timings.push({key:'overview',tiles:count,bytes:buffer.byteLength,requestAndDecodeMs:performance.now()-began,nativeMs:Number(response.headers.get('Server-Timing')?.split('dur=')[1]??NaN)});\n"+
"  return true;\n"+
"}\n"+
"function poolBrasaRixOverview(controller) {\n"+
"  const keys=[...controller.overviewVisible].sort(),signature=keys.join(';');\n"+
"  if(controller.pooledOverview?.signature===signature)return controller.pooledOverview.tile;\n"+
"  const batches=new Map();\n"+
"  for(const key of keys)for(const group of controller.overview.get(key)?.groups??[]){\n"+
"    let batch=batches.get(group.name);if(!batch)batches.set(group.name,batch={group,parts:[],length:0});\n"+
"    batch.parts.push(group);batch.length+=group.data.length;\n"+
"  }\n"+
"  let byteLength=0;const groups=[];\n"+
"  for(const {group,parts,length} of batches.values()){\n"+
"    const attributes={};\n"+
"    for(const [name,attribute] of Object.entries(group.data.attributes)){\n"+
"      const count=length*attribute.size,value=new attribute.value.constructor(count);let offset=0;\n"+
"      for(const part of parts){\n"+
"        const source=part.data.attributes[name],step=source.stride?source.stride/source.value.BYTES_PER_ELEMENT:source.size,start=(source.offset??0)/source.value.BYTES_PER_ELEMENT;\n"+
"        if(!Number.isInteger(step)||!Number.isInteger(start)||step<source.size||start<0||part.data.length>0&&start+(part.data.length-1)*step+source.size>source.value.length)throw new Error('Invalid overview coordinates.');\n"+
"        if(step===source.size&&start===0)value.set(source.value.subarray(0,part.data.length*source.size),offset);\n"+
"        else for(let row=0;row<part.data.length;row++)for(let axis=0;axis<source.size;axis++)value[offset+row*source.size+axis]=source.value[start+row*step+axis];\n"+
"        offset+=part.data.length*source.size;\n"+
"      }\n"+
"      attributes[name]={...attribute,value};delete attributes[name].stride;delete attributes[name].offset;byteLength+=value.byteLength;\n"+
"    }\n"+
"    groups.push({...group,data:{length,attributes},...(group.endpoints?{endpoints:parts.flatMap(p=>p.endpoints)}:{})});\n"+
"  }\n"+
"  const tile={groups,byteLength};controller.pooledOverview={signature,tile};return tile;\n"+
"}";
    /// <summary>
    /// Returns the rewritten script through StableOverviewResponse.Compose. The batch-loading
    /// rewrite must succeed. The pooling rewrites run only when the script already builds
    /// controller.overviewVisible. Within that branch the geometry and point fragments are checked,
    /// but the clear and statistics edits are replaced silently and do nothing if their text is
    /// absent.
    /// </summary>
    internal static string Compose(string source)
    {
        // Fragments are written with LF and converted to the source's line ending, so a script
        // that contains any CRLF is matched with CRLF throughout.
        string newline=source.Contains("\r\n",System.StringComparison.Ordinal) ? "\r\n" : "\n";
        // The per-tile loop to be replaced fetches overview tiles four at a time through
        // controller.loadTile and adds each tile to controller.overview and residentOverviewBytes.
        string old="    for (let start = 0; start < manifest.overviewTiles.length; start += 4) {\n      await Promise.all(manifest.overviewTiles.slice(start, start + 4).map(async ([z, x, y]) => {\n        const tile = await controller.loadTile({index: {z, x, y}, signal: controller.abortController.signal});\n        if (!tile) return;\n        controller.overview.set(tileId({z, x, y}), tile);\n        controller.residentOverviewBytes += tile.byteLength;\n      }));\n    }".Replace("\n",newline,System.StringComparison.Ordinal);
        // An ordinal Contains fails on any difference in whitespace or wording, so a changed
        // script stops here before any rewrite is applied.
        if(!source.Contains(old,System.StringComparison.Ordinal))throw new System.InvalidOperationException("Overview loading integration changed.");
        // Defers overview loading until controller.firstPresentation resolves, tracks it in
        // overviewPreparation and keeps overviewReady false meanwhile. A false result from the
        // batch loader runs the original loop in place of OVERVIEW_FALLBACK. Both paths end with
        // overviewReady true and a render request unless the controller is disposed. Errors other
        // than AbortError are logged and leave overviewReady false.
        string replacement="    controller.overviewReady = false;\n    controller.overviewPreparation = controller.firstPresentation.then(async () => {\n      if (controller.disposed) return;\n      try {\n        if (!await loadBrasaRixOverviewBatch(controller, endpoint, manifest)) {\n"+
"OVERVIEW_FALLBACK\n"+
"        }\n        if (controller.disposed) return;\n        controller.overviewReady = true;\n        controller.scheduleRender();\n      } catch (error) {\n        if (error?.name !== 'AbortError') console.error('BrasaRix overview preparation failed.', error);\n      }\n    });".Replace("OVERVIEW_FALLBACK","    for (let start = 0; start < manifest.overviewTiles.length; start += 4) {\n      await Promise.all(manifest.overviewTiles.slice(start, start + 4).map(async ([z, x, y]) => {\n        const tile = await controller.loadTile({index: {z, x, y}, signal: controller.abortController.signal});\n        if (!tile) return;\n        controller.overview.set(tileId({z, x, y}), tile);\n        controller.residentOverviewBytes += tile.byteLength;\n      }));\n    }",System.StringComparison.Ordinal).Replace("\n",newline,System.StringComparison.Ordinal);
        // Every occurrence is replaced, although the Contains check above only guarantees at least
        // one.
        source=source.Replace(old,replacement,System.StringComparison.Ordinal);
        if(source.Contains("controller.overviewVisible = new Set()",System.StringComparison.Ordinal)){
            // The per-tile geometry pass pushed one masked layer set for each visible overview
            // tile, using the id brasarix-overview/ followed by its key.
            string oldGeometryPass="      controller.overviewVisible = new Set();\n      if (useOverviewFallback) {\n        for (const [key, tile] of controller.overview) {\n          const [z,x,y]=key.split(\"/\").map(Number);\n          if (controller.selectedTiles.length && !pendingTiles.some(pending=>overlaps({z,x,y},pending.index))) continue;\n          controller.overviewVisible.add(key);\n          layers.push(...createBrasaRixTileLayers(map, brasaRixTileGeometryPass(tile, false),\n          \"brasarix-overview/\" + key, {extensions: maskExtensions, maskId: \"brasarix-detail-coverage\",\n            maskInverted: true, maskByInstance: false}, controller.currentZoom));\n        }\n      }".Replace("\n",newline,System.StringComparison.Ordinal);
            if(!source.Contains(oldGeometryPass,System.StringComparison.Ordinal))throw new System.InvalidOperationException("Overview geometry pooling integration changed.");
            // The replacement keeps the same visibility filter but only records keys, then builds
            // one layer set from the pooled tile, so the layer count no longer grows with the
            // number of visible overview tiles.
            source=source.Replace(oldGeometryPass,"      controller.overviewVisible = new Set();\n      if (useOverviewFallback) {\n        for (const [key] of controller.overview) {\n          const [z,x,y]=key.split(\"/\").map(Number);\n          if (controller.selectedTiles.length && !pendingTiles.some(pending=>overlaps({z,x,y},pending.index))) continue;\n          controller.overviewVisible.add(key);\n        }\n        const pooled = poolBrasaRixOverview(controller);\n        layers.push(...createBrasaRixTileLayers(map, brasaRixTileGeometryPass(pooled, false),\n          \"brasarix-overview/pooled\", {extensions: maskExtensions, maskId: \"brasarix-detail-coverage\",\n            maskInverted: true, maskByInstance: false}, controller.currentZoom));\n      }".Replace("\n",newline,System.StringComparison.Ordinal),System.StringComparison.Ordinal);
            // The point pass is changed the same way: one append of the pooled tile replaces one
            // append per visible tile.
            if(!source.Contains("  if (useOverviewFallback) for (const [key, tile] of controller.overview) if (!controller.overviewVisible || controller.overviewVisible.has(key)) append(tile, 'brasarix-overview/' + key, masked);",System.StringComparison.Ordinal))throw new System.InvalidOperationException("Overview point pooling integration changed.");
            source=source.Replace("  if (useOverviewFallback) for (const [key, tile] of controller.overview) if (!controller.overviewVisible || controller.overviewVisible.has(key)) append(tile, 'brasarix-overview/' + key, masked);","  if (useOverviewFallback) append(poolBrasaRixOverview(controller), 'brasarix-overview/pooled', masked);",System.StringComparison.Ordinal);
            // The pooling cache is keyed only by the visible key list, so clearing the overview
            // must drop it too; otherwise a reload with the same keys would return the old merged
            // tile.
            source=source.Replace("controller.overview.clear(); controller.loadedTiles.clear();","controller.overview.clear(); controller.loadedTiles.clear(); controller.pooledOverview=null;",System.StringComparison.Ordinal);
            // Reports the merged tile's byte size next to the resident overview bytes, or 0 before
            // any pooling has run.
            source=source.Replace("residentOverviewBytes: controller.residentOverviewBytes,","residentOverviewBytes: controller.residentOverviewBytes, pooledOverviewBytes: controller.pooledOverview?.tile?.byteLength ?? 0,",System.StringComparison.Ordinal);
        }
        // The Loader functions are appended after a newline so the rewritten code has definitions
        // for loadBrasaRixOverviewBatch and poolBrasaRixOverview.
        return StableOverviewResponse.Compose(source+"\n"+Loader);
    }
}

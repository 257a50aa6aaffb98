/*
 * Rewrites JavaScript source text for a GTFS transit import by exact-fragment substitution, and
 * each patch throws InvalidOperationException when its expected fragment is absent, so a script
 * that no longer matches fails instead of running half-patched. ComposeWorker adds a compact
 * finalize handler to a worker's handler table. ComposeTransit adds caches, indexed edge storage,
 * cordon anchors and time-sliced yielding to the transit finalization script, then prepends two
 * embedded scripts. Compose changes the importer so large networks finalize in-thread and smaller
 * ones use the compact worker handler. PatchTransit works on LF text, while PatchImporter follows
 * the importer's own line endings.
 */
using System;
using System.IO;
using System.Resources;

namespace BrasaRix.Desktop
{
    /// <summary>
    /// Stateless: each member takes script text or reads an embedded resource and returns a new
    /// string, so call order between members does not matter.
    /// </summary>
    static class GtfsImportResponse
    {
        /// <summary>
        /// Inserts a "transit.finalizeCompact" handler ahead of the existing "transit.finalize"
        /// entry in the same object literal. The new handler records the link count before calling
        /// the original handler, builds a delta against that count, drops its references to the
        /// full result and input, and returns the encoded delta. The inserted text mixes CRLF and
        /// LF breaks, and JavaScript accepts both.
        /// </summary>
        internal static string ComposeWorker(string source)
        {
            // string.Replace returns the input unchanged when nothing matches, so this check is
            // what turns a missing anchor into an exception.
            if (!source.Contains("  \"transit.finalize\": async data => {", StringComparison.Ordinal))
                throw new InvalidOperationException("Transit worker integration changed.");
            return source.Replace(
                "  \"transit.finalize\": async data => {",
                "  \"transit.finalizeCompact\": async data => {\r\n" +
                "    const originalLinkCount = data.model.links.length;\r\n" +
                "    let full = await handlers[\"transit.finalize\"](data);\r\n" +
                "    let delta = createBrasaRixTransitDelta(full, originalLinkCount);\r\n" +
                "    full = null; data.model = null; data.transit = null;\r\n" +
                "    const result = encodeBrasaRixTransitDelta(delta);delta = null;\r\n" +
                "    return result;\r\n" +
                "  },\n  \"transit.finalize\": async data => {",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Normalizes to LF, copies two slices of the unpatched script into standalone helpers,
        /// applies ordered patches, checks the bounds of the cooperative copies, and concatenates
        /// everything. Several patches rely on text inserted by earlier ones, so their order must
        /// be kept.
        /// </summary>
        internal static string ComposeTransit(string source)
        {
            // PatchTransit also normalizes its fragments to \n, so every match below assumes LF text.
            source = source.ReplaceLineEndings("\n");
            // Slices are taken before any patch runs, so the helper copies hold the original
            // eligible function and the original link-indexing loop.
            int start = source.IndexOf("  function eligible(", StringComparison.Ordinal);
            int end = source.IndexOf("  function spans(", start, StringComparison.Ordinal);
            // The indexing slice runs from the loop over links.entries() up to, but not including,
            // the tiles declaration.
            int indexStart = source.IndexOf("  for(const [ordinal,link] of links.entries())", StringComparison.Ordinal);
            int indexEnd = source.IndexOf("  const tiles =", indexStart, StringComparison.Ordinal);
            // Both slices must exist and end after they start. An empty or reversed range would
            // otherwise yield a malformed helper.
            if (start < 0 || end <= start || indexStart < 0 || indexEnd <= indexStart)
                throw new InvalidOperationException("Shared transit reference policy boundaries changed.");
            // The first helper wraps the copied eligible body in a function that takes the network
            // and supplies types from netw.ltyps. The second runs the copied loop and then rejects
            // duplicate ids after string conversion, so links with ids 7 and "7" give a set of
            // size 1 against 2 links and throw.
            string helper = "\nfunction brasaRixTransitReferenceEligible(netw,link,mode,wayIds=null,level='0'){const types=netw.ltyps??{};\n" +
                source[start..end] +
                "\nreturn eligible(link,mode,wayIds,level);}\nfunction brasaRixPrepareReferenceIdentities(netw){const links=netw.links??[];\n" +
                source[indexStart..indexEnd] +
                "\nif(new Set(links.map(link=>String(link.properties.id))).size!==links.length)throw Error('Duplicate physical reference identities.');}\n";

            // Adds three more caches next to graphCache in the same declaration, so they share the
            // scope in which graphCache is used.
            source = PatchTransit(source,
                "const graphCache = new Map();",
                "const graphCache = new Map(), physicalCache = new Map(), reconstructionCache = new Map(), projectionPermissions=new Map();");
            source = PatchTransit(source,
                "const bound=new Set();let mapped=0,unresolved=0;",
                "const bound=new Set();let mapped=0,unresolved=0,cachedServiceMode=null,completedRoutes=0;");
            // Logs progress once every 100 routes. With 250 routes it fires at 100 and 200. The
            // typeof guard keeps scripts without logBrowserEvent from throwing.
            source = PatchTransit(source,
                "for(const route of routes){let reconstructed;",
                "for(const route of routes){if(++completedRoutes%100===0 && typeof logBrowserEvent==='function')logBrowserEvent('info','Transit infrastructure progress.',{event:'transport.transit.phase',phase:'infrastructure_progress',completed:completedRoutes,total:routes.length,links:links.length});let reconstructed;");
            // Builds a key from mode plus level, for example "tram:1:bridge" for layer 1 on a
            // bridge. When the key changes, the graph, physical and broad-candidate caches are
            // cleared, so they only hold entries for the current mode and level.
            source = PatchTransit(source,
                "const level=String(p.osm?.layer??0)+(p.osm?.bridge?':bridge':'')+(p.osm?.tunnel?':tunnel':'');",
                "const level=String(p.osm?.layer??0)+(p.osm?.bridge?':bridge':'')+(p.osm?.tunnel?':tunnel':'');\n    const serviceMode=mode+':'+level;if(cachedServiceMode!==serviceMode){graphCache.clear();physicalCache.clear();broadCandidateCache.clear();cachedServiceMode=serviceMode;}");
            // Edges now live in edgeStore and are referred to by handle. Edges appended since the
            // last broad query wait in pendingBroadEdges and are merged into broadEdges in
            // edgeStore.compare order only when broadIndexedEdges is called.
            source = PatchTransit(source,
                "const tiles = new Map(), longEdges = [], byId = new Map(links.map(l => [String(l.properties.id), l]));",
                "const tiles = new Map(), longEdges = [], byId = new Map(links.map(l => [String(l.properties.id), l]));\n  const edgeStore=createBrasaRixTransitEdgeStore(),longEdgeIndex=createBrasaRixTransitLongEdgeIndex(),broadCandidateCache=new Map();let broadEdges=[], pendingBroadEdges=[];\n  function broadIndexedEdges(){if(pendingBroadEdges.length){broadEdges=mergeBrasaRixTransitEdges(broadEdges,pendingBroadEdges,edgeStore.compare);pendingBroadEdges=[];}return broadEdges;}");
            // Indexing a new link can change any candidate pool or reconstruction, so both caches
            // are cleared on every call.
            source = PatchTransit(source,
                "function index(link) {",
                "function index(link) {\n    broadCandidateCache.clear();reconstructionCache.clear();");
            source = PatchTransit(source,
                "const line=link.geometry?.type==='LineString'?link.geometry.coordinates:[], lengths=[];let total=0;",
                "const roadIndex=edgeStore.addRoad(link),line=link.geometry?.type==='LineString'?link.geometry.coordinates:[], lengths=[];let total=0;");
            // The edge becomes a handle from edgeStore.append rather than an object with a and b,
            // which is why the following patch reads endpoints from line instead of edge.
            source = PatchTransit(source,
                "const edge={link,a:line[i-1],b:line[i],from:before/total,to:(before+lengths[i-1])/total};before+=lengths[i-1];",
                "const edge=edgeStore.append(roadIndex,i-1,before/total,(before+lengths[i-1])/total);before+=lengths[i-1];");
            source = PatchTransit(source,
                "const keys=cells(edge.a,edge.b);",
                "const keys=cells(line[i-1],line[i]);");
            source = PatchTransit(source,
                "if(!keys){longEdges.push(edge);continue;}",
                "if(!keys){longEdges.push(edge);longEdgeIndex.add(edge,line[i-1],line[i]);continue;}");
            // Each tile group records its creation order in tileOrder, and edgeStore.touchTile
            // receives that order. Every indexed edge is also queued for the broad list.
            source = PatchTransit(source,
                "for(const key of keys){if(!tiles.has(key))tiles.set(key,[]);tiles.get(key).push(edge);}",
                "for(const key of keys){if(!tiles.has(key)){const group=[];group.tileOrder=tiles.size;tiles.set(key,group);}const group=tiles.get(key);group.push(edge);edgeStore.touchTile(edge,group.tileOrder);}\n      pendingBroadEdges.push(edge);");
            // Eligibility filtering moves into pool building. With tile keys, nearby long edges
            // plus tile edges are used. Without keys but with a corridor, corridor edges are
            // sorted by edgeStore.compare. Otherwise a broad list keyed by mode, level and way ids
            // is cached with at most 4 entries, dropping the earliest-inserted key first (Map keys
            // iterate in insertion order). When longEdgeIndex.query gives null or undefined, all
            // long edges are used.
            source = PatchTransit(source,
                "const keys=cells(a,b,.0003),pool=new Set(longEdges);\n    if(keys)for(const key of keys)for(const edge of tiles.get(key)??[])pool.add(edge);\n    else for(const group of tiles.values())for(const edge of group)pool.add(edge);",
                "const keys=cells(a,b,.0003),keep=edge=>eligible(edgeStore.link(edge),mode,wayIds,level),nearbyLong=longEdgeIndex.query(a,b)??longEdges;let pool;\n    if(keys){pool=new Set(nearbyLong.filter(keep));for(const key of keys)for(const edge of tiles.get(key)??[])if(keep(edge))pool.add(edge);}\n    else{const corridor=brasaRixTransitLongQueryCells(a,b,tileSize);if(corridor){const selected=new Set();for(const key of corridor)for(const edge of tiles.get(key)??[])if(keep(edge))selected.add(edge);pool=nearbyLong.filter(keep).concat([...selected].sort(edgeStore.compare));}\n      else{const key=JSON.stringify([mode,level,wayIds?[...wayIds]:null]);let broad=broadCandidateCache.get(key);if(!broad){broad=broadIndexedEdges().filter(keep);if(broadCandidateCache.size>=4)broadCandidateCache.delete(broadCandidateCache.keys().next().value);broadCandidateCache.set(key,broad);}pool=nearbyLong.filter(keep).concat(broad);}}");
            // Pools now hold edge handles, so each handle is read back into an edge object before
            // its link is checked.
            source = PatchTransit(source, "for(const edge of pool){if(!eligible(edge.link,mode,wayIds,level))continue;", "for(const edgeId of pool){const edge=edgeStore.read(edgeId);if(!eligible(edge.link,mode,wayIds,level))continue;");
            // roadById replaces the Set of its keys, because Map.has answers the same membership
            // test. When routingEvidence is passed, it gains a canReach check that requires both
            // ids in the graph.
            source = PatchTransit(source,
                "const {gr,roadById}=cached,allowed=new Set(roadById.keys());",
                "const {gr,roadById}=cached,allowed=roadById; if(routingEvidence)routingEvidence.canReach=(a,b)=>roadById.has(a)&&roadById.has(b)&&cached.canReach(gr.nodeDict[a],gr.nodeDict[b]);");
            // Unknown roads are filtered out while the pool is filled, not afterwards.
            source = PatchTransit(source,
                "const pool=new Set(longEdges),keys=cells(point,point,.002);\n      for(const key of keys??[])for(const edge of tiles.get(key)??[])pool.add(edge);",
                "const pool=new Set(longEdges.filter(edge=>allowed.has(String(edgeStore.link(edge).properties.id)))),keys=cells(point,point,.002);\n      for(const key of keys??[])for(const edge of tiles.get(key)??[]){if(allowed.has(String(edgeStore.link(edge).properties.id)))pool.add(edge);}");
            source = PatchTransit(source,
                "for(const edge of pool){const id=String(edge.link.properties.id);if(!allowed.has(id))continue;",
                "for(const edgeId of pool){const edge=edgeStore.read(edgeId),id=String(edge.link.properties.id);if(!allowed.has(id))continue;");
            // The physical link list includes links whose support source is osm_members, so adding
            // such a link invalidates that cache.
            source = PatchTransit(source,
                "links.push(link);byId.set(id,link);index(link);return link;",
                "links.push(link);byId.set(id,link);index(link);if(source==='osm_members')physicalCache.clear();return link;");
            // Memoizes the physical list per mode and level. Every caller for the same key gets
            // the same array instance.
            source = PatchTransit(source,
                "return links.filter(l=>eligible(l,mode,null,level)&&l.properties.tail!=null&&l.properties.head!=null\n      && (!l.properties.transit_support||l.properties.transit_support.source==='osm_members')\n      );",
                "const key=JSON.stringify([mode,level]);if(!physicalCache.has(key))physicalCache.set(key,links.filter(l=>eligible(l,mode,null,level)&&l.properties.tail!=null&&l.properties.head!=null\n      && (!l.properties.transit_support||l.properties.transit_support.source==='osm_members')\n      ));return physicalCache.get(key);");
            // Handles two forms of the graph-building block, with or without only-turn handling,
            // and replaces both with the same code. Turns with delay -2 become allowed targets per
            // from/via pair, and other negative delays become banned triples. For bus, roadWayTurn
            // rows are also passed. graphCache is cleared before each set, so it holds one graph.
            if (source.Contains("const gr=graphBuilder(),outgoing=new Map(),roadById=new Map(),turns=new Set(),onlyTargets=new Map();", StringComparison.Ordinal))
                source = PatchTransit(source,
                    "      const gr=graphBuilder(),outgoing=new Map(),roadById=new Map(),turns=new Set(),onlyTargets=new Map();\r\n" +
                    "      for(const turn of netw.turns??[]){const t=turn.properties??turn;\r\n" +
                    "        if(Number(t.delay)===-2){const key=JSON.stringify([String(t.from),String(t.via)]);if(!onlyTargets.has(key))onlyTargets.set(key,new Set());onlyTargets.get(key).add(String(t.to));}\r\n" +
                    "        else if(Number(t.delay)<0)turns.add(JSON.stringify([String(t.from),String(t.via),String(t.to)]));}\r\n" +
                    "      for(const road of physical){const p=road.properties,id=String(p.id);roadById.set(id,road);gr.addNode(id);if(!outgoing.has(String(p.tail)))outgoing.set(String(p.tail),[]);outgoing.get(String(p.tail)).push(road);}\r\n" +
                    "      for(const road of physical)for(const next of outgoing.get(String(road.properties.head))??[]){\r\n" +
                    "        const allowed=onlyTargets.get(JSON.stringify([String(road.properties.tail),String(road.properties.head)]));\r\n" +
                    "        if(allowed&&!allowed.has(String(next.properties.head)))continue;\r\n" +
                    "        if(turns.has(JSON.stringify([String(road.properties.tail),String(road.properties.head),String(next.properties.head)])))continue;\r\n" +
                    "        gr.addLink(String(road.properties.id),String(next.properties.id),mode,String(next.properties.id),1);\r\n      }\r\n" +
                    "      cached={gr,roadById};graphCache.set(key,cached);",
                    "      const turns=new Set(),onlyTargets=new Map();\r\n" +
                    "      for(const turn of netw.turns??[]){const t=turn.properties??turn;\r\n" +
                    "        if(Number(t.delay)===-2){const key=JSON.stringify([String(t.from),String(t.via)]);if(!onlyTargets.has(key))onlyTargets.set(key,new Set());onlyTargets.get(key).add(String(t.to));}\r\n" +
                    "        else if(Number(t.delay)<0)turns.add(JSON.stringify([String(t.from),String(t.via),String(t.to)]));}\r\n" +
                    "      graphCache.clear();cached=buildBrasaRixTransitPhysicalGraph(physical,turns,distance,onlyTargets,mode==='bus'?(netw.turns??[]).map(row=>(row.properties??row).roadWayTurn).filter(Boolean):[]);graphCache.set(key,cached);");
            else
                source = PatchTransit(source,
                    "      const gr=graphBuilder(),outgoing=new Map(),roadById=new Map(),turns=new Set();\r\n" +
                    "      for(const turn of netw.turns??[]){const t=turn.properties??turn;if(Number(t.delay)<0)turns.add(JSON.stringify([String(t.from),String(t.via),String(t.to)]));}\r\n" +
                    "      for(const road of physical){const p=road.properties,id=String(p.id);roadById.set(id,road);gr.addNode(id);if(!outgoing.has(String(p.tail)))outgoing.set(String(p.tail),[]);outgoing.get(String(p.tail)).push(road);}\r\n" +
                    "      for(const road of physical)for(const next of outgoing.get(String(road.properties.head))??[]){\r\n" +
                    "        if(turns.has(JSON.stringify([String(road.properties.tail),String(road.properties.head),String(next.properties.head)])))continue;\r\n" +
                    "        gr.addLink(String(road.properties.id),String(next.properties.id),mode,String(next.properties.id),1);\r\n      }\r\n" +
                    "      cached={gr,roadById};graphCache.set(key,cached);",
                    "      const turns=new Set(),onlyTargets=new Map();\r\n" +
                    "      for(const turn of netw.turns??[]){const t=turn.properties??turn;\r\n" +
                    "        if(Number(t.delay)===-2){const key=JSON.stringify([String(t.from),String(t.via)]);if(!onlyTargets.has(key))onlyTargets.set(key,new Set());onlyTargets.get(key).add(String(t.to));}\r\n" +
                    "        else if(Number(t.delay)<0)turns.add(JSON.stringify([String(t.from),String(t.via),String(t.to)]));}\r\n" +
                    "      graphCache.clear();cached=buildBrasaRixTransitPhysicalGraph(physical,turns,distance,onlyTargets,mode==='bus'?(netw.turns??[]).map(row=>(row.properties??row).roadWayTurn).filter(Boolean):[]);graphCache.set(key,cached);");
            // Must follow the graph patch, since that patch's replacement text contains this
            // fragment. Turns flagged by Compose as automatic bus references are then skipped for
            // every mode except bus.
            source = PatchTransit(source,
                "for(const turn of netw.turns??[]){const t=turn.properties??turn;",
                "for(const turn of netw.turns??[]){const t=turn.properties??turn;if(t.automatic_bus_road_reference&&mode!=='bus')continue;");

            // The new parameters have defaults, so existing three-argument calls behave as before,
            // using stopById for shapes and no fixed anchors.
            source = PatchTransit(source,
                "function reconstruct(route,mode,level) {",
                "function reconstruct(route,mode,level,fixedAnchors=null,shapeStops=stopById,routingEvidence=null) {");
            source = PatchTransit(source,
                "const fromPoint=stopById.get(String(routeProps.stops[k-1])).geometry.coordinates,toPoint=stopById.get(String(routeProps.stops[k])).geometry.coordinates;",
                "const fromPoint=shapeStops.get(String(routeProps.stops[k-1])).geometry.coordinates,toPoint=shapeStops.get(String(routeProps.stops[k])).geometry.coordinates;");
            // Stops carrying physical_cordon_candidates bypass the normal anchor search. Their
            // list must be a non-empty array on a cordon stop in a physical_cordon_context_v3
            // route. Each anchor needs an allowed id, a finite fraction from 0 to 1, and a finite
            // non-negative hint distance. Anchors get offset 0 and keep the hint for cost.
            source = PatchTransit(source,
                "function anchors(stop){",
                "function anchors(stop){\r\n" +
                "      const exact=stop?.properties?.physical_cordon_candidates;\r\n" +
                "      if(exact!==undefined){\r\n" +
                "        if(!stop.properties.transit_cordon_stop||routeProps.territorial_context?.method!=='physical_cordon_context_v3'||!Array.isArray(exact)||!exact.length)\r\n" +
                "          throw Error('Invalid derived physical cordon anchor.');\r\n" +
                "        return exact.map(anchor=>{\r\n" +
                "          const id=String(anchor.id);\r\n" +
                "          if(!allowed.has(id)||!Number.isFinite(anchor.fraction)||anchor.fraction<0||anchor.fraction>1||\r\n" +
                "              !Number.isFinite(anchor.hintDistanceMetres)||anchor.hintDistanceMetres<0)throw Error('Derived cordon reference interval changed.');\r\n" +
                "          return {id,fraction:anchor.fraction,offset:0,physicalCordon:true,cordonHintDistanceMetres:anchor.hintDistanceMetres};\r\n" +
                "        });\r\n" +
                "      }");
            // Opens a retry loop whose closing braces come from the later publish patch. Candidate
            // lists are cut to 8, then 16, 32 and so on. Results are cached by mode, level,
            // territorial signature and sorted hint ways, and cache hits return copies of rows,
            // links and cordon objects so callers cannot change cached entries.
            source = PatchTransit(source,
                "const candidates=routeProps.stops.map(id=>anchors(stopById.get(String(id))));",
                "const allCandidates=routeProps.stops.map((id,i)=>fixedAnchors?.has(i)?[fixedAnchors.get(i)]:anchors(shapeStops.get(String(id))));\r\n" +
                "    const cacheKey=routeProps.territorial_context?.cacheSignature?JSON.stringify([mode,level,routeProps.territorial_context.cacheSignature,[...hintWays].sort()]):null;\r\n" +
                "    const copyResolved=rows=>rows.map(row=>({...row,links:row.links.map(part=>({...part})),...(row.fromCordon?{fromCordon:{...row.fromCordon}}:{}),...(row.toCordon?{toCordon:{...row.toCordon}}:{})}));\r\n" +
                "    if(cacheKey&&reconstructionCache.has(cacheKey))return copyResolved(reconstructionCache.get(cacheKey));\r\n" +
                "    for(let candidateLimit=8;;candidateLimit*=2){\r\n" +
                "    const candidates=allCandidates.map(list=>list.slice(0,candidateLimit));");
            // Only the final stop's candidates go through the terminal cordon filter. Earlier
            // stops use their lists unchanged.
            source = PatchTransit(source,
                "for(const dest of candidates[k]){",
                "const destinations=k===candidates.length-1?brasaRixTerminalCordonCandidates(candidates[k],states,closedLeg,cached,weights):candidates[k];\n      for(const dest of destinations){");
            // Adds the cordon hint to the anchor's cost. Offset 10 with hint 5 costs (10+5)*8=120
            // instead of 80. Anchors without a hint add 0.
            source = PatchTransit(source,
                "anchor.offset*8",
                "(anchor.offset+(anchor.cordonHintDistanceMetres??0))*8");
            source = PatchTransit(source,
                "dest.offset*8",
                "(dest.offset+(dest.cordonHintDistanceMetres??0))*8");
            // Copies cordon anchor id, fraction and hint into the resolved leg, so cached copies
            // and callers can see which ends came from cordons.
            source = PatchTransit(source,
                "maxAnchorDistanceMetres:Math.max(from.offset,dest.offset)",
                "maxAnchorDistanceMetres:Math.max(from.offset,dest.offset),...(from.physicalCordon?{fromCordon:{id:from.id,fraction:from.fraction,hintDistanceMetres:from.cordonHintDistanceMetres}}:{}),...(dest.physicalCordon?{toCordon:{id:dest.id,fraction:dest.fraction,hintDistanceMetres:dest.cordonHintDistanceMetres}}:{})");
            // Returns when every leg found links or no candidate list was cut. If the largest list
            // has 20 entries, limits 8 and 16 can retry, but at 32 nothing is cut, so the result
            // is returned even with empty legs. Cache size is capped at 2048 by dropping the
            // earliest-inserted key.
            source = PatchTransit(source,
                "publish(states);return resolved;",
                "publish(states);\r\n" +
                "    if(resolved.every(leg=>leg.links.length)||allCandidates.every(list=>list.length<=candidateLimit)){\r\n" +
                "      if(cacheKey){if(reconstructionCache.size>=2048)reconstructionCache.delete(reconstructionCache.keys().next().value);reconstructionCache.set(cacheKey,copyResolved(resolved));}\r\n" +
                "      return resolved;\r\n" +
                "    }\r\n    }");

            // Weights are computed on demand from lengths stored with the cached graph instead of
            // being rebuilt for every road. A 50 m road, guided but without affinity and off a
            // non-empty hint set, costs 50*4*3=600. Costs never fall below 0.01.
            source = PatchTransit(source,
                "    const weights=new Map(),lengths=new Map();\r\n" +
                "    for(const road of physical){const p=road.properties,coords=road.geometry.coordinates;\r\n" +
                "      let length=0;for(let i=1;i<coords.length;i++)length+=distance(coords[i-1],coords[i]);\r\n" +
                "      let factor=guided?(affinity.has(String(p.id))?1:4):1;\r\n" +
                "      if(hintWays.size)factor*=hintWays.has(String(p.osm?.id))?1:3;\r\n" +
                "      lengths.set(String(p.id),length);weights.set(String(p.id),Math.max(.01,length*factor));\r\n    }\r\n" +
                "    for(let i=0;i<gr.costs.length;i++)gr.costs[i]=weights.get(gr.infos[i]);",
                "    const lengths=cached.lengths;\r\n" +
                "    const weights={get(id){const p=roadById.get(id).properties;\r\n" +
                "      let factor=guided?(affinity.has(id)?1:4):1;\r\n" +
                "      if(hintWays.size)factor*=hintWays.has(String(p.osm?.id))?1:3;\r\n" +
                "      return Math.max(.01,lengths.get(id)*factor);\r\n" +
                "    }};\r\n    gr.setCosts(id=>weights.get(id));");
            // Origins that cached.canReach rules out are dropped, and the destination is skipped
            // when none remain, so no tree is built for a target that cannot be reached.
            source = PatchTransit(source,
                "const tree=shortestDestTree([...origins],target,gr,{withSucc:true,wMax:100000,nBuck:20000});",
                "const reachableOrigins=[...origins].filter(origin=>cached.canReach(origin,target));if(!reachableOrigins.length)continue;\n        const tree=brasaRixTransitTree(states,dest,closedLeg,cached,weights,reachableOrigins);");
            // Routes using project_source_shape are matched once per route, since reconstructed
            // stays set across segments. The 'project:' prefix keeps these keys apart from
            // JSON-array keys in the same cache. nearby turns metres into a degree box using
            // 111195 m per degree of latitude, widening longitude by 1/cos(latitude) with a 0.01
            // floor. For 100 m at 60° latitude, dy≈0.0009 and dx≈0.0018. continue skips the
            // ordinary reason handling.
            source = PatchTransit(source,
                "      let reason=sp.geometry_source",
                "      if(p.gtfsReferenceMethod==='project_source_shape'){\r\n" +
                "        if(reconstructed===undefined){\r\n" +
                "          const key=p.territorial_context?.cacheSignature?'project:'+mode+':'+level+':'+p.territorial_context.cacheSignature:null;\r\n" +
                "          reconstructed=key?reconstructionCache.get(key):null;\r\n" +
                "          if(!reconstructed){\r\n" +
                "            const permissionKey=mode+':'+level;\r\n" +
                "            if(!projectionPermissions.has(permissionKey))projectionPermissions.set(permissionKey,brasaRixProjectionPermission(netw,mode,networkLinks(mode,level)));\r\n" +
                "            const nearby=(point,metres)=>{\r\n" +
                "              const dy=metres/111195,dx=dy/Math.max(.01,Math.abs(Math.cos(point[1]*Math.PI/180)));\r\n" +
                "              const a=[point[0]-dx,point[1]-dy],b=[point[0]+dx,point[1]+dy];\r\n" +
                "              const pool=new Set(longEdgeIndex.query(a,b)??longEdges);\r\n" +
                "              for(const cell of cells(a,b)??[])for(const edge of tiles.get(cell)??[])pool.add(edge);\r\n" +
                "              const result=[];\r\n" +
                "              for(const index of pool){const road=edgeStore.link(index);\r\n" +
                "                if(eligible(road,mode,null,level)&&(!road.properties.transit_support||road.properties.transit_support.source==='osm_members'))\r\n" +
                "                  result.push(edgeStore.read(index));}\r\n" +
                "              return result;\r\n" +
                "            };\r\n" +
                "            reconstructed=brasaRixMatchServiceLegs(route,segments,stopById,nearby,projectionPermissions.get(permissionKey),distance,(sub,fixed,shapeStops,evidence)=>reconstruct(sub,mode,level,fixed,shapeStops,evidence),byId);\r\n" +
                "            if(key){if(reconstructionCache.size>=2048)reconstructionCache.delete(reconstructionCache.keys().next().value);reconstructionCache.set(key,reconstructed);}\r\n" +
                "          }\r\n" +
                "        }\r\n" +
                "        const match=reconstructed[segmentIndex],ok=!!match?.links.length;\r\n" +
                "        sp.supportPath={schema:'netw.transit-support/1',status:ok?'mapped':'unresolved',links:match?.links??[]};\r\n" +
                "        if(ok){const {links:parts,...evidence}=match;sp.supportPath.reconstruction=evidence;mapped++;}\r\n" +
                "        else{sp.supportPath.reason=match?.reason??'shape_projection_incomplete';unresolved++;}\r\n" +
                "        continue;\r\n      }\r\n      let reason=sp.geometry_source");

            // Both embedded scripts must be present. The using declarations dispose the streams
            // when the method returns.
            using var projectionStream = typeof(GtfsImportResponse).Assembly
                .GetManifestResourceStream("BrasaRix.Desktop.Results.transit-shape-projection.js")
                ?? throw new InvalidOperationException("Transit shape projection resource is missing.");
            using var projectionReader = new StreamReader(projectionStream);
            using var graphStream = typeof(GtfsImportResponse).Assembly
                .GetManifestResourceStream("BrasaRix.Desktop.Results.transit-physical-graph.js")
                ?? throw new InvalidOperationException("Transit physical graph adapter is missing.");
            using var graphReader = new StreamReader(graphStream);

            // The cooperative copy covers from the finalization function up to the segment
            // materializer, and the bind copy runs to the end of the script.
            int finalizationStart = source.IndexOf("function importTransitNetworkFinalization(", StringComparison.Ordinal);
            int finalizationEnd = source.IndexOf("function materializeTransitLineSegments(", finalizationStart, StringComparison.Ordinal);
            int bindStart = source.IndexOf("function bindTransitInfrastructureSupport(", StringComparison.Ordinal);
            // Because the bind copy takes everything after its start, the bind function must come
            // last and the script must end with a closing brace.
            if (finalizationStart < 0 || finalizationEnd <= finalizationStart || bindStart <= finalizationEnd
                || !source[bindStart..].TrimEnd().EndsWith("}", StringComparison.Ordinal))
                throw new InvalidOperationException("Transit cooperative function boundaries changed.");
            // Copies rather than moves: the synchronous originals stay in the source, and the
            // async copy calls the async bind copy and awaits build.
            string cooperative = source[finalizationStart..finalizationEnd]
                .Replace("function importTransitNetworkFinalization(", "async function brasaRixFinalizeTransitCooperative(", StringComparison.Ordinal)
                .Replace("bindTransitInfrastructureSupport]", "brasaRixBindTransitCooperative]", StringComparison.Ordinal)
                .Replace("    build(netw);", "    await build(netw);", StringComparison.Ordinal);
            // Measures 16 ms slices with performance.now() and yields through a zero-delay
            // setTimeout when a slice runs over. The slice variable is declared in the
            // link-indexing replacement and reused in the route loop, so that loop must come later
            // in the same scope.
            string bindCooperative = source[bindStart..]
                .Replace("function bindTransitInfrastructureSupport(", "async function brasaRixBindTransitCooperative(", StringComparison.Ordinal)
                .Replace("for(const link of links)index(link);", "let brasaRixSliceStarted=performance.now();for(const link of links){index(link);if(performance.now()-brasaRixSliceStarted>=16){await brasaRixTransitYield();brasaRixSliceStarted=performance.now();}}", StringComparison.Ordinal)
                .Replace("for(const route of routes){", "for(const route of routes){if(performance.now()-brasaRixSliceStarted>=16){await brasaRixTransitYield();brasaRixSliceStarted=performance.now();}", StringComparison.Ordinal);
            // Replace gives no sign of whether it matched, so each expected edit is checked in the
            // result.
            if (!cooperative.Contains("await build(netw);", StringComparison.Ordinal)
                || !cooperative.Contains("brasaRixBindTransitCooperative]", StringComparison.Ordinal)
                || !bindCooperative.Contains("let brasaRixSliceStarted=", StringComparison.Ordinal))
                throw new InvalidOperationException("Transit cooperative yield integration changed.");

            // Output order: projection script, graph adapter, patched source, yield helper,
            // cooperative copies, and finally the copied reference helpers.
            return projectionReader.ReadToEnd() + "\n" + graphReader.ReadToEnd() + "\n" + source +
                "\nfunction brasaRixTransitYield(){return new Promise(resolve=>setTimeout(resolve,0));}\n" +
                cooperative + "\n" + bindCooperative + helper;
        }

        /// <summary>
        /// Reads the embedded geometry script again on every access, and nothing is cached.
        /// </summary>
        internal static string GeometryScript
        {
            get
            {
                using Stream stream = typeof(GtfsImportResponse).Assembly
                    .GetManifestResourceStream("BrasaRix.Desktop.GtfsReferenceGeometry.js")
                    ?? throw new InvalidOperationException("GTFS reference geometry adapter is missing.");
                using StreamReader reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Applies the importer patches in order and returns the patched text. A missing fragment
        /// throws before the rest are applied.
        /// </summary>
        internal static string Compose(string importer)
        {
            // deferRefresh defaults to false, so existing callers still refresh the GIS file after
            // import.
            importer = PatchImporter(importer,
                "async function importTransitFromScheduleGTFS(map, gtfs) {",
                "async function importTransitFromScheduleGTFS(map, gtfs, {deferRefresh = false} = {}) {");
            importer = PatchImporter(importer,
                "    map.modified = {};\n    await updateGisFile(map);",
                "    map.modified = {};\n    if (!deferRefresh) await updateGisFile(map);");
            // Builds the turn list from file turns, policy bus reference turns, modal bus turns,
            // and identified way rules wrapped as roadWayTurn. The latter two are flagged
            // automatic_bus_road_reference, which the transit patch uses to skip them for other
            // modes.
            importer = PatchImporter(importer,
                "const model = {nodes: [], links: file.links, ltyps: file.ltyps, turns: file.turns, stops: file.stops,\n      transit_routes: getTransportModelTransitRoutes(file), line_segments: file.line_segments || [], ttyps: file.ttyps};",
                "const model = createBrasaRixTransitInput({nodes: [], links: file.links, ltyps: file.ltyps, turns: [...(file.turns??[]),...(file.infos?.automatic_import_policy?.bus_reference_turns??[]),...(file.infos?.automatic_import_policy?.modal_turns?.bus??[]).map(t=>({...t,automatic_bus_road_reference:true})),...(file.infos?.automatic_import_policy?.identified_way_turns??[]).map(rule=>({roadWayTurn:rule,automatic_bus_road_reference:true}))], stops: file.stops, transit_routes: getTransportModelTransitRoutes(file), line_segments: file.line_segments || [], ttyps: file.ttyps});");
            // With 100000 or more links, finalization runs in this thread through the cooperative
            // copy. Below that, it uses the compact worker handler, and the model and GTFS data
            // are released once the worker reports 'started'. Either path finishes by checking
            // that file.links is the same array and applying the delta to shallow copies.
            importer = PatchImporter(importer,
                "const result = await runProcedureWorker(\"transit.finalize\", {model, transit: gtfs});",
                "const originalLinks = file.links;\r\n" +
                "    let result;\r\n" +
                "    if (originalLinks.length >= 100000) {\r\n" +
                "      detachBrasaRixTransitInput(model);\r\n" +
                "      await brasaRixFinalizeTransitCooperative(model, gtfs);\r\n" +
                "      result = createBrasaRixTransitDelta(model, originalLinks.length);\r\n" +
                "      for (const key of Object.keys(model)) delete model[key];\r\n" +
                "      releaseGTFSImportData(gtfs);\r\n" +
                "    } else {\r\n" +
                "      const wire = await runProcedureWorker(\"transit.finalizeCompact\", {model, transit: gtfs}, {onProgress(progress) {\r\n" +
                "        if (progress.phase === 'started') {\r\n" +
                "          for (const key of Object.keys(model)) delete model[key];\r\n" +
                "          releaseGTFSImportData(gtfs);\r\n" +
                "        }\r\n" +
                "      }});\r\n" +
                "      result = decodeBrasaRixTransitDelta(wire);\r\n" +
                "    }\r\n" +
                "    if (file.links !== originalLinks) throw Error('Transit reference changed during finalization.');\r\n" +
                "    // Delta application assigns physical link IDs. Detach those records before\r\n" +
                "    // preparing the draft so validation or refresh failure leaves the source intact.\r\n" +
                "    // Geometry and source metadata remain shared read-only, without a full copy.\r\n" +
                "    const draftLinks = originalLinks.map(link => ({...link, properties: {...link.properties}}));\r\n" +
                "    applyBrasaRixTransitDelta({links: draftLinks}, result, draftLinks);");
            // Only a persisted value of exactly true turns shape rebuilding on. Absent or other
            // values give false.
            importer = PatchImporter(importer,
                "const options = {route_ids: routeIds.filter(id => !persisted.route_ids || persisted.route_ids.split(\",\").includes(id)).join(\",\")};",
                "const options = {route_ids: routeIds.filter(id => !persisted.route_ids || persisted.route_ids.split(\",\").includes(id)).join(\",\"), rebuildShapesOnReferenceNetwork: persisted.rebuildShapesOnReferenceNetwork === true};");
            importer = PatchImporter(importer,
                "defaultOptions: {value: () => ({route_ids: routeIds.join(\",\")})},",
                "defaultOptions: {value: () => ({route_ids: routeIds.join(\",\"), rebuildShapesOnReferenceNetwork: false})},");
            // Adds the option to the form schema as a boolean, beside the route selection.
            importer = PatchImporter(importer,
                "properties: {route_ids: {type: \"string\", \"x-multiselect\": routeIds}}",
                "properties: {route_ids: {type: \"string\", \"x-multiselect\": routeIds}, rebuildShapesOnReferenceNetwork: {type: \"boolean\", title: \"#Rebuild shapes on reference network\"}}");
            // Sets the flag on every route's properties before the import call, so the importer
            // can see it per route.
            return PatchImporter(importer,
                "await importTransitFromScheduleGTFS(get_map(button), working);",
                "if (button.options.rebuildShapesOnReferenceNetwork === true) for (const route of Object.values(working.transit_routes)) route.properties.rebuildShapesOnReferenceNetwork = true;\n        await importTransitFromScheduleGTFS(get_map(button), working);");
        }

        /// <summary>
        /// Expects LF text, which is why ComposeTransit normalizes first. Both fragments are
        /// normalized, so CRLF literals still match. Every occurrence is replaced, not just the
        /// first.
        /// </summary>
        internal static string PatchTransit(string text, string before, string after)
        {
            before = before.ReplaceLineEndings("\n");
            after = after.ReplaceLineEndings("\n");
            if (!text.Contains(before, StringComparison.Ordinal))
                throw new InvalidOperationException("Transit physical-network cache integration changed.");
            return text.Replace(before, after, StringComparison.Ordinal);
        }

        internal static string PatchImporter(string source, string before, string after)
        {
            // Any CRLF in the importer makes CRLF the delimiter. An LF-only file keeps LF, so the
            // patches match either style.
            string delimiter = source.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            before = before.ReplaceLineEndings(delimiter);
            after = after.ReplaceLineEndings(delimiter);
            if (!source.Contains(before, StringComparison.Ordinal))
                throw new InvalidOperationException("GTFS import option integration changed.");
            return source.Replace(before, after, StringComparison.Ordinal);
        }
    }
}

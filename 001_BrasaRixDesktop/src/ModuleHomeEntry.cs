/*
 * Holds styles and a script that register a Pedestrian Sim command, replace the pedestrian focus
 * action with a node or stop feed export, and add independent-module cards to the home page. A
 * mutation observer reruns install on DOM changes. Install first patches the pedestrian globals
 * once, then builds the library section only when definitions exist and the home shell is present.
 * Buttons and the command go through request, which writes progress, cancellation and errors into
 * a status element and raises an alert unless called inline. Refresh counts module projects and
 * their available, identity-matching links for each definition.
 */
namespace BrasaRix.Desktop;

/// <summary>
/// selectedAnchor prefers a selected node. Otherwise it uses a selected feature from a layer
/// identified as stop or stops that has a non-empty id, taking coordinates only from Point
/// geometry. nodeFeed gathers the stops that match the anchor. For each route run that calls one of
/// them, it records arrival and departure seconds, skips calls with no arrival, and uses the
/// arrival when departure is missing. Passenger counts are kept only as integers from 0 to 600.
/// Events are sorted by arrival and capped at 5000 with a warning, and counts are kept only for
/// trips that remain.
/// </summary>
internal static class ModuleHomeEntry
{
    /// <summary>
    /// seconds passes finite numbers through unchanged; otherwise it reads h:mm or hh:mm:ss text,
    /// so '7:05' gives 25500 and '07:05:30' gives 25530, and anything else gives null. Export
    /// requires a saved project path and a selected anchor, and it sends the expected project id
    /// and revision with the feed. The replaced focus action reports a cancelled export as ok:false
    /// with a cancellation code, and reports thrown errors as pedestrian_feed_export_failed. The
    /// catalog patch rewrites only the pedestrian_microsimulation entry and keeps its first two
    /// features.
    /// </summary>
    internal const string Script = """
<style>
.brasarix-module-library{margin-top:28px;padding:24px;border-radius:22px;background:rgba(255,255,255,.94);box-shadow:0 14px 40px rgba(23,50,77,.12)}
.brasarix-module-heading{font-size:1.35rem;font-weight:700;color:#17324d}
.brasarix-module-summary{display:block;max-width:760px;color:#536577;margin:6px 0 18px}
.brasarix-module-cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(260px,1fr));gap:14px}
.brasarix-module-card{display:flex;flex-direction:column;align-items:flex-start;gap:9px;padding:18px;border:1px solid #dce4e9;border-radius:16px;background:#fff}
.brasarix-module-title{font-weight:700;color:#17324d;font-size:1.05rem}
.brasarix-module-description{color:#536577;min-height:3.2em}
.brasarix-module-actions{display:flex;gap:8px;flex-wrap:wrap;margin-top:auto}
.brasarix-module-status{font-size:.86rem;color:#536577}
</style>
<script>
(() => {
  const definitions = [];
  async function openPedestrianStudies(){
    await request('open_module',{moduleType:'pedestrian_microsimulation'},document.createElement('p'));
  }

  function button(text, css, action) {
    const value=document.createElement('button'); value.type='button'; value.className=css; value.textContent=text;
    value.addEventListener('click', action); return value;
  }
  async function request(command, args, status, inline=false) {
    status.textContent='Operazione in corso…';
    try {
      const result=await requestBrasaRixDesktopProject(command,args);
      if(result?.cancelled){status.textContent='Operazione annullata.';return result;}
      if(result?.ok===false)throw new Error(result?.error?.message||'Operazione non riuscita.');
      status.textContent=command==='link_default_module_project'?'Progetto collegato. La mappa non è stata aperta.':'Modulo aperto.';
      return result;
    } catch(error) {
      status.textContent=error?.message||String(error); if(!inline&&typeof showAlertError==='function')showAlertError(status.textContent); return null;
    }
  }
  const seconds=value=>{if(value!=null&&value!==''&&Number.isFinite(Number(value)))return Number(value);const match=/^(\d{1,2}):(\d{2})(?::(\d{2}))?$/.exec(String(value??''));return match?Number(match[1])*3600+Number(match[2])*60+Number(match[3]??0):null;};
  function selectedAnchor(map){
    if(typeof getBrasaRixSelectedNode==='function'){const node=getBrasaRixSelectedNode(map);if(node)return {kind:'node',...node};}
    const details=map?.page?.formContainer?.selectedDetailsContext, feature=details?.info?.object??details?.feature??details?.json, props=feature?.properties??feature;
    const identities=[details?.layer?.id,details?.layer?.collectionName,details?.layer?.tableDataProvider?.collection].map(value=>String(value??'').toLowerCase());
    if(!identities.some(value=>value==='stops'||value==='stop'))return null;
    const id=props?.id??props?.stop_id??props?.stopId;if(id==null||id==='')return null;const coordinates=feature?.geometry?.type==='Point'?feature.geometry.coordinates:[];
    return {kind:'stop',id:String(id),name:String(props?.name??props?.label??id),nodeId:props?.node==null?null:String(props.node),longitude:Number.isFinite(Number(coordinates[0]))?Number(coordinates[0]):null,latitude:Number.isFinite(Number(coordinates[1]))?Number(coordinates[1]):null};
  }
  function nodeFeed(map,anchor){
    const stops=(map?.file?.stops??[]).filter(stop=>{const props=stop?.properties??stop;return anchor.kind==='stop'?String(props?.id)===anchor.id:String(props?.node??'')===anchor.id;});
    const stopIds=new Set(stops.map(stop=>String((stop?.properties??stop)?.id)));if(anchor.kind==='stop')stopIds.add(anchor.id);const events=[],countRows={};
    for(const route of map?.file?.transit_routes??[]){const props=route?.properties??route, sequence=(props?.stops??[]).map(String), routeId=String(props?.id??props?.name??'route'), mode=String(props?.ttyp??props?.mode??'transit');
      sequence.forEach((stopId,stopIndex)=>{if(!stopIds.has(stopId))return;(props?.runs??[]).forEach((run,runIndex)=>{const call=Array.isArray(run)?run[stopIndex]:run?.calls?.[stopIndex],tripId=String(run?.tripId??`${routeId}:${runIndex}`);const arrival=seconds(Array.isArray(call)?call[0]:call?.arrival??call?.arrivalTime),departure=seconds(Array.isArray(call)?call[1]:call?.departure??call?.departureTime);if(arrival===null)return;events.push({tripId,routeId,mode,arrivalSeconds:arrival,departureSeconds:departure??arrival});const explicit=run?.passengerCounts?.[stopIndex]??call,read=(...keys)=>{for(const key of keys){const value=Number(explicit?.[key]);if(Number.isInteger(value)&&value>=0&&value<=600)return value;}return null;},boardings=read('boardings','boarding','embark_flow','embarkFlow'),alightings=read('alightings','alighting','alight_flow','alightFlow');if(boardings!==null||alightings!==null)countRows[tripId]={boardings,alightings};});});
    }
    events.sort((a,b)=>a.arrivalSeconds-b.arrivalSeconds);const bounded=events.slice(0,5000);
    const boundedIds=new Set(bounded.map(event=>event.tripId)),boundedCounts=Object.fromEntries(Object.entries(countRows).filter(([tripId])=>boundedIds.has(tripId)));
    return {format:'brasarix.pedestrian-node-feed.v1',anchor,schedule:{serviceDate:'project timetable',fromSeconds:bounded[0]?.arrivalSeconds??0,toSeconds:bounded.at(-1)?.departureSeconds??0,events:bounded,warnings:events.length>bounded.length?['Only the first 5,000 calls were exported.']:[]},passengerCounts:{rows:boundedCounts},evidence:{status:Object.keys(boundedCounts).length?'Explicit per-trip boarding/alighting results were exported where available.':'No explicit passenger results were available; the pedestrian module will require reviewed assumptions.',stopIds:[...stopIds]}};
  }
  async function exportSelectedFeed(status){
    const map=typeof getBrasaRixMap==='function'?getBrasaRixMap():null, project=map?.brasaRixNativeProject, anchor=selectedAnchor(map);
    if(!project?.projectPath)throw new Error('Apri o salva un progetto prima di esportare il feed pedonale.');
    if(!anchor)throw new Error('Seleziona un solo nodo o una sola fermata sulla mappa.');
    const result=await request('export_pedestrian_node_feed',{projectPath:project.projectPath,expectedProjectId:String(map?.file?.id??map?.brasaRixProject?.id??project.projectId??''),expectedRevision:Number(project.revision),feed:nodeFeed(map,anchor)},status);
    if(result?.ok)status.textContent=`Feed esportato: ${result.outputPath}. Il microsimulatore non è stato aperto.`;
    return result;
  }
  function activateIndependentPedestrianExport(){
    if(globalThis.__brasaRixIndependentPedestrianExport||typeof globalThis.openBrasaRixPedestrianFocus!=='function')return;
    globalThis.__brasaRixIndependentPedestrianExport=true;
    globalThis.openBrasaRixPedestrianFocus=async(_,map)=>{try{const result=await exportSelectedFeed({textContent:''});return result?.ok?{ok:true,result}:{ok:false,error:result?.error??{code:'pedestrian_feed_export_cancelled',message:'Pedestrian feed export was cancelled.'}};}catch(error){return {ok:false,error:{code:'pedestrian_feed_export_failed',message:error?.message||String(error)}};}};
    if(typeof globalThis.getBrasaRixSimulationModelCatalog==='function'){const original=globalThis.getBrasaRixSimulationModelCatalog;globalThis.getBrasaRixSimulationModelCatalog=(...args)=>original(...args).map(model=>model?.id!=='pedestrian_microsimulation'?model:{...model,shortName:'Node / stop feed',summary:'Export a versioned transport-demand snapshot for later import by the independent pedestrian module.',features:[...(model.features??[]).slice(0,2),'No live synchronization: indoor geometry and execution remain in a separate project'],note:'Select exactly one node or stop, export the feed, then open the pedestrian module independently.'});}
  }
  async function refresh(section) {
    try {
      const result=await requestBrasaRixDesktopProject('list_module_projects',{});
      for(const definition of definitions){
        const modules=(result?.modules||[]).filter(item=>item.moduleType===definition.type);
        const links=modules.reduce((sum,item)=>sum+(item.links?.filter(link=>link.available&&link.identityMatches).length||0),0);
        const status=section.querySelector(`[data-module-status="${definition.type}"]`);
        if(status)status.textContent=modules.length?`${modules.length} progetto${modules.length===1?'':'i'} modulo · ${links} collegament${links===1?'o':'i'} verificat${links===1?'o':'i'}`:'Il progetto modulo verrà creato al primo avvio.';
      }
    } catch(_) { /* The cards remain usable even if the catalog is unavailable. */ }
  }
  function install(){
    activateIndependentPedestrianExport();
    if(!definitions.length)return;
    const home=document.getElementById('brasarix_home'); const shell=home?.querySelector('.brasarix-home-shell');
    if(!shell||document.getElementById('brasarix_module_library'))return;
    const section=document.createElement('section'); section.id='brasarix_module_library'; section.className='brasarix-module-library';
    const heading=document.createElement('div'); heading.className='brasarix-module-heading'; heading.textContent='Moduli indipendenti'; section.appendChild(heading);
    const summary=document.createElement('span'); summary.className='brasarix-module-summary'; summary.textContent='Apri un laboratorio senza caricare un progetto cartografico. Quando serve, collega uno o più project.sqlite come contesto verificabile.'; section.appendChild(summary);
    const cards=document.createElement('div'); cards.className='brasarix-module-cards'; section.appendChild(cards);
    for(const definition of definitions){
      const card=document.createElement('article'); card.className='brasarix-module-card';
      const title=document.createElement('div'); title.className='brasarix-module-title'; title.textContent=definition.title; card.appendChild(title);
      const description=document.createElement('div'); description.className='brasarix-module-description'; description.textContent=definition.description; card.appendChild(description);
      const status=document.createElement('div'); status.className='brasarix-module-status'; status.dataset.moduleStatus=definition.type; status.textContent='Verifica disponibilità…'; card.appendChild(status);
      const actions=document.createElement('div'); actions.className='brasarix-module-actions'; card.appendChild(actions);
      actions.appendChild(button('Apri modulo','btn btn-primary',()=>request('open_module',{moduleType:definition.type},status)));
      if(definition.liveLink!==false)actions.appendChild(button('Collega progetto','btn btn-outline-primary',async()=>{await request('link_default_module_project',{moduleType:definition.type},status);await refresh(section);}));
      cards.appendChild(card);
    }
    const workflow=shell.querySelector('.brasarix-home-workflow'); shell.insertBefore(section,workflow||null); refresh(section);
  }
  (globalThis.brasaRixDesktopCommands ??= []).push({
    id:'pedestrian-lab-open', scope:'simulation', text:'Pedestrian Sim', bi_class:'bi-person-walking',
    tooltip:'Apri il laboratorio pedonale per edifici, stazioni e spazi pubblici',
    onclick:()=>openPedestrianStudies()
  });
  new MutationObserver(install).observe(document.documentElement,{childList:true,subtree:true});
  document.addEventListener('DOMContentLoaded',install); install();
})();
</script>
""";
}

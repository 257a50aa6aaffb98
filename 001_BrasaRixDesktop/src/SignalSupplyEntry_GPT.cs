/*
 * Adds a modal editor for static signal-timing settings and saves them back through the host. The
 * embedded script defines a global async function that takes an identity and a request callback.
 * It first loads a supply snapshot, then builds one card per stored intersection, and each card
 * fetches that node's approaches and outgoing roads. Every card exposes a read function that turns
 * its inputs back into plain plan objects. Saving posts those objects with the snapshot hash. The
 * returned promise settles with the latest snapshot once the dialog closes.
 */
namespace BrasaRix.Desktop
{
    /// <summary>
    /// The class only carries the script text. The triple-quoted raw literal keeps the quotes,
    /// backticks and braces of the JavaScript exactly as written, without C# escaping. Within the
    /// script, the cards array is the single source for the saved plan: adding or removing an
    /// intersection changes that array and the DOM together. An intersection whose approach request
    /// throws still gets a card, and its read returns the stored object unchanged, so a save does
    /// not silently drop it.
    /// </summary>
    internal static class SignalSupplyEntry_GPT
    {
        /// <summary>
        /// Values round-trip through unit changes. The analysis period is shown as periodHours*60
        /// and read back divided by 60, so 0.25 hours appears as 15 minutes. A new intersection
        /// starts with a 90 s cycle, 9 s lost time and two 40.5 s stages, and 40.5+40.5+9 = 90.
        /// Aggregate saturation defaults to 1800 times the lane count, so three lanes give 5400.
        /// When lane groups are on, that road's stageIds are saved empty. The review flag and
        /// conflict list are saved only if some enabled road uses lane groups. Plan version is 2
        /// when any offset, phase start or lane group exists, otherwise 1.
        /// </summary>
        internal const string Script = """
<script>
globalThis.openBrasaRixSignalSupply=async(identity,request)=>{
  const response=await request('assignment_supply_read',identity);let snapshot=response.supply;
  const plan=structuredClone(snapshot.plan),dialog=document.createElement('dialog');
  dialog.style.cssText='width:min(920px,95vw);max-height:90vh;overflow:auto;padding:24px;border:1px solid #cad5df;border-radius:14px;color:#17324d;background:white';
  dialog.innerHTML=`<form><h2>Static signal supply</h2><p>Choose a default and override it at individual intersections. Timings stay fixed during assignment.</p>
    <label>Default model <select name="defaultModel" class="form-select"></select></label>
    <p>Webster, HCM and Akçelik use free running time plus signal delay. Combined BPR + HCM also models congestion along the road. Do not include the same signal delay in existing road or turn costs.</p>
    <div data-junctions></div><div style="display:flex;gap:8px;margin:16px 0"><input name="nodeId" placeholder="Network node ID" aria-label="Network node ID" class="form-control"><button type="button" data-add class="btn btn-outline-primary">Add intersection</button></div>
    <p>Stages are successive groups of compatible approaches. Enter effective green, after start-up/clearance losses. Compatibility must be reviewed by the modeller. Choose aggregate approaches or protected lane groups. Groups support exclusive and shared movements with one common effective green. Static costs do not propagate queues. Automatic GLTM evaluation uses finite road storage and fixed phases. Permissive-turn interaction is not simulated.</p>
    <p data-status role="status" aria-live="polite"></p><button type="submit" class="btn btn-primary">Save settings</button> <button type="button" data-close class="btn btn-outline-secondary">Close</button></form>`;
  const form=dialog.querySelector('form'),status=dialog.querySelector('[data-status]'),host=dialog.querySelector('[data-junctions]');
  const models=[['bpr_hcm','Combined BPR + HCM (default)'],['webster','Webster · tangent continuation'],['hcm','HCM · uniform + incremental'],['akcelik','Akçelik · planning function']];
  const fillModels=(select,inherit=false)=>{if(inherit)select.add(new Option('Use default',''));for(const [id,label]of models)select.add(new Option(label,id));};
  fillModels(form.elements.defaultModel);form.elements.defaultModel.value=plan.defaultModel;
  const cards=[];
  const laneEditor=(cell,road,saved,outgoing,active)=>{
    const details=document.createElement('details');cell.appendChild(details);
    const summary=document.createElement('summary');summary.textContent='Lanes and movements';details.appendChild(summary);
    const label=document.createElement('label'),toggle=document.createElement('input');toggle.type='checkbox';toggle.checked=!!saved?.laneGroups;
    toggle.setAttribute('aria-label','Lane groups '+road.linkId);label.append(toggle,document.createTextNode('Use optional lane groups'));details.appendChild(label);
    const note=document.createElement('p');note.textContent='Number physical lanes from 1 to '+road.lanes+'. Each lane belongs to exactly one group. Movements in a group share capacity and effective green. Unselected exits are not accessible from this approach.';details.appendChild(note);
    const host=document.createElement('div');details.appendChild(host);const groups=[];
    const addGroup=(g={id:'G'+(groups.length+1),laneIds:[],saturationFlow:1800,stageIds:[],movements:[]})=>{
      const box=document.createElement('fieldset');box.style.cssText='padding:8px;margin:8px 0;border:1px solid #ccd7df';host.appendChild(box);
      const input=(text,value,type='text')=>{const label=document.createElement('label');label.textContent=text;const element=document.createElement('input');element.type=type;element.value=value;element.className='form-control';element.style.width='100%';label.style.display='block';element.setAttribute('aria-label',text+' '+road.linkId);label.appendChild(element);box.appendChild(label);return element;};
      const id=input('Group ID',g.id),lanes=input('Physical lanes',g.laneIds.join(', ')),saturation=input('Group saturation',g.saturationFlow,'number'),stages=input('Group stages',g.stageIds.join(', '));
      saturation.min=1;saturation.max=100000;saturation.step='any';const movementHost=document.createElement('div');movementHost.textContent='Protected movements to:';box.appendChild(movementHost);
      const targets=outgoing.map(target=>{const label=document.createElement('label'),check=document.createElement('input');check.type='checkbox';check.checked=g.movements.some(m=>m.linkOrdinal===target.linkOrdinal);check.setAttribute('aria-label','Movement '+road.linkId+' to '+target.linkId);label.append(check,document.createTextNode(target.linkId+' to '+target.head));movementHost.appendChild(label);return{target,check};});
      const remove=document.createElement('button');remove.type='button';remove.textContent='Remove group';box.appendChild(remove);
      const state={box,read:()=>({id:id.value.trim(),laneIds:lanes.value.split(',').map(x=>x.trim()).filter(Boolean).map(Number),saturationFlow:+saturation.value,stageIds:stages.value.split(',').map(x=>x.trim()).filter(Boolean),control:'protected',movements:targets.filter(x=>x.check.checked).map(x=>({linkOrdinal:x.target.linkOrdinal,linkId:x.target.linkId}))})};
      groups.push(state);remove.onclick=()=>{box.remove();groups.splice(groups.indexOf(state),1);};
    };
    for(const group of saved?.laneGroups??[])addGroup(group);
    const add=document.createElement('button');add.type='button';add.textContent='Add lane group';add.onclick=()=>addGroup();details.appendChild(add);
    const refresh=()=>{host.hidden=add.hidden=note.hidden=!toggle.checked;toggle.disabled=!active();host.querySelectorAll('input,button').forEach(x=>x.disabled=!active()||!toggle.checked);add.disabled=!active()||!toggle.checked;};
    refresh();return{toggle,refresh,read:()=>toggle.checked?groups.map(g=>g.read()):null};
  };

  const addCard=async(junction)=>{
    const {approaches,outgoing=[]}=await request('assignment_supply_approaches',{...identity,nodeId:junction.nodeId});
    const card=document.createElement('fieldset');card.style.cssText='padding:16px;margin-top:16px;border:1px solid #cad5df;border-radius:10px';
    const legend=document.createElement('legend');legend.textContent='Intersection '+junction.nodeId;card.appendChild(legend);
    const row=document.createElement('div');row.style.cssText='display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:12px';card.appendChild(row);
    const field=(label,value,min,max,step='any')=>{const wrap=document.createElement('label');wrap.textContent=label;const input=document.createElement('input');input.type='number';input.value=value;input.min=min;input.max=max;input.step=step;input.required=true;input.className='form-control';wrap.appendChild(input);row.appendChild(wrap);return input;};
    const modelLabel=document.createElement('label');modelLabel.textContent='Model';const model=document.createElement('select');model.className='form-select';model.setAttribute('aria-label','Model');fillModels(model,true);model.value=junction.model??'';modelLabel.appendChild(model);row.appendChild(modelLabel);
    const cycle=field('Cycle (seconds)',junction.cycleSeconds,10,600),lost=field('Lost time per cycle (seconds)',junction.lostSeconds,0,599),period=field('Queue analysis period (minutes)',junction.periodHours*60,1,1440);
    const timing=document.createElement('details');timing.innerHTML='<summary>Optional GLTM phase timing</summary><p>Enter an offset and the start of every effective green window when known. With blank phase starts, stages follow their listed order, lost time is divided equally between stages, and remaining cycle time is all-red. Blank offset means zero. Static delay functions use the same total effective green.</p>';card.appendChild(timing);
    const offset=field('Cycle offset (seconds)',junction.offsetSeconds??'',0,599);offset.required=false;offset.placeholder='0';timing.appendChild(offset.parentElement);
    const details=document.createElement('details');details.innerHTML='<summary>Model parameters</summary><p>HCM: fixed PF, k and I; zero initial queue. Akçelik: J and zero-flow uniform delay. Webster: 0.9 approximation with tangent continuation above the selected demand/capacity ratio.</p>';card.appendChild(details);
    const advanced=document.createElement('div');advanced.style.cssText=row.style.cssText;details.appendChild(advanced);
    const params={};for(const [key,label,min,max]of [['progressionFactor','HCM progression PF',.01,10],['incrementalFactor','HCM incremental k',.01,2],['filteringFactor','HCM filtering I',.01,1],['akcelikJ','Akçelik J',.001,10],['websterThreshold','Webster continuation ratio',.5,.99]]){const input=field(label,junction[key],min,max);advanced.appendChild(input.parentElement);params[key]=input;}
    const stageTitle=document.createElement('p');stageTitle.textContent='Stages · effective green seconds · optional start within cycle';card.appendChild(stageTitle);const stageHost=document.createElement('div');card.appendChild(stageHost);const stages=[];
    const addStage=(stage={id:'',greenSeconds:0})=>{const line=document.createElement('div');line.style.cssText='display:flex;gap:8px;margin:6px 0';const id=document.createElement('input');id.value=stage.id;id.placeholder='Stage ID';id.setAttribute('aria-label','Stage ID');id.required=true;id.className='form-control';const green=document.createElement('input');green.type='number';green.min=.1;green.max=600;green.step='any';green.value=stage.greenSeconds;green.required=true;green.setAttribute('aria-label','Effective green seconds');green.className='form-control';const start=document.createElement('input');start.type='number';start.min=0;start.max=600;start.step='any';start.value=stage.startSeconds??'';start.placeholder='Automatic start';start.setAttribute('aria-label','Phase start seconds');start.className='form-control';const remove=document.createElement('button');remove.type='button';remove.textContent='Remove stage';line.append(id,green,start,remove);stageHost.appendChild(line);const state={line,id,green,start};stages.push(state);remove.onclick=()=>{line.remove();stages.splice(stages.indexOf(state),1);};};
    for(const stage of junction.stages)addStage(stage);const add=document.createElement('button');add.type='button';add.textContent='Add stage';add.onclick=()=>addStage();card.appendChild(add);
    const title=document.createElement('p');title.textContent='Controlled incoming roads · assign each to one or more stage IDs (comma separated)';card.appendChild(title);
    const table=document.createElement('table');table.style.cssText='width:100%;margin:12px 0';table.innerHTML='<thead><tr><th>Use</th><th>Road</th><th>Saturation flow (veh/h of green, all lanes)</th><th>Stage IDs</th><th>Lane groups</th></tr></thead>';const body=document.createElement('tbody');table.appendChild(body);card.appendChild(table);const roads=[];
    for(const road of approaches){const saved=junction.approaches.find(a=>a.linkOrdinal===road.linkOrdinal);const tr=document.createElement('tr');const cells=Array.from({length:5},()=>document.createElement('td'));tr.append(...cells);body.appendChild(tr);const enabled=document.createElement('input');enabled.type='checkbox';enabled.checked=!!saved;enabled.setAttribute('aria-label','Control '+road.linkId);cells[0].appendChild(enabled);cells[1].textContent=road.linkId+' ('+road.tail+' → '+road.head+')';const saturation=document.createElement('input');saturation.type='number';saturation.min=1;saturation.max=100000;saturation.step='any';saturation.value=saved?.saturationFlow??1800*road.lanes;saturation.className='form-control';saturation.setAttribute('aria-label','Saturation flow '+road.linkId);const stageIds=document.createElement('input');stageIds.value=saved?.stageIds.join(', ')??'';stageIds.className='form-control';stageIds.setAttribute('aria-label','Stages '+road.linkId);cells[2].appendChild(saturation);cells[3].appendChild(stageIds);const lanes=laneEditor(cells[4],road,saved,outgoing,()=>enabled.checked);const enable=()=>{const aggregate=enabled.checked&&!lanes.toggle.checked;saturation.disabled=stageIds.disabled=!aggregate;saturation.required=stageIds.required=aggregate;lanes.refresh();};enabled.onchange=enable;lanes.toggle.onchange=enable;enable();roads.push({road,enabled,saturation,stageIds,lanes});}
    const reviewLabel=document.createElement('label'),review=document.createElement('input');review.type='checkbox';review.checked=junction.conflictReviewConfirmed===true;review.setAttribute('aria-label','Conflict review '+junction.nodeId);reviewLabel.append(review,document.createTextNode('I reviewed lane allocation, protected movements and stage compatibility.'));card.appendChild(reviewLabel);
    const conflictsTitle=document.createElement('p');conflictsTitle.textContent='Declared conflicts between groups cannot share a stage. The modeller must review completeness; only listed pairs are checked.';card.appendChild(conflictsTitle);
    const conflictHost=document.createElement('div');card.appendChild(conflictHost);const conflicts=[];
    const addConflict=(c={})=>{const line=document.createElement('div');line.style.cssText='display:grid;grid-template-columns:1fr 1fr 1fr 1fr auto;gap:6px;margin:6px 0';conflictHost.appendChild(line);
      const selectRoad=(label,value)=>{const e=document.createElement('select');e.setAttribute('aria-label',label);for(const r of approaches)e.add(new Option(r.linkId,''+r.linkOrdinal));if(value!==undefined)e.value=''+value;line.appendChild(e);return e;};
      const group=(label,value)=>{const e=document.createElement('input');e.value=value??'';e.placeholder=label;e.setAttribute('aria-label',label);line.appendChild(e);return e;};
      const from=selectRoad('Conflict from road',c.fromLinkOrdinal),fg=group('Conflict from group',c.fromGroupId),to=selectRoad('Conflict to road',c.toLinkOrdinal),tg=group('Conflict to group',c.toGroupId),remove=document.createElement('button');remove.type='button';remove.textContent='Remove conflict';line.appendChild(remove);
      const state={read:()=>({fromLinkOrdinal:+from.value,fromGroupId:fg.value.trim(),toLinkOrdinal:+to.value,toGroupId:tg.value.trim()})};conflicts.push(state);remove.onclick=()=>{line.remove();conflicts.splice(conflicts.indexOf(state),1);};};
    for(const conflict of junction.laneGroupConflicts??[])addConflict(conflict);const addConflictButton=document.createElement('button');addConflictButton.type='button';addConflictButton.textContent='Add conflict';addConflictButton.onclick=()=>addConflict();card.appendChild(addConflictButton);
    const refreshLaneReview=()=>{const detailed=roads.some(r=>r.enabled.checked&&r.lanes.toggle.checked);for(const element of [reviewLabel,conflictsTitle,conflictHost,addConflictButton]){element.hidden=!detailed;element.style.display=detailed?'':'none';}};
    for(const r of roads){r.enabled.addEventListener('change',refreshLaneReview);r.lanes.toggle.addEventListener('change',refreshLaneReview);}refreshLaneReview();
    const remove=document.createElement('button');remove.type='button';remove.textContent='Remove intersection';card.appendChild(remove);
    const state={nodeId:junction.nodeId,card,read:()=>({nodeId:junction.nodeId,model:model.value||null,cycleSeconds:+cycle.value,lostSeconds:+lost.value,...(offset.value.trim()!==''?{offsetSeconds:+offset.value}:{}),periodHours:+period.value/60,...Object.fromEntries(Object.entries(params).map(([k,v])=>[k,+v.value])),stages:stages.map(s=>({id:s.id.value.trim(),greenSeconds:+s.green.value,...(s.start.value.trim()!==''?{startSeconds:+s.start.value}:{})})),...(roads.some(r=>r.enabled.checked&&r.lanes.toggle.checked)?{conflictReviewConfirmed:review.checked,laneGroupConflicts:conflicts.map(c=>c.read())}:{}),approaches:roads.filter(r=>r.enabled.checked).map(r=>({linkOrdinal:r.road.linkOrdinal,linkId:r.road.linkId,saturationFlow:+r.saturation.value,stageIds:r.lanes.toggle.checked?[]:r.stageIds.value.split(',').map(s=>s.trim()).filter(Boolean),...(r.lanes.toggle.checked?{laneGroups:r.lanes.read()}:{} )}))})};
    remove.onclick=()=>{card.remove();cards.splice(cards.indexOf(state),1);};cards.push(state);host.appendChild(card);
  };
  for(const junction of plan.intersections){try{await addCard(junction);}catch(error){
    const card=document.createElement('fieldset'),legend=document.createElement('legend'),note=document.createElement('p'),remove=document.createElement('button');
    legend.textContent='Intersection '+junction.nodeId;note.textContent=error.message+' Remove this obsolete configuration or repair the network before saving.';remove.type='button';remove.textContent='Remove intersection';card.append(legend,note,remove);host.appendChild(card);
    const state={nodeId:junction.nodeId,card,read:()=>junction};cards.push(state);remove.onclick=()=>{card.remove();cards.splice(cards.indexOf(state),1);};
  }}
  dialog.querySelector('[data-add]').onclick=async()=>{const nodeId=form.elements.nodeId.value.trim();if(!nodeId||cards.some(c=>c.nodeId===nodeId)){status.textContent='Enter a distinct network node ID.';return;}try{await addCard({nodeId,cycleSeconds:90,lostSeconds:9,periodHours:.25,progressionFactor:1,incrementalFactor:.5,filteringFactor:1,akcelikJ:.4,websterThreshold:.95,stages:[{id:'A',greenSeconds:40.5},{id:'B',greenSeconds:40.5}],approaches:[]});form.elements.nodeId.value='';status.textContent='Review timings and select the controlled incoming roads.';}catch(error){status.textContent=error.message;}};
  document.body.appendChild(dialog);dialog.showModal();
  return await new Promise(resolve=>{
    let busy=false;const close=()=>{if(busy)return;dialog.close();dialog.remove();resolve(snapshot);};dialog.querySelector('[data-close]').onclick=close;dialog.addEventListener('cancel',event=>{event.preventDefault();close();});
    form.onsubmit=async event=>{event.preventDefault();if(busy||!form.reportValidity())return;busy=true;const controls=[...form.querySelectorAll('button')];controls.forEach(b=>b.disabled=true);try{const saved=await request('assignment_supply_save',{...identity,expectedHash:snapshot.hash,plan:{version:cards.some(c=>{const j=c.read();return j.offsetSeconds!==undefined||j.stages.some(s=>s.startSeconds!==undefined)||j.approaches.some(a=>a.laneGroups);})?2:1,defaultModel:form.elements.defaultModel.value,intersections:cards.map(c=>c.read())}});snapshot=saved.supply;status.textContent='Settings saved. Existing assignments using different supply settings are stale.';}catch(error){status.textContent=error.message;}finally{busy=false;controls.forEach(b=>b.disabled=false);}};
  });
};
</script>
""";
    }
}

/*
 * Serves the three simulation studio assets from resources embedded in this assembly, and rejects
 * any other name before a resource lookup. Each asset is read as text and passed through
 * StudioLocalizedMarkup.Prepare. Only index.html then gets two inline scripts spliced in ahead of
 * its closing body tag. The first script defines a global signal-supply editor. The second defines
 * stochastic-option and method-selection helpers plus the static assignment dialog, and registers
 * that dialog as a desktop command. The assignment dialog opens the supply editor with its own
 * identity and request wrapper, and keeps the returned snapshot so its hash goes out as
 * expectedSupplyHash when a run starts.
 */
using System.IO;

namespace BrasaRix.Desktop;

/// <summary>Embedded assets for the native simulation studio.</summary>
internal static class SimulationStudioResources
{
	/// <summary>
	/// Returns the prepared text of one asset in three steps: it validates the name, loads the
	/// embedded stream and reads it whole, then hands the text to Prepare. For example,
	/// Read("simulation.css") returns the prepared stylesheet with nothing added afterwards.
	/// Read("index.html") returns the prepared page with the supply editor, the assignment helpers
	/// and the command registration inserted before "&lt;/body&gt;". Nothing is cached, so each
	/// call reopens the resource and repeats both preparation and injection.
	/// </summary>
	internal static string Read(string name)
	{
		// The pattern matches only these three exact, case-sensitive names. Any other value throws
		// here, including null (which matches no constant pattern), "Index.html" or a path such as
		// "sub/index.html". As a result, the manifest lookup below only ever sees one of these
		// names.
		if (name is not ("index.html" or "simulation.js" or "simulation.css"))
		{
			// No message is given. Callers get the same exception type for an unknown name as for
			// a listed asset that is absent from the assembly, so one catch covers both cases.
			throw new FileNotFoundException();
		}

		// Manifest resource names are the fixed prefix plus the asset name; for example,
		// "simulation.js" becomes "BrasaRix.Desktop.Simulation.simulation.js". The lookup is
		// exact, so renaming the embedded file or its folder breaks it. GetManifestResourceStream
		// returns null when no resource has that name, and the ?? turns that into a
		// FileNotFoundException with a message. The using declaration disposes the stream when the
		// method returns.
		using var stream = typeof(SimulationStudioResources).Assembly
			.GetManifestResourceStream($"BrasaRix.Desktop.Simulation.{name}")
			?? throw new FileNotFoundException("Simulation asset is missing.");
		// StreamReader defaults to UTF-8 and honours a byte order mark. Non-ASCII characters in an
		// asset therefore decode correctly only if it is stored as UTF-8 or carries a BOM for
		// another Unicode encoding. ReadToEnd loads the whole asset into memory at once.
		using var reader = new StreamReader(stream);
		// Preparation receives the asset name and its complete text, and it runs before the
		// injection below, so the appended scripts never pass through it. At run time some
		// assignment-dialog captions instead go through formatMessage with a leading "#", while
		// the signal-supply editor's text stays fixed English. If Prepare alters or drops
		// "</body>" in index.html, nothing is injected.
		var source = StudioLocalizedMarkup.Prepare(name, reader.ReadToEnd());
		// Ordinal Replace is case-sensitive and replaces every occurrence, so a page without an
		// exact "</body>" gets no scripts. The supply editor clones the plan it reads, fetches
		// approaches per intersection and saves with expectedHash. On success it replaces its
		// snapshot, so later saves send the new hash. The plan is version 2 when any offset, stage
		// start or lane group is present, otherwise 1. A new intersection's defaults balance: 40.5
		// + 40.5 s green + 9 s lost = 90 s cycle. The queue period is edited in minutes, so 15
		// becomes periodHours 0.25. The assignment dialog refuses to open when the project id or
		// revision differs from the identity.
		return name == "index.html" ? source.Replace("</body>", """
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
</script><script>
(() => {
  function stochasticControls(catalog, bind) {
    const host=document.createElement('div');host.dataset.stochasticFields='';
    const basics=document.createElement('div'),advanced=document.createElement('details'),summary=document.createElement('summary');
    bind(summary,'Other options');advanced.append(summary);host.append(basics,advanced);
    const select=document.createElement('select');select.name='managedSolver';
    const solverLabel=label('Solver',select);basics.append(solverLabel);
    const additional=document.createElement('optgroup');additional.label=formatMessage('#Other options');
    for(const method of catalog.managedAssignment?.solvers??[]){
      const option=new Option(formatMessage('#'+method.name),method.id);(method.advanced?additional:select).append(option);
    }
    if(additional.children.length)select.append(additional);
    const controls=new Map();
    for(const def of catalog.stochasticOptions??[]){
      const input=document.createElement(def.kind==='choice'?'select':'input');input.name='stochastic-'+def.id;
      if(def.kind==='choice')for(const choice of def.choices)input.add(new Option(choice==='cpu'?'CPU':choice==='cuda'?'CUDA':choice,choice));
      else if(def.kind==='boolean')input.type='checkbox';
      else {input.type='number';input.min=def.minimum;input.max=def.maximum;input.step=def.kind==='integer'?'1':'any';input.required=true;}
      const row=label(def.label,input);(def.advanced?advanced:basics).append(row);controls.set(def.id,{def,input,row});
    }
    const managed=algorithm=>[catalog.managedAssignment?.path,catalog.managedAssignment?.link].includes(algorithm);
    const torch=algorithm=>catalog.torchLogit?.algorithms.includes(algorithm)??false;
    const scope=algorithm=>managed(algorithm)?select.value:algorithm;
    function label(caption,input){const row=document.createElement('label'),title=document.createElement('span');bind(title,caption);row.append(title,input);return row;}
    function configure(algorithm,enabled=true,fixedSolver=null){
      if(fixedSolver)select.value=fixedSolver;
      host.hidden=!managed(algorithm)&&!torch(algorithm);solverLabel.hidden=!managed(algorithm)||!!fixedSolver;select.disabled=!enabled||solverLabel.hidden;
      let hasAdvanced=false;
      for(const {def,input,row} of controls.values()){
        const applicable=def.modes.includes(scope(algorithm));row.hidden=!applicable;input.disabled=!enabled||!applicable;hasAdvanced||=applicable&&def.advanced;
      }
      advanced.hidden=!hasAdvanced;
    }
    configure('');
    return {host,configure,load(algorithm,settings={}){
      select.value=settings.managedSolver??'adaptive_armijo';
      for(const {def,input} of controls.values()){
        const value=settings.stochasticOptions?.[def.id]??def.defaultValue;
        if(def.kind==='boolean')input.checked=value;else input.value=value;
      }
      configure(algorithm);
    },read(algorithm){
      if(!managed(algorithm)&&!torch(algorithm))return {};
      const stochasticOptions={};for(const {def,input} of controls.values())if(def.modes.includes(scope(algorithm)))
        stochasticOptions[def.id]=def.kind==='choice'?input.value:def.kind==='boolean'?input.checked:input.value===''?null:Number(input.value);
      return managed(algorithm)?{managedSolver:select.value,stochasticOptions}:{stochasticOptions};
    }};
  }
  globalThis.createBrasaRixStochasticControls=stochasticControls;

  function assignmentSelection(catalog,select,bind) {
    const logit=catalog.logitSelector??[];
    const portfolio=new Set(logit.length?[catalog.managedAssignment.path,catalog.managedAssignment.link,...catalog.torchLogit.algorithms,'adaptive_contraction_distance_logit']:[]);
    const entries=new Map([...logit,...catalog.methods.filter(method=>!portfolio.has(method.id))].map(entry=>[entry.id,entry]));
    const native=new Map(catalog.methods.map(entry=>[entry.id,entry]));
    const torch=document.createElement('select');torch.name='torchAdSolver';
    const torchLabel=document.createElement('label'),title=document.createElement('span');bind(title,'Torch AD linear solver');
    torchLabel.hidden=true;torchLabel.append(title,torch);
    for(const id of logit.flatMap(entry=>entry.alternatives??[]))torch.add(new Option(id==='torch_logit_cg'?'CG':'LSMR',id));
    function add(id,name){const option=new Option(name,id);option.dataset.noTranslate='';select.add(option);return option;}
    for(const entry of entries.values())add(entry.id,entry.name);
    const entry=()=>entries.get(select.value);
    const algorithm=()=>entry()?.alternatives?.includes(torch.value)?torch.value:entry()?.algorithm??select.value;
    const solver=()=>entry()?.solver??null;
    function key(settings){
      if(settings.distanceDispersion===true||settings.choiceModel==='deterministic')return settings.algorithm;
      return logit.find(item=>item.alternatives.includes(settings.algorithm)||
        (item.algorithm===settings.algorithm&&(item.solver===null||item.solver===settings.managedSolver)))?.id??settings.algorithm;
    }
    function load(settings){
      for(const option of [...select.options])if(option.dataset.historical)option.remove();
      const id=key(settings);
      if(id&&!entries.has(id)){
        const known=native.get(settings.algorithm),option=add(id,known?.name??id);
        option.dataset.historical='true';option.disabled=!known;
      }
      select.value=id;
      restoreTorch(settings);
    }
    function restoreTorch(settings){
      if(entry()?.alternatives?.length)torch.value=entry().alternatives.includes(settings?.algorithm)?settings.algorithm:entry().algorithm;
    }
    function configure(enabled=true){torchLabel.hidden=!entry()?.alternatives?.length;torch.disabled=!enabled||torchLabel.hidden;}
    return {load,key,algorithm,solver,configure,restoreTorch,torchLabel,isNamedLogit:()=>!!entry()?.algorithm};
  }
  globalThis.createBrasaRixAssignmentSelection=assignmentSelection;

  async function openAssignment(identity) {
    if(!identity){
      const map=typeof getBrasaRixMap==='function'?getBrasaRixMap():null;
      const project=map?.brasaRixNativeProject;
      if(!project?.projectPath)throw new Error('Open a saved project before assigning traffic.');
      identity={projectPath:project.projectPath,expectedProjectId:String(map.file?.id??project.projectId??''),expectedRevision:Number(project.revision)};
    }
    if(document.getElementById('assignment-methods-gpt'))return;
    const request=async(command,args)=>{
      const result=await requestBrasaRixDesktopProject(command,args);
      if(result?.ok===false)throw new Error(result.error?.message??result.error??'Assignment request failed.');
      return result;
    };
    const [catalog,matrices,source,supplyResponse]=await Promise.all([
      request('assignment_methods',{}),request('matrix_catalog',{projectPath:identity.projectPath}),
      request('matrix_read_source',identity),request('assignment_supply_read',identity)]);
    let supply=supplyResponse.supply;
    if(source.projectId!==identity.expectedProjectId||source.revision!==identity.expectedRevision)
      throw new Error('The project changed. Refresh it before assigning traffic.');
    const refs=Object.values(source.model?.odmxs??{}).filter(m=>m.mode==='car'&&m.nativeMatrix).map(m=>m.nativeMatrix);
    const runs=(matrices.catalog?.runs??[]).map(r=>({...r,layers:r.layers.filter(l=>l.unit==='daily_person_trips'&&l.missingCells===0&&refs.some(ref=>ref.runId===r.runId&&ref.layerId===l.id))})).filter(r=>r.layers.length);
    if(!runs.length)throw new Error('No complete car-person demand layers are linked to this project. Prepare the demand matrices first.');
    const dialog=document.createElement('dialog');dialog.id='assignment-methods-gpt';
    dialog.style.cssText='width:min(680px,94vw);max-height:90vh;overflow:auto;border:1px solid #dce4e9;border-radius:16px;padding:24px;color:#17324d;background:white;box-shadow:0 20px 80px #17324d33';
    dialog.innerHTML=`<form><h2>Static traffic assignment</h2><p>Morning peak · vehicles/hour</p>
      <fieldset style="display:grid;gap:12px;border:0;padding:0">
      <button type="button" data-supply class="btn btn-outline-primary">Signal supply · intersection settings</button><p data-supply-summary></p>
      <label>Route choice<select name="choiceModel" class="form-select"><option value="deterministic">Deterministic</option><option value="logit">Stochastic · Logit</option></select></label>
      <label>Paths<select name="pathRepresentation" class="form-select"><option value="implicit">Implicit</option><option value="explicit">Explicit · generated path set</option></select></label>
      <label><input name="principalNetworkOnly" type="checkbox">Principal network only (approximate)</label><small>Optional: removes local-road alternatives. Exact topology pruning and series contraction always run; the source model stays unchanged.</small>
      <label>Method <select name="algorithm" class="form-select"></select></label><p data-detail style="margin:0"></p>
      <div data-logit hidden><label>Perceived travel-time standard deviation (seconds)<input name="dispersionSeconds" type="number" min="0.000001" max="86400" step="any" class="form-control"></label><small>Enter a reviewed behavioural assumption. Larger values spread choices more widely.</small></div>
      <details data-paths hidden><summary>Explicit path generation</summary><div style="display:grid;gap:10px;padding-top:10px">
      <label>Maximum paths per OD<input name="maximumPaths" type="number" min="1" max="100" value="10" class="form-control"></label>
      <label>Maximum relative cost deviation<input name="costDeviation" type="number" min="0" max="10" value="1" step="any" class="form-control"></label>
      <label>Link penalty increment for alternative generation<input name="pathPenalty" type="number" min="0.000001" max="10" value="0.1" step="any" class="form-control"></label>
      <small>A fixed set is generated from initial costs. Convergence on that set does not certify equilibrium over all network paths.</small></div></details>
      <label data-residual hidden>Relative flow-residual target<input name="residualTolerance" type="number" min="0.00000001" max="0.01" value="0.0001" step="any" class="form-control"></label>
      <label>Demand matrix <select name="matrix" class="form-select"></select></label><div data-layers></div>
      <label>${formatMessage("#Period")}<select name="periodHours" class="form-select"><option value="2">07:00–09:00</option><option value="3">07:00–10:00</option></select></label>
      <label>${formatMessage("#Share of daily person trips in the selected period (0–1)")}<input name="share" type="number" min="0.000001" max="1" step="any" required class="form-control"></label>
      <label>Persons per car<input name="occupancy" type="number" min="1" step="any" required class="form-control"></label>
      <small>Enter reviewed local assumptions. No peak share or occupancy is inferred.</small>
      <label>Maximum outer iterations<input name="iterations" type="number" min="1" max="2000" value="100" required class="form-control"></label>
      <details data-bush hidden><summary>Convergence and performance</summary><div style="display:grid;gap:10px;padding-top:10px">
      <label>Profile<select name="profile" class="form-select"></select></label>
      <label>Full-network gap target<input name="gap" type="number" min="0.000000000001" max="0.01" step="any" value="0.00000001" class="form-control"></label>
      <label>Solver time budget (seconds)<input name="seconds" type="number" min="1" max="86400" value="180" class="form-control"></label>
      <label>Tree and discovery workers<input name="workers" type="number" min="1" max="64" value="8" class="form-control"></label>
      <small>Flow corrections remain serial. Initialization, final verification and saving can exceed the time budget. A stopped run may not have reached equilibrium.</small>
      </div></details>
      <button type="submit" class="btn btn-primary">Run assignment and save results</button></fieldset>
      <p data-status role="status" aria-live="polite"></p><button type="button" data-results hidden class="btn btn-outline-primary">View results</button>
      <button type="button" data-close class="btn btn-outline-secondary">Close</button></form>`;
    document.body.appendChild(dialog);
    const form=dialog.querySelector('form'),field=name=>form.elements.namedItem(name),status=dialog.querySelector('[data-status]'),fieldset=dialog.querySelector('fieldset');
    const supplySummary=()=>{dialog.querySelector('[data-supply-summary]').textContent=`${supply.plan.intersections.length} configured intersections · default ${supply.plan.defaultModel}. Unconfigured roads retain their current supply.`;};supplySummary();
    dialog.querySelector('[data-supply]').onclick=async()=>{try{supply=await openBrasaRixSignalSupply(identity,request);supplySummary();}catch(error){status.textContent=error.message;}};
    const selection=assignmentSelection(catalog.catalog,field('algorithm'),(target,key)=>target.textContent=formatMessage('#'+key));
    field('algorithm').closest('label').after(selection.torchLabel);
    field('algorithm').value=catalog.catalog.defaults.algorithm;
    for(const profile of catalog.catalog.profiles)field('profile').add(new Option(`${profile.name} — ${profile.detail}`,profile.id));
    for(const run of runs)field('matrix').add(new Option(`${run.createdUtc??run.runId} · ${run.zoneCount} zones`,run.runId));
    const layers=()=>{
      const host=dialog.querySelector('[data-layers]');host.replaceChildren();
      for(const layer of runs.find(r=>r.runId===field('matrix').value).layers){
        const label=document.createElement('label'),input=document.createElement('input');input.type='checkbox';input.name='layer';input.value=layer.id;input.checked=true;
        label.append(input,document.createTextNode(' '+layer.name));label.style.display='block';host.appendChild(label);
      }
    };field('matrix').addEventListener('change',layers);layers();
    const torchLogit=algorithm=>catalog.catalog.torchLogit?.algorithms.includes(algorithm)??false;
    const managed=algorithm=>[catalog.catalog.managedAssignment?.path,catalog.catalog.managedAssignment?.link].includes(algorithm);
    const numerics=stochasticControls(catalog.catalog,(target,key)=>target.textContent=formatMessage('#'+key));
    dialog.querySelector('[data-bush]').before(numerics.host);
    const method=()=>{
      const algorithm=selection.algorithm(),torch=torchLogit(algorithm),portfolio=torch||managed(algorithm),explicit=torch||algorithm===catalog.catalog.managedAssignment?.path||['rg','rg_diagonal','rg_bisection'].includes(algorithm);
      field('choiceModel').value=portfolio?'logit':'deterministic';field('choiceModel').disabled=true;
      field('pathRepresentation').value=explicit?'explicit':'implicit';field('pathRepresentation').disabled=true;
      dialog.querySelector('[data-logit]').hidden=!portfolio;
      dialog.querySelector('[data-paths]').hidden=!(portfolio&&explicit);
      dialog.querySelector('[data-residual]').hidden=!portfolio;
      for(const name of ['maximumPaths','costDeviation','pathPenalty'])field(name).disabled=!(portfolio&&explicit);
      field('residualTolerance').disabled=!portfolio;field('dispersionSeconds').disabled=!portfolio;field('dispersionSeconds').required=portfolio;
      dialog.querySelector('[data-bush]').hidden=portfolio;
      for(const name of ['profile','gap','seconds','workers'])field(name).disabled=portfolio;
      for(const name of ['profile','workers']){field(name).closest('label').hidden=algorithm==='fw';field(name).disabled=portfolio||algorithm==='fw';}
      field('iterations').max=portfolio?'2000':'100000';field('iterations').value=torch?catalog.catalog.torchLogit.maxIterations:managed(algorithm)?catalog.catalog.managedAssignment.maxIterations:algorithm==='fw'?catalog.catalog.defaults.maxIterations:'10000';
      numerics.load(algorithm);
      updateControls();
    };field('algorithm').addEventListener('change',method);method();
    function updateControls(){
      const algorithm=selection.algorithm();
      selection.configure();numerics.configure(algorithm,true,selection.solver());
      dialog.querySelector('[data-detail]').textContent=catalog.catalog.methods.find(m=>m.id===algorithm).detail;
    }
    numerics.host.addEventListener('change',updateControls);
    selection.torchLabel.addEventListener('change',updateControls);
    let busy=false;
    dialog.addEventListener('cancel',event=>{if(busy)event.preventDefault();});
    dialog.addEventListener('close',()=>dialog.remove());
    dialog.querySelector('[data-close]').onclick=()=>{if(!busy)dialog.close();};
    dialog.querySelector('[data-results]').onclick=async()=>{try{await request('show_results_studio',{projectPath:identity.projectPath});}catch(error){status.textContent=error.message;}};
    form.addEventListener('submit',async event=>{
      event.preventDefault();if(busy||!form.reportValidity())return;
      const args={...identity,expectedSupplyHash:supply.hash,principalNetworkOnly:field('principalNetworkOnly').checked,algorithm:selection.algorithm(),matrixRunId:field('matrix').value,
        choiceModel:field('choiceModel').value,pathRepresentation:field('pathRepresentation').value,
        layerIds:[...form.querySelectorAll('input[name=layer]:checked')].map(input=>input.value),
        dailyPeakShare:Number(field('share').value),personsPerCar:Number(field('occupancy').value),periodHours:Number(field('periodHours').value),maxIterations:Number(field('iterations').value)};
      const portfolio=torchLogit(args.algorithm)||managed(args.algorithm);
      Object.assign(args,numerics.read(args.algorithm));
      if(args.algorithm!=='msa'&&!portfolio)Object.assign(args,{gapTolerance:Number(field('gap').value),maxSeconds:Number(field('seconds').value)});
      if(args.algorithm!=='msa'&&args.algorithm!=='fw'&&!portfolio)Object.assign(args,{profile:field('profile').value,workers:Number(field('workers').value)});
      if(args.choiceModel==='logit')args.dispersionSeconds=Number(field('dispersionSeconds').value);
      if((args.algorithm==='msa'||portfolio)&&args.pathRepresentation==='explicit')Object.assign(args,{maximumPaths:Number(field('maximumPaths').value),costDeviation:Number(field('costDeviation').value),pathPenalty:Number(field('pathPenalty').value)});
      if(portfolio||args.algorithm==='msa'&&(args.choiceModel==='logit'||args.pathRepresentation==='explicit'))args.residualTolerance=Number(field('residualTolerance').value);
      if(!args.layerIds.length){status.textContent='Select at least one car demand layer.';return;}
      busy=true;fieldset.disabled=true;dialog.querySelector('[data-close]').disabled=true;status.textContent='Assignment running. Results will be saved after the final check.';
      try{
        const response=await request('run_peak_assignment',args),result=response.result,m=result.method;
        status.textContent=`${m?.name??'MSA'} · ${result.iterations} iterations · ${result.elapsedSeconds.toFixed(2)} s · ${m?.metricLabel??'gap'} ${result.relativeGap.toExponential(3)}. `+
          (m?.convergenceMetric==='relative-flow-residual'?(m.converged?'Configured choice-model residual target reached. ':'Residual target not reached. ')+m.convergenceScope:
          m?.converged===true?'Full-network equilibrium target verified.':m?'Equilibrium target not reached; the saved result is incomplete.':'MSA reports this gap; no independent bush certificate.');
        dialog.querySelector('[data-results]').hidden=false;
      }catch(error){status.textContent=error.message;}
      finally{busy=false;fieldset.disabled=false;dialog.querySelector('[data-close]').disabled=false;}
    });
    dialog.showModal();
  }
  globalThis.openBrasaRixAssignment=openAssignment;
  (globalThis.brasaRixDesktopCommands??=[]).push({id:'assignment-methods-gpt',scope:'simulation',text:'Static',bi_class:'bi-signpost-split',
    tooltip:'Deterministic or stochastic assignment, explicit or implicit paths',onclick:()=>openAssignment().catch(error=>showAlertError(error.message))});
})();
</script></body>
""", StringComparison.Ordinal) : source;
	}
}

namespace BrasaRix.Desktop;

/// <summary>
/// Rebrands navigation and turns the simulation toolbar button into Dynamic Assignment.
/// </summary>
internal static class DynamicEntry
{
    /// <summary>
    /// Each global is wrapped at most once, as soon as it appears. The observer keeps retrying on
    /// DOM mutations and disconnects only after both are wrapped. Commands listed in the icon map
    /// get their bi_class replaced, and the workspace and simulation sections are relabelled. The
    /// click uses get_map(button) when defined, otherwise getBrasaRixMap(). It requires an open
    /// page, and any failure, including ok:false, becomes an alert.
    /// </summary>
    internal const string Script = """
<script>
(() => {
  let navigationInstalled=false, commandInstalled=false;
  function install(){
    if(!navigationInstalled && typeof globalThis.getBrasaRixWorkspaceNavigation==='function'){
      const original=globalThis.getBrasaRixWorkspaceNavigation;
      globalThis.getBrasaRixWorkspaceNavigation=(...args)=>{
        const navigation=original(...args);
        const icons={prepare_model:'bi-tools',layer_process:'bi-gear-wide-connected'};
        return {...navigation,commands:(...commandArgs)=>{
          const groups=navigation.commands(...commandArgs);
          return Object.fromEntries(Object.entries(groups).map(([scope,commands])=>[scope,commands.map(command=>icons[command.id]?{...command,bi_class:icons[command.id]}:command)]));
        },sections:navigation.sections.map(section=>section.id==='workspace'?{...section,text:'#Projects'}:section.id==='simulation'?{...section,text:'#Simulation'}:section)};
      };
      navigationInstalled=true;
    }
    if(!commandInstalled && typeof globalThis.createBrasaRixSimulationToolbarButton==='function'){
      const original=globalThis.createBrasaRixSimulationToolbarButton;
      globalThis.createBrasaRixSimulationToolbarButton=(...args)=>({...original(...args),text:'Dynamic',bi_class:'bi-clock-history',
        tooltip:'Apri Dynamic Assignment con le impostazioni TRE / DUE e GLTM',onclick:async button=>{
          try{
            const map=typeof get_map==='function'?get_map(button):getBrasaRixMap();
            if(!map?.page?.main)throw new Error('Apri o crea un progetto prima dell’assegnazione dinamica.');
            const result=await requestBrasaRixDesktopProject('show_simulation_studio',{
              ...getBrasaRixSimulationProjectPreconditions(map),
              projectPath:map.brasaRixNativeProject?.projectPath??null,
              name:map.brasaRixProject?.name??map.file?.name??'Current project',selectedModelId:'dynamic_macroscopic_assignment'
            });
            if(result?.ok===false)throw new Error(result.error?.message??'Impossibile aprire Dynamic Assignment.');
          }catch(error){if(typeof showAlertError==='function')showAlertError(error.message);}
        }});
      commandInstalled=true;
    }
    if(navigationInstalled && commandInstalled)observer.disconnect();
  }
  const observer=new MutationObserver(install);
  observer.observe(document.documentElement,{childList:true,subtree:true});
  document.addEventListener('DOMContentLoaded',install,{once:true});install();
})();
</script>
""";
}

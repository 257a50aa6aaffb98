/*
 * Holds a script that registers a Micro command in the simulation scope. The command asks the host
 * to show the simulation studio with road microsimulation preselected.
 */
namespace BrasaRix.Desktop;

internal static class MicroLabEntry
{
    /// <summary>
    /// The click requires an open map page. It spreads the project preconditions into the request
    /// and adds the path and a name, falling back to the file name and then to 'Current project'. A
    /// result with ok:false, or any thrown error, becomes an alert when showAlertError exists.
    /// </summary>
    internal const string Script = """
<script>
(() => {
  (globalThis.brasaRixDesktopCommands ??= []).push({
    id:'brasarix-micro-open', scope:'simulation', text:'Micro', bi_class:'bi-car-front',
    tooltip:'Apri la microsimulazione stradale del progetto corrente',
    onclick:async()=>{
      try {
        const map=typeof getBrasaRixMap==='function'?getBrasaRixMap():null;
        if(!map?.page?.main)throw new Error('Apri o crea un progetto prima della microsimulazione.');
        const result=await requestBrasaRixDesktopProject('show_simulation_studio',{
          ...getBrasaRixSimulationProjectPreconditions(map),
          projectPath:map.brasaRixNativeProject?.projectPath??null,
          name:map.brasaRixProject?.name??map.file?.name??'Current project',
          selectedModelId:'road_microsimulation'
        });
        if(result?.ok===false)throw new Error(result.error?.message??'Impossibile aprire Micro.');
      }catch(error){if(typeof showAlertError==='function')showAlertError(error.message);}
    }
  });
})();
</script>
""";
}

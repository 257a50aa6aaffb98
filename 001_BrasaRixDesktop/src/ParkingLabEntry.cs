/*
 * Holds a script that registers a Parking design command, which asks the host to open the parking
 * design module.
 */
namespace BrasaRix.Desktop;

internal static class ParkingLabEntry
{
    internal const string Script = """
<script>(()=>{(globalThis.brasaRixDesktopCommands??=[]).push({id:'brasarix-parking-open',scope:'design',text:'Parking',bi_class:'bi-p-square',onclick:async()=>{try{await requestBrasaRixDesktopProject('open_module',{moduleType:'parking_design'});}catch(e){showAlertError(e.message);}}});})();</script>
""";
}

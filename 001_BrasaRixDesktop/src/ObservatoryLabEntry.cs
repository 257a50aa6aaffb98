/*
 * Holds a script that registers a Transit Manager design command, which asks the host to open the
 * transit observatory module.
 */
namespace BrasaRix.Desktop;

internal static class ObservatoryLabEntry
{
    internal const string Script = """
<script>(()=>{(globalThis.brasaRixDesktopCommands??=[]).push({id:'brasarix-observatory-open',scope:'design',text:'Transit Manager',bi_class:'bi-broadcast-pin',onclick:async()=>{try{await requestBrasaRixDesktopProject('open_module',{moduleType:'transit_observatory'});}catch(e){showAlertError(e.message);}}});})();</script>
""";
}

/*
 * Holds a script that registers a Signal design command, which asks the host to open the signal
 * design module.
 */
namespace BrasaRix.Desktop;

internal static class SignalLabEntry
{
    internal const string Script = """
<script>(()=>{(globalThis.brasaRixDesktopCommands??=[]).push({id:'brasarix-signal-open',scope:'design',text:'Signal',bi_class:'bi-stoplights',onclick:async()=>{try{await requestBrasaRixDesktopProject('open_module',{moduleType:'signal_design'});}catch(e){showAlertError(e.message);}}});})();</script>
""";
}

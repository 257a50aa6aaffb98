/*
 * Holds a script that registers a Behaviour command in the demand scope. Clicking it asks the
 * desktop host to show the choice studio, passing the open project's path when there is one, and
 * shows an alert on failure.
 */
namespace BrasaRix.Desktop;

internal static class ChoiceStudioEntry
{
    internal const string Script = """
<script>
(() => {
  const entry = {
      id: 'brasarix-choice-open', scope: 'demand', text: 'Behaviour', bi_class: 'bi-person-lines-fill',
      onclick: async () => {
        try { const project=typeof getBrasaRixMap==='function'?getBrasaRixMap()?.brasaRixNativeProject:null; await requestBrasaRixDesktopProject('show_choice_studio', project?.projectPath?{projectPath:project.projectPath}:{}); }
        catch (error) { if (typeof showAlertError === 'function') showAlertError(error.message); }
      }
  };
  (globalThis.brasaRixDesktopCommands ??= []).push(entry);
})();
</script>
""";
}

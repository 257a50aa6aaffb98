/*
 * Holds a script snippet that, inside a WebView2 host, adds an Activity command which asks the
 * host to show activity demand for the open saved project.
 */
namespace BrasaRix.Desktop;

internal static class ActivityDemandEntry
{
    /// <summary>
    /// Without a saved project path the click throws; any error reaches showAlertError only when
    /// that function exists.
    /// </summary>
    internal const string Script = """
        <script>
        (() => {
          if (!globalThis.chrome?.webview) return;
          (globalThis.brasaRixDesktopCommands ??= []).push({
            id: 'brasarix-abm-open', scope: 'demand', text: 'Activity', bi_class: 'bi-calendar-week',
            onclick: async () => {
              try {
                const project = typeof getBrasaRixMap === 'function' ? getBrasaRixMap()?.brasaRixNativeProject : null;
                if (!project?.projectPath) throw new Error('Apri prima un progetto salvato.');
                await requestBrasaRixDesktopProject('show_activity_demand', {projectPath:project.projectPath});
              } catch (error) { if (typeof showAlertError === 'function') showAlertError(error.message); }
            }
          });
        })();
        </script>
        """;
}

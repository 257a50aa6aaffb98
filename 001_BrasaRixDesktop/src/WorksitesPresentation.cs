/*
 * Changes the shared calendar page into an Italian worksite-planning view, but only when an
 * element with id calendar exists. It relabels the page and switches to the static view. It opens
 * the calendar panel immediately if results are already flagged ready, or else on the first
 * brasarix-results-ready event. It then mounts the optional studio in worksites mode.
 */
namespace BrasaRix.Desktop
{
    internal static class WorksitesPresentation
    {
        /// <summary>
        /// The rename only replaces the exact default calendar name, so a name the user has already
        /// changed is kept.
        /// </summary>
        internal const string Script = """
(() => {
  const panel = document.getElementById('calendar');
  if (!panel) return;
  document.title = 'Cantieri e fasi costruttive · BrasaRix';
  document.querySelector('.module-brand').textContent = 'BRASARIX · CANTIERI';
  document.querySelector('h1').textContent = 'Cantieri e fasi costruttive';
  globalThis.brasaRixLocalization?.bind(document.querySelector('[data-view="static"]'), 'Calendario e impatti sulla rete');
  document.querySelector('[data-view="static"]').click();
  panel.querySelector('summary').textContent = 'Piano dei lavori · Calendario degli interventi';
  globalThis.brasaRixLocalization?.bind(panel.querySelector('p'), 'Organizza chiusure, riduzioni di capacità e riaperture. Valuta gli impatti combinati e i percorsi giorno per giorno.');
  const name = document.getElementById('cal-name');
  if (name.value === 'Evoluzione del progetto') name.value = 'Piano dei cantieri';
  document.getElementById('cal-add').textContent = 'Aggiungi intervento';
  const open = () => {
    panel.open = true;
    panel.querySelector('summary').focus({preventScroll: true});
  };
  if (globalThis.brasaRixResultsReady) open();
  else document.addEventListener('brasarix-results-ready', open, {once: true});
  globalThis.movingCivilStudio?.mount('worksites');
})();
""";
    }
}

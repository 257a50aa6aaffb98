/*
 * Holds a script that relabels the page as the calendar multimodal module, clicks the static view
 * button, and then opens the calendar and mounts its equilibrium view.
 */
namespace BrasaRix.Desktop;

internal static class CalendarMultimodalPresentation
{
    /// <summary>
    /// The open step runs at once if results are already flagged ready. Otherwise it runs once, on
    /// the first results-ready event.
    /// </summary>
    internal const string Script = """
(() => {
  document.title = 'BrasaRix Calendar Multimodal';
  document.body.dataset.module = 'calendar-multimodal';
  const brand = document.querySelector('.module-brand'), heading = document.querySelector('h1');
  if (brand) brand.textContent = 'BRASARIX · CALENDAR MULTIMODAL';
  if (heading) heading.textContent = 'BrasaRix Calendar Multimodal';
  document.querySelector('[data-view="static"]').click();
  const open = () => {
    const calendar = document.getElementById('calendar');
    if (calendar) calendar.open = true;
    globalThis.brasaRixCalendarEquilibrium?.mount();
  };
  if (globalThis.brasaRixResultsReady) open();
  else document.addEventListener('brasarix-results-ready', open, {once: true});
})();
""";
}

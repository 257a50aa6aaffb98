// Plain stand-in for the Results Studio entry: once the page is parsed it binds the view buttons, loads
// the catalogue, opens the view the window asked for (brasaRixRequestedRoadView) and announces it is
// ready (brasaRixResultsReady, the brasarix-results-ready event, the presentation hook and saved_dynamic_ready).
document.addEventListener('DOMContentLoaded', async () => {
  const report = error => brasaRixActivityStatus.report(error.message);
  document.querySelectorAll('[data-view]').forEach(button => button.addEventListener('click', () => brasaRixResults.showView(button.dataset.view).catch(report)));
  try { await brasaRixResults.loadCatalog(); } catch (error) { report(error); }
  await brasaRixResults.showView(globalThis.brasaRixRequestedRoadView ?? 'static').catch(report);
  globalThis.brasaRixResultsPresentation = brasaRixResults.present;
  globalThis.brasaRixResultsReady = true;
  document.dispatchEvent(new Event('brasarix-results-ready'));
  globalThis.chrome?.webview?.postMessage({ requestId: crypto.randomUUID(), command: 'saved_dynamic_ready', arguments: {} });
}, { once: true });

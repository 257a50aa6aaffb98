// Plain stand-in for the Results Studio page script: requests go to the window as
// {requestId, command, arguments} and its replies {requestId, ok, result|error} settle them; the page
// lists the saved results catalogue, pages a static run's map from the store and shows its KPIs and
// convergence as tables, shows the saved dynamic, microscopic and day-to-day results, and answers the
// window's own messages (results-present, demand-model-changed, basemap-changed, saved-dynamic-launch,
// road-element-mode). The open run's road elements are chosen in the window's selection window.
globalThis.brasaRixResults = (() => {
  const bridge = globalThis.chrome?.webview, pending = new Map(), $ = id => document.getElementById(id);
  let catalog = null, roadMode = null;
  const request = (command, args = {}) => new Promise((resolve, reject) => {
    if (!bridge) { reject(new Error('Results Studio opens inside BrasaRix.')); return; }
    const requestId = crypto.randomUUID();
    pending.set(requestId, { resolve, reject });
    brasaRixActivityStatus.begin(requestId, command);
    bridge.postMessage({ requestId, command, arguments: args });
  });
  const identity = () => ({ expectedProjectId: catalog.projectId, expectedRevision: catalog.projectRevision });
  const rows = (table, items, cells) => $(table).tBodies[0].replaceChildren(...items.map(item => {
    const row = document.createElement('tr');
    row.append(...cells(item).map(cell => { const td = document.createElement('td'); td.append(cell ?? ''); return td; }));
    return row;
  }));
  const button = (text, action) => Object.assign(document.createElement('button'), { textContent: text, onclick: action });
  const report = error => brasaRixActivityStatus.report(error.message);

  async function loadCatalog() {
    catalog = await request('catalog');
    rows('runs', catalog.runs, run => [run.runId, run.createdUtc, run.stale ? 'stale' : 'current',
      run.stale ? '' : button('Open', () => openRun(run.runId).catch(error => brasaRixActivityStatus.report(error.message)))]);
    brasaRixActivityStatus.report(catalog.projectName + ': ' + catalog.runs.length + ' saved runs');
    return catalog;
  }

  async function openRun(runId) {
    const features = [];
    let page = { nextOrdinal: -1, hasMore: true };
    while (page.hasMore) {
      page = await request('map', { runId, afterOrdinal: page.nextOrdinal, ...identity() });
      features.push(...page.features);
    }
    globalThis.brasaRixStaticResults.runId = runId;
    brasaRixTrafficMap.draw($('map'), features, f => f.properties.flow);
    // While the selection window picks on the map (road-element-mode), a click on an arc picks it.
    d3.select($('map')).selectAll('path').on('click', (_, feature) => {
      if (roadMode?.active) request('road_elements_pick', { ...roadMode.context, ordinal: feature.properties.ordinal }).catch(report);
    });
    $('road-elements').disabled = false;
    const kpis = await request('network_performance', { runId, ...identity() });
    rows('kpis', Object.entries(kpis).filter(([, value]) => value === null || typeof value !== 'object'), ([key, value]) => [key, String(value)]);
    const convergence = await request('convergence', { runId });
    rows('convergence', convergence.iterations, item => [item.iteration, item.relativeGap, item.totalAverageCost]);
    brasaRixActivityStatus.report(runId + ': ' + features.length + ' directed arcs' + (page.skipped ? ', ' + page.skipped + ' without geometry' : ''));
    return { view: 'static', runId, arcs: features.length };
  }

  async function showView(view) {
    document.querySelectorAll('[data-view]').forEach(b => b.setAttribute('aria-pressed', String(b.dataset.view === view)));
    document.querySelectorAll('[data-panel]').forEach(p => p.hidden = p.dataset.panel !== view);
    if (view === 'dynamic') {
      const map = await request('dynamic_map');
      if (map.available === false) brasaRixActivityStatus.report(map.reason);
      else brasaRixDynamicMap.show(map);
    } else if (view === 'micro') {
      const map = await request('micro_map');
      $('micro-summary').textContent = map.available === false ? map.reason : (map.name ?? map.id ?? '') + ': ' + (map.features?.length ?? 0) + ' arcs, ' + (map.frames?.length ?? 0) + ' frames';
      if (map.available !== false) brasaRixTrafficMap.draw($('micro-map'), map.features ?? [], f => f.properties.lanes);
    } else if (view === 'day') {
      const studies = await request('day_study_catalog', identity());
      rows('day-studies', studies.studies ?? [], study => [study.id, study.name]);
    }
    return view;
  }

  // results_present: the saved result named by the agent, shown in its view; the reply goes back as
  // results_present_reply under the window's request id.
  async function present(requestId, args) {
    let reply;
    try {
      const kind = args.kind ?? 'static-run', id = args.runId ?? args.id;
      if (!['static-run', 'dynamic', 'micro', 'day'].includes(kind)) throw new Error('Results Studio has no view for ' + kind + '.');
      if (kind === 'static-run') await showView('static');
      reply = { ok: true, value: kind === 'static-run' ? await openRun(id) : { view: await showView(kind), id } };
    } catch (error) { reply = { ok: false, error: error.message }; }
    bridge.postMessage({ requestId, command: 'results_present_reply', arguments: reply });
  }

  // saved_dynamic_launch: the page starts the named within-day definition on the static run it was
  // built on (from the catalogue); the window sees the start in this within_day_run and its end in the reply.
  function launch(args) {
    if (typeof args.definitionId !== 'string' || !Number.isInteger(args.version)) {
      bridge.postMessage({ requestId: crypto.randomUUID(), command: 'saved_dynamic_rejected', arguments: { requestId: args.requestId, message: 'The launch names no within-day definition and version.' } });
      return;
    }
    request('within_day_catalog', identity())
      .then(saved => request('within_day_run', { id: args.definitionId, version: args.version, ...identity(),
        sourceStaticRunId: saved.definitions.find(definition => definition.id === args.definitionId)?.sourceStaticRunId }))
      .then(() => showView('dynamic')).catch(error => brasaRixActivityStatus.report(error.message));
  }

  bridge?.addEventListener('message', event => {
    const message = event.data;
    if (message?.type === 'results-present') present(message.requestId, message.arguments);
    else if (message?.type === 'demand-model-changed') loadCatalog().catch(error => brasaRixActivityStatus.report(error.message));
    else if (message?.type === 'basemap-changed') globalThis.brasaRixBasemap = { provider: message.provider, tileId: message.tileId };
    else if (message?.type === 'saved-dynamic-launch') launch(message.arguments);
    else if (message?.type === 'road-element-mode') { roadMode = message; $('road-element-details').disabled = !message.selectionId; }
    else if (message && 'ok' in message && pending.has(message.requestId)) {
      const { resolve, reject } = pending.get(message.requestId);
      pending.delete(message.requestId);
      brasaRixActivityStatus.end(message.requestId, message.ok ? '' : message.error);
      if (message.ok) resolve(message.result); else reject(new Error(message.error));
    }
  });
  // Road elements of the open run: its selection window, and the details of the selection it saved.
  document.addEventListener('DOMContentLoaded', () => {
    $('road-elements').onclick = () => request('road_elements_open', { method: 'static', runId: globalThis.brasaRixStaticResults.runId, ...identity() }).catch(report);
    $('road-element-details').onclick = () => request('road_elements_details_open', { ...roadMode.context, selectionId: roadMode.selectionId }).catch(report);
  }, { once: true });
  globalThis.brasaRixStaticResults = { request, runId: null };
  globalThis.brasaRixExampleBusy = () => pending.size > 0;
  return { request, identity, runs: () => catalog?.runs ?? [], loadCatalog, openRun, showView, present };
})();

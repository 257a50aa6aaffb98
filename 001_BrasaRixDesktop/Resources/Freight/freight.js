// Plain page script of the Freight window (FreightStudioWindow). Requests go to the window as
// {requestId, command, arguments} and its replies {requestId, success, result|error} settle them;
// the window binds every request to its own project. freight_catalog lists the published runs,
// freight_source the zones and candidates, freight_prepare checks the scenario and freight_start
// runs it as a job (freight_job, freight_cancel); a run shows freight_result and freight_matrix.
// The window reads pending and #cancel (and brasaRixFreightMethods, methods.js) before it replaces
// the project; an example project's scenario arrives as window.brasaRixExample.
const pending = new Map();
globalThis.brasaRixFreight = (() => {
  const $ = id => document.getElementById(id);
  let catalog = null, job = null;
  const status = text => { $('status').textContent = text; };
  const fail = error => status(error.message);
  const request = brasaRixStudioRequest(pending, 'success', 'Freight opens inside BrasaRix.');
  const identity = () => ({ expectedProjectId: catalog.projectId, expectedRevision: catalog.revision });
  const text = value => value === null || value === undefined ? '' : typeof value === 'object' ? JSON.stringify(value) : String(value);
  const rows = (body, items, cells) => body.replaceChildren(...items.map(item => {
    const row = document.createElement('tr');
    row.append(...cells(item).map(content => { const td = document.createElement('td'); td.append(content instanceof Node ? content : text(content)); return td; }));
    return row;
  }));
  const button = (label, action) => Object.assign(document.createElement('button'), { textContent: label, onclick: () => action().catch(fail) });
  const values = (id, object) => rows($(id).tBodies[0], Object.entries(object ?? {}), entry => entry);
  const scenario = () => JSON.parse($('scenario').value);

  async function load() {
    catalog = await request('freight_catalog');
    rows($('runs').tBodies[0], catalog.runs, run => [run.runId, run.createdUtc, run.sourceRevision, run.stale ? 'stale' : 'current',
      run.summary?.vehiclesOneWay, button('Open', () => open(run.runId))]);
    status(`${catalog.name} · revision ${catalog.revision} · ${catalog.runs.length} published freight runs`);
  }

  function showActivities() {
    try { rows($('activities'), scenario().establishments ?? [], e => [e.id, e.zone, e.type, e.size, e.sizeUnit]); }
    catch { $('activities').replaceChildren(); }
  }

  let runId = null;
  async function open(id) {
    runId = id;
    const result = await request('freight_result', { runId: id });
    values('summary', { run: id, stale: result.stale, sourceRevision: result.sourceRevision, links: result.links, ...result.summary });
    rows($('links').tBodies[0], result.rows, link => [link.id, link.vehicles, link.freightPcu, link.backgroundPcu, link.totalPcu, link.travelMinutes]);
    await matrix();
  }
  async function matrix() {
    if (!runId) return;
    const page = await request('freight_matrix', { runId, layerId: $('layer').value });
    const cells = new Map(page.cells.map(c => [c.origin + ':' + c.destination, c.value]));
    rows($('matrix').tBodies[0], [null, ...page.rows], row => row === null
      ? ['', ...page.columns.map(column => column.label || column.id)]
      : [row.label || row.id, ...page.columns.map(column => cells.get(row.ordinal + ':' + column.ordinal))]);
  }

  async function start() {
    if (job) return;
    job = (await request('freight_start', { ...identity(), scenario: scenario() })).jobId;
    $('cancel').disabled = false;
    let state;
    try {
      do {
        await new Promise(resolve => setTimeout(resolve, 500));
        state = await request('freight_job', { jobId: job });
        $('job').textContent = `${state.state}: ${state.stage}`;
      } while (state.state === 'running');
    } finally { job = null; $('cancel').disabled = true; }
    if (state.state === 'failed') throw new Error(state.error);
    if (!state.completed) return;
    await load();
    await open(state.runId);
  }

  $('source').onclick = () => request('freight_source', identity()).then(source => {
    rows($('zones').tBodies[0], source.zones, zone => [zone.id, zone.name, zone.node]);
    const kind = c => ['shop', 'amenity', 'office', 'craft', 'industrial'].map(key => c[key] ?? c.osm?.[key]).find(Boolean) ?? c.sourceCollection;
    rows($('candidate-list').tBodies[0], source.candidates, c => [c.id, c.name ?? c.osm?.name, kind(c)]);
    $('candidates').textContent = `${source.candidateCount} activity candidates · ${source.warning}`;
  }).catch(fail);
  $('scenario').addEventListener('input', showActivities);
  $('prepare').onclick = () => request('freight_prepare', { ...identity(), scenario: scenario() }).then(checked => values('prepared', checked)).catch(fail);
  $('start').onclick = () => start().catch(fail);
  $('cancel').onclick = () => request('freight_cancel', { jobId: job }).catch(fail);
  $('layer').onchange = () => matrix().catch(fail);
  if (globalThis.brasaRixExample) $('scenario').value = JSON.stringify(globalThis.brasaRixExample, null, 2);
  showActivities();
  const ready = load().catch(fail).finally(() => { document.body.dataset.freightReady = 'true'; });
  return { request, identity, rows, text, button, fail, ready };
})();

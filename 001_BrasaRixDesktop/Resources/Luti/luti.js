// Plain page script of the LUTI window (LutiStudioWindow). Requests go to the window as
// {requestId, command, arguments} and its replies {requestId, ok, result|error} settle them; the
// window binds every request to its own project. luti_catalog lists the saved runs, luti_project_source
// and luti_istat_source / luti_acquire_istat show the sources, luti_prepare prepares a scenario from an
// options file as a job and luti_start runs it (luti_job, luti_cancel); a run shows luti_result by
// year and zone. The window reads pending and #cancel before it replaces the project; an example
// project's scenario arrives as window.brasaRixExample.
const pending = new Map();
(() => {
  const $ = id => document.getElementById(id);
  let catalog = null, job = null, prepared = null, run = null;
  const status = text => { $('status').textContent = text; };
  const fail = error => status(error.message);
  const request = brasaRixStudioRequest(pending, 'ok', 'Land use opens inside BrasaRix.');
  const identity = () => ({ expectedProjectId: catalog.projectId, expectedRevision: catalog.revision });
  const text = value => value === null || value === undefined ? '' : typeof value === 'object' ? JSON.stringify(value) : String(value);
  const rows = (id, items, cells) => $(id).tBodies[0].replaceChildren(...items.map(item => {
    const row = document.createElement('tr');
    row.append(...cells(item).map(content => { const td = document.createElement('td'); td.append(content instanceof Node ? content : text(content)); return td; }));
    return row;
  }));
  const values = (id, object) => rows(id, Object.entries(object), entry => entry);
  const options = (id, items) => $(id).replaceChildren(...items.map(([value, label]) => new Option(label, value)));

  async function load() {
    catalog = await request('luti_catalog');
    rows('runs', catalog.runs, item => [item.name, item.createdUtc, item.baseYear, item.years, item.zoneCount, item.stale ? 'stale' : 'current',
      Object.assign(document.createElement('button'), { textContent: 'Open', onclick: () => open(item.runId).catch(fail) })]);
    status(`${catalog.projectName} · revision ${catalog.revision} · ${catalog.runs.length} saved runs`);
  }

  function prepare(value, name) {
    prepared = value;
    $('name').value = name;
    $('prepared').hidden = false;
  }

  async function follow(started) {
    job = started.jobId;
    $('cancel').hidden = false;
    let state;
    try {
      do {
        await new Promise(resolve => setTimeout(resolve, 500));
        state = await request('luti_job', { jobId: job });
        $('job').textContent = `${state.kind} ${state.state}` + (state.kind === 'run' ? ` · year ${state.year}` : '');
      } while (state.state === 'running');
    } finally { job = null; $('cancel').hidden = true; }
    if (state.state === 'failed') throw new Error(state.error);
    return state;
  }

  async function open(runId, year, zoneId) {
    const result = await request('luti_result', { runId, ...(year ? { year } : {}), ...(zoneId ? { zoneId } : {}) });
    run = { runId, result };
    values('summary', { scenario: result.scenario, baseYear: result.baseYear, years: result.years, revision: result.revision,
      stale: result.stale, inputSha256: result.inputSha256, assumptions: result.assumptions });
    options('year', result.trend.map(item => [item.year, item.year]));
    $('year').value = result.yearResult.year;
    options('zone', result.zones.map(zone => [zone.id, zone.name || zone.id]));
    $('zone').value = zoneId ?? result.zones[0].id;
    rows('year-table', result.zones.flatMap((zone, z) => result.yearResult.markets.map(market => [zone, z, market])),
      ([zone, z, market]) => [zone.name || zone.id, market.id, market.occupied[z], market.vacant[z], market.rentIndex[z], market.accessibility[z]]);
    rows('trend', result.trend.flatMap(item => item.markets.map(market => [item, market])),
      ([item, market]) => [item.year, market.id, market.occupied, market.vacant, market.rentIndex, market.rent, market.sale, market.access,
        item.network?.meanMinutes, item.network?.vehicles]);
  }

  $('source').onclick = () => request('luti_project_source', identity()).then(answer => {
    $('source-summary').textContent = Object.entries(answer.source).filter(([, value]) => Array.isArray(value))
      .map(([key, value]) => `${value.length} ${key}`).join(' · ');
  }).catch(fail);
  const region = () => ({ ...identity(), region: Number($('region').value), includeEmployment: $('employment').checked });
  const census = source => values('census', Object.fromEntries(Object.entries(source).map(([key, value]) =>
    [key, key === 'shapeZip' ? `${value.length} base64 characters` : value])));
  $('istat').onclick = () => request('luti_istat_source', region()).then(census).catch(fail);
  $('acquire').onclick = () => request('luti_acquire_istat', region()).then(census).catch(fail);
  $('prepare').onclick = async () => {
    try {
      const state = await follow(await request('luti_prepare', { ...identity(), optionsPath: $('options').value.trim() }));
      if (state.completed) prepare({ sourcePath: state.sourcePath }, state.sourcePath);
    } catch (error) { fail(error); }
  };
  $('start').onclick = async () => {
    try {
      const state = await follow(await request('luti_start', { ...identity(), ...prepared }));
      await load();
      if (state.completed) await open(state.runId);
    } catch (error) { fail(error); }
  };
  $('cancel').onclick = () => request('luti_cancel', { jobId: job }).catch(fail);
  const reopen = () => run && open(run.runId, Number($('year').value), $('zone').value).catch(fail);
  $('year').onchange = reopen;
  $('zone').onchange = reopen;
  const example = globalThis.brasaRixExample;
  if (example?.scenario) prepare({ scenario: example }, example.scenario.name);
  load().catch(fail).finally(() => { document.body.dataset.lutiReady = 'true'; });
})();

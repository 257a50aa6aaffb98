// Plain stand-in for the Results Studio calendar panel (#calendar): a day-by-day calendar of road events
// on a saved assignment (calendar_catalog, calendar_preview, calendar_start, and for a saved calendar
// calendar_status, calendar_cancel, calendar_resume, calendar_series and calendar_day). In the Calendar
// Multimodal window brasaRixCalendarEquilibrium.mount() adds the multimodal options to the scenario and
// the joint equilibrium of a prepared scenario (calendar_choose_equilibrium_source, then
// transport_methods_prepare, _start, _job, _result and _cancel with the method multimodal).
(() => {
  const $ = id => document.getElementById(id);
  let busy = 0, equilibriumBusy = false, equilibrium = null;
  const report = error => brasaRixActivityStatus.report(error.message);
  const show = value => { $('cal-result').textContent = JSON.stringify(value, null, 2); };
  // Every calendar request carries the project identity its handler checks.
  const request = (command, args = {}) => {
    const sent = brasaRixResults.request(command, { ...brasaRixResults.identity(), ...args });
    busy++;
    return sent.finally(() => busy--);
  };
  // An action's reply is shown below the panel and its failure in the status line.
  const act = action => () => Promise.resolve().then(action).then(show, report);
  const button = (text, action) => Object.assign(document.createElement('button'), { textContent: text, onclick: act(action) });
  const row = (table, cells) => {
    const tr = $(table).tBodies[0].insertRow();
    for (const cell of cells) tr.insertCell().append(cell ?? '');
  };
  // The scenario is the JSON in #cal-scenario with the name and road reference chosen above it.
  const scenario = () => ({ ...JSON.parse($('cal-scenario').value), name: $('cal-name').value, sourceRunId: $('cal-source').value });
  const edit = change => { const value = JSON.parse($('cal-scenario').value); change(value); $('cal-scenario').value = JSON.stringify(value, null, 2); return value; };

  async function load() {
    const calendars = await request('calendar_catalog');
    $('cal-source').replaceChildren(...brasaRixResults.runs().filter(run => !run.stale).map(run => new Option(run.runId, run.runId)), new Option('Empty network', 'empty-network'));
    $('cal-start').disabled = !calendars.workerAvailable;
    $('cal-runs').tBodies[0].replaceChildren();
    for (const { manifest, status, staleInputs } of calendars.runs) {
      const runId = manifest.runId, run = (command, args = {}) => () => request(command, { runId, ...args });
      // A calendar of an older revision is listed only; its own commands need the current one.
      row('cal-runs', [manifest.scenario.name, manifest.createdUtc, status.state + ' ' + status.completedDays + '/' + status.totalDays + (staleInputs ? ' · older revision' : ''),
        ...(staleInputs ? [] : [button('Status', run('calendar_status')), button('Cancel', run('calendar_cancel')), button('Resume', run('calendar_resume')),
          button('Series', run('calendar_series')), button('Day', () => run('calendar_day', { day: +$('cal-day').value })())])]);
    }
    return calendars;
  }

  document.addEventListener('DOMContentLoaded', () => {
    const today = new Date().toISOString().substring(0, 10);
    $('cal-scenario').value = JSON.stringify({ start: today, end: today, dayLearn: 0.5, dayChange: 0, teta: 0, events: [] }, null, 2);
    $('cal-add').onclick = act(() => edit(value => value.events.push({ id: 'event-' + (value.events.length + 1), title: 'Closure', start: value.start, end: null, kind: 'closure', linkId: '', value: 1 })));
    $('cal-preview').onclick = act(() => request('calendar_preview', { scenario: scenario() }));
    $('cal-start').onclick = act(async () => { const started = await request('calendar_start', { scenario: scenario() }); await load(); return started; });
    $('cal-refresh').onclick = act(load);
  }, { once: true });
  document.addEventListener('brasarix-results-ready', () => load().catch(report), { once: true });

  // The joint equilibrium: a prepared multimodal scenario is checked, started and followed until it ends.
  async function runEquilibrium() {
    equilibriumBusy = true;
    try {
      const prepared = await request('transport_methods_prepare', { method: 'multimodal', inputPath: equilibrium });
      let job = await request('transport_methods_start', { method: 'multimodal', inputPath: equilibrium, expectedInputSha256: prepared.inputSha256 });
      const runId = job.runId;
      while ((job.status?.state ?? job.state) === 'running') {
        await new Promise(resolve => setTimeout(resolve, 1000));
        job = await request('transport_methods_job', { runId });
      }
      await loadEquilibria();
      return job;
    } finally { equilibriumBusy = false; }
  }

  async function loadEquilibria() {
    const catalog = await request('transport_methods_catalog');
    $('cal-equilibria').tBodies[0].replaceChildren();
    for (const run of catalog.runs.filter(run => run.manifest?.method === 'multimodal'))
      row('cal-equilibria', [run.id, run.status?.state, button('Status', () => request('transport_methods_job', { runId: run.id })),
        button('Result', () => request('transport_methods_result', { runId: run.id })), button('Cancel', () => request('transport_methods_cancel', { runId: run.id }))]);
  }

  globalThis.brasaRixCalendarBusy = () => busy > 0;
  globalThis.brasaRixCalendarEquilibriumBusy = () => equilibriumBusy;
  globalThis.brasaRixCalendarEquilibrium = {
    mount() {
      if (!$('cal-equilibrium').hidden) return;
      $('cal-equilibrium').hidden = false;
      edit(value => { value.multimodal ??= { road: true, transit: false, demandScope: 'common', evidence: '', population: [] }; });
      $('cal-equilibrium-source').onclick = act(async () => {
        const chosen = await request('calendar_choose_equilibrium_source');
        if (chosen.source) {
          equilibrium = chosen.source;
          $('cal-equilibrium-input').textContent = chosen.source;
          $('cal-equilibrium-run').disabled = false;
        }
        return chosen;
      });
      $('cal-equilibrium-run').onclick = act(runEquilibrium);
      loadEquilibria().catch(report);
    }
  };
})();

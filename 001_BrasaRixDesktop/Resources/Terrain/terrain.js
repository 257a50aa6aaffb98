// Plain page script of the Terrain window (TerrainStudioWindow). Requests go to the window as
// {requestId, command, arguments} and its replies {requestId, success, result|error} settle them;
// the window binds every request to its own project. terrain_catalog lists the runs, a build or an
// elevation assignment runs as a job (terrain_job, cancel_terrain_job), and a run shows its view,
// coverage and samples. The window asks window.brasaRixExampleBusy() before it replaces the project.
(() => {
  const pending = new Map(), $ = id => document.getElementById(id);
  let catalog = null, job = null, selected = null, change = null;
  const status = text => { $('status').textContent = text; };
  const fail = error => { $('error').textContent = error.message; $('error').hidden = false; };
  const request = brasaRixStudioRequest(pending, 'success', 'Terrain opens inside BrasaRix.');
  globalThis.brasaRixExampleBusy = () => pending.size > 0 || job !== null;
  const identity = () => ({ expectedProjectId: catalog.project.projectId, expectedRevision: catalog.project.revision });
  const text = value => value === null || value === undefined ? '' : typeof value === 'object' ? JSON.stringify(value) : String(value);
  const cell = content => { const td = document.createElement('td'); td.append(content); return td; };
  const button = (label, action) => Object.assign(document.createElement('button'), { textContent: label, onclick: () => action().catch(fail) });
  function details(title, values) {
    $('details').tBodies[0].replaceChildren(...[['', title], ...Object.entries(values)].map(([key, value]) => {
      const row = document.createElement('tr');
      row.append(cell(key), cell(text(value)));
      return row;
    }));
  }

  async function load() {
    catalog = await request('terrain_catalog');
    $('runs').tBodies[0].replaceChildren(...catalog.runs.map(run => {
      const row = document.createElement('tr');
      row.append(...[run.runId, run.createdUtc, run.tiles, run.cells, run.minElevation, run.maxElevation].map(value => cell(text(value))));
      row.append(cell(button('View', async () => { selected = run.runId; details(run.runId, await request('terrain_view', { runId: run.runId })); })));
      row.lastChild.append(
        button('Coverage', async () => { selected = run.runId; details(run.runId + ' coverage', await request('terrain_coverage', { runId: run.runId })); }),
        button('Assign elevations', () => { idle(); selected = run.runId; return follow(request('start_terrain_elevation', { ...identity(), runId: run.runId }), run.runId); }));
      return row;
    }));
    status(`${catalog.project.name} · revision ${catalog.project.revision} · extent ${catalog.extent.map(v => v.toFixed(5)).join(', ')} · ${catalog.runs.length} terrain runs`);
  }

  const idle = () => { if (job) throw new Error('A terrain operation is running.'); };
  // Follows a started build (runId null) or elevation assignment (its run) until it ends.
  async function follow(started, runId = null) {
    job = (await started).jobId;
    $('cancel').disabled = false;
    let state;
    try {
      do {
        await new Promise(resolve => setTimeout(resolve, 500));
        state = await request('terrain_job', { jobId: job });
        $('job').textContent = `${state.status}: ${state.progress}`;
      } while (state.status === 'running');
    } finally { job = null; $('cancel').disabled = true; }
    if (state.status !== 'completed') return;
    if (runId && state.result?.changeId) { change = { runId, changeId: state.result.changeId }; $('restore').hidden = false; }
    details(runId ? 'Assigned elevations' : 'Built terrain', state.result ?? {});
    await load();
  }

  $('choose').onclick = () => request('choose_terrain_sources').then(chosen => { if (chosen.path) $('source').value = chosen.path; }).catch(fail);
  $('build').onclick = async () => {
    try { idle(); await follow(request('start_terrain_build', { ...identity(), sourceDirectory: $('source').value.trim() })); }
    catch (error) { fail(error); }
  };
  $('cancel').onclick = () => request('cancel_terrain_job', { jobId: job }).catch(fail);
  $('sample').onclick = async () => {
    try {
      if (!selected) throw new Error('Open a terrain run first.');
      const point = $('point').value.split(',').map(Number);
      const sampled = await request('terrain_sample', { runId: selected, points: [point] });
      details(`${selected} at ${point.join(', ')}`, { elevation: sampled.samples[0] });
    } catch (error) { fail(error); }
  };
  $('restore').onclick = async () => {
    try {
      const restored = await request('terrain_restore', { ...identity(), ...change });
      change = null; $('restore').hidden = true;
      details('Restored heights', restored);
      await load();
    } catch (error) { fail(error); }
  };
  load().catch(fail).finally(() => { document.body.dataset.terrainReady = 'true'; });
})();

// Plain page script of the Freight window's method studies (loaded after freight.js, whose request
// and project identity it uses): freight_methods_choose picks a reviewed JSON input inside the
// project, transport_methods_example copies an example there, transport_methods_prepare reviews the
// input and transport_methods_start runs the study on the reviewed hash; transport_methods_catalog
// lists the studies, each read with transport_methods_job, _cancel, _result and published with
// transport_methods_publish_matrices. snapshot() tells the window whether a study is running.
globalThis.brasaRixFreightMethods = (() => {
  const { request, identity, rows, button, fail, ready } = globalThis.brasaRixFreight, $ = id => document.getElementById(id);
  let reviewed = null, active = false;
  const show = value => { $('method-result').textContent = JSON.stringify(value, null, 2); };

  async function load() {
    const catalog = await request('transport_methods_catalog', identity());
    active = catalog.runs.some(run => run.status?.state === 'running');
    rows($('method-runs').tBodies[0], catalog.runs, run => [run.id, run.manifest?.requestedAtUtc, run.status?.state,
      button('Status', async () => show(await request('transport_methods_job', { ...identity(), runId: run.id }))),
      button('Cancel', async () => { show(await request('transport_methods_cancel', { ...identity(), runId: run.id })); await load(); }),
      button('Result', async () => show(await request('transport_methods_result', { ...identity(), runId: run.id, pointer: $('method-pointer').value.trim() }))),
      button('Publish matrices', async () => show(await request('transport_methods_publish_matrices', { ...identity(), runId: run.id })))]);
  }

  const input = path => { $('method-input').value = path; reviewed = null; $('method-start').disabled = true; $('method-review').textContent = ''; };
  $('method-input').addEventListener('input', () => input($('method-input').value));
  $('method-choose').onclick = () => request('freight_methods_choose', identity()).then(chosen => { if (chosen.relativePath) input(chosen.relativePath); }).catch(fail);
  $('method-copy').onclick = () => request('transport_methods_example', { ...identity(), example: $('method-example').value }).then(copied => input(copied.inputPath)).catch(fail);
  $('method-prepare').onclick = () => request('transport_methods_prepare', { ...identity(), inputPath: $('method-input').value.trim() }).then(review => {
    reviewed = review.inputSha256;
    $('method-start').disabled = !review.workerReady;
    $('method-review').textContent = `${review.inputBytes} bytes · SHA-256 ${review.inputSha256} · ${review.workerReady ? 'worker ready' : 'worker not installed'}`;
    show(review);
  }).catch(fail);
  $('method-start').onclick = () => request('transport_methods_start', { ...identity(), inputPath: $('method-input').value.trim(), expectedInputSha256: reviewed })
    .then(started => { show(started); return load(); }).catch(fail);
  $('method-refresh').onclick = () => load().catch(fail);
  ready.then(() => load()).catch(fail);
  return { snapshot: () => ({ active, busy: pending.size > 0 }) };
})();

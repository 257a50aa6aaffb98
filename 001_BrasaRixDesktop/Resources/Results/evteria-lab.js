// Plain script of the EvteRia lab page (EvteRiaLabWindow, EvteRiaLabs): runs the lab's initializer
// when the front end defines it, reopens the lab's saved data, then tells the window it is
// "ready". brasaRixLabAction(action, argument) runs the window's buttons against the lab's
// routes: "import" (the chosen file, its archive entries through the native importer), "project"
// (the project's model, kept as model.json in a zip), "remote" (the Bikes source link) and
// "save"; it reports "busy", "saved" and "error". The panel's buttons press the window's buttons
// ("desktop-action") and the panel shows the data the lab holds.
(() => {
  const bridge = globalThis.chrome?.webview, lab = globalThis.brasaRixLab;
  const token = lab.apiBase.split('/').pop();
  let data = null, panel = null;
  const post = (type, message) => bridge?.postMessage(message === undefined ? { type } : { type, message });
  const show = value => { if (panel) panel.textContent = JSON.stringify(value, null, 2); };

  async function get(operation) {
    const response = await fetch(`${lab.apiBase}/${operation}`, { cache: 'no-store' });
    if (!response.ok) throw new Error((await response.json().catch(() => null))?.error ?? `${operation}: ${response.status}`);
    return response;
  }

  // The lab's data: a zip (listed through the native importer) or a Bikes SQLite file.
  async function open(file, listing, name) {
    const blob = await (await file).blob();
    const entries = listing ? (await brasaRixReadImport(await listing())).filter(line => line.type === 'archive').flatMap(line => line.entries) : null;
    data = { blob, type: listing ? 'application/zip' : 'application/vnd.sqlite3' };
    show({ file: name, bytes: blob.size, entries });
  }

  // A stored (uncompressed) zip holding one file.
  const crcTable = Array.from({ length: 256 }, (_, n) => { for (let k = 0; k < 8; k++) n = n & 1 ? 0xedb88320 ^ (n >>> 1) : n >>> 1; return n >>> 0; });
  function zip(name, bytes) {
    let crc = 0xffffffff;
    for (const byte of bytes) crc = crcTable[(crc ^ byte) & 0xff] ^ (crc >>> 8);
    crc = (crc ^ 0xffffffff) >>> 0;
    const file = new TextEncoder().encode(name);
    const header = (signature, size) => { const view = new DataView(new ArrayBuffer(size)); view.setUint32(0, signature, true); return view; };
    const local = header(0x04034b50, 30);
    local.setUint16(4, 20, true); local.setUint32(14, crc, true); local.setUint32(18, bytes.length, true); local.setUint32(22, bytes.length, true); local.setUint16(26, file.length, true);
    const central = header(0x02014b50, 46);
    central.setUint16(4, 20, true); central.setUint16(6, 20, true); central.setUint32(16, crc, true); central.setUint32(20, bytes.length, true); central.setUint32(24, bytes.length, true); central.setUint16(28, file.length, true);
    const end = header(0x06054b50, 22);
    end.setUint16(8, 1, true); end.setUint16(10, 1, true); end.setUint32(12, 46 + file.length, true); end.setUint32(16, 30 + file.length + bytes.length, true);
    return new Blob([local, file, bytes, central, file, end], { type: 'application/zip' });
  }

  const actions = {
    async import(extension) { await open(get('import'), extension === '.zip' ? () => get('import-zip') : null, 'import' + (extension ?? '')); },
    async project() {
      const model = await (await get('project')).json();
      data = { blob: zip('model.json', new TextEncoder().encode(JSON.stringify(model))), type: 'application/zip' };
      show({ model: Object.fromEntries(Object.entries(model ?? {}).map(([key, value]) => [key, Array.isArray(value) ? value.length : typeof value])) });
    },
    async remote() {
      const link = { format: 'brasarix.evteria-bike-link.v1', source: 'bike_data' };
      data = { blob: new Blob([JSON.stringify(link)]), type: 'application/vnd.brasarix.bike-link+json' };
      show({ link });
    },
    async save() {
      if (!data) throw new Error('Open the laboratory data or import the project model first.');
      const response = await fetch(`${lab.apiBase}/save`, { method: 'POST', headers: { 'Content-Type': data.type, 'X-BrasaRix-Lab': token }, body: data.blob });
      const answer = await response.json().catch(() => null);
      if (!response.ok || !answer?.ok) throw new Error(answer?.error ?? `save: ${response.status}`);
      post('saved', answer.artifact);
      show({ saved: answer.artifact, bytes: data.blob.size });
    }
  };

  globalThis.brasaRixLabAction = async (action, argument) => {
    const run = actions[action];
    if (!run) throw new Error('Unknown laboratory action: ' + action);
    post('busy', true);
    try { await run(argument); } finally { post('busy', false); }
  };

  document.addEventListener('DOMContentLoaded', async () => {
    const bar = document.createElement('section');
    const labels = ['Open EvteRia data', 'Save to the project', lab.id === 'bikes' ? 'Link theBIKEnet data' : 'Import the project model'];
    const buttons = labels.map((label, index) => Object.assign(document.createElement('button'), { textContent: label, disabled: true, onclick: () => bridge?.postMessage({ type: 'desktop-action', index }) }));
    panel = document.createElement('pre');
    bar.append(...buttons, panel);
    document.body.append(bar);
    bridge?.addEventListener('message', event => { if (event.data?.type === 'lab-desktop-state') buttons.forEach(button => { button.disabled = !event.data.enabled; }); });
    let failure = null;
    try {
      if (typeof globalThis[lab.initializer] === 'function') await globalThis[lab.initializer]();
      if (lab.artifact?.endsWith('.link.json')) { data = { blob: await (await get('artifact')).blob(), type: 'application/vnd.brasarix.bike-link+json' }; show({ link: lab.artifact }); }
      else if (lab.artifact) await open(get('artifact'), lab.artifact.endsWith('.zip') ? () => get('artifact-zip') : null, lab.artifact);
    } catch (error) { failure = error; }
    post('ready');
    if (failure) post('error', failure.message);
  }, { once: true });
})();

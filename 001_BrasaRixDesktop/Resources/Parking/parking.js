// Plain script of the Parking page (ParkingLabWindow): each button sends {id, operation, ...} with
// its section's study, stored hash and options; a started run is followed with the section's job
// operation until it ends; the answer shows under the buttons. "ui-state" tells the window whether
// the page is dirty or busy.
let busy = false, dirty = false, job = null;
const pending = new Map();
(() => {
  const bridge = globalThis.chrome?.webview, $ = id => document.getElementById(id);
  let source = null;
  const status = text => { $('status').textContent = text; };
  const uiState = () => { busy = pending.size > 0 || job !== null; bridge?.postMessage({ id: null, operation: 'ui-state', dirty, busy }); };
  const setDirty = (section, value) => { section.dataset.dirty = value ? '1' : ''; dirty = !!document.querySelector('[data-dirty="1"]'); uiState(); };
  const json = (box, label) => { try { return JSON.parse(box.value || '{}'); } catch { throw new Error(label + ' is not valid JSON.'); } };

  // The window answers {id, result} or {id, error}.
  const request = (operation, args = {}) => new Promise((resolve, reject) => {
    if (!bridge) { reject(new Error('Parking opens inside BrasaRix.')); return; }
    const id = crypto.randomUUID();
    pending.set(id, { resolve, reject });
    bridge.postMessage({ ...args, id, operation });
    uiState();
  });
  bridge?.addEventListener('message', event => {
    const waiting = pending.get(event.data?.id);
    if (!waiting) return;
    pending.delete(event.data.id);
    'error' in event.data ? waiting.reject(new Error(event.data.error)) : waiting.resolve(event.data.result);
    uiState();
  });

  async function follow(section, jobId) {
    job = { jobId }; uiState();
    try {
      for (;;) {
        await new Promise(resolve => setTimeout(resolve, 500));
        const reply = await request(section.dataset.job, { jobId });
        if (reply.state !== 'running') return reply;
      }
    } finally { job = null; uiState(); }
  }

  // A read or save answers the stored study with its hash (an inventory its version); an example
  // or an imported file fills the editor unsaved; a project preview only shows.
  function apply(section, op, result) {
    const editor = section.querySelector('.study');
    if (!result || typeof result !== 'object' || op === 'project-preview') return;
    if (op.endsWith('example')) { editor.value = JSON.stringify(result, null, 2); setDirty(section, true); return; }
    if (op === 'import') source = result.source ?? null;
    if (editor && 'study' in result) editor.value = result.study ? JSON.stringify(result.study, null, 2) : '';
    const key = ['inputHash', 'hash', 'version'].find(name => name in result);
    if (key) { section.dataset.hash = result[key] ?? ''; if (op === 'save') source = null; setDirty(section, false); }
    else if (editor && 'study' in result) setDirty(section, true);
  }

  async function run(section, op) {
    const editor = section.querySelector('.study'), options = section.querySelector('.options');
    const args = { expectedHash: section.dataset.hash || null };
    if (op.startsWith('inventory-')) args.cityHash = $('city').dataset.hash || null;
    if (editor?.value.trim()) args.study = json(editor, 'The study');
    if (source && (op === 'save' || op === 'export')) args.source = source;
    if (op.endsWith('cancel')) args.jobId = job?.jobId ?? '';
    if (options) Object.assign(args, json(options, 'The options'));
    status(op + '…');
    let result = await request(op, args);
    if (result?.jobId && result.state === 'running' && !op.endsWith('cancel')) result = await follow(section, result.jobId);
    // Applying the inventory to the curb plan answers the saved plan.
    else apply(op === 'inventory-apply' ? $('city') : section, op, result);
    section.querySelector('.answer').textContent = JSON.stringify(result, null, 2);
    status(op + ': ' + (result?.state ?? 'done'));
    if (result?.selected) await load();
  }

  async function load() {
    for (const [section, op] of [['study', 'read'], ['day', 'day-read'], ['city', 'city-read'], ['inventory', 'inventory-read']])
      await run($(section), op).catch(error => status(error.message));
  }

  document.addEventListener('DOMContentLoaded', () => {
    document.querySelectorAll('[data-op]').forEach(button => button.addEventListener('click',
      () => run(button.closest('section'), button.dataset.op).catch(error => status(error.message))));
    document.querySelectorAll('.study').forEach(editor => editor.addEventListener('input', () => setDirty(editor.closest('section'), true)));
    load();
  }, { once: true });
})();

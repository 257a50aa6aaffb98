// Plain script of the Signal page (SignalLabWindow): each button sends {id, operation, ...} with the
// study, its stored hash and the options; a started run is followed with "job" until it ends; the
// answer shows under the buttons. "dirty" tells the window whether the study has unsaved changes.
let study = null, job = null;
const pending = new Map();
(() => {
  const bridge = globalThis.chrome?.webview, $ = id => document.getElementById(id);
  let hash = null, dirty = false;
  const status = text => { $('status').textContent = text; };
  const setDirty = value => { dirty = value; bridge?.postMessage({ id: null, operation: 'dirty', value }); };
  const json = (box, label) => { try { return JSON.parse(box.value || '{}'); } catch { throw new Error(label + ' is not valid JSON.'); } };
  const show = value => { study = value ?? null; $('study').value = study ? JSON.stringify(study, null, 2) : ''; };

  // The window answers {id, result} or {id, error}.
  const request = (operation, args = {}) => new Promise((resolve, reject) => {
    if (!bridge) { reject(new Error('Signal opens inside BrasaRix.')); return; }
    const id = crypto.randomUUID();
    pending.set(id, { resolve, reject });
    bridge.postMessage({ ...args, id, operation });
  });
  bridge?.addEventListener('message', event => {
    const waiting = pending.get(event.data?.id);
    if (!waiting) return;
    pending.delete(event.data.id);
    'error' in event.data ? waiting.reject(new Error(event.data.error)) : waiting.resolve(event.data.result);
  });

  async function follow(jobId) {
    job = jobId;
    try {
      for (;;) {
        await new Promise(resolve => setTimeout(resolve, 500));
        const reply = await request('job', { jobId });
        if (reply.state !== 'running') return reply;
      }
    } finally { job = null; }
  }

  async function run(op) {
    const args = { expectedHash: hash, ...json($('options'), 'The options') };
    if ($('study').value.trim()) args.study = json($('study'), 'The study');
    if (op === 'cancel') args.jobId = job ?? '';
    status(op + '…');
    let result = await request(op, args);
    if (result?.jobId && result.state === 'running' && op !== 'cancel') result = await follow(result.jobId);
    // A read or save answers the stored study with its hash; an example or an imported file fills
    // the editor unsaved.
    else if (op === 'example') { show(result); setDirty(true); }
    else if (result && 'study' in result) {
      show(result.study);
      if ('hash' in result) { hash = result.hash; setDirty(false); } else setDirty(true);
    }
    $('answer').textContent = JSON.stringify(result, null, 2);
    status(op + ': ' + (result?.state ?? 'done'));
  }

  document.addEventListener('DOMContentLoaded', () => {
    document.querySelectorAll('[data-op]').forEach(button => button.addEventListener('click',
      () => run(button.dataset.op).catch(error => status(error.message))));
    $('study').addEventListener('input', () => { if (!dirty) setDirty(true); });
    run('read').catch(error => status(error.message));
  }, { once: true });
})();

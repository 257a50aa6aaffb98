// Plain desktop wrapper of the guided study-area flow's automatic simulations: once the guided model
// is saved, the page calls startBrasaRixAutomaticSimulations(sourceOptions, project), which starts
// the automatic assignment suite through the desktop (automatic_assignment_start, guided, bound to
// the saved project's id and revision) unless the caller opted out with
// runAutomaticSimulations: false; brasaRixAutomaticSimulationStatus(project, jobId) reads its state.
(() => {
  const bridge = globalThis.chrome?.webview, pending = new Map();
  // The desktop answers "desktop-project-request:" strings with "desktop-project-response:" ones.
  const desktop = (command, args) => new Promise((resolve, reject) => {
    if (!bridge) { reject(new Error('Automatic simulations run inside BrasaRix.')); return; }
    const requestId = crypto.randomUUID();
    pending.set(requestId, { resolve, reject });
    bridge.postMessage('desktop-project-request:' + JSON.stringify({ requestId, command, arguments: args }));
  });
  bridge?.addEventListener('message', event => {
    if (typeof event.data !== 'string' || !event.data.startsWith('desktop-project-response:')) return;
    const reply = JSON.parse(event.data.slice('desktop-project-response:'.length)), waiting = pending.get(reply.requestId);
    if (!waiting) return;
    pending.delete(reply.requestId);
    const result = reply.result ?? reply.payload;
    result?.ok === false ? waiting.reject(new Error(result.error?.message ?? result.error ?? 'Automatic simulation failed.')) : waiting.resolve(result);
  });
  const bound = project => ({ projectPath: project.projectPath, expectedProjectId: project.projectId, expectedRevision: project.revision });

  globalThis.startBrasaRixAutomaticSimulations = async (sourceOptions, project) => {
    if (sourceOptions.runAutomaticSimulations !== false) return desktop('automatic_assignment_start', { ...bound(project), guided: true });
    return { ok: true, skipped: true };
  };
  globalThis.brasaRixAutomaticSimulationStatus = (project, jobId) =>
    desktop('automatic_assignment_status', { ...bound(project), jobId });
})();

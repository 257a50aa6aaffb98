// The request channel of the plain studio pages (Simulation, Freight, LUTI, Terrain), served at
// /results-studio/studio-request.js. A request goes to the window as {requestId, command, arguments}; the
// window's reply {requestId, <accepted>, result|error} settles it, where accepted is the field the window
// sets ("ok" or "success"). Each page keeps its open requests in its own pending map.
globalThis.brasaRixStudioRequest = (pending, accepted, outside) => {
  const bridge = globalThis.chrome?.webview;
  bridge?.addEventListener('message', event => {
    const reply = event.data, waiting = pending.get(reply?.requestId);
    if (!waiting) return;
    pending.delete(reply.requestId);
    reply[accepted] ? waiting.resolve(reply.result) : waiting.reject(new Error(reply.error));
  });
  return (command, args = {}) => new Promise((resolve, reject) => {
    if (!bridge) { reject(new Error(outside)); return; }
    const requestId = crypto.randomUUID();
    pending.set(requestId, { resolve, reject });
    bridge.postMessage({ requestId, command, arguments: args });
  });
};

// Plain stand-in for the Results Studio activity status: while a request to the window runs, the
// page reads busy (window.brasaRixRoadWorkflowBusy, which the window checks before closing) and
// #status names the running or last finished activity.
(() => {
  const running = new Map();
  const show = text => { const status = document.getElementById('status'); if (status) status.textContent = text; };
  globalThis.brasaRixRoadWorkflowBusy = false;
  globalThis.brasaRixActivityStatus = {
    begin(id, label) { running.set(id, label); globalThis.brasaRixRoadWorkflowBusy = true; show(label + '…'); },
    end(id, message) { running.delete(id); globalThis.brasaRixRoadWorkflowBusy = running.size > 0; if (message) show(message); },
    report: show
  };
})();

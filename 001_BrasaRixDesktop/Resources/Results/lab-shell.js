// Plain stand-in for the lab shell page script: shows the native window's commands as a bar at the
// top of the page and runs them through the host (LabShellBrowser.Handle).
(() => {
  const bridge = globalThis.chrome?.webview;
  if (!bridge) return;
  let bar, example;
  const render = commands => {
    bar ??= document.body.insertBefore(Object.assign(document.createElement('nav'), { className: 'lab-shell-bar' }), document.body.firstChild);
    bar.replaceChildren(...commands.map(command => {
      const button = Object.assign(document.createElement('button'), { textContent: command.label, disabled: !command.enabled });
      button.onclick = () => bridge.postMessage({ type: 'lab-shell-command', label: command.label });
      return button;
    }));
    if (globalThis.brasaRixLabShell?.example) {
      example ??= Object.assign(document.createElement('button'), { textContent: 'Example' });
      example.onclick = () => bridge.postMessage({ type: 'lab-shell-example' });
      bar.append(example);
    }
  };
  bridge.addEventListener('message', event => {
    if (event.data?.type === 'lab-shell-commands') render(event.data.commands);
    else if (event.data?.type === 'lab-shell-state' && example) example.disabled = !event.data.exampleEnabled;
  });
  document.addEventListener('DOMContentLoaded', () => bridge.postMessage({ type: 'lab-shell-commands' }), { once: true });
})();

// Plain stand-in for the studio page script 'workspace-startup.js': marks each document with the module the workspace opened.
document.addEventListener('DOMContentLoaded', () => {
  document.documentElement.dataset.workspaceModule = globalThis.brasaRixWorkspaceStartupModule ?? '';
}, { once: true });

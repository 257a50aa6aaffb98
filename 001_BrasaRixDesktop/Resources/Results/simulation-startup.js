// Plain stand-in for the studio page script 'simulation-startup.js': marks each document with the simulation module it starts in.
document.addEventListener('DOMContentLoaded', () => {
  document.documentElement.dataset.simulationModule = globalThis.brasaRixSimulationStartupModule ?? '';
}, { once: true });

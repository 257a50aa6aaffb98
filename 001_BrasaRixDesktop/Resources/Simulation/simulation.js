// Plain page script of the Simulation Studio (SimulationStudioWindow). Requests go to the window as
// {requestId, command, arguments} and its replies {requestId, ok, result|error} settle them. "status"
// lists the open project's models, one card each; a model that can execute runs with run_simulation;
// the transit buttons hand the study to the Transit Simulation window (show_transit_simulation); and
// "Static assignment" opens the dialog the window adds to this page (openBrasaRixAssignment), which
// asks through requestBrasaRixDesktopProject. The window selects a card with
// focusBrasaRixSimulationModel.
(() => {
  const pending = new Map(), $ = id => document.getElementById(id);
  let binding = null, models = [], selected = null;
  const message = text => { $('message').textContent = text; };
  const request = brasaRixStudioRequest(pending, 'ok', 'Simulations open inside BrasaRix.');
  const failed = result => result?.ok === false ? new Error(result.error?.message ?? result.error ?? 'The request failed.') : null;
  globalThis.requestBrasaRixDesktopProject = request;
  globalThis.formatMessage ??= text => String(text).replace(/^#/, '');

  function focus() {
    const cards = [...document.querySelectorAll('.card')];
    for (const card of cards) card.classList.toggle('is-selected', card.dataset.modelCard === selected);
    cards.find(card => card.dataset.modelCard === selected)?.focus();
  }
  globalThis.focusBrasaRixSimulationModel = modelId => { selected = modelId ?? null; focus(); };

  function render() {
    $('models').replaceChildren(...models.map(model => {
      const card = document.createElement('section'), title = document.createElement('h2'),
        detail = document.createElement('p'), run = document.createElement('button');
      card.className = 'card'; card.tabIndex = -1; card.dataset.modelCard = model.modelId;
      title.textContent = model.displayName ?? model.modelId;
      detail.textContent = [model.analysisQuestion, model.availability, ...(model.dependencies ?? [])].filter(Boolean).join(' · ');
      run.textContent = 'Run'; run.dataset.model = model.modelId; run.disabled = model.executionAvailable !== true;
      run.onclick = () => runModel(model);
      card.append(title, detail, run);
      return card;
    }));
    focus();
  }

  async function refresh() {
    try {
      const answer = await request('status');
      const error = failed(answer);
      if (error) throw error;
      binding = answer.value;
      models = answer.status?.models ?? [];
      $('assignment').disabled = !binding.projectPath;
      render();
      message(`${binding.projectName ?? binding.name ?? 'Project'} · revision ${binding.expectedRevision} · ${models.length} models`);
    } catch (error) {
      binding = null; models = []; $('assignment').disabled = true; render(); message(error.message);
    }
  }

  async function runModel(model) {
    message(`${model.displayName ?? model.modelId} running…`);
    try {
      const result = await request('run_simulation', { model: model.modelId });
      const error = failed(result);
      if (error) throw error;
      const values = result?.result ?? result ?? {};
      $('result').tBodies[0].replaceChildren(...Object.entries(values).map(([key, value]) => {
        const row = document.createElement('tr');
        for (const text of [key, typeof value === 'object' ? JSON.stringify(value) : String(value)])
          row.append(Object.assign(document.createElement('td'), { textContent: text }));
        return row;
      }));
      message(`${model.displayName ?? model.modelId} completed`);
    } catch (error) { message(error.message); }
  }

  $('refresh').onclick = refresh;
  $('assignment').onclick = () => globalThis.openBrasaRixAssignment({
    projectPath: binding.projectPath, expectedProjectId: String(binding.expectedProjectId), expectedRevision: Number(binding.expectedRevision)
  }).catch(error => message(error.message));
  for (const button of document.querySelectorAll('[data-transit-mode]')) button.onclick = async () => {
    try {
      const result = await request('show_transit_simulation', { mode: button.dataset.transitMode });
      const error = failed(result);
      if (error) throw error;
      message(`Transit study opened (${result.mode ?? button.dataset.transitMode})`);
    } catch (error) { message(error.message); }
  };
  refresh();
})();

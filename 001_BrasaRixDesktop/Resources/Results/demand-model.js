// Plain stand-in for the demand model page script (DemandModelWindow): reads the project's users
// and temporal profiles (demand_model_read), saves them (demand_model_save) at the bound project
// identity and revision, sends any other command the window accepts with JSON arguments, and
// answers the window's calls (a profile requested before the model is read is selected once it is): brasaRixDemandSelectPage, brasaRixDemandRequestProfile,
// brasaRixDemandBusy, brasaRixDemandDirty; a "demand-matrix-changed" notice reloads the model.
(() => {
  const $ = id => document.getElementById(id);
  const binding = globalThis.brasaRixDemandBinding;
  const pending = new Map();
  let next = 0, loaded = {users: "", profiles: ""}, model = null, wanted = null;

  function send(command, args = {}) {
    const requestId = "demand-" + (++next);
    const arguments_ = {...args, expectedProjectId: binding.projectId, expectedRevision: binding.revision};
    return new Promise((resolve, reject) => {
      pending.set(requestId, {resolve, reject});
      chrome.webview.postMessage({requestId, command, arguments: arguments_});
    });
  }

  function show(result) {
    model = result;
    binding.revision = result.committedRevision ?? result.revision;
    loaded.users = $("users").value = JSON.stringify(result.users ?? {}, null, 2);
    loaded.profiles = $("profiles").value = JSON.stringify(result.tpros ?? {}, null, 2);
    $("profile").replaceChildren(...Object.keys(result.tpros ?? {}).map(id => new Option(id, id)));
    if (wanted !== null) { const id = wanted; wanted = null; globalThis.brasaRixDemandRequestProfile(id); }
  }

  async function run(action) {
    $("status").textContent = "";
    try { return await action(); } catch (error) { $("status").textContent = error.message; }
  }

  const reload = () => run(async () => show(await send("demand_model_read")));

  chrome.webview.addEventListener("message", event => {
    const message = event.data;
    if (message?.type === "demand-matrix-changed") { binding.revision = message.revision; reload(); return; }
    const request = pending.get(message?.requestId);
    if (!request) return;
    pending.delete(message.requestId);
    message.ok ? request.resolve(message.result) : request.reject(new Error(message.error));
  });

  $("save").onclick = () => run(async () => show(await send("demand_model_save",
    {users: JSON.parse($("users").value), profiles: JSON.parse($("profiles").value)})));
  $("reload").onclick = reload;
  $("send").onclick = () => run(async () => {
    const result = await send($("command").value, JSON.parse($("arguments").value || "{}"));
    $("result").textContent = JSON.stringify(result, null, 2);
    if (result?.users && result?.tpros) show(result);
  });

  globalThis.brasaRixDemandSelectPage = page => {
    document.body.dataset.demandPage = page;
    for (const panel of document.querySelectorAll("[data-panel]")) panel.hidden = panel.dataset.panel !== page;
  };
  globalThis.brasaRixDemandRequestProfile = profileId => {
    if (!model) { wanted = profileId; return true; }
    if (!model.tpros || !(profileId in model.tpros)) return false;
    globalThis.brasaRixDemandSelectPage("profiles");
    $("profile").value = profileId;
    return true;
  };
  globalThis.brasaRixDemandBusy = () => pending.size > 0;
  globalThis.brasaRixDemandDirty = () =>
    $("users").value !== loaded.users || $("profiles").value !== loaded.profiles;

  reload();
})();

// Renders the published transit result: its summary and the origin-destination skims.
(function () {
  const report = window.TRANSIT_REPORT || {};
  const result = report.result || {};
  const root = document.getElementById("report");
  const add = (tag, text) => { const node = document.createElement(tag); if (text !== undefined) node.textContent = text; root.appendChild(node); return node; };
  add("h1", "Simulazione TPL");
  add("p", "Metodo: " + (report.assignmentMethod || result.method || "") + " · convergenza: " + (result.converged ? "sì" : "no"));
  const table = add("table");
  table.innerHTML = "<tr><th>Origine</th><th>Destinazione</th><th>Passeggeri</th><th>Costo generalizzato (s)</th></tr>";
  for (const skim of result.skims || []) {
    const row = table.insertRow();
    for (const value of [skim.origin ?? skim.originNode, skim.destination ?? skim.destinationNode, skim.passengers, skim.expectedGeneralizedSeconds]) {
      row.insertCell().textContent = value === null || value === undefined ? "—" : typeof value === "number" ? value.toFixed(1) : value;
    }
  }
})();

// Stand-in for the LUTI preparation's road supply: the car arcs of the project (links whose link
// type routes cars; metres and km/h from the link or its type), free-flow shortest minutes between
// the zones' network nodes, and the arcs and zone connections of the annual road feedback.
(function (root) {
  const luti = root.BrasaRixLuti = root.BrasaRixLuti || {};
  const props = f => (f && f.properties) || f || {};
  luti.carArcs = function (model) {
    const ltyps = model.ltyps || {};
    const arcs = [];
    for (const link of model.links || []) {
      const p = props(link);
      const type = ltyps[p.ltyp] || {};
      if (!type.car || typeof type.car.routing !== 'number') continue;
      const metres = Number(p.leng), kph = Number(p.sped !== undefined ? p.sped : type.sped), capacity = Number(p.capa !== undefined ? p.capa : type.capa);
      if (!(metres > 0 && kph > 0)) throw new Error('Car link ' + p.id + ' needs positive metres and km/h.');
      const minutes = metres / 1000 / kph * 60, cap = capacity > 0 ? capacity : 1000;
      arcs.push({ id: String(p.id) + ':forward', from: String(p.tail), to: String(p.head), minutes, capacity: cap, alpha: 0.15, beta: 4 });
      if (p.bidirectional === true) arcs.push({ id: String(p.id) + ':backward', from: String(p.head), to: String(p.tail), minutes, capacity: cap, alpha: 0.15, beta: 4 });
    }
    if (!arcs.length) throw new Error('The project has no car links for LUTI preparation.');
    return arcs;
  };
  luti.zoneNode = function (zone) {
    const p = zone.properties;
    const access = p.osm_demand_access && p.osm_demand_access.car;
    const node = p.node !== undefined ? p.node : access && access.node;
    if (node === undefined || node === null) throw new Error('Zone ' + zone.id + ' has no network node.');
    return String(node);
  };
  function shortest(arcs, source) {
    const out = new Map(), best = new Map([[source, 0]]), done = new Set();
    for (const a of arcs) { if (!out.has(a.from)) out.set(a.from, []); out.get(a.from).push(a); }
    for (;;) {
      let node = null, value = Infinity;
      for (const [n, v] of best) if (!done.has(n) && v < value) { node = n; value = v; }
      if (node === null) return best;
      done.add(node);
      for (const a of out.get(node) || []) if (value + a.minutes < (best.has(a.to) ? best.get(a.to) : Infinity)) best.set(a.to, value + a.minutes);
    }
  }
  // Unreachable pairs stay null; a zone's own minutes are half the time to its nearest other zone.
  luti.zoneMinutes = function (arcs, nodes) {
    const matrix = nodes.map(node => { const best = shortest(arcs, node); return nodes.map(n => best.has(n) ? best.get(n) : null); });
    matrix.forEach((row, i) => {
      const others = row.filter((v, j) => j !== i && v !== null && v > 0);
      row[i] = others.length ? Math.min(...others) / 2 : 0;
    });
    return matrix;
  };
  luti.roadNetwork = function (year, evidence, arcs, zones, nodes, minutes) {
    return { year, evidence, arcs, zones: zones.map((zone, i) => ({ zoneId: zone.id, originNode: nodes[i], destinationNode: nodes[i], intrazonalMinutes: minutes[i][i] })) };
  };
})(typeof globalThis !== 'undefined' ? globalThis : self);

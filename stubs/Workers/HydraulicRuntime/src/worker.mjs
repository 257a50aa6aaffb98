// Stand-in for the EPANET hydraulic worker (HydraulicRuntime/src/worker.mjs) started by
// HydraulicService: `node worker.mjs inspect|run <source.inp> <output.json>`. It reads the EPANET
// input sections it needs, writes the typed network (inspect) or per-step results (run). The run is
// a plain branched-network solution: each pipe carries the demand downstream of it, heads fall by the
// Hazen-Williams (or Darcy-Weisbach with a fixed friction factor) loss from the source heads.
import { readFileSync, writeFileSync } from 'node:fs';
import { createHash } from 'node:crypto';

const [command, input, output] = process.argv.slice(2);
const bytes = readFileSync(input);
const sha = createHash('sha256').update(bytes).digest('hex');
const sections = {};
let current = null;
for (const raw of bytes.toString('utf8').split(/\r?\n/)) {
  const line = raw.replace(/;.*$/, '').trim();
  if (!line) continue;
  const header = line.match(/^\[(.+)\]$/);
  if (header) { current = header[1].toUpperCase(); sections[current] ??= []; continue; }
  if (current) sections[current].push(line.split(/\s+/));
}
const rows = name => sections[name] ?? [];
const seconds = text => { if (!text) return 0; const [h, m = '0', s = '0'] = text.split(':'); return (+h) * 3600 + (+m) * 60 + (+s); };
const option = (name, fallback) => rows('OPTIONS').find(r => r.join(' ').toUpperCase().startsWith(name))?.slice(name.split(' ').length).join(' ') ?? fallback;
const time = (name, fallback) => { const r = rows('TIMES').find(r => r.join(' ').toUpperCase().startsWith(name)); return r ? seconds(r[name.split(' ').length]) : fallback; };
const coordinates = Object.fromEntries(rows('COORDINATES').map(r => [r[0], [+r[1], +r[2]]]));
const vertices = {};
for (const r of rows('VERTICES')) (vertices[r[0]] ??= []).push([+r[1], +r[2]]);
const patterns = {};
for (const r of rows('PATTERNS')) (patterns[r[0]] ??= []).push(...r.slice(1).map(Number));
const nodes = [
  ...rows('JUNCTIONS').map(r => ({ id: r[0], type: 'junction', elevation: +r[1], demand: +(r[2] ?? 0), pattern: r[3] ?? null })),
  ...rows('RESERVOIRS').map(r => ({ id: r[0], type: 'reservoir', elevation: +r[1], demand: 0, pattern: r[2] ?? null })),
  ...rows('TANKS').map(r => ({ id: r[0], type: 'tank', elevation: +r[1] + +(r[2] ?? 0), demand: 0, pattern: null }))
].map(n => ({ ...n, coordinates: coordinates[n.id] ?? null }));
const links = [
  ...rows('PIPES').map(r => ({ id: r[0], type: 'pipe', from: r[1], to: r[2], length: +r[3], diameter: +r[4], roughness: +r[5], status: r[7] ?? 'Open' })),
  ...rows('PUMPS').map(r => ({ id: r[0], type: 'pump', from: r[1], to: r[2], length: 0, diameter: 0, roughness: 0, status: 'Open' })),
  ...rows('VALVES').map(r => ({ id: r[0], type: 'valve', from: r[1], to: r[2], length: 0, diameter: +r[3], roughness: 0, status: 'Open' }))
].map(l => ({ ...l, coordinates: coordinates[l.from] && coordinates[l.to] ? [coordinates[l.from], ...(vertices[l.id] ?? []), coordinates[l.to]] : null }));
const ids = new Set(nodes.map(n => n.id));
for (const l of links) if (!ids.has(l.from) || !ids.has(l.to)) { process.stderr.write(`Link ${l.id} joins an unknown node.`); process.exit(2); }
const units = (option('UNITS', 'GPM') || 'GPM').toUpperCase();
const headloss = (option('HEADLOSS', 'H-W') || 'H-W').toUpperCase();

if (command === 'inspect') {
  writeFileSync(output, JSON.stringify({ inputSha256: sha, title: rows('TITLE').map(r => r.join(' ')).join('\n'), units, headloss, nodes, links }));
  process.exit(0);
}
if (command !== 'run') { process.stderr.write('Unknown command ' + command); process.exit(2); }

// Flow units to cubic metres per second for the loss formulas.
const toCms = { LPS: 1e-3, LPM: 1e-3 / 60, MLD: 1e3 / 86400, CMH: 1 / 3600, CMD: 1 / 86400, CFS: 0.0283168, GPM: 6.309e-5, MGD: 0.0438126, IMGD: 0.0526168, AFD: 0.0142764 }[units] ?? 1e-3;
const metric = ['LPS', 'LPM', 'MLD', 'CMH', 'CMD'].includes(units);
const duration = time('DURATION', 0), step = time('HYDRAULIC TIMESTEP', 3600) || 3600, patternStep = time('PATTERN TIMESTEP', 3600) || 3600;
const warnings = [];
const open = links.filter(l => !/closed/i.test(l.status));
const adjacency = new Map(nodes.map(n => [n.id, []]));
for (const l of open) { adjacency.get(l.from).push(l); adjacency.get(l.to).push(l); }
// A breadth-first tree from the fixed-head nodes orients every reachable link away from its source.
const sources = nodes.filter(n => n.type !== 'junction');
const parent = new Map(), order = [], seen = new Set(sources.map(s => s.id));
const queue = sources.map(s => s.id);
while (queue.length) {
  const id = queue.shift(); order.push(id);
  for (const l of adjacency.get(id)) {
    const other = l.from === id ? l.to : l.from;
    if (seen.has(other)) { if (parent.get(id)?.link !== l) { if (!warnings.includes('Looped network: flows follow a spanning tree.')) warnings.push('Looped network: flows follow a spanning tree.'); } continue; }
    seen.add(other); parent.set(other, { link: l, up: id }); queue.push(other);
  }
}
for (const n of nodes) if (!seen.has(n.id)) warnings.push(`Node ${n.id} is not connected to a source.`);
const byId = new Map(nodes.map(n => [n.id, n]));
const frames = [];
for (let t = 0; t <= duration; t += step) {
  const demand = new Map(nodes.map(n => {
    const p = n.pattern ? patterns[n.pattern] : patterns['1'];
    const factor = p && p.length ? p[Math.floor(t / patternStep) % p.length] : 1;
    return [n.id, n.type === 'junction' ? n.demand * factor : 0];
  }));
  const flow = new Map(links.map(l => [l.id, 0]));
  const carried = new Map(nodes.map(n => [n.id, demand.get(n.id)]));
  for (const id of [...order].reverse()) {
    const up = parent.get(id); if (!up) continue;
    const q = carried.get(id);
    flow.set(up.link.id, up.link.from === up.up ? q : -q);
    carried.set(up.up, carried.get(up.up) + q);
  }
  const head = new Map(sources.map(s => [s.id, s.elevation]));
  const loss = new Map(links.map(l => [l.id, 0]));
  for (const id of order) {
    const up = parent.get(id); if (!up) continue;
    const l = up.link, q = Math.abs(flow.get(l.id)) * toCms;
    const d = (metric ? l.diameter / 1000 : l.diameter * 0.0254), length = metric ? l.length : l.length * 0.3048;
    let h = 0;
    if (l.type === 'pipe' && d > 0 && q > 0) h = headloss === 'H-W' ? 10.67 * length * Math.pow(q, 1.852) / (Math.pow(l.roughness, 1.852) * Math.pow(d, 4.87)) : 0.02 * length / d * Math.pow(q / (Math.PI * d * d / 4), 2) / (2 * 9.81);
    loss.set(l.id, h);
    head.set(id, head.get(up.up) - h);
  }
  frames.push({
    seconds: t,
    nodes: Object.fromEntries(nodes.map(n => [n.id, { demand: demand.get(n.id), head: head.get(n.id) ?? null, pressure: head.has(n.id) ? head.get(n.id) - (n.type === 'junction' ? n.elevation : byId.get(n.id).elevation) : null }])),
    links: Object.fromEntries(links.map(l => { const d = metric ? l.diameter / 1000 : l.diameter * 0.0254; const q = flow.get(l.id); return [l.id, { flow: q, velocity: d > 0 ? Math.abs(q) * toCms / (Math.PI * d * d / 4) : 0, headloss: loss.get(l.id) }]; }))
  });
}
writeFileSync(output, JSON.stringify({ inputSha256: sha, engine: 'branched-network stand-in v1', units: { flow: units, head: metric ? 'm' : 'ft', pressure: metric ? 'm' : 'ft' }, frames, warnings }));

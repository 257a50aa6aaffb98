// Stand-in for the civil module's flood screening script (CivilRuntime/flood.cjs) started by
// FloodScenarioService: `node flood.cjs input.json result.json turf.cjs`. It reads the flood
// GeoJSON and the road features from input.json and lists every road whose geometry touches a
// flood polygon (a vertex inside or an edge crossing), without estimating water depth on the road.
const fs = require('fs');
const [inputPath, resultPath] = process.argv.slice(2);
const input = JSON.parse(fs.readFileSync(inputPath, 'utf8'));
const polygons = [];
for (const [index, feature] of (input.source.features ?? [input.source]).entries()) {
  const g = feature.geometry ?? {};
  const rings = g.type === 'Polygon' ? [g.coordinates] : g.type === 'MultiPolygon' ? g.coordinates : [];
  for (const polygon of rings) polygons.push({ index, properties: feature.properties ?? {}, rings: polygon });
}
if (polygons.length === 0) { process.stderr.write('The flood source holds no polygon.'); process.exit(2); }
const inside = (p, ring) => {
  let hit = false;
  for (let i = 0, j = ring.length - 1; i < ring.length; j = i++) {
    const [xi, yi] = ring[i], [xj, yj] = ring[j];
    if ((yi > p[1]) !== (yj > p[1]) && p[0] < (xj - xi) * (p[1] - yi) / (yj - yi) + xi) hit = !hit;
  }
  return hit;
};
const inPolygon = (p, rings) => inside(p, rings[0]) && !rings.slice(1).some(h => inside(p, h));
const cross = (a, b, c, d) => {
  const o = (p, q, r) => Math.sign((q[0] - p[0]) * (r[1] - p[1]) - (q[1] - p[1]) * (r[0] - p[0]));
  return o(a, b, c) !== o(a, b, d) && o(c, d, a) !== o(c, d, b);
};
const candidates = [];
for (const road of input.roads ?? []) {
  const g = road.geometry ?? {};
  const lines = g.type === 'LineString' ? [g.coordinates] : g.type === 'MultiLineString' ? g.coordinates : [];
  const p = road.properties ?? {};
  const linkId = String(p.linkId ?? p.id ?? road.id ?? '');
  if (!linkId) continue;
  const hits = polygons.filter(poly => lines.some(line => line.some(pt => inPolygon(pt, poly.rings)) ||
    line.slice(1).some((pt, i) => poly.rings.some(ring => ring.slice(1).some((q, k) => cross(line[i], pt, ring[k], q))))));
  if (hits.length) candidates.push({ linkId, name: p.name ?? null, floodFeatures: [...new Set(hits.map(h => h.index))], mappedDepthM: Math.max(...hits.map(h => Number(h.properties.depth_m ?? h.properties.depth ?? NaN)).filter(Number.isFinite), -Infinity) });
}
for (const c of candidates) if (!Number.isFinite(c.mappedDepthM)) c.mappedDepthM = null;
fs.writeFileSync(resultPath, JSON.stringify({ method: 'planimetric intersection', roadDepthCalculated: false, roads: (input.roads ?? []).length, floodPolygons: polygons.length, candidates }));

// Polygon edit geometry for BrasaRixProjectStore.PreparePolygonEditsAsync, run with the bundled Node
// runtime as `node -e <this script> <turf.min.js>`. stdin holds {edits: [{id, geometry, before}],
// neighbors: [{id, geometry}], avoidOverlap, sharedBoundaries}. Shared boundaries: a vertex that an
// edit moved moves in every neighbour that held it too. Invalid shapes are repaired (rings cleaned,
// polygonized from their noded lines, holes cut out again). Overlap avoidance cuts the stored
// neighbours (and the edits before it) out of each edit. stdout gets {features: [{id, geometry,
// repaired, area in square metres, point}]} for every edit and for every neighbour that changed;
// a shape of which nothing remains goes to stderr with exit code 1.
'use strict';
const fs = require('fs');
const turf = require(process.argv[1]);
const polygons = geometry => geometry.type === 'Polygon' ? [geometry.coordinates] : geometry.coordinates;
const key = point => point[0] + ',' + point[1];
const same = (a, b) => a[0] === b[0] && a[1] === b[1];
const ringArea = ring => ring.reduce((sum, point, i) => i === 0 ? 0 : sum + (ring[i - 1][0] * point[1] - point[0] * ring[i - 1][1]), 0) / 2;
const merge = features => features.length === 0 ? null : features.length === 1 ? features[0] : turf.union(turf.featureCollection(features));

function valid(geometry) {
  return polygons(geometry).every(polygon => polygon.every(ring => ring.length >= 4 && same(ring[0], ring[ring.length - 1]) && ringArea(ring) !== 0)
    && turf.kinks(turf.polygon(polygon)).features.length === 0
    && polygon.slice(1).every(hole => turf.booleanWithin(turf.polygon([hole]), turf.polygon([polygon[0]]))));
}

// Splits every segment of the rings where it crosses another, so that polygonize sees a noded graph.
function noded(rings) {
  const segments = [];
  for (const ring of rings) for (let i = 1; i < ring.length; i++) segments.push({ a: ring[i - 1], b: ring[i], cuts: [] });
  for (let i = 0; i < segments.length; i++) for (let j = i + 1; j < segments.length; j++) {
    const s = segments[i], t = segments[j];
    const dx = s.b[0] - s.a[0], dy = s.b[1] - s.a[1], ex = t.b[0] - t.a[0], ey = t.b[1] - t.a[1];
    const d = dx * ey - dy * ex;
    if (d === 0) continue;
    const u = ((t.a[0] - s.a[0]) * ey - (t.a[1] - s.a[1]) * ex) / d, v = ((t.a[0] - s.a[0]) * dy - (t.a[1] - s.a[1]) * dx) / d;
    if (u < 0 || u > 1 || v < 0 || v > 1) continue;
    const point = u === 0 ? s.a : u === 1 ? s.b : v === 0 ? t.a : v === 1 ? t.b : [s.a[0] + u * dx, s.a[1] + u * dy];
    if (u > 0 && u < 1) s.cuts.push({ at: u, point });
    if (v > 0 && v < 1) t.cuts.push({ at: v, point });
  }
  const lines = [];
  for (const segment of segments) {
    const points = [segment.a, ...segment.cuts.sort((x, y) => x.at - y.at).map(cut => cut.point), segment.b];
    for (let i = 1; i < points.length; i++) if (!same(points[i - 1], points[i])) lines.push(turf.lineString([points[i - 1], points[i]]));
  }
  return lines;
}

function faces(rings) {
  const clean = rings.filter(ring => ring.length >= 4).map(ring => turf.cleanCoords(turf.lineString(ring)).geometry.coordinates).filter(ring => ring.length >= 4);
  return clean.length === 0 ? [] : turf.polygonize(turf.featureCollection(noded(clean))).features;
}

function repair(geometry) {
  const parts = [];
  for (const polygon of polygons(geometry)) {
    let shell = merge(faces([polygon[0]]));
    const holes = merge(faces(polygon.slice(1)));
    if (shell && holes) shell = turf.difference(turf.featureCollection([shell, holes]));
    if (shell) parts.push(shell);
  }
  const result = merge(parts);
  return result && turf.area(result) > 0 ? result.geometry : null;
}

try {
  const input = JSON.parse(fs.readFileSync(0, 'utf8'));
  const moved = new Map();
  if (input.sharedBoundaries) for (const edit of input.edits) if (edit.before) {
    const before = polygons(edit.before), after = polygons(edit.geometry);
    before.forEach((polygon, i) => polygon.forEach((ring, j) => {
      const next = after[i] && after[i][j];
      if (next && next.length === ring.length) ring.forEach((point, k) => { if (!same(point, next[k])) moved.set(key(point), next[k]); });
    }));
  }
  const edited = new Set(input.edits.map(edit => edit.id));
  const neighbors = input.neighbors.filter(neighbor => !edited.has(neighbor.id)).map(neighbor => {
    let changed = false;
    const move = point => { const target = moved.get(key(point)); if (!target) return point; changed = true; return target.slice(); };
    const coordinates = neighbor.geometry.type === 'Polygon' ? neighbor.geometry.coordinates.map(ring => ring.map(move)) : neighbor.geometry.coordinates.map(polygon => polygon.map(ring => ring.map(move)));
    return { id: neighbor.id, geometry: { type: neighbor.geometry.type, coordinates }, changed };
  });
  const features = [];
  const finish = (id, geometry) => {
    const repaired = !valid(geometry);
    if (repaired) geometry = repair(geometry);
    if (!geometry) throw new Error(`Polygon ${id} has no area left after repair.`);
    return { id, geometry, repaired };
  };
  for (const neighbor of neighbors) if (neighbor.changed) features.push(finish(neighbor.id, neighbor.geometry));
  const taken = neighbors.map(neighbor => turf.feature(neighbor.geometry));
  for (const edit of input.edits) {
    const result = finish(edit.id, edit.geometry);
    if (input.avoidOverlap) for (const other of taken) {
      let shape = turf.feature(result.geometry);
      const common = turf.intersect(turf.featureCollection([shape, other]));
      if (!common || turf.area(common) <= 0) continue;
      shape = turf.difference(turf.featureCollection([shape, other]));
      if (!shape || turf.area(shape) <= 0) throw new Error(`Polygon ${edit.id} lies wholly inside existing polygons.`);
      result.geometry = shape.geometry;
    }
    taken.push(turf.feature(result.geometry));
    features.push(result);
  }
  for (const feature of features) {
    feature.area = turf.area(feature.geometry);
    feature.point = turf.pointOnFeature(feature.geometry).geometry.coordinates;
  }
  process.stdout.write(JSON.stringify({ features }));
} catch (error) {
  process.stderr.write(String(error && error.message || error));
  process.exitCode = 1;
}

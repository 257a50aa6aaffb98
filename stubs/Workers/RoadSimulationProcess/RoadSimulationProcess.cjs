// Stand-in for RoadSimulationProcess.cjs, the road-simulation preparation that RoadSimulationPreparation starts with
// the Node runtime (BRASARIX_TRANSIT_NODE) as: node RoadSimulationProcess.cjs <sharedRoot> <request.json> <model.json>
// <prepared.json>. It reads the request and the project snapshot and writes the prepared road network: the links
// that carry cars (ltyp with car routing), their end nodes, and the totals, with the request's kind and settings.
'use strict';
const fs = require('fs');

const [, , sharedRoot, requestPath, snapshotPath, resultPath] = process.argv;
try {
  const request = JSON.parse(fs.readFileSync(requestPath, 'utf8'));
  const model = JSON.parse(fs.readFileSync(snapshotPath, 'utf8'));
  const types = model.ltyps ?? {};
  const carType = id => { const type = types[id]; return !type || (type.car != null && type.car.routing !== 0); };
  const links = (model.links ?? []).map(feature => feature.properties ?? feature)
    .filter(link => link.tail != null && link.head != null && carType(link.ltyp));
  const nodes = new Set(links.flatMap(link => [String(link.tail), String(link.head)]));
  const lengthKm = links.reduce((sum, link) => sum + (Number(link.leng) || 0), 0) / 1000;
  fs.writeFileSync(resultPath, JSON.stringify({
    ok: true, kind: request.kind ?? null, settings: request.settings ?? null, project: request.project ?? null, sharedRoot,
    network: { links: links.length, nodes: nodes.size, lengthKm },
    links: links.map(link => ({ id: link.id ?? null, tail: String(link.tail), head: String(link.head), leng: Number(link.leng) || 0,
      sped: Number(link.sped) || 0, capa: Number(link.capa) || 0, nlan: Number(link.nlan) || 1 }))
  }));
} catch (error) {
  process.stderr.write(String(error.message || error) + '\n');
  process.exit(1);
}

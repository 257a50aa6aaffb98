// Stand-in for the guided-construction model worker (TransportModel/GuidedConstruction/model.cjs) that
// GuidedModelProcess starts through GuidedConstructionWorker as: node model.cjs --request <file>. It builds the
// study-area model by asking the desktop for each native step (NDJSON requests on stdout, replies on stdin):
// resolve the administrative area, create the project, cut the regional PBF to the area, stage the zoning input
// (the area and the extract's nodes) and build the automatic zones. It ends with a "result" line.
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');

const request = JSON.parse(fs.readFileSync(process.argv[process.argv.indexOf('--request') + 1], 'utf8'));
const guided = request.guided, area = guided.studyArea ?? {};
const emit = value => process.stdout.write(JSON.stringify(value) + '\n');
const pending = new Map();
let next = 1;
readline.createInterface({ input: process.stdin }).on('line', line => {
  const reply = JSON.parse(line), waiter = pending.get(reply.id);
  if (!waiter) return;
  pending.delete(reply.id);
  reply.ok ? waiter.resolve(reply.value) : waiter.reject(new Error(reply.error));
});
const call = (command, args) => new Promise((resolve, reject) => {
  const id = next++;
  pending.set(id, { resolve, reject });
  emit({ type: 'request', id, command, arguments: args });
});
const progress = (phase, message, completed, total) => emit({ type: 'progress', phase, message, completed, total });

async function main() {
  const projectPath = guided.projectPath, runId = request.runId.replace(/^guided-/, 'zoning-');
  progress('study-area', 'Resolving the administrative study area', 0, 5);
  const selection = Object.fromEntries(Object.entries({ country: area.country, nuts2: area.region, nuts3: area.province, istat: area.municipality })
    .filter(([, value]) => typeof value === 'string' && value.length > 0));
  const resolved = await call('resolve_administrative_area', { selection, study: guided.customStudyArea ? { sourcePath: guided.customStudyArea } : undefined });
  const features = resolved.municipalities?.features ?? [];
  const geometry = features.length === 1 ? features[0].geometry
    : { type: 'MultiPolygon', coordinates: features.flatMap(f => f.geometry.type === 'Polygon' ? [f.geometry.coordinates] : f.geometry.coordinates) };
  progress('project', 'Creating the project', 1, 5);
  await call('create_project', { projectPath, projectName: guided.projectName, automaticLocation: false,
    model: { infos: { name: guided.projectName, study_area: { country: area.country, region: area.region } }, nodes: [], links: [], zones: [] } });
  progress('osm', 'Cutting the regional OpenStreetMap extract', 2, 5);
  await call('prepare_regional_pbf_study_area', { projectPath, region: area.region, geometry, sourcePolicy: guided.pbfSourcePolicy,
    localSourcePath: guided.localSourcePath ?? null });
  const extractPath = path.join(projectPath, 'cache', 'regional-pbf', 'study-area-osm.json');
  const extract = fs.existsSync(extractPath) ? JSON.parse(fs.readFileSync(extractPath, 'utf8')) : { nodes: [] };
  const nodes = (extract.nodes ?? []).filter(node => Number.isFinite(node.lon) && Number.isFinite(node.lat)).map(node => ({ lon: node.lon, lat: node.lat }));
  progress('zoning', 'Building automatic zones', 3, 5);
  const target = Number.isInteger(guided.zoneCount) && guided.zoneCount >= 2 ? guided.zoneCount : 4;
  const text = JSON.stringify({ boundary: geometry, municipalities: resolved.municipalities ?? {}, separators: {},
    settings: { coarseZones: Math.max(1, Math.floor(target / 2)), targetZones: target }, buildings: [], nodes, links: [] });
  await call('begin_automatic_zoning_input', { projectPath, runId });
  const sha256 = crypto.createHash('sha256').update(text, 'utf8').digest('hex');
  await call('append_automatic_zoning_input', { projectPath, runId, sequence: 0, text, sha256 });
  const complete = await call('complete_automatic_zoning_input', { projectPath, runId, chunks: 1, totalBytes: Buffer.byteLength(text, 'utf8') });
  const zoning = await call('build_automatic_zoning', { projectPath, runId, inputToken: complete.inputToken });
  progress('done', 'Guided model built', 5, 5);
  emit({ type: 'result', value: { ok: true, job: { id: request.runId, status: 'completed', persisted: true },
    projectPath, municipalities: features.length, extractNodes: nodes.length, zones: zoning.quality?.zones ?? null, zoningRunId: runId } });
}

main().then(() => process.exit(0), error => { process.stderr.write(String(error.message || error) + '\n'); process.exit(1); });

// Stand-in for the guided-construction transit worker (TransportModel/GuidedConstruction/transit.cjs) that
// BaseModelTransitService starts through GuidedConstructionWorker as: node transit.cjs --request <file> --output <file>.
// It reads the request and the transit source catalogue it names and writes the preparation report. This stand-in
// builds no GTFS archive, so the report states available=false and lists the catalogue sources it found.
'use strict';
const fs = require('fs');

const argument = name => { const index = process.argv.indexOf(name); return index > 0 ? process.argv[index + 1] : null; };
const requestPath = argument('--request'), outputPath = argument('--output');
try {
  const request = JSON.parse(fs.readFileSync(requestPath, 'utf8'));
  const catalogue = request.catalogPath ? JSON.parse(fs.readFileSync(request.catalogPath, 'utf8')) : null;
  const sources = Array.isArray(catalogue) ? catalogue : Array.isArray(catalogue?.sources) ? catalogue.sources : [];
  process.stdout.write('Read ' + sources.length + ' transit catalogue source(s) for ' + (request.country ?? 'the study area') + '\n');
  fs.writeFileSync(outputPath, JSON.stringify({
    ok: true, available: false, runId: request.runId, serviceDate: request.serviceDate ?? null,
    catalogueSha256: request.catalogueSha256 ?? null, sources: sources.map(source => source.id ?? source.name ?? null),
    warnings: ['No GTFS archive was assembled for the study area; public transport remains incomplete.']
  }));
} catch (error) {
  process.stderr.write(String(error.message || error) + '\n');
  process.exit(1);
}

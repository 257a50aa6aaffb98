// Stand-in for the LUTI preparation entry that LutiPreparation runs with the packaged Node runtime
// (BRASARIX_LUTI_NODE): node prepare-native.cjs <request.json> <scenario.pending.json> <sharedRoot>.
// It loads the preparation scripts written beside it, prepares the scenario from request.json
// ({data: options + model + istat, options}) and writes {scenario, coupling, annualCalendar,
// provenance}; a refusal goes to stderr with exit code 1.
'use strict';
const fs = require('fs');
const path = require('path');
const [requestPath, outputPath, sharedRoot] = process.argv.slice(2);
try {
  if (!requestPath || !outputPath) throw new Error('Usage: prepare-native.cjs <request.json> <output.json> <sharedRoot>');
  for (const name of ['italy-data.js', 'allocation.js', 'employment.js', 'road-supply.js', 'prepare-worker.js']) require(path.join(__dirname, name));
  const request = JSON.parse(fs.readFileSync(requestPath, 'utf8'));
  const result = globalThis.BrasaRixLuti.prepare(request.data, request.options || {});
  result.provenance.sharedRoot = sharedRoot || null;
  fs.writeFileSync(outputPath, JSON.stringify(result));
} catch (error) {
  process.stderr.write(String(error && error.message || error));
  process.exit(1);
}

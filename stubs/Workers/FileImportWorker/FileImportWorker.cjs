// Stand-in for FileImportWorker.cjs, the file importer that FileImportWorker starts with the Node runtime
// (BRASARIX_TRANSIT_NODE) as: node FileImportWorker.cjs <cityRoot> <inputType> <origin>, the input on stdin.
// inputType "desktop-files-v1": stdin holds {fields:{format,operation,names,options,folder}, files:[paths]}; each
// GeoJSON file (a FeatureCollection, Feature or geometry) or CSV file with lon/lat (or longitude/latitude, x/y)
// columns becomes one layer. inputType "lab-archive": stdin holds a ZIP archive, whose entries are listed.
// Output is NDJSON on stdout: one "layer" line per layer, then a "done" line; a file it cannot read fails the run.
'use strict';
const fs = require('fs');
const path = require('path');

const [, , cityRoot, inputType] = process.argv;
const emit = value => process.stdout.write(JSON.stringify(value) + '\n');

function readStdin() {
  const chunks = [];
  let size;
  const buffer = Buffer.alloc(65536);
  while ((size = fs.readSync(0, buffer, 0, buffer.length, null)) > 0) chunks.push(Buffer.from(buffer.subarray(0, size)));
  return Buffer.concat(chunks);
}

function geojsonFeatures(text) {
  const value = JSON.parse(text);
  if (value.type === 'FeatureCollection') return value.features;
  if (value.type === 'Feature') return [value];
  if (typeof value.type === 'string' && value.coordinates) return [{ type: 'Feature', geometry: value, properties: {} }];
  throw new Error('Not a GeoJSON document.');
}

function csvFeatures(text) {
  const rows = text.split(/\r?\n/).filter(line => line.trim().length > 0);
  const separator = rows[0].includes(';') && !rows[0].includes(',') ? ';' : ',';
  const header = rows[0].split(separator).map(name => name.trim().toLowerCase());
  const find = names => header.findIndex(name => names.includes(name));
  const lon = find(['lon', 'lng', 'longitude', 'x']), lat = find(['lat', 'latitude', 'y']);
  if (lon < 0 || lat < 0) throw new Error('The CSV file has no longitude/latitude columns.');
  return rows.slice(1).map(line => {
    const cells = line.split(separator);
    const properties = Object.fromEntries(header.map((name, index) => [name, cells[index]?.trim() ?? null]));
    const x = Number(cells[lon]), y = Number(cells[lat]);
    if (!Number.isFinite(x) || !Number.isFinite(y)) throw new Error('The CSV file has a row without numeric coordinates.');
    return { type: 'Feature', geometry: { type: 'Point', coordinates: [x, y] }, properties };
  });
}

function zipEntries(bytes) {
  // Reads the central directory named by the end-of-central-directory record.
  let end = bytes.length - 22;
  while (end >= 0 && bytes.readUInt32LE(end) !== 0x06054b50) end--;
  if (end < 0) throw new Error('The lab archive is not a ZIP file.');
  const count = bytes.readUInt16LE(end + 10);
  let offset = bytes.readUInt32LE(end + 16);
  const entries = [];
  for (let index = 0; index < count; index++) {
    const nameLength = bytes.readUInt16LE(offset + 28), extra = bytes.readUInt16LE(offset + 30), comment = bytes.readUInt16LE(offset + 32);
    entries.push({ name: bytes.toString('utf8', offset + 46, offset + 46 + nameLength), bytes: bytes.readUInt32LE(offset + 24) });
    offset += 46 + nameLength + extra + comment;
  }
  return entries;
}

try {
  const input = readStdin();
  if (inputType === 'lab-archive') {
    const entries = zipEntries(input);
    emit({ type: 'archive', cityRoot, entries });
    emit({ type: 'done', layers: 0, entries: entries.length });
  } else if (inputType === 'desktop-files-v1') {
    const manifest = JSON.parse(input.toString('utf8'));
    const names = manifest.fields?.names ? JSON.parse(manifest.fields.names) : [];
    let layers = 0;
    manifest.files.forEach((file, index) => {
      const name = names[index] ?? path.basename(file);
      const text = fs.readFileSync(file, 'utf8');
      const features = /\.csv$/i.test(name) || manifest.fields?.format === 'csv' ? csvFeatures(text) : geojsonFeatures(text);
      emit({ type: 'layer', name, format: manifest.fields?.format ?? null, operation: manifest.fields?.operation ?? null, count: features.length, features });
      layers++;
    });
    emit({ type: 'done', layers });
  } else {
    throw new Error('Unknown import input type: ' + inputType);
  }
} catch (error) {
  process.stderr.write(String(error.message || error) + '\n');
  process.exit(1);
}

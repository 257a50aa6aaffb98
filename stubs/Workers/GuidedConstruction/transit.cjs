// Stand-in for the guided-construction transit worker (TransportModel/GuidedConstruction/transit.cjs) that
// BaseModelTransitService starts through GuidedConstructionWorker as: node transit.cjs --request <file> --output <file>.
// It reads the request (projectPath, catalogPath, country, geometry, serviceDate) and the transit source catalogue it
// names: an array, or an object with sources, of { sourceId, publisher, path, country? }, where path is a local GTFS
// zip (relative to the catalogue's folder). From each source of the request's country it keeps the stops inside the
// study-area geometry, the trips running on the service date (calendar.txt and calendar_dates.txt, when the feed has
// them) that call at two or more of those stops, cut to those calls, and their routes, agencies, calendars and shapes.
// The sources are merged into one GTFS zip (ids prefixed by the source id when more than one source contributes),
// written under the project's sources/transit/automatic/<sha256>.zip, and the report names it with its sources and a
// summary of routes, journeys and stops. available is false only when no source has a journey inside the area; that
// report lists the ids of the catalogue's sources.
'use strict';
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');
const crypto = require('crypto');

const argument = name => { const index = process.argv.indexOf(name); return index > 0 ? process.argv[index + 1] : null; };
const requestPath = argument('--request'), outputPath = argument('--output');

function readZip(buffer) {
  let end = buffer.length - 22;
  while (end >= 0 && buffer.readUInt32LE(end) !== 0x06054b50) end--;
  if (end < 0) throw new Error('Not a zip archive.');
  const files = new Map();
  for (let i = 0, offset = buffer.readUInt32LE(end + 16); i < buffer.readUInt16LE(end + 10); i++) {
    const method = buffer.readUInt16LE(offset + 10), size = buffer.readUInt32LE(offset + 20), nameLength = buffer.readUInt16LE(offset + 28);
    const local = buffer.readUInt32LE(offset + 42), name = buffer.toString('utf8', offset + 46, offset + 46 + nameLength);
    const start = local + 30 + buffer.readUInt16LE(local + 26) + buffer.readUInt16LE(local + 28);
    const data = buffer.subarray(start, start + size);
    files.set(path.posix.basename(name), method === 8 ? zlib.inflateRawSync(data) : data);
    offset += 46 + nameLength + buffer.readUInt16LE(offset + 30) + buffer.readUInt16LE(offset + 32);
  }
  return files;
}

const crcTable = Array.from({ length: 256 }, (_, n) => { for (let k = 0; k < 8; k++) n = n & 1 ? 0xedb88320 ^ (n >>> 1) : n >>> 1; return n >>> 0; });
const crc32 = bytes => { let crc = 0xffffffff; for (const byte of bytes) crc = crcTable[(crc ^ byte) & 0xff] ^ (crc >>> 8); return (crc ^ 0xffffffff) >>> 0; };

function writeZip(entries) {
  // Deflated entries with a fixed 1980-01-01 timestamp, so equal content gives equal bytes.
  const parts = [], central = [];
  let offset = 0;
  for (const [name, content] of entries) {
    const data = zlib.deflateRawSync(content), nameBytes = Buffer.from(name), crc = crc32(content);
    const local = Buffer.alloc(30), entry = Buffer.alloc(46);
    local.writeUInt32LE(0x04034b50, 0); local.writeUInt16LE(20, 4); local.writeUInt16LE(8, 8); local.writeUInt16LE(0x21, 12);
    local.writeUInt32LE(crc, 14); local.writeUInt32LE(data.length, 18); local.writeUInt32LE(content.length, 22); local.writeUInt16LE(nameBytes.length, 26);
    entry.writeUInt32LE(0x02014b50, 0); entry.writeUInt16LE(20, 4); entry.writeUInt16LE(20, 6); entry.writeUInt16LE(8, 10); entry.writeUInt16LE(0x21, 14);
    entry.writeUInt32LE(crc, 16); entry.writeUInt32LE(data.length, 20); entry.writeUInt32LE(content.length, 24); entry.writeUInt16LE(nameBytes.length, 28); entry.writeUInt32LE(offset, 42);
    parts.push(local, nameBytes, data); central.push(entry, nameBytes);
    offset += 30 + nameBytes.length + data.length;
  }
  const size = central.reduce((total, part) => total + part.length, 0), end = Buffer.alloc(22);
  end.writeUInt32LE(0x06054b50, 0); end.writeUInt16LE(entries.length, 8); end.writeUInt16LE(entries.length, 10); end.writeUInt32LE(size, 12); end.writeUInt32LE(offset, 16);
  return Buffer.concat([...parts, ...central, end]);
}

function parseCsv(text) {
  const rows = [];
  let row = [], field = '', quoted = false;
  text = text.replace(/^\uFEFF/, '');
  for (let i = 0; i < text.length; i++) {
    const c = text[i];
    if (quoted) { if (c !== '"') field += c; else if (text[i + 1] === '"') { field += '"'; i++; } else quoted = false; }
    else if (c === '"') quoted = true;
    else if (c === ',') { row.push(field); field = ''; }
    else if (c === '\n' || c === '\r') { if (c === '\r' && text[i + 1] === '\n') i++; row.push(field); rows.push(row); row = []; field = ''; }
    else field += c;
  }
  if (field !== '' || row.length) { row.push(field); rows.push(row); }
  const [header = [], ...body] = rows.filter(r => r.length > 1 || r[0] !== '');
  return { header: header.map(h => h.trim()), rows: body.map(r => Object.fromEntries(header.map((h, i) => [h.trim(), r[i] ?? '']))) };
}

const quote = value => /[",\r\n]/.test(value) ? '"' + value.replaceAll('"', '""') + '"' : value;
const writeCsv = table => Buffer.from([table.header, ...table.rows.map(row => table.header.map(h => row[h] ?? ''))].map(r => r.map(quote).join(',')).join('\r\n') + '\r\n');

const inRing = (ring, x, y) => {
  let inside = false;
  for (let i = 0, j = ring.length - 1; i < ring.length; j = i++) {
    const [xi, yi] = ring[i], [xj, yj] = ring[j];
    if ((yi > y) !== (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
  }
  return inside;
};
const contains = (geometry, x, y) => (geometry.type === 'Polygon' ? [geometry.coordinates] : geometry.coordinates)
  .some(polygon => inRing(polygon[0], x, y) && !polygon.slice(1).some(hole => inRing(hole, x, y)));

function activeServices(calendar, dates, day) {
  if (!calendar && !dates) return null;
  const compact = day.replaceAll('-', ''), weekday = ['sunday', 'monday', 'tuesday', 'wednesday', 'thursday', 'friday', 'saturday'][new Date(day + 'T00:00:00Z').getUTCDay()];
  const active = new Set((calendar?.rows ?? []).filter(c => c.start_date <= compact && compact <= c.end_date && c[weekday] === '1').map(c => c.service_id));
  for (const d of dates?.rows ?? []) if (d.date === compact) { if (d.exception_type === '1') active.add(d.service_id); else active.delete(d.service_id); }
  return active;
}

// The area's part of one feed: stops inside, trips of the day with two or more calls there, and what they use.
function cut(files, geometry, serviceDate) {
  const table = name => files.has(name) ? parseCsv(files.get(name).toString('utf8')) : null;
  const [stops, stopTimes, trips, routes] = ['stops.txt', 'stop_times.txt', 'trips.txt', 'routes.txt'].map(table);
  if (!stops || !stopTimes || !trips || !routes) throw new Error('The source is not a GTFS feed with stops, stop times, trips and routes.');
  const inside = new Set(stops.rows.filter(s => contains(geometry, Number(s.stop_lon), Number(s.stop_lat))).map(s => s.stop_id));
  const calendar = table('calendar.txt'), dates = table('calendar_dates.txt'), active = activeServices(calendar, dates, serviceDate);
  const calls = new Map();
  for (const call of stopTimes.rows) if (inside.has(call.stop_id)) calls.set(call.trip_id, (calls.get(call.trip_id) ?? 0) + 1);
  const keptTrips = trips.rows.filter(t => (active === null || active.has(t.service_id)) && calls.get(t.trip_id) >= 2);
  const tripIds = new Set(keptTrips.map(t => t.trip_id)), routeIds = new Set(keptTrips.map(t => t.route_id));
  const serviceIds = new Set(keptTrips.map(t => t.service_id)), shapeIds = new Set(keptTrips.map(t => t.shape_id));
  const keptRoutes = routes.rows.filter(r => routeIds.has(r.route_id)), agencyIds = new Set(keptRoutes.map(r => r.agency_id || ''));
  const parents = new Set(stops.rows.filter(s => inside.has(s.stop_id)).map(s => s.parent_station).filter(Boolean));
  const only = (t, keep) => t && { header: t.header, rows: t.rows.filter(keep) };
  return {
    'agency.txt': only(table('agency.txt'), a => agencyIds.has('') || agencyIds.has(a.agency_id)),
    'stops.txt': only(stops, s => inside.has(s.stop_id) || parents.has(s.stop_id)),
    'routes.txt': { header: routes.header, rows: keptRoutes },
    'trips.txt': { header: trips.header, rows: keptTrips },
    'stop_times.txt': only(stopTimes, c => tripIds.has(c.trip_id) && inside.has(c.stop_id)),
    'calendar.txt': only(calendar, c => serviceIds.has(c.service_id)),
    'calendar_dates.txt': only(dates, d => serviceIds.has(d.service_id)),
    'shapes.txt': only(table('shapes.txt'), s => shapeIds.has(s.shape_id)),
    'feed_info.txt': table('feed_info.txt')
  };
}

try {
  const request = JSON.parse(fs.readFileSync(requestPath, 'utf8'));
  const catalogue = JSON.parse(fs.readFileSync(request.catalogPath, 'utf8'));
  const listed = Array.isArray(catalogue) ? catalogue : Array.isArray(catalogue?.sources) ? catalogue.sources : [];
  const warnings = [], prepared = [];
  for (const source of listed) {
    const sourceId = String(source.sourceId ?? source.id ?? ''), publisher = source.publisher ?? source.name ?? sourceId;
    if (source.country && source.country !== request.country) continue;
    if (!source.path) { warnings.push('Transit source ' + sourceId + ' names no local GTFS archive.'); continue; }
    const file = path.resolve(path.dirname(request.catalogPath), source.path);
    if (!fs.existsSync(file)) { warnings.push('Transit source ' + sourceId + ' archive is missing: ' + file); continue; }
    const tables = cut(readZip(fs.readFileSync(file)), request.geometry, request.serviceDate);
    process.stdout.write(JSON.stringify({ phase: 'transit-source', message: `${publisher}: ${tables['trips.txt'].rows.length} journeys inside the study area` }) + '\n');
    if (tables['trips.txt'].rows.length > 0) prepared.push({ sourceId, publisher, tables });
  }
  const report = { ok: true, runId: request.runId, serviceDate: request.serviceDate, catalogueSha256: request.catalogueSha256 ?? null, warnings };
  if (prepared.length === 0) {
    warnings.push('No catalogue source has public transport journeys inside the study area; public transport remains incomplete.');
    fs.writeFileSync(outputPath, JSON.stringify({ ...report, available: false, sources: listed.map(source => source.sourceId ?? source.id ?? null) }));
    process.exit(0);
  }
  // With several sources every identifier is prefixed by its source id, so the merged feed keeps them apart.
  const merged = new Map();
  for (const { sourceId, tables } of prepared) {
    for (const [name, table] of Object.entries(tables)) {
      if (!table) continue;
      const target = merged.get(name) ?? { header: [], rows: [] };
      for (const h of table.header) if (!target.header.includes(h)) target.header.push(h);
      const identifier = h => (h.endsWith('_id') && h !== 'direction_id') || h === 'parent_station';
      target.rows.push(...table.rows.map(row => prepared.length === 1 ? row
        : Object.fromEntries(Object.entries(row).map(([h, v]) => [h, identifier(h) && v ? sourceId + ':' + v : v]))));
      merged.set(name, target);
    }
  }
  const archive = writeZip([...merged].map(([name, table]) => [name, writeCsv(table)]));
  const sha256 = crypto.createHash('sha256').update(archive).digest('hex');
  const archivePath = path.join(request.projectPath, 'sources', 'transit', 'automatic', sha256 + '.zip');
  fs.mkdirSync(path.dirname(archivePath), { recursive: true });
  fs.writeFileSync(archivePath + '.pending', archive);
  fs.renameSync(archivePath + '.pending', archivePath);
  const count = name => merged.get(name)?.rows.length ?? 0;
  fs.writeFileSync(outputPath, JSON.stringify({
    ...report, available: true, sha256, archivePath,
    sources: prepared.map(({ sourceId, publisher, tables }) => ({ sourceId, publisher, routes: tables['routes.txt'].rows.length, journeys: tables['trips.txt'].rows.length, stops: tables['stops.txt'].rows.length })),
    summary: { routes: count('routes.txt'), journeys: count('trips.txt'), stops: count('stops.txt'), serviceDate: request.serviceDate }
  }));
} catch (error) {
  process.stderr.write(String(error.message || error) + '\n');
  process.exit(1);
}

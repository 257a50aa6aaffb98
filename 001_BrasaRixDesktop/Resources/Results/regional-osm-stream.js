// Desktop regional OSM import for the web importer (OsmImportResponse.Compose puts these in place
// of the importer's own fetch of the regional extract). The study-area extract that the desktop
// prepared from the regional PBF (prepare_regional_pbf_study_area) is streamed from the desktop
// host, with cancellation and progress through the import run, and handed to the importer's own
// preparation.
async function prepareDesktopRegionalOsm(projectPath, file, extractKey, country, demandSettings, run) {
  if (!projectPath) throw new Error('The regional OSM import needs a saved desktop project.');
  run?.throwIfCancelled?.();
  const response = await fetch('/brasarix/regional-pbf-extract?projectPath=' + encodeURIComponent(projectPath),
    { cache: 'no-store', signal: run?.controller?.signal });
  if (!response.ok) throw new Error('The regional OSM extract is unavailable (' + response.status + ').');
  const reader = response.body.getReader();
  const decoder = new TextDecoder();
  const parts = [];
  let bytes = 0, reported = 0;
  for (;;) {
    const { done, value } = await reader.read();
    if (done) break;
    run?.throwIfCancelled?.();
    bytes += value.byteLength;
    parts.push(decoder.decode(value, { stream: true }));
    // One progress line every 16 MiB read.
    if (bytes - reported >= 16 << 20) { reported = bytes; run?.record?.('Regional OSM extract: ' + Math.round(bytes / 1048576) + ' MiB read'); }
  }
  parts.push(decoder.decode());
  const inputData = JSON.parse(parts.join(''));
  run?.throwIfCancelled?.();
  const prepared = await prepareRegionalOsmImport(inputData);
  prepared.desktopExtract = { projectPath, extractKey: extractKey ?? null, country: country ?? null, bytes };
  return prepared;
}

// Puts a network the desktop already built (nodes, links, ...) into the importer's network: array
// collections are appended, object collections (road types, ...) merged key by key.
function applyDesktopRegionalOsm(netw, desktopModel) {
  for (const [name, value] of Object.entries(desktopModel ?? {})) {
    if (Array.isArray(value)) (netw[name] ??= []).push(...value);
    else if (value && typeof value === 'object') netw[name] = Object.assign(netw[name] ?? {}, value);
    else netw[name] = value;
  }
  return netw;
}

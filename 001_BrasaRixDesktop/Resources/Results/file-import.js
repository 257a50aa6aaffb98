// Plain script of the native file import answer: brasaRixReadImport(response) reads the importer's
// NDJSON lines (FileImportWorker: "archive", "layer", then "done") into an array of records.
globalThis.brasaRixReadImport = async response => {
  if (!response.ok) throw new Error('File import failed: ' + response.status);
  return (await response.text()).split('\n').filter(line => line.trim()).map(line => JSON.parse(line));
};

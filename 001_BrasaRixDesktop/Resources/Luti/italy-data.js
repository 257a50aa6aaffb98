// Stand-in for the LUTI preparation's census reader. Residents and workers of each zone come from
// the zone's own attributes (habitants_total, employees_total, or population/jobs); ISTAT census
// shapefiles (data.istat) are not read by this runtime and are refused rather than guessed.
(function (root) {
  const luti = root.BrasaRixLuti = root.BrasaRixLuti || {};
  function number(properties, names) {
    for (const name of names) {
      const value = Number(properties[name]);
      if (properties[name] !== undefined && properties[name] !== null && Number.isFinite(value) && value >= 0) return value;
    }
    return null;
  }
  luti.zoneCensus = function (zones, istat) {
    if (istat && istat.length) throw new Error('ISTAT census sections are not read by this LUTI runtime; give zone residents and workers as attributes.');
    return zones.map(zone => {
      const residents = number(zone.properties, ['habitants_total', 'population', 'residents']);
      if (residents === null) throw new Error('Zone ' + zone.id + ' has no resident count (habitants_total).');
      return { residents, workers: number(zone.properties, ['employees_total', 'jobs', 'employment']) };
    });
  };
})(typeof globalThis !== 'undefined' ? globalThis : self);

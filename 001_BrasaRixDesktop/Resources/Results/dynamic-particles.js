// Plain stand-in for the dynamic particles sampler: from a saved dynamic map (arc entries and exits per
// interval), the vehicles on each arc during an interval are its entries so far less its exits so
// far, drawn as that many points spread evenly along the arc.
globalThis.createDynamicParticleSampler = data => {
  const clock = data.intervalBoundariesSeconds ?? [];
  return seconds => {
    const interval = Math.max(0, d3.bisectRight(clock, seconds) - 1), points = [];
    for (const feature of data.features ?? []) {
      const { entries = [], exits = [] } = feature.properties;
      const count = Math.round(d3.sum(entries.slice(0, interval + 1)) - d3.sum(exits.slice(0, interval + 1)));
      const line = feature.geometry.coordinates;
      for (let i = 0; i < count; i++) {
        const at = (i + 0.5) / count * (line.length - 1), k = Math.min(line.length - 2, Math.floor(at)), t = at - k;
        points.push([line[k][0] + (line[k + 1][0] - line[k][0]) * t, line[k][1] + (line[k + 1][1] - line[k][1]) * t]);
      }
    }
    return points;
  };
};

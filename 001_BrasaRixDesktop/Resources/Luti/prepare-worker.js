// Stand-in for the LUTI preparation worker (run by prepare-native.cjs, or as a page worker that
// answers {data, options} messages): builds the fixed-stock scenario of the project's zones, with a
// residential market (households) and a workplace market (jobs), the free-flow car minutes of the
// base year and, with annual congestion, the road feedback of the same network.
(function (root) {
  const luti = root.BrasaRixLuti = root.BrasaRixLuti || {};
  function point(zone, model) {
    const coordinates = [];
    (function walk(c) { if (Array.isArray(c) && typeof c[0] === 'number') coordinates.push(c); else if (Array.isArray(c)) c.forEach(walk); })(zone.geometry && zone.geometry.coordinates);
    if (coordinates.length) return [coordinates.reduce((s, c) => s + c[0], 0) / coordinates.length, coordinates.reduce((s, c) => s + c[1], 0) / coordinates.length];
    const p = zone.properties;
    if (Number.isFinite(Number(p.lon)) && Number.isFinite(Number(p.lat)) && p.lon !== undefined) return [Number(p.lon), Number(p.lat)];
    const node = (model.nodes || []).find(n => String((n.properties || n).id) === String(p.node));
    if (node && node.geometry) return node.geometry.coordinates.slice(0, 2);
    throw new Error('Zone ' + zone.id + ' has no location.');
  }
  luti.prepare = function (data, options) {
    const model = data.model || {};
    if (options.mode !== 'car') throw new Error('Only car accessibility is prepared by this LUTI runtime.');
    if (options.omi) throw new Error('OMI market values are not read by this LUTI runtime.');
    const householdSize = Number(options.householdSize), vacancy = Number(options.vacancyRate);
    if (!(householdSize > 0)) throw new Error('The household size must be positive.');
    if (!(vacancy >= 0 && vacancy < 1)) throw new Error('The vacancy rate must lie in 0-1.');
    const zones = (model.zones || []).map(z => ({ id: String((z.properties || {}).id), properties: z.properties || {}, geometry: z.geometry }));
    if (!zones.length) throw new Error('The project has no zones for LUTI preparation.');
    const census = luti.zoneCensus(zones, data.istat);
    const jobs = luti.zoneJobs(zones, census, options.includeEmployment === true);
    const arcs = luti.carArcs(model), nodes = zones.map(luti.zoneNode);
    const minutes = luti.zoneMinutes(arcs, nodes);
    const evidence = 'Free-flow car shortest paths on the project network';
    const scenario = {
      name: String(options.name), baseYear: Number(options.year), years: Number(options.years),
      zones: zones.map(zone => { const [longitude, latitude] = point(zone, model); return { id: zone.id, name: String(zone.properties.name || zone.id), longitude, latitude }; }),
      markets: [
        luti.market('residential', 'households', luti.households(census, householdSize), vacancy, options.marketParameters),
        luti.market('workplace', 'jobs', jobs, vacancy, options.marketParameters)
      ],
      transport: [{ year: Number(options.year), minutes, evidence }],
      accessibilityDecay: options.demand && options.demand.destinationDecay !== undefined ? Number(options.demand.destinationDecay) : 0.05
    };
    let coupling = null;
    if (options.annualCongestion === true) {
      if (!options.demand) throw new Error('Annual congestion needs explicit car demand settings.');
      const d = options.demand, s = options.solver || {};
      coupling = {
        networks: [luti.roadNetwork(Number(options.year), evidence, arcs, zones, nodes, minutes)],
        demand: { tripsPerUnit: Number(d.tripsPerUnit), carShare: Number(d.carShare), occupancy: Number(d.occupancy), peakHours: Number(d.peakHours), destinationDecay: Number(d.destinationDecay), background: null },
        solver: { maximumAssignmentIterations: s.maximumAssignmentIterations || 200, relativeGap: s.relativeGap || 1e-4, maximumDemandIterations: s.maximumDemandIterations || 50, demandTolerance: s.demandTolerance || 1e-3, costTolerance: s.costTolerance || 1e-3, relaxation: s.relaxation || 0.5, loading: s.loading || 'deterministic', unreachableMinutes: s.unreachableMinutes || 120 }
      };
    }
    const boundary = model.lutiAllocationBoundary;
    return {
      scenario, coupling, annualCalendar: options.annualCalendar || null,
      provenance: { kind: 'prepared from project zones and network', calibrated: false, householdSize, vacancyRate: vacancy, residents: census.reduce((s, c) => s + c.residents, 0), jobs: jobs.reduce((s, v) => s + v, 0), carArcs: arcs.length, allocationBoundarySha256: boundary ? boundary.sha256 : null }
    };
  };
  if (typeof self !== 'undefined' && typeof self.postMessage === 'function' && typeof module === 'undefined')
    self.onmessage = event => { try { self.postMessage({ ok: true, result: luti.prepare(event.data.data, event.data.options || {}) }); } catch (error) { self.postMessage({ ok: false, error: String(error.message || error) }); } };
})(typeof globalThis !== 'undefined' ? globalThis : self);

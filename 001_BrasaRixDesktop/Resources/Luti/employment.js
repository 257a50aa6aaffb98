// Stand-in for the LUTI preparation's employment step: jobs of each zone from its census workers;
// a zone without a worker count is refused when employment is requested and counts zero otherwise.
(function (root) {
  const luti = root.BrasaRixLuti = root.BrasaRixLuti || {};
  luti.zoneJobs = function (zones, census, includeEmployment) {
    return census.map((item, i) => {
      if (item.workers === null && includeEmployment) throw new Error('Zone ' + zones[i].id + ' has no employment count (employees_total).');
      return item.workers || 0;
    });
  };
})(typeof globalThis !== 'undefined' ? globalThis : self);

// Stand-in for the LUTI preparation's stock allocation: households are residents divided by the
// household size, and each market's capacity adds the vacancy rate to its occupied stock
// (capacity = occupied / (1 - vacancy)).
(function (root) {
  const luti = root.BrasaRixLuti = root.BrasaRixLuti || {};
  luti.market = function (id, unit, occupied, vacancyRate, parameters) {
    const p = parameters || {};
    const value = (name, fallback) => p[name] === undefined ? fallback : Number(p[name]);
    return {
      id, unit,
      capacity: occupied.map(v => v / (1 - vacancyRate)),
      occupied,
      monthlyRentPerM2: occupied.map(() => null),
      salePricePerM2: occupied.map(() => null),
      accessibilityWeight: value('accessibilitySensitivity', 1),
      rentWeight: value('rentSensitivity', 1),
      relocationRate: value('annualMovingShare', 0.1),
      priceResponse: value('annualPriceAdjustment', 0.5)
    };
  };
  luti.households = function (census, householdSize) {
    return census.map(item => item.residents / householdSize);
  };
})(typeof globalThis !== 'undefined' ? globalThis : self);

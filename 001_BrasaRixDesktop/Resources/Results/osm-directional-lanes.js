// Lanes per direction of an OSM way, the same rule the native PBF import applies
// (BrasaRixProjectStore.OsmDirectionalLaneCounts), so that a web import and a native import of one
// way give the same lanes and capacities. tags: the way's OSM tags; separateDirections: the way
// becomes two links, one a direction; reversedOnly: the way is one-way against its drawing direction.
function osmDirectionalLaneCounts(tags, separateDirections, reversedOnly) {
  // Only plain positive digits count: "2.5", "-1", "2;3", "0" and "Infinity" are absent.
  const count = key => {
    const text = String(tags?.[key] ?? '').trim();
    if (!/^[0-9]+$/.test(text)) return null;
    const value = Number(text);
    return Number.isFinite(value) && value > 0 ? value : null;
  };
  const total = count('lanes'), explicitForward = count('lanes:forward'), explicitBackward = count('lanes:backward');
  const remaining = total === null ? null : total - (count('lanes:both_ways') ?? 0);
  // One direction of travel: only that side gets lanes.
  if (!separateDirections) {
    return reversedOnly
      ? { forward: 0, reverse: explicitBackward ?? Math.max(1, remaining ?? 1) }
      : { forward: explicitForward ?? Math.max(1, remaining ?? 1), reverse: 0 };
  }
  // The non-shared lanes split evenly, at least one a side; an explicit count on one side leaves
  // the rest to the other.
  const half = Math.max(1, Math.floor((remaining ?? 2) / 2));
  return {
    forward: explicitForward ?? (remaining !== null && explicitBackward !== null ? Math.max(1, remaining - explicitBackward) : half),
    reverse: explicitBackward ?? (remaining !== null && explicitForward !== null ? Math.max(1, remaining - explicitForward) : half)
  };
}

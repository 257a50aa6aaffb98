# Stand-in for the automatic zoning runtime (ZoningRuntime/run_zoning.py) that AutomaticZoningService starts as
#   python -B run_zoning.py build <input.json> <result.json>
#   python -B run_zoning.py resolve-administrative-area <request.input.json> <request.output.json>
# "build" partitions the staged study-area input by recursive coordinate bisection of its network nodes (or of the
# boundary's extent when there are none) into settings.targetZones zones, groups them into settings.coarseZones
# coarse zones, and reports balance figures. "resolve-administrative-area" answers a custom footprint as it is, and
# otherwise the municipalities whose boundary entries match every code of the selection ({country, nuts2, nuts3, istat}:
# a property of the same name or with "_code" added, a code such as IT_058117 also matching 058117). The entries are
# the GeoJSON features listed under "municipalities" in administrative-registry-2026.json, the provider-*.json files
# (whose "country" their features inherit) and the .json files of the request's sourceDirectory; the shipped files
# list none, as the boundary data is not part of this repository.
import glob
import json
import os
import sys


def points(value, found):
    # Collects [lon, lat] pairs from GeoJSON geometries, features, {lon, lat} objects and coordinate arrays.
    if isinstance(value, dict):
        if isinstance(value.get("lon"), (int, float)) and isinstance(value.get("lat"), (int, float)):
            found.append((float(value["lon"]), float(value["lat"])))
        for key in ("geometry", "coordinates", "features"):
            if key in value:
                points(value[key], found)
    elif isinstance(value, list):
        if len(value) >= 2 and all(isinstance(v, (int, float)) for v in value[:2]):
            found.append((float(value[0]), float(value[1])))
        else:
            for item in value:
                points(item, found)
    return found


def bisect(items, count):
    # Splits the points into count groups of near-equal size, cutting across the wider axis each time.
    if count <= 1 or len(items) <= 1:
        return [items]
    width = max(p[0] for p in items) - min(p[0] for p in items)
    height = max(p[1] for p in items) - min(p[1] for p in items)
    axis = 0 if width >= height else 1
    ordered = sorted(items, key=lambda p: (p[axis], p[1 - axis]))
    left = count // 2
    cut = round(len(ordered) * left / count)
    return bisect(ordered[:cut], left) + bisect(ordered[cut:], count - left)


def box(group, pad=1e-6):
    west, east = min(p[0] for p in group) - pad, max(p[0] for p in group) + pad
    south, north = min(p[1] for p in group) - pad, max(p[1] for p in group) + pad
    return {"type": "Polygon", "coordinates": [[[west, south], [east, south], [east, north], [west, north], [west, south]]]}


def feature(identifier, group, extra):
    properties = {"id": identifier, "nodes": len(group)}
    properties.update(extra)
    return {"type": "Feature", "geometry": box(group), "properties": properties}


def build(data):
    settings = data.get("settings") or {}
    target, coarse = int(settings["targetZones"]), int(settings["coarseZones"])
    nodes = points(data.get("nodes") or [], [])
    if len(nodes) < target:
        # Without enough network nodes the boundary's extent is sampled on a regular grid instead.
        extent = points(data.get("boundary") or {}, []) or nodes
        if not extent:
            raise ValueError("The zoning input holds neither network nodes nor a boundary.")
        west, east = min(p[0] for p in extent), max(p[0] for p in extent)
        south, north = min(p[1] for p in extent), max(p[1] for p in extent)
        side = max(2, int((target * 4) ** 0.5) + 1)
        nodes = [(west + (east - west) * (i + .5) / side, south + (north - south) * (j + .5) / side) for i in range(side) for j in range(side)]
    groups = [g for g in bisect(nodes, target) if g]
    cells = [feature("cell-%d" % (i + 1), [p], {"zone": None}) for i, p in enumerate(nodes)]
    zones = []
    for index, group in enumerate(groups):
        zones.append(feature("zone-%d" % (index + 1), group, {}))
        members = set(group)
        for cell, point in zip(cells, nodes):
            if point in members and cell["properties"]["zone"] is None:
                cell["properties"]["zone"] = "zone-%d" % (index + 1)
    centres = [((min(p[0] for p in g) + max(p[0] for p in g)) / 2, (min(p[1] for p in g) + max(p[1] for p in g)) / 2, i) for i, g in enumerate(groups)]
    coarse_groups = [g for g in bisect(centres, min(coarse, len(centres))) if g]
    coarse_zones = []
    for index, group in enumerate(coarse_groups):
        member_points = [p for c in group for p in groups[c[2]]]
        coarse_zones.append(feature("coarse-%d" % (index + 1), member_points, {"zones": ["zone-%d" % (c[2] + 1) for c in group]}))
    sizes = [len(g) for g in groups]
    mean = sum(sizes) / len(sizes)
    quality = {"zones": len(zones), "coarseZones": len(coarse_zones), "cells": len(cells), "minimumNodes": min(sizes),
               "maximumNodes": max(sizes), "imbalance": (max(sizes) - min(sizes)) / mean if mean else 0.0}
    return {"ok": True, "method": "mass_network_homogeneity_v1", "quality": quality,
            "zones": {"type": "FeatureCollection", "features": zones},
            "cells": {"type": "FeatureCollection", "features": cells},
            "coarseZones": {"type": "FeatureCollection", "features": coarse_zones}}


def registry(request):
    # Yields (file, properties, geometry) for each boundary entry of the runtime's files and the source directory.
    here = os.path.dirname(os.path.abspath(__file__))
    files = [os.path.join(here, "administrative-registry-2026.json")] + sorted(glob.glob(os.path.join(here, "provider-*.json")))
    directory = request.get("sourceDirectory")
    if directory and os.path.isdir(directory):
        files += sorted(f for f in glob.glob(os.path.join(directory, "*.json")) if not f.endswith((".input.json", ".output.json")))
    for file in files:
        try:
            with open(file, encoding="utf-8") as handle:
                data = json.load(handle)
        except ValueError:
            continue
        if not isinstance(data, dict):
            continue
        for entry in data.get("municipalities") or []:
            properties = dict(entry.get("properties") or {})
            if data.get("country"):
                properties.setdefault("country", data["country"])
            if entry.get("geometry"):
                yield file, properties, entry["geometry"]


def matches(selection, properties):
    for key, value in selection.items():
        found = properties.get(key, properties.get(key + "_code"))
        if found is None or str(found) not in (value, value.split("_", 1)[-1]):
            return False
    return True


def resolve(request):
    custom = request.get("custom")
    if custom:
        return {"ok": True, "selection": request.get("selection"),
                "municipalities": {"type": "FeatureCollection", "features": [{"type": "Feature", "geometry": custom["geometry"], "properties": {"source": "custom"}}]},
                "provenance": {"registry": None, "custom": custom.get("provenance")}}
    selection = request.get("selection") or {}
    features, seen, used = [], set(), set()
    for file, properties, geometry in registry(request):
        code = properties.get("istat_code") or properties.get("code") or properties.get("id")
        if not matches(selection, properties) or (code is not None and (properties.get("country"), code) in seen):
            continue
        seen.add((properties.get("country"), code))
        used.add(file)
        features.append({"type": "Feature", "geometry": geometry, "properties": properties})
    if not features:
        return {"ok": False, "error": "No administrative boundary matches the selection " + json.dumps(selection, sort_keys=True) + "."}
    return {"ok": True, "selection": selection,
            "municipalities": {"type": "FeatureCollection", "features": features},
            "provenance": {"registry": sorted(used), "municipalities": len(features)}}


def main():
    operation, source, target = sys.argv[1:4]
    with open(source, encoding="utf-8") as handle:
        data = json.load(handle)
    result = build(data) if operation == "build" else resolve(data) if operation == "resolve-administrative-area" else None
    if result is None:
        sys.stderr.write("Unknown zoning operation: " + operation + "\n")
        return 2
    with open(target, "w", encoding="utf-8") as handle:
        json.dump(result, handle)
    return 0


if __name__ == "__main__":
    sys.exit(main())

# Stand-in for the terrain worker (TerrainRuntime/terrain.py) started by TerrainWorker through
# BRASARIX_TERRAIN_PYTHON: one JSON request a line on stdin, one {"ok","result"} line back.
# "build" reads elevation grids (ESRI ASCII .asc, or uncompressed single-band GeoTIFF strips) from a
# folder, keeps the cells inside the bounds plus margin and writes terrain.json and terrain.sqlite
# (one terrain_bands row: the edges, the grid size, int32 millimetre elevations and one observation
# byte a cell, as terrain coverage reads it); "enrich" adds a
# bilinear ground elevation to the coordinates of each feature (structures are left unchanged);
# "sample" and "view" read the built grid.
import json, os, sqlite3, struct, sys, math, time

def read_asc(path):
    header, values = {}, []
    with open(path) as f:
        for line in f:
            parts = line.split()
            if not parts:
                continue
            if parts[0].replace("_", "").isalpha() and len(parts) == 2 and len(header) < 6:
                header[parts[0].lower()] = float(parts[1])
            else:
                values.extend(float(v) for v in parts)
    cols, rows, size = int(header["ncols"]), int(header["nrows"]), header["cellsize"]
    x0 = header.get("xllcorner", header.get("xllcenter", 0) - size / 2)
    y0 = header.get("yllcorner", header.get("yllcenter", 0) - size / 2) + rows * size
    return {"x0": x0, "y0": y0, "dx": size, "dy": size, "cols": cols, "rows": rows, "nodata": header.get("nodata_value", -9999), "values": values}

def read_tiff(path):
    data = open(path, "rb").read()
    order = "<" if data[:2] == b"II" else ">"
    (offset,) = struct.unpack(order + "I", data[4:8])
    (count,) = struct.unpack(order + "H", data[offset:offset + 2])
    sizes = {1: 1, 2: 1, 3: 2, 4: 4, 5: 8, 11: 4, 12: 8, 16: 8}
    tags = {}
    for i in range(count):
        tag, kind, n, raw = struct.unpack(order + "HHI4s", data[offset + 2 + 12 * i: offset + 14 + 12 * i])
        width = sizes.get(kind, 1) * n
        blob = raw[:width] if width <= 4 else data[struct.unpack(order + "I", raw)[0]:][:width]
        fmt = {1: "B", 2: "s", 3: "H", 4: "I", 11: "f", 12: "d", 16: "Q"}.get(kind)
        if kind == 5:
            tags[tag] = [a / b for a, b in zip(*[iter(struct.unpack(order + "%dI" % (2 * n), blob))] * 2)]
        elif fmt == "s":
            tags[tag] = blob.decode("latin-1").rstrip("\0")
        elif fmt:
            tags[tag] = list(struct.unpack(order + "%d%s" % (n, fmt), blob))
    if tags.get(259, [1])[0] != 1:
        raise ValueError(os.path.basename(path) + ": only uncompressed GeoTIFF is supported")
    cols, rows = tags[256][0], tags[257][0]
    bits, sample = tags.get(258, [32])[0], tags.get(339, [3])[0]
    fmt = {(32, 3): "f", (64, 3): "d", (16, 2): "h", (16, 1): "H", (32, 2): "i", (8, 1): "B"}[(bits, sample)]
    raw = b"".join(data[o:o + c] for o, c in zip(tags[273], tags[279]))
    values = list(struct.unpack(order + "%d%s" % (cols * rows, fmt), raw[:cols * rows * bits // 8]))
    scale, tie = tags[33550], tags[33922]
    nodata = float(tags[42113]) if 42113 in tags else -9999.0
    return {"x0": tie[3] - tie[0] * scale[0], "y0": tie[4] + tie[1] * scale[1], "dx": scale[0], "dy": scale[1], "cols": cols, "rows": rows, "nodata": nodata, "values": [float(v) for v in values]}

def crop(grid, bounds, margin):
    west, south, east, north = bounds[0] - margin, bounds[1] - margin, bounds[2] + margin, bounds[3] + margin
    c0 = max(0, int(math.floor((west - grid["x0"]) / grid["dx"]))); c1 = min(grid["cols"], int(math.ceil((east - grid["x0"]) / grid["dx"])) + 1)
    r0 = max(0, int(math.floor((grid["y0"] - north) / grid["dy"]))); r1 = min(grid["rows"], int(math.ceil((grid["y0"] - south) / grid["dy"])) + 1)
    if c0 >= c1 or r0 >= r1:
        return None
    values = [grid["values"][r * grid["cols"] + c] for r in range(r0, r1) for c in range(c0, c1)]
    return {"x0": grid["x0"] + c0 * grid["dx"], "y0": grid["y0"] - r0 * grid["dy"], "dx": grid["dx"], "dy": grid["dy"], "cols": c1 - c0, "rows": r1 - r0, "nodata": grid["nodata"], "values": values}

def locate(request):
    for key in ("terrainPath", "path", "projectDirectory", "outputPath", "outputDirectory"):
        value = request.get(key)
        if value:
            candidate = value if value.endswith(".json") else os.path.join(value, "terrain.json")
            if os.path.exists(candidate):
                return json.load(open(candidate))
    raise ValueError("No built terrain was found for this request.")

def elevation(terrain, x, y):
    for g in terrain["grids"]:
        # Cell centres: column c is at x0 + (c + 0.5) dx, row r at y0 - (r + 0.5) dy.
        fx, fy = (x - g["x0"]) / g["dx"] - 0.5, (g["y0"] - y) / g["dy"] - 0.5
        c, r = int(math.floor(fx)), int(math.floor(fy))
        c, r = min(max(c, 0), g["cols"] - 1), min(max(r, 0), g["rows"] - 1)
        if not (-0.5 <= fx <= g["cols"] - 0.5 and -0.5 <= fy <= g["rows"] - 0.5):
            continue
        c1, r1 = min(c + 1, g["cols"] - 1), min(r + 1, g["rows"] - 1)
        tx, ty = min(max(fx - c, 0), 1), min(max(fy - r, 0), 1)
        corners = [g["values"][rr * g["cols"] + cc] for rr, cc in ((r, c), (r, c1), (r1, c), (r1, c1))]
        if any(v == g["nodata"] or v != v for v in corners):
            continue
        top = corners[0] * (1 - tx) + corners[1] * tx
        bottom = corners[2] * (1 - tx) + corners[3] * tx
        return round(top * (1 - ty) + bottom * ty, 3)
    return None

def write_bands(path, grids):
    # One band over all cropped grids at the finest cell size; each cell takes the value of the grid
    # cell under its centre (no observation where none has data).
    def cell(x, y):
        for g in grids:
            c, r = int(math.floor((x - g["x0"]) / g["dx"])), int(math.floor((g["y0"] - y) / g["dy"]))
            if 0 <= c < g["cols"] and 0 <= r < g["rows"]:
                v = g["values"][r * g["cols"] + c]
                if v != g["nodata"] and v == v:
                    return v
        return None
    west, north = min(g["x0"] for g in grids), max(g["y0"] for g in grids)
    east, south = max(g["x0"] + g["cols"] * g["dx"] for g in grids), min(g["y0"] - g["rows"] * g["dy"] for g in grids)
    dx, dy = min(g["dx"] for g in grids), min(g["dy"] for g in grids)
    width, height = max(1, int(round((east - west) / dx))), max(1, int(round((north - south) / dy)))
    elevations, observations = [], bytearray()
    for r in range(height):
        for c in range(width):
            z = cell(west + (c + 0.5) * dx, north - (r + 0.5) * dy)
            elevations.append(0 if z is None else int(round(z * 1000)))
            observations.append(0 if z is None else 1)
    if os.path.exists(path):
        os.remove(path)
    db = sqlite3.connect(path)
    db.execute("CREATE TABLE terrain_bands(west_longitude REAL,east_longitude REAL,north_latitude REAL,south_latitude REAL,width INTEGER,height INTEGER,elevations BLOB,observations BLOB)")
    db.execute("INSERT INTO terrain_bands VALUES(?,?,?,?,?,?,?,?)", (west, west + width * dx, north, north - height * dy, width, height, struct.pack("<%di" % len(elevations), *elevations), bytes(observations)))
    db.commit()
    db.close()

def enrich_feature(terrain, feature, structure):
    counts = {"sampled": 0, "missing": 0, "assigned": 0, "preserved": 0}
    if structure:
        return feature, counts
    geometry = feature.get("geometry")
    props = feature.get("properties") or {}
    if not geometry and "lon" in props and "lat" in props:
        geometry = {"type": "Point", "coordinates": [props["lon"], props["lat"]]}
    if not geometry:
        return feature, counts
    def fix(point):
        if len(point) >= 3:
            counts["preserved"] += 1
            return point
        z = elevation(terrain, point[0], point[1])
        if z is None:
            counts["missing"] += 1
            return point
        counts["sampled"] += 1; counts["assigned"] += 1
        return [point[0], point[1], z]
    def walk(coords):
        return fix(coords) if coords and isinstance(coords[0], (int, float)) else [walk(c) for c in coords]
    updated = dict(feature)
    updated["geometry"] = {**geometry, "coordinates": walk(geometry["coordinates"])}
    if "type" not in updated:
        updated["type"] = "Feature"
    return updated, counts

def handle(request):
    command = request.get("command") or request.get("method") or request.get("operation")
    if command == "build":
        folder = request.get("sourceDirectory") or request.get("sourcePath") or request.get("path")
        output = request.get("outputPath") or request.get("outputDirectory")
        bounds, margin = request.get("bounds") or request["modelBounds"], float(request.get("margin", 0) or 0)
        grids = []
        for name in sorted(os.listdir(folder)):
            full = os.path.join(folder, name)
            if name.lower().endswith(".asc"):
                grid = read_asc(full)
            elif name.lower().endswith((".tif", ".tiff")):
                grid = read_tiff(full)
            else:
                continue
            cropped = crop(grid, bounds, margin)
            if cropped:
                grids.append(cropped)
        if not grids:
            raise ValueError("No elevation grid covers the study bounds.")
        os.makedirs(output, exist_ok=True)
        valid = [v for g in grids for v in g["values"] if v != g["nodata"] and v == v]
        summary = {"projectId": request.get("projectId"), "revision": request.get("revision", request.get("sourceRevision")), "bounds": bounds, "margin": margin,
                   "tiles": len(grids), "cells": sum(g["cols"] * g["rows"] for g in grids), "minElevation": min(valid), "maxElevation": max(valid)}
        with open(os.path.join(output, "terrain.json"), "w") as f:
            json.dump({**summary, "grids": grids}, f)
        write_bands(os.path.join(output, "terrain.sqlite"), grids)
        # The manifest is what the terrain catalogue lists and what sampling checks the project against.
        with open(os.path.join(output, "manifest.json"), "w") as f:
            json.dump({**summary, "runId": os.path.basename(os.path.normpath(output)), "createdUtc": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())}, f)
        return {**summary, "outputPath": output, "path": os.path.join(output, "terrain.sqlite")}
    terrain = locate(request)
    if command == "enrich":
        items = []
        for entry in request.get("links") or request.get("features") or []:
            feature = entry.get("entity") or entry.get("feature") or entry
            structure = bool(entry.get("isLink")) and entry is not feature
            updated, counts = enrich_feature(terrain, feature, structure)
            items.append({**counts, "feature": updated})
        return {"items": items}
    if command == "sample":
        points = request.get("points") or []
        return {"samples": [elevation(terrain, p[0], p[1]) for p in points]}
    if command == "view":
        return {k: terrain[k] for k in ("bounds", "tiles", "cells", "minElevation", "maxElevation")}
    raise ValueError("Unknown terrain command: %s" % command)

def serve(handler):
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            print(json.dumps({"ok": True, "result": handler(json.loads(line))}), flush=True)
        except Exception as error:
            print(json.dumps({"ok": False, "error": str(error)}), flush=True)

if __name__ == "__main__":
    serve(handle)

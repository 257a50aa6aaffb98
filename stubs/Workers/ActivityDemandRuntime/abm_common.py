"""Shared helpers of the activity-demand runtime stand-in (native_workflow.py, native_worker.py)."""
import hashlib
import heapq
import json
import math
import os
import sqlite3

MODES = (("car", 0.55), ("transit", 0.25), ("walk", 0.12), ("bike", 0.08))
PERSONS_PER_CAR = 1.2


def read_json(path):
    with open(path, "r", encoding="utf-8") as handle:
        return json.load(handle)


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as handle:
        json.dump(value, handle)


def sha256(path):
    with open(path, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest()


def project_state(project):
    with sqlite3.connect("file:" + os.path.join(project, "project.sqlite") + "?mode=ro", uri=True) as db:
        project_id, revision = db.execute("SELECT project_id,revision FROM project_state WHERE singleton=1").fetchone()
        rows = db.execute("SELECT element_id,json,node FROM zones ORDER BY ordinal").fetchall()
    return project_id, revision, rows


def road_supply(project):
    """The project's road network: node points (from the spatial index) and directed links with
    their length in km (stored, else between their end nodes), speed in km/h (default 50) and
    capacity in vehicles an hour (default 1800)."""
    with sqlite3.connect("file:" + os.path.join(project, "project.sqlite") + "?mode=ro", uri=True) as db:
        boxes = {(c, i): (x0, y0, x1, y1) for c, i, x0, x1, y0, y1 in db.execute(
            "SELECT s.collection_name,s.internal_id,r.min_x,r.max_x,r.min_y,r.max_y FROM spatial_entities s "
            "JOIN spatial_index r ON r.spatial_id=s.spatial_id WHERE s.collection_name IN ('nodes','links')")}
        nodes = {element: ((b[0] + b[2]) / 2, (b[1] + b[3]) / 2) for internal, element in
                 db.execute("SELECT internal_id,COALESCE(element_id,internal_id) FROM nodes") for b in [boxes.get(("nodes", internal))] if b}
        rows = db.execute("SELECT internal_id,json,tail,head,leng,sped,capa FROM links ORDER BY ordinal").fetchall()
    links = []
    for internal, text, tail, head, length, speed, capacity in rows:
        properties = (json.loads(text).get("properties") or {}) if text else {}
        a = str(tail if tail is not None else properties.get("from_node_id", properties.get("from_node")))
        b = str(head if head is not None else properties.get("to_node_id", properties.get("to_node")))
        speed = speed if isinstance(speed, (int, float)) and speed > 0 else properties.get("speed")
        speed = float(speed) if isinstance(speed, (int, float)) and speed > 0 else 50.0
        capacity = capacity if isinstance(capacity, (int, float)) and capacity > 0 else properties.get("capacity")
        capacity = float(capacity) if isinstance(capacity, (int, float)) and capacity > 0 else 1800.0
        if not isinstance(length, (int, float)) or length <= 0:
            length = distance_km(nodes[a], nodes[b]) if a in nodes and b in nodes else None
        if length is not None:
            links.append({"id": internal, "from": a, "to": b, "km": float(length), "kmh": speed, "capacity": capacity, "box": boxes.get(("links", internal))})
    return nodes, links


def distance_km(p, q):
    x = math.radians(q[0] - p[0]) * math.cos(math.radians((p[1] + q[1]) / 2))
    return math.hypot(x, math.radians(q[1] - p[1])) * 6371.0


def skims(zones, links):
    """Zone-to-zone minutes of the shortest paths over the links between the zones' nodes, or None
    when a zone has no node on them or a pair is not connected."""
    graph = {}
    for link in links:
        graph.setdefault(link["from"], []).append((link["to"], link["km"] / link["kmh"] * 60.0))
    result = {}
    for origin in zones:
        if origin.get("node") not in graph:
            return None
        best, queue = {origin["node"]: 0.0}, [(0.0, origin["node"])]
        while queue:
            minutes, node = heapq.heappop(queue)
            if minutes > best[node]:
                continue
            for other, cost in graph.get(node, ()):
                if minutes + cost < best.get(other, math.inf):
                    best[other] = minutes + cost
                    heapq.heappush(queue, (minutes + cost, other))
        row = {}
        for other in zones:
            if other is not origin:
                if other.get("node") not in best:
                    return None
                row[other["id"]] = best[other["node"]]
        result[origin["id"]] = row
    return result


def zone_point(text):
    """A representative point of a zone feature, or None when its geometry is not readable."""
    try:
        geometry = json.loads(text).get("geometry") or {}
    except (ValueError, AttributeError):
        return None
    coordinates = geometry.get("coordinates")
    while isinstance(coordinates, list) and coordinates and isinstance(coordinates[0], list) and isinstance(coordinates[0][0], list):
        coordinates = coordinates[0]
    if isinstance(coordinates, list) and coordinates and isinstance(coordinates[0], list):
        xs = [p[0] for p in coordinates]
        ys = [p[1] for p in coordinates]
        return sum(xs) / len(xs), sum(ys) / len(ys)
    if isinstance(coordinates, list) and len(coordinates) >= 2:
        return float(coordinates[0]), float(coordinates[1])
    return None


def zone_persons(text):
    try:
        properties = json.loads(text).get("properties") or {}
    except (ValueError, AttributeError):
        return 100
    for key in ("habitants_total", "population", "residents"):
        if isinstance(properties.get(key), (int, float)) and properties[key] > 0:
            return int(properties[key])
    return 100


def departures(zones, teleworkShare, minutes=None):
    """Home-work-home days: each zone's workers go to the zone with the best persons/distance pull
    (network minutes where skims are given) at 07:30 and return at 17:30, split over the modes and
    rounded down to whole trips."""
    rows = []
    for i, origin in enumerate(zones):
        best, pull = None, -1.0
        for j, other in enumerate(zones):
            if i == j:
                continue
            distance = (minutes[origin["id"]][other["id"]] if minutes else math.hypot(origin["x"] - other["x"], origin["y"] - other["y"])) or 1e-9
            if other["persons"] / distance > pull:
                best, pull = other, other["persons"] / distance
        if best is None:
            continue
        workers = origin["persons"] * (1 - teleworkShare)
        for mode, share in MODES:
            persons = workers * share
            volume = math.floor(persons / PERSONS_PER_CAR) if mode == "car" else math.floor(persons)
            if volume <= 0:
                continue
            unit = "vehicle_trips" if mode == "car" else "person_trips"
            for start, a, b in ((450, origin, best), (1050, best, origin)):
                rows.append({"origin_zone": a["id"], "destination_zone": b["id"], "mode": mode,
                             "start_min": start, "end_min": start + 5, "unit": unit, "volume": volume})
    return rows


def publication(project_id, revision, zone_ids, rows, input_sha, threads, artifacts):
    return {"contract": "activity-demand.native-publication.v1",
            "source": {"project_id": project_id, "revision": revision},
            "zoneIds": zone_ids, "rows": rows,
            "manifest": {"selected_person_trips": sum(r["volume"] for r in rows),
                         "selected_car_vehicle_trips": sum(r["volume"] for r in rows if r["mode"] == "car"),
                         "intrazonal_trips_by_mode": {mode: sum(r["volume"] for r in rows if r["mode"] == mode and r["origin_zone"] == r["destination_zone"])
                                                      for mode, _ in MODES}},
            "artifactHashes": artifacts,
            "summary": {"departures": len(rows), "zones": len(zone_ids)},
            "scenarioProvenance": {"inputSha256": input_sha},
            "execution": {"engine": "activity-demand stand-in", "threads": threads}}

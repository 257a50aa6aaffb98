"""Shared helpers of the activity-demand runtime stand-in (native_workflow.py, native_worker.py)."""
import hashlib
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
        rows = db.execute("SELECT element_id,json FROM zones ORDER BY ordinal").fetchall()
    return project_id, revision, rows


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


def departures(zones, teleworkShare):
    """Home-work-home days: each zone's workers go to the zone with the best persons/distance pull
    at 07:30 and return at 17:30, split over the modes and rounded down to whole trips."""
    rows = []
    for i, origin in enumerate(zones):
        best, pull = None, -1.0
        for j, other in enumerate(zones):
            if i == j:
                continue
            distance = math.hypot(origin["x"] - other["x"], origin["y"] - other["y"]) or 1e-9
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
                         "selected_car_vehicle_trips": sum(r["volume"] for r in rows if r["mode"] == "car")},
            "artifactHashes": artifacts,
            "summary": {"departures": len(rows), "zones": len(zone_ids)},
            "scenarioProvenance": {"inputSha256": input_sha},
            "execution": {"engine": "activity-demand stand-in", "threads": threads}}

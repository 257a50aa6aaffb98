"""Stand-in for the activity-demand workflow runtime (ActivityDemandWorkflow): prepares a scenario
from the project's zones, with zone-to-zone minutes over the project's road network where it joins
every zone's node (travel_time_source "external_skims", else "straight_line"), and runs the outer
demand/cost loop as a damped fixed point whose assignment step, on the links of the assignment area
(the whole network when no bbox is given), is the macro worker the request names. Declared budget of
the macro loop: links x zones x iterations <= 10000 link evaluations; a larger run is refused with
exit code 1.

usage: native_workflow.py REQUEST.json OUTPUT.json
"""
import json
import math
import os
import shutil
import subprocess
import sys

from abm_common import departures, project_state, publication, read_json, road_supply, sha256, skims, write_json, zone_persons, zone_point

LINK_EVALUATION_BUDGET = 10000


def prepare(request, output):
    project_id, revision, rows = project_state(request["project"])
    if project_id != request["projectId"] or revision != request["revision"]:
        raise SystemExit("project identity changed")
    print(json.dumps({"stage": "network"}), flush=True)
    nodes, links = road_supply(request["project"])
    zones = []
    for ordinal, (zone_id, text, node) in enumerate(rows[: request["zoneCount"]]):
        node = node if node is not None else (json.loads(text).get("properties") or {}).get("node")
        point = zone_point(text) or nodes.get(node) or (float(ordinal), 0.0)
        zones.append({"id": zone_id, "node": node, "x": point[0], "y": point[1], "persons": zone_persons(text) * request["populationFactor"]})
    if len(zones) < 2:
        raise SystemExit("the project needs at least two zones")
    minutes = skims(zones, links)
    folder = os.path.dirname(output)
    snapshot = os.path.join(folder, "input_snapshot.json")
    write_json(snapshot, {"contract": "activity-demand.input-snapshot.v1", "source": {"project_id": project_id, "revision": revision},
                          "supply_provenance": {"project_id": request["projectId"], "revision": request["revision"],
                                                "road_nodes": len(nodes), "road_links": len(links)},
                          "travel_time_source": "external_skims" if minutes else "straight_line", "skims": minutes,
                          "zones": zones, "controls": {"teleworkShare": request["teleworkShare"], "populationFactor": request["populationFactor"]}})
    xs, ys = [z["x"] for z in zones], [z["y"] for z in zones]
    pad = max(max(xs) - min(xs), max(ys) - min(ys), 1e-3) * 0.05
    write_json(output, {"contract": "activity-demand.native-scenario.v1", "source": {"project_id": project_id, "revision": revision},
                        "persons": sum(z["persons"] for z in zones), "zones": len(zones), "facilities": len(zones),
                        "controls": {"zoneCount": request["zoneCount"], "populationFactor": request["populationFactor"],
                                     "teleworkShare": request["teleworkShare"]},
                        "suggestedAssignmentBbox": [min(xs) - pad, min(ys) - pad, max(xs) + pad, max(ys) + pad],
                        "inputSha256": sha256(snapshot)})


def loop(request, output):
    project_id, revision, _ = project_state(request["project"])
    controls = request["controls"]
    snapshot = read_json(request["inputSnapshot"])
    provenance = snapshot.get("supply_provenance") or {}
    verified = project_id == request["projectId"] and revision == request["revision"] and \
        provenance.get("project_id") == project_id and provenance.get("revision") == revision
    bbox = request.get("bbox")
    _, links = road_supply(request["project"])
    if bbox:
        links = [l for l in links if l["box"] and l["box"][0] <= bbox[2] and l["box"][2] >= bbox[0] and l["box"][1] <= bbox[3] and l["box"][3] >= bbox[1]]
    work = len(links) * len(snapshot["zones"]) * controls["maxIterations"]
    if work > LINK_EVALUATION_BUDGET:
        raise SystemExit(f"assignment network of {len(links)} links x {len(snapshot['zones'])} zones x {controls['maxIterations']} iterations "
                         f"({work} link evaluations) exceeds declared budget of {LINK_EVALUATION_BUDGET}; choose an assignment area")
    print(json.dumps({"stage": "assignment"}), flush=True)
    folder = os.path.dirname(output)
    # Outer loop: each iteration hands the car trips of the current demand to the macro worker
    # (the request's assignment program), which loads them on the links of the assignment area and
    # answers the loaded zone-to-zone minutes (straight lines at 50 km/h where the area does not
    # join two zones). The day the scenario's rules give at those minutes is the target the demand
    # moves towards by the relaxation. Each iteration reports the largest change of the minutes
    # since the last loading (the first against the scenario's skims); the loop stops below 0.01
    # minutes or at the iteration limit, and the demand loaded last is the final demand.
    zones = snapshot["zones"]

    def matrix(minutes):
        return {a["id"]: {b["id"]: minutes[a["id"]][b["id"]] if b["id"] in minutes.get(a["id"], {}) else
                          max(math.hypot(a["x"] - b["x"], a["y"] - b["y"]) * 111.0 / 50.0 * 60.0, 0.5) for b in zones if b is not a} for a in zones}

    def day(minutes):
        return {(r["origin_zone"], r["destination_zone"], r["mode"], r["start_min"], r["unit"]): r["volume"]
                for r in departures(zones, snapshot["controls"]["teleworkShare"], minutes)}

    demand, costs = day(snapshot.get("skims")), matrix(snapshot.get("skims") or {})
    gap, iterations, history = math.inf, 0, []
    while iterations < controls["maxIterations"]:
        iterations += 1
        cars = {}
        for (origin, destination, mode, _, _), volume in demand.items():
            if mode == "car":
                cars[(origin, destination)] = cars.get((origin, destination), 0.0) + volume
        step = os.path.join(folder, "loop", f"assignment_{iterations:03d}")
        write_json(os.path.join(step, "request.json"), {
            "links": [{key: link[key] for key in ("from", "to", "km", "kmh", "capacity")} for link in links],
            "zones": [{"id": z["id"], "node": z["node"]} for z in zones],
            "demand": [{"origin": o, "destination": d, "vehicles": v} for (o, d), v in sorted(cars.items()) if v > 0]})
        run = subprocess.run([request["assignment"], os.path.join(step, "request.json"), os.path.join(step, "result.json")],
                             capture_output=True, text=True)
        if run.returncode != 0:
            raise SystemExit("macro assignment failed: " + (run.stderr or run.stdout).strip())
        assigned = read_json(os.path.join(step, "result.json"))
        loaded = matrix(assigned["minutes"])
        gap = max((abs(loaded[a][b] - costs[a][b]) for a in loaded for b in loaded[a]), default=0.0)
        costs = loaded
        history.append({"iteration": iterations, "max_undamped_skim_gap_min": gap, "inner_status": assigned["status"]})
        print(json.dumps(history[-1]), flush=True)
        if gap < 0.01:
            break
        target = day(loaded)
        demand = {key: demand.get(key, 0.0) + controls["relaxation"] * (target.get(key, 0.0) - demand.get(key, 0.0)) for key in demand.keys() | target.keys()}
    converged = gap < 0.01
    final = os.path.join(folder, "final")
    os.makedirs(final, exist_ok=True)
    shutil.copyfile(request["inputSnapshot"], os.path.join(final, "input_snapshot.json"))
    rows = [{"origin_zone": o, "destination_zone": d, "mode": mode, "start_min": start, "end_min": start + 5, "unit": unit, "volume": math.floor(volume + 0.5)}
            for (o, d, mode, start, unit), volume in sorted(demand.items()) if volume >= 0.5]
    write_json(os.path.join(final, "result.json"), publication(project_id, revision, [z["id"] for z in snapshot["zones"]], rows,
                                                               sha256(request["inputSnapshot"]), 1, {}))
    summary = {"status": "Converged" if converged else "IterationLimit", "converged": converged, "iterations": iterations, "history": history}
    write_json(os.path.join(folder, "loop", "summary.json"), summary)
    write_json(output, {"contract": "activity-demand.native-loop.v1", "projectRevisionVerified": verified, "summary": summary, "finalDemand": "final"})


def main():
    request = read_json(sys.argv[1])
    {"prepare": prepare, "loop": loop}[request["command"]](request, sys.argv[2])


if __name__ == "__main__":
    main()

"""Stand-in for the activity-demand workflow runtime (ActivityDemandWorkflow): prepares a scenario
from the project's zones, with zone-to-zone minutes over the project's road network where it joins
every zone's node (travel_time_source "external_skims", else "straight_line"), and runs the outer
demand/cost loop as a damped fixed point on the links of the assignment area (the whole network when
no bbox is given). Declared budget of the macro loop: links x zones x iterations <= 10000 link
evaluations; a larger run is refused with exit code 1.

usage: native_workflow.py REQUEST.json OUTPUT.json
"""
import json
import math
import os
import shutil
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
    # Outer loop: the demand of the scenario is loaded on zone-to-zone paths whose free minutes are
    # the network skims of the assignment area (the scenario's skims, else straight lines at 50
    # km/h, where the area does not join the zones) and follow a BPR curve; each iteration moves the
    # flows towards the demand (the first step is whole, later ones damped by the relaxation) and
    # reports the largest undamped change of the zone-to-zone minutes. It stops below 0.01 minutes
    # or at the iteration limit.
    zones = {z["id"]: z for z in snapshot["zones"]}
    free_minutes = skims(snapshot["zones"], links) or snapshot.get("skims")
    demand = {}
    for row in departures(snapshot["zones"], snapshot["controls"]["teleworkShare"], snapshot.get("skims")):
        key = (row["origin_zone"], row["destination_zone"])
        demand[key] = demand.get(key, 0) + row["volume"]

    def minutes(key, flow):
        a, b = zones[key[0]], zones[key[1]]
        free = free_minutes[key[0]][key[1]] if free_minutes else max(math.hypot(a["x"] - b["x"], a["y"] - b["y"]) * 111.0 / 50.0 * 60.0, 0.5)
        return free * (1 + 0.15 * (flow / 1800.0) ** 4)

    flows = {key: 0.0 for key in demand}
    costs = {key: minutes(key, 0.0) for key in demand}
    gap, iterations, history = math.inf, 0, []
    while iterations < controls["maxIterations"]:
        step = 1.0 if iterations == 0 else controls["relaxation"]
        iterations += 1
        flows = {key: flows[key] + step * (demand[key] - flows[key]) for key in demand}
        loaded = {key: minutes(key, flows[key]) for key in demand}
        gap = max((abs(loaded[key] - costs[key]) for key in demand), default=0.0)
        costs = loaded
        history.append({"iteration": iterations, "max_undamped_skim_gap_min": gap, "inner_status": "converged"})
        print(json.dumps(history[-1]), flush=True)
        if gap < 0.01:
            break
    converged = gap < 0.01
    final = os.path.join(folder, "final")
    os.makedirs(final, exist_ok=True)
    shutil.copyfile(request["inputSnapshot"], os.path.join(final, "input_snapshot.json"))
    rows = departures(snapshot["zones"], snapshot["controls"]["teleworkShare"], snapshot.get("skims"))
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

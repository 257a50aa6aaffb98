"""Stand-in for the activity-demand workflow runtime (ActivityDemandWorkflow): prepares a scenario
from the project's zones and runs the outer demand/cost loop as a damped fixed point.

usage: native_workflow.py REQUEST.json OUTPUT.json
"""
import json
import math
import os
import shutil
import sys

from abm_common import departures, project_state, publication, read_json, sha256, write_json, zone_persons, zone_point


def prepare(request, output):
    project_id, revision, rows = project_state(request["project"])
    if project_id != request["projectId"] or revision != request["revision"]:
        raise SystemExit("project identity changed")
    print(json.dumps({"stage": "network"}), flush=True)
    zones = []
    for ordinal, (zone_id, text) in enumerate(rows[: request["zoneCount"]]):
        point = zone_point(text) or (float(ordinal), 0.0)
        zones.append({"id": zone_id, "x": point[0], "y": point[1], "persons": zone_persons(text) * request["populationFactor"]})
    if len(zones) < 2:
        raise SystemExit("the project needs at least two zones")
    folder = os.path.dirname(output)
    snapshot = os.path.join(folder, "input_snapshot.json")
    write_json(snapshot, {"contract": "activity-demand.input-snapshot.v1", "source": {"project_id": project_id, "revision": revision},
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
    verified = project_id == request["projectId"] and revision == request["revision"]
    print(json.dumps({"stage": "assignment"}), flush=True)
    controls = request["controls"]
    snapshot = read_json(request["inputSnapshot"])
    folder = os.path.dirname(output)
    # Outer loop: the demand of the scenario is loaded on straight zone-to-zone links whose minutes
    # follow a BPR curve; each iteration moves the flows towards the demand (the first step is
    # whole, later ones damped by the relaxation) and reports the largest undamped change of the
    # zone-to-zone minutes. It stops below 0.01 minutes or at the iteration limit.
    zones = {z["id"]: z for z in snapshot["zones"]}
    demand = {}
    for row in departures(snapshot["zones"], snapshot["controls"]["teleworkShare"]):
        key = (row["origin_zone"], row["destination_zone"])
        demand[key] = demand.get(key, 0) + row["volume"]

    def minutes(key, flow):
        a, b = zones[key[0]], zones[key[1]]
        free = max(math.hypot(a["x"] - b["x"], a["y"] - b["y"]) * 111.0 / 50.0 * 60.0, 0.5)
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
    rows = departures(snapshot["zones"], snapshot["controls"]["teleworkShare"])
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

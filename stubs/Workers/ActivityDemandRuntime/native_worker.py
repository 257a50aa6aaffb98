"""Stand-in for the activity-demand generation worker (ActivityDemandService): turns a prepared
scenario into five-minute departure rows (kept beside the scenario it came from under demand/), or
audits an existing result for republication; a scenario whose supply provenance is not the requested
project and revision is refused.

usage: native_worker.py REQUEST.json PUBLICATION.json
"""
import os
import shutil
import sys

from abm_common import departures, publication, read_json, sha256, write_json


def main():
    request = read_json(sys.argv[1])
    output = sys.argv[2]
    snapshot = read_json(request["input"])
    provenance = snapshot.get("supply_provenance") or {}
    if provenance.get("project_id") != request["projectId"] or provenance.get("revision") != request["revision"]:
        raise SystemExit("the scenario's supply provenance is not this project at its current revision")
    known = set(request["zones"])
    zones = [z for z in snapshot["zones"] if z["id"] in known]
    if request.get("result"):
        existing = read_json(request["result"])
        if existing.get("contract") != "activity-demand.native-publication.v1":
            raise SystemExit("the result is not an activity-demand publication")
        rows, zone_ids = existing["rows"], existing["zoneIds"]
    else:
        rows, zone_ids = departures(zones, snapshot["controls"]["teleworkShare"], snapshot.get("skims")), [z["id"] for z in zones]
    folder = os.path.dirname(output)
    result = publication(request["projectId"], request["revision"], zone_ids, rows, sha256(request["input"]), request.get("threads", 1), {})
    demand = os.path.join(folder, "demand", "result.json")
    write_json(demand, result)
    shutil.copyfile(request["input"], os.path.join(folder, "demand", "input_snapshot.json"))
    result["artifactHashes"] = {"demand/result.json": sha256(demand), "demand/input_snapshot.json": sha256(request["input"])}
    write_json(output, result)


if __name__ == "__main__":
    main()

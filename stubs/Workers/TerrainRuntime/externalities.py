# Stand-in for the environmental worker (TerrainRuntime/externalities.py) started by TerrainWorker
# through BRASARIX_TERRAIN_PYTHON: one JSON request a line on stdin, one {"ok","result"} line back.
# prepare: road lengths, ground elevation and a street-canyon aspect ratio from the nearest building
# heights; emissions: vehicle-km times the fleet profile's grams per vehicle-km; dispersion and
# planning_analysis: a plain screening increment per road (emission rate over wind speed, canyon
# width and a mixing height, raised in deep canyons); view, dispersion_view and planning_comparison
# read those files back. No calibrated dispersion model is run.
import json, math, os, sys, uuid, datetime
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import terrain

def load_jsonl(path):
    return [json.loads(l) for l in open(path, encoding="utf-8") if l.strip()] if os.path.exists(path) else []

def coords(feature):
    g = (feature.get("properties") or {}).get("geometry") or feature.get("geometry") or {}
    c = g.get("coordinates") or []
    if g.get("type") == "MultiLineString":
        return [p for part in c for p in part]
    if g.get("type") in ("Polygon",):
        return c[0] if c else []
    if g.get("type") == "MultiPolygon":
        return c[0][0] if c and c[0] else []
    return c if g.get("type") == "LineString" else ([c] if g.get("type") == "Point" else [])

def metres(a, b):
    lat = math.radians((a[1] + b[1]) / 2)
    return math.hypot((b[0] - a[0]) * 111320 * math.cos(lat), (b[1] - a[1]) * 110540)

def props(feature):
    p = feature.get("properties") or {}
    return p.get("properties") if isinstance(p.get("properties"), dict) else p

def height(building):
    p = props(building)
    for key in ("height", "building:height"):
        try:
            return float(str(p.get(key)).split()[0])
        except (TypeError, ValueError):
            pass
    osm = p.get("osm") or {}
    try:
        return 3.0 * float(p.get("building:levels") or osm.get("building:levels"))
    except (TypeError, ValueError):
        return 9.0

def write(path, value):
    with open(path, "w", encoding="utf-8") as f:
        json.dump(value, f)

def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat()

def prepare(r):
    folder = r["outputPath"]
    links, buildings = load_jsonl(os.path.join(folder, "links.jsonl")), load_jsonl(os.path.join(folder, "buildings.jsonl"))
    ground = terrain.locate({"terrainPath": r["terrainPath"]})
    centres = [(sum(p[0] for p in c) / len(c), sum(p[1] for p in c) / len(c), height(b)) for b in buildings for c in [coords(b)] if c]
    roads = []
    for link in links:
        c = coords(link)
        if len(c) < 2:
            continue
        length = sum(metres(a, b) for a, b in zip(c, c[1:]))
        mid = c[len(c) // 2]
        width = float(props(link).get("width") or 10)
        near = [h for x, y, h in centres if metres(mid, (x, y)) <= 30]
        mean_height = sum(near) / len(near) if near else 0.0
        roads.append({"linkId": link["id"], "lengthM": length, "widthM": width, "buildingHeightM": mean_height, "aspectRatio": mean_height / width if width > 0 else 0,
                      "groundM": terrain.elevation(ground, mid[0], mid[1])})
    write(os.path.join(folder, "geometry.json"), {"roads": roads})
    manifest = {"kind": "urban_geometry", "runId": os.path.basename(os.path.normpath(folder)), "projectId": r.get("projectId"), "sourceRevision": r.get("sourceRevision"), "terrainRunId": os.path.basename(os.path.normpath(r["terrainPath"])),
                "createdUtc": now(), "links": len(roads), "buildings": len(buildings), "method": "street-canyon screening geometry"}
    write(os.path.join(folder, "prepared.json"), manifest)
    return manifest

def geometry(run):
    return json.load(open(os.path.join(run, "geometry.json")))["roads"]

def emissions(r):
    roads = {g["linkId"]: g for g in geometry(r["runPath"])}
    records = []
    if r.get("assignment"):
        a, fleet = r["assignment"], r.get("fleetProfile") or {}
        factors = fleet.get("gramsPerVehicleKm") or fleet.get("factors") or {}
        if not factors:
            raise ValueError("The fleet profile needs grams per vehicle-km by pollutant.")
        hours = float(a.get("periodSeconds", 3600)) / 3600
        for arc in a.get("roadArcs") or []:
            road = roads.get(arc.get("elementId")) or roads.get(arc.get("id"))
            if not road:
                continue
            vkm = float(arc["flowVehiclesPerHour"]) * hours * road["lengthM"] / 1000
            for pollutant, grams in factors.items():
                records.append({"linkId": road["linkId"], "pollutant": pollutant, "vehicleKm": vkm, "grams": vkm * float(grams)})
        source = {"runId": a.get("runId"), "sourceRevision": a.get("sourceRevision")}
    else:
        activity = json.load(open(r["activityPath"]))
        for row in activity.get("records", activity if isinstance(activity, list) else []):
            road = roads.get(row["linkId"])
            if not road:
                raise ValueError("Activity names an unknown road: %s" % row["linkId"])
            vkm = float(row["vehicleKm"])
            records.append({"linkId": road["linkId"], "pollutant": row["pollutant"], "vehicleKm": vkm, "grams": vkm * float(row["gramsPerVehicleKm"])})
        source = None
    totals = {}
    for x in records:
        totals[x["pollutant"]] = totals.get(x["pollutant"], 0) + x["grams"]
    # The ledger header the environmental catalogue reads back from the saved file.
    base = json.load(open(os.path.join(r["runPath"], "manifest.json")))
    a = r.get("assignment") or {}
    return {"kind": "road_emission_ledger", "projectId": base["projectId"], "geometryRunId": os.path.basename(os.path.normpath(r["runPath"])), "sourceRevision": base["sourceRevision"],
            "periodStart": a.get("periodStart"), "periodSeconds": float(a.get("periodSeconds", 3600)), "factorSource": "fleet profile" if source else "activity records",
            "trafficSource": source or {"activityPath": r.get("activityPath")}, "fleetProfile": r.get("fleetProfile"), "records": records, "totalMassGrams": totals, "assignmentSource": source}

def increments(roads, flows, wind, mixing):
    out = []
    for g in roads:
        rate = flows.get(g["linkId"], 0.0)  # grams per hour on the road
        canyon = 1 + min(g.get("aspectRatio", 0), 2)
        out.append({"linkId": g["linkId"], "microgramsPerM3": rate / 3600 / max(wind, 0.5) / max(g["widthM"], 1) / mixing * 1e6 * canyon, "aspectRatio": g.get("aspectRatio", 0)})
    return out

def dispersion(r, folder, flows, label=None, template=None, method=None, pollutant=None, rate=None):
    roads = geometry(r.get("runPath") or r["geometryPath"])
    wind, mixing = float(r.get("windSpeed", 2.0)), float(r.get("mixingHeight", 20.0))
    records = increments(roads, flows, wind, mixing)
    os.makedirs(folder, exist_ok=True)
    write(os.path.join(folder, "results.json"), {"records": records})
    run = r.get("runPath") or r["geometryPath"]
    base = json.load(open(os.path.join(run, "manifest.json")))
    # The catalogue lists dispersion runs by this kind.
    manifest = {"kind": "dispersion_reference", "runId": os.path.basename(os.path.normpath(folder)), "projectId": base["projectId"], "geometryRunId": os.path.basename(os.path.normpath(run)), "sourceRevision": base["sourceRevision"], "terrainRunId": base["terrainRunId"],
                "createdUtc": now(), "label": label, "template": template, "windSpeed": wind, "mixingHeight": mixing,
                "method": method or "street-canyon screening increment", "model": "street-canyon screening increment", "windMethod": "single planning wind speed", "pollutant": pollutant, "gramsPerVehicleKm": rate, "roads": len(records)}
    write(os.path.join(folder, "prepared.json"), manifest)
    return {**manifest, "maximum": max((x["microgramsPerM3"] for x in records), default=0)}

def handle(r):
    command = r.get("command")
    if command == "prepare":
        return prepare(r)
    if command == "emissions":
        return emissions(r)
    if command == "dispersion":
        # Road emission rates come from a named emissions file of this geometry run, else none.
        # The method and pollutant come from the chosen scenario file, when one is given.
        # The grams per vehicle-km the ledger implies are recorded for the traffic analyses on this reference.
        flows, scenario, vkm = {}, json.load(open(r["scenarioPath"])) if r.get("scenarioPath") else {}, 0.0
        if r.get("emissionPath"):
            for x in json.load(open(r["emissionPath"]))["records"]:
                if scenario.get("pollutant") in (None, x["pollutant"]):
                    flows[x["linkId"]] = flows.get(x["linkId"], 0) + x["grams"]
                    vkm += x["vehicleKm"]
        return dispersion(r, r["outputPath"], flows, method=scenario.get("method"), pollutant=scenario.get("pollutant"), rate=sum(flows.values()) / vkm if vkm else None)
    if command == "planning_analysis":
        a = r["assignment"]; hours = float(a.get("periodSeconds", 3600)) / 3600
        roads = {g["linkId"]: g for g in geometry(r["geometryPath"])}
        factor = float(json.load(open(os.path.join(r["templatePath"], "manifest.json"))).get("gramsPerVehicleKm") or 0.3)
        flows = {}
        for arc in a.get("roadArcs") or []:
            road = roads.get(arc.get("elementId")) or roads.get(arc.get("id"))
            if road:
                flows[road["linkId"]] = flows.get(road["linkId"], 0) + float(arc["flowVehiclesPerHour"]) * road["lengthM"] / 1000 * factor
        template = json.load(open(os.path.join(r["templatePath"], "manifest.json")))
        return dispersion({"geometryPath": r["geometryPath"]}, r["folderPath"], flows, r.get("label"), os.path.basename(r["templatePath"]), template.get("method"), template.get("pollutant"), factor)
    if command == "dispersion_view":
        records = json.load(open(os.path.join(r["dispersionPath"], "results.json")))["records"]
        offset, limit = int(r.get("offset", 0)), int(r.get("limit", 500))
        return {"records": records[offset:offset + limit], "total": len(records), "manifest": json.load(open(os.path.join(r["dispersionPath"], "manifest.json")))}
    if command == "planning_comparison":
        a = {x["linkId"]: x["microgramsPerM3"] for x in json.load(open(os.path.join(r["dispersionPath"], "results.json")))["records"]}
        b = {x["linkId"]: x["microgramsPerM3"] for x in json.load(open(os.path.join(r["comparisonPath"], "results.json")))["records"]}
        rows = [{"linkId": k, "base": a.get(k), "comparison": b.get(k), "difference": (b.get(k) or 0) - (a.get(k) or 0)} for k in sorted(set(a) | set(b))]
        return {"rows": rows, "improved": sum(1 for x in rows if x["difference"] < 0), "worsened": sum(1 for x in rows if x["difference"] > 0)}
    if command == "view":
        run = r["runPath"]
        return {"manifest": json.load(open(os.path.join(run, "manifest.json"))), "roads": geometry(run)[int(r.get("offset", 0)):int(r.get("offset", 0)) + int(r.get("limit", 500))]}
    raise ValueError("Unknown environmental command: %s" % command)

if __name__ == "__main__":
    terrain.serve(handle)

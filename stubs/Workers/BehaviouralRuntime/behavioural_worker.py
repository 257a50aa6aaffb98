"""Stand-in for the managed behavioural runtime worker (BehaviouralRuntimeRunner).

Reads one JSON request line on stdin and writes one JSON reply that echoes the contract, the
operation and the project. It computes small honest results from its input: a constants-only
conditional logit on a seeded synthetic three-mode sample, the exact constants-only mode-choice
fit (log share ratios), mean trip rates per category cell, and an origin-constrained gravity model
whose exponential deterrence parameter reproduces the observed mean impedance. Observations are
inline (evidence.observations) or the rows of the CSV/TSV file at the evidence's source path, each
mapping role (such as chosen, trips, categories, origin, destination, impedance) naming a column or,
for categories, a list of columns. XLSX sources are not read; inspection lists a CSV/TSV source's
columns and missing counts when the request carries its path.
"""
import csv
import json
import math
import random
import sys
from collections import Counter, defaultdict

CONTRACT = "brasarix.behavioural.v1"


def reply(request, **fields):
    project = request.get("project") or request.get("Project") or {}
    body = {"ok": True, "contractVersion": CONTRACT, "operation": request.get("operation"),
            "project": {"id": project.get("Id", project.get("id")), "revision": project.get("Revision", project.get("revision"))}}
    body.update(fields)
    return body


def synthetic(request):
    rng = random.Random(20260101)
    modes, true = ["car", "transit", "cycle"], {"car": 0.0, "transit": -0.4, "cycle": -1.1}
    weights = [math.exp(true[m]) for m in modes]
    sample = rng.choices(modes, weights=weights, k=3000)
    counts = Counter(sample)
    estimated = {m: math.log(counts[m] / counts["car"]) for m in modes}
    return reply(request, calibrationStatus="completed", fixture=request.get("Fixture", request.get("fixture")),
                 quality={"records": len(sample), "chosenCounts": [{"code": m, "count": counts[m]} for m in modes]},
                 model={"modelId": "synthetic-constants", "family": "conditional_logit",
                        "coefficients": [{"name": "constant_" + m, "value": estimated[m], "expected": true[m]} for m in modes[1:]]},
                 limitations=["Synthetic fixture: constants-only recovery check, not a survey result."])


def table(source):
    """Rows of the CSV or TSV file at the source's path; None without a readable path."""
    if not isinstance(source, dict) or not source.get("path") or source.get("format") not in ("csv", "tsv"):
        return None
    with open(source["path"], newline="", encoding="utf-8-sig") as handle:
        return list(csv.DictReader(handle, delimiter="\t" if source["format"] == "tsv" else ","))


def observations(evidence):
    if not isinstance(evidence, dict):
        return None
    if isinstance(evidence.get("observations"), list):
        return evidence["observations"]
    rows, mapping = table(evidence.get("source")), evidence.get("mapping") or {}
    return None if rows is None else [{role: {c: row.get(c) for c in name} if isinstance(name, list) else row.get(name)
                                       for role, name in mapping.items() if isinstance(name, (str, list))} for row in rows]


def number(value):
    try:
        value = float(value)
    except (TypeError, ValueError):
        return None
    return value if math.isfinite(value) else None


NO_ROWS = "No inline observations or readable CSV/TSV source rows reached the runtime."


def mode_choice(request):
    rows = observations(request.get("evidence"))
    if not rows:
        return reply(request, calibrationStatus="rejected", limitations=[NO_ROWS])
    chosen = Counter(str(r.get("chosen")) for r in rows if isinstance(r, dict) and r.get("chosen") not in (None, ""))
    if len(chosen) < 2:
        return reply(request, calibrationStatus="rejected", quality={"records": len(rows)}, limitations=["At least two chosen alternatives are needed."])
    reference = chosen.most_common(1)[0][0]
    coefficients = [{"name": "constant_" + code, "value": math.log(count / chosen[reference])}
                    for code, count in sorted(chosen.items()) if code != reference]
    return reply(request, calibrationStatus="completed_with_warnings",
                 quality={"records": len(rows), "completeRecords": sum(chosen.values()),
                          "chosenCounts": [{"code": c, "count": n} for c, n in sorted(chosen.items())]},
                 model={"modelId": "constants-" + request.get("sourceFileSha256", "")[:12], "family": "multinomial_logit",
                        "target": "mode", "specification": {"referenceAlternative": reference},
                        "coefficients": coefficients},
                 limitations=["Alternative-specific constants only: the exact maximum-likelihood fit of observed shares."])


def category_index(request):
    rows = observations(request.get("evidence"))
    if not rows:
        return reply(request, calibrationStatus="rejected", limitations=[NO_ROWS])
    cells = defaultdict(list)
    for r in rows:
        if isinstance(r, dict) and number(r.get("trips")) is not None and isinstance(r.get("categories"), dict):
            cells[json.dumps(r["categories"], sort_keys=True)].append(number(r["trips"]))
    if not cells:
        return reply(request, calibrationStatus="rejected", quality={"records": len(rows)}, limitations=["No rows with categories and trips."])
    return reply(request, calibrationStatus="completed_with_warnings",
                 quality={"records": len(rows), "categoryCells": len(cells)},
                 model={"modelId": "category-means", "family": "category_index",
                        "cells": [{"categories": json.loads(k), "rate": sum(v) / len(v), "trainingObservations": len(v)} for k, v in sorted(cells.items())]},
                 limitations=["Cell means without holdout validation."])


def gravity(request):
    rows, cells, issues = observations(request.get("evidence")) or [], {}, Counter()
    for r in rows:
        r = r if isinstance(r, dict) else {}
        key, trips, impedance = (str(r.get("origin") or "").strip(), str(r.get("destination") or "").strip()), number(r.get("trips")), number(r.get("impedance"))
        if not all(key) or trips is None or trips < 0 or impedance is None or impedance < 0:
            issues["incompleteRows"] += 1
            continue
        issues["duplicateCells"] += key in cells
        cells[key] = (cells.get(key, (0.0, impedance))[0] + trips, cells.get(key, (0.0, impedance))[1])
    total = sum(t for t, _ in cells.values())
    quality = {"records": len(rows), "odCells": len(cells), "observedTrips": total, "issueCounts": dict(issues)}
    if total <= 0:
        return reply(request, calibrationStatus="rejected", quality=quality, limitations=[NO_ROWS if not rows else "No origin-destination cells with trips and impedance."])
    leaving, arriving, reached = defaultdict(float), defaultdict(float), defaultdict(list)
    for (o, d), (t, c) in cells.items():
        leaving[o] += t
        arriving[d] += t
        reached[o].append((d, c))
    quality.update(origins=len(leaving), destinations=len(arriving))
    if not any(len({c for d, c in options if arriving[d] > 0}) > 1 for options in reached.values()):
        return reply(request, calibrationStatus="rejected", quality=quality, limitations=["No origin reaches destinations at different impedances, so the deterrence is not identified."])
    observed = sum(t * c for t, c in cells.values()) / total
    evaluations = 0

    def predict(beta):
        nonlocal evaluations
        evaluations += 1
        trips = {}
        for o, options in reached.items():
            nearest = min(c for _, c in options)
            weights = {d: arriving[d] * math.exp(-beta * (c - nearest)) for d, c in options}
            scale = sum(weights.values())
            trips.update({(o, d): leaving[o] * w / scale if scale > 0 else 0.0 for d, w in weights.items()})
        return trips, sum(trips[k] * cells[k][1] for k in trips) / max(sum(trips.values()), 1e-300)

    # The predicted mean impedance falls as beta grows: bracket the observed mean, then bisect.
    low, high, widest = -1 / max(observed, 1e-9), 1 / max(observed, 1e-9), max(c for _, c in cells.values())
    while not predict(low)[1] >= observed >= predict(high)[1] and high * widest < 700:
        low, high = low * 2, high * 2
    if not predict(low)[1] >= observed >= predict(high)[1]:
        return reply(request, calibrationStatus="rejected", quality=quality, limitations=["The observed mean impedance lies outside what any deterrence reproduces."])
    for _ in range(200):
        middle = (low + high) / 2
        low, high = (middle, high) if predict(middle)[1] > observed else (low, middle)
        if high - low < 1e-12 * abs(high) + 1e-15:
            break
    beta = (low + high) / 2
    predicted, mean = predict(beta)
    return reply(request, calibrationStatus="completed_with_warnings", quality=quality,
                 model={"modelId": "gravity-" + request.get("sourceFileSha256", "")[:12], "family": "gravity", "target": "trips", "beta": beta,
                        "specification": {"constraint": "origin", "friction": "exponential"}},
                 validation={"observedTrips": total, "predictedTrips": sum(predicted.values()), "observedMeanImpedance": observed,
                             "predictedMeanImpedance": mean, "optimizerEvaluations": evaluations, "converged": True,
                             "rootMeanSquaredShareError": math.sqrt(sum((cells[k][0] - predicted[k]) ** 2 for k in cells) / len(cells)) / total},
                 limitations=["Attractions are the observed arrivals; beta reproduces the observed mean impedance, without holdout validation."])


def inspect(request):
    source = request.get("source") or {}
    echoed = {"relativePath": source.get("relativePath"), "format": source.get("format"), "sha256": request.get("sourceFileSha256")}
    rows = table(source)
    if rows is None:
        return reply(request, source=echoed, columns=[], limitations=["No CSV/TSV source path reached the runtime; no rows were read."])
    filled = lambda r, n: (r.get(n) or "").strip()
    return reply(request, source=echoed, records=len(rows),
                 columns=[{"name": n, "missing": sum(not filled(r, n) for r in rows),
                           "numeric": all(number(filled(r, n)) is not None for r in rows if filled(r, n))} for n in (rows[0] if rows else [])],
                 limitations=["Column names and missing counts only; no row values are returned."])


def main():
    request = json.loads(sys.stdin.readline())
    operation = request.get("operation", request.get("Operation"))
    request["operation"] = operation
    handlers = {"synthetic-conditional-logit-validation": synthetic,
                "calibrate-mode-choice-interviews": mode_choice,
                "calibrate-category-index": category_index,
                "calibrate-origin-constrained-gravity": gravity,
                "inspect-tabular-demand-source": inspect}
    if operation not in handlers:
        print(json.dumps({"ok": False, "error": "unsupported operation"}))
        return 2
    print(json.dumps(handlers[operation](request)))
    return 0


if __name__ == "__main__":
    sys.exit(main())

"""Stand-in for the managed behavioural runtime worker (BehaviouralRuntimeRunner).

Reads one JSON request line on stdin and writes one JSON reply that echoes the contract, the
operation and the project. It computes small honest results from its input: a constants-only
conditional logit on a seeded synthetic three-mode sample, the exact constants-only mode-choice
fit (log share ratios) of inline interview observations, and mean trip rates per category cell.
"""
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


def observations(evidence):
    rows = evidence.get("observations") if isinstance(evidence, dict) else None
    return rows if isinstance(rows, list) else None


def mode_choice(request):
    rows = observations(request.get("evidence"))
    if not rows:
        return reply(request, calibrationStatus="rejected", limitations=["No inline observations reached the runtime."])
    chosen = Counter(str(r.get("chosen")) for r in rows if isinstance(r, dict) and r.get("chosen") is not None)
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
        return reply(request, calibrationStatus="rejected", limitations=["No inline observations reached the runtime."])
    cells = defaultdict(list)
    for r in rows:
        if isinstance(r, dict) and isinstance(r.get("trips"), (int, float)) and isinstance(r.get("categories"), dict):
            cells[json.dumps(r["categories"], sort_keys=True)].append(float(r["trips"]))
    if not cells:
        return reply(request, calibrationStatus="rejected", quality={"records": len(rows)}, limitations=["No rows with categories and trips."])
    return reply(request, calibrationStatus="completed_with_warnings",
                 quality={"records": len(rows), "categoryCells": len(cells)},
                 model={"modelId": "category-means", "family": "category_index",
                        "cells": [{"categories": json.loads(k), "rate": sum(v) / len(v), "trainingObservations": len(v)} for k, v in sorted(cells.items())]},
                 limitations=["Cell means without holdout validation."])


def inspect(request):
    source = request.get("source") or {}
    return reply(request, source={"relativePath": source.get("relativePath"), "format": source.get("format"),
                                  "sha256": request.get("sourceFileSha256")},
                 columns=[], limitations=["The runtime receives the source by path and digest only; no rows were read."])


def main():
    request = json.loads(sys.stdin.readline())
    operation = request.get("operation", request.get("Operation"))
    request["operation"] = operation
    handlers = {"synthetic-conditional-logit-validation": synthetic,
                "calibrate-mode-choice-interviews": mode_choice,
                "calibrate-category-index": category_index,
                "calibrate-origin-constrained-gravity": lambda r: reply(r, calibrationStatus="rejected", limitations=["Gravity calibration is not available in this runtime."]),
                "inspect-tabular-demand-source": inspect}
    if operation not in handlers:
        print(json.dumps({"ok": False, "error": "unsupported operation"}))
        return 2
    print(json.dumps(handlers[operation](request)))
    return 0


if __name__ == "__main__":
    sys.exit(main())

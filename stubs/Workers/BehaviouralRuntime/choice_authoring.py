"""Stand-in for the choice-study authoring engine (ChoiceAuthoringRunner, choice_authoring.py).

Reads one JSON request on stdin and writes one JSON reply. It supports the reviewed-preference
template, inspection of CSV/TSV sources, and preparation or comparison of wide-layout studies with
the exact constants-only multinomial logit (log share ratios) of the chosen alternatives; the
other operations answer ok:false.
"""
import csv
import html
import json
import math
import sys
from collections import Counter


def rows_of(request):
    source = request.get("source") or {}
    if source.get("format") not in ("csv", "tsv"):
        raise ValueError("only CSV and TSV sources are read by this engine")
    with open(source["path"], newline="", encoding="utf-8-sig") as handle:
        return list(csv.DictReader(handle, delimiter="\t" if source["format"] == "tsv" else ","))


def template(request):
    return {"ok": True, "template": {"layout": "wide", "alternatives": ["car", "transit", "cycle"],
                                      "attributes": [{"name": "travel_time", "unit": "min"}, {"name": "travel_cost", "unit": "EUR"}]}}


def inspect(request):
    rows = rows_of(request)
    columns = list(rows[0].keys()) if rows else []
    return {"ok": True, "sheets": [{"name": "", "columns": columns, "rows": len(rows), "preview": rows[:5]}]}


def analyse(request):
    mapping = request.get("mapping") or {}
    if mapping.get("layout") != "wide":
        return {"ok": False, "error": "long_layout_not_supported"}
    values = mapping.get("chosenValues") or {}
    column = (mapping.get("fields") or {}).get("chosen")
    chosen = Counter(values.get(str(r.get(column)), None) for r in rows_of(request))
    chosen.pop(None, None)
    reference = (mapping.get("specification") or {}).get("referenceAlternative") or (chosen.most_common(1)[0][0] if chosen else None)
    if len(chosen) < 2 or reference not in chosen:
        return {"ok": False, "error": "too_few_chosen_alternatives"}
    total = sum(chosen.values())
    constants = {code: math.log(count / chosen[reference]) for code, count in sorted(chosen.items()) if code != reference}
    report = {"contractVersion": "brasarix.choice-study.v1", "kind": request["operation"], "records": total,
              "referenceAlternative": reference, "shares": {c: n / total for c, n in sorted(chosen.items())},
              "constants": constants, "logLikelihood": sum(n * math.log(n / total) for n in chosen.values()),
              "limitations": ["Alternative-specific constants only; attributes are not estimated by this engine."]}
    body = "".join(f"<tr><td>{html.escape(c)}</td><td>{v:.4f}</td></tr>" for c, v in constants.items())
    return {"ok": True, "report": report, "html": f"<table><tr><th>constant</th><th>value</th></tr>{body}</table>"}


def main():
    request = json.loads(sys.stdin.read())
    handlers = {"rp_template": template, "inspect": inspect, "prepare": analyse, "compare": analyse}
    handler = handlers.get(request.get("operation"))
    try:
        reply = handler(request) if handler else {"ok": False, "error": "unsupported_operation"}
    except (OSError, ValueError, KeyError) as error:
        reply = {"ok": False, "error": str(error)}
    print(json.dumps(reply))


if __name__ == "__main__":
    main()

"""Stand-in for the choice-study authoring engine (ChoiceAuthoringRunner, choice_authoring.py).

Reads one JSON request on stdin and writes one JSON reply, computed from the request:
- rp_template: the reviewed-preference questionnaire template (sections of questions);
- inspect, prepare, compare: inspection of CSV/TSV sources (with the survey's most frequent company
  and its sites when the rows have questionnaire's columns), and preparation or comparison of
  wide-layout studies with the exact constants-only multinomial logit (log share ratios);
- design: a stated-preference design whose attribute levels are drawn with the specification's
  seed, with its identifiability (rank of the attribute differences) and dominated tasks;
- starting: logit probabilities of the specified alternatives, with the time coefficient at 0.5, 1
  and 1.5 times its given value;
- questionnaire: mode counts and shares of the rows of the requested site and year (columns named
  site, year, mode and optionally company, in any letter case);
- supply_keys, supply_join: the origin-destination pairs of the source, and the source rows with the
  supply snapshot's values and statuses added under the bindings' columns.
XLSX sources (such as questionnaire workbooks) and long-layout comparisons answer ok:false.
"""
import csv
import html
import io
import json
import math
import random
import sys
from collections import Counter


def rows_of(request):
    source = request.get("source") or {}
    if source.get("format") not in ("csv", "tsv"):
        raise ValueError("only CSV and TSV sources are read by this engine")
    with open(source["path"], newline="", encoding="utf-8-sig") as handle:
        return list(csv.DictReader(handle, delimiter="\t" if source["format"] == "tsv" else ","))


def table(header, rows):
    head = "".join(f"<th>{html.escape(str(h))}</th>" for h in header)
    body = "".join("<tr>" + "".join(f"<td>{html.escape(str(v))}</td>" for v in row) + "</tr>" for row in rows)
    return f"<table><tr>{head}</tr>{body}</table>"


def template(request):
    questions = [("trip", "Usual journey", [("rp_mode", "Which mode do you usually use for this journey?"),
                                            ("rp_time", "How many minutes does the journey take, one way?"),
                                            ("rp_cost", "How much does the journey cost, one way?")]),
                 ("options", "Available options", [("rp_available", "Which other modes could you use for this journey?")])]
    return {"ok": True, "template": {"layout": "wide", "alternatives": ["car", "transit", "cycle"],
                                      "attributes": [{"name": "travel_time", "unit": "min"}, {"name": "travel_cost", "unit": "EUR"}],
                                      "sections": [{"code": code, "title": title, "children": [{"code": c, "prompt": p, "enabled": True} for c, p in items]}
                                                   for code, title, items in questions]}}


def inspect(request):
    rows = rows_of(request)
    columns = [{"name": n, "missing": sum(not (r.get(n) or "").strip() for r in rows)} for n in (rows[0] if rows else [])]
    reply = {"ok": True, "sheets": [{"name": "", "columns": columns, "rows": len(rows), "preview": rows[:5]}]}
    site, year, mode, company = (column(rows, n) for n in ("site", "year", "mode", "company"))
    if site and year and mode:
        reply["survey"] = {"format": "mobility_manager", "company": Counter(r[company] for r in rows).most_common(1)[0][0] if company else "",
                           "sites": [s for s in dict.fromkeys((r[site] or "").strip() for r in rows) if s]}
    return reply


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


def rank(matrix):
    """Rank by Gaussian elimination with partial pivoting."""
    rows, found = [list(map(float, r)) for r in matrix], 0
    for column in range(len(rows[0]) if rows else 0):
        pivot = max(range(found, len(rows)), key=lambda i: abs(rows[i][column]), default=None)
        if pivot is None or abs(rows[pivot][column]) < 1e-9:
            continue
        rows[found], rows[pivot] = rows[pivot], rows[found]
        for i in range(found + 1, len(rows)):
            factor = rows[i][column] / rows[found][column]
            rows[i] = [a - factor * b for a, b in zip(rows[i], rows[found])]
        found += 1
    return found


def dominated(options, signs):
    """True when one alternative is at least as good as another on every attribute and better on one."""
    def better_or_equal(x, y):
        return all(s * x[n] >= s * y[n] if s else x[n] == y[n] for n, s in signs.items())
    return any(x != y and better_or_equal(x, y) for x in options for y in options)


def design(request):
    spec = request.get("specification") or {}
    alternatives, attributes = [str(a) for a in spec.get("alternatives") or []], spec.get("attributes") or []
    tasks, blocks = int(spec.get("tasks") or 0), int(spec.get("blocks") or 0)
    if len(set(alternatives)) < 2 or not 1 <= tasks <= 24 or not 1 <= blocks <= 16 or not attributes \
            or any(len(set(a.get("levels") or [])) < 2 for a in attributes):
        return {"ok": False, "error": "design_needs_two_alternatives_tasks_blocks_and_two_levels_an_attribute"}
    rng = random.Random(spec.get("seed", 0))
    signs = {a["name"]: {"negative": -1, "positive": 1}.get(a.get("direction"), 0) for a in attributes}
    cards, differences, dominated_tasks = [], [], 0
    for block in range(1, blocks + 1):
        for task in range(1, tasks + 1):
            for _ in range(100):
                levels = [{a["name"]: rng.choice(a["levels"]) for a in attributes} for _ in alternatives]
                if not (spec.get("excludeDominated") and dominated(levels, signs)):
                    break
            dominated_tasks += dominated(levels, signs)
            differences += [[x[a["name"]] - levels[0][a["name"]] for a in attributes] for x in levels[1:]]
            cards.append({"block": block, "task": task, "alternatives": [{"code": c, "attributes": x} for c, x in zip(alternatives, levels)]})
    found = rank(differences)
    report = {"contractVersion": "brasarix.choice-plan.v1", "kind": "rp_sp_design", "specification": spec, "tasks": cards,
              "diagnostics": {"identifiable": found == len(attributes), "rank": found, "attributes": len(attributes),
                              "dominatedTasks": dominated_tasks,
                              "levelCounts": {a["name"]: Counter(str(x["attributes"][a["name"]]) for c in cards for x in c["alternatives"]) for a in attributes}},
              "limitations": ["Levels are drawn at random with the given seed; the design is not optimised for efficiency under the priors."]}
    rows = [[c["block"], c["task"], x["code"]] + [x["attributes"][a["name"]] for a in attributes] for c in cards for x in c["alternatives"]]
    return {"ok": True, "report": report, "html": table(["block", "task", "alternative"] + [a["name"] for a in attributes], rows)}


def starting(request):
    spec = request.get("specification") or {}
    beta, destination = float(spec.get("betaPerMinute") or 0), spec.get("target") == "destination"
    options = [a for a in spec.get("alternatives") or [] if a.get("available", True)]
    if not options or beta < 0 or destination and any(float(a.get("attraction") or 0) <= 0 for a in options):
        return {"ok": False, "error": "starting_model_needs_available_alternatives_and_positive_attractions"}

    def model(coefficient):
        utility = {a["code"]: float(a.get("constant") or 0) - coefficient * float(a.get("timeMinutes") or 0)
                   + (math.log(float(a["attraction"])) if destination else 0) for a in options}
        top = max(utility.values())
        total = sum(math.exp(u - top) for u in utility.values())
        return utility, {c: math.exp(u - top) / total for c, u in utility.items()}
    utility, probability = model(beta)
    sensitivity = [{"factor": f, "betaPerMinute": beta * f, "probabilities": model(beta * f)[1]} for f in (0.5, 1, 1.5)]
    report = {"contractVersion": "brasarix.choice-plan.v1", "kind": "starting_model", "specification": spec,
              "alternatives": [{"code": c, "utility": utility[c], "probability": probability[c]} for c in utility],
              "sensitivity": sensitivity,
              "limitations": ["Assumed coefficients, not estimated from interviews; the sensitivities are not confidence intervals."]}
    rows = [[c, f"{utility[c]:.4f}"] + [f"{s['probabilities'][c]:.4f}" for s in sensitivity] for c in utility]
    return {"ok": True, "report": report, "html": table(["alternative", "utility", "p (0.5 beta)", "p (beta)", "p (1.5 beta)"], rows)}


def column(rows, name):
    found = [c for c in (rows[0].keys() if rows else []) if c.strip().lower() == name]
    return found[0] if found else None


def questionnaire(request):
    rows = rows_of(request)
    site, year, mode, company = (column(rows, n) for n in ("site", "year", "mode", "company"))
    if not (site and year and mode):
        return {"ok": False, "error": "questionnaire_needs_site_year_and_mode_columns"}
    answered = [r for r in rows if (r[site] or "").strip() == str(request.get("site")) and (r[year] or "").strip() == str(request.get("year"))]
    counts = Counter((r[mode] or "").strip() for r in answered if (r[mode] or "").strip())
    if not counts:
        return {"ok": False, "error": "no_answers_for_site_and_year"}
    total = sum(counts.values())
    case = {"company": Counter(r[company] for r in answered).most_common(1)[0][0] if company else "",
            "site": request.get("site"), "year": request.get("year"), "sourceFileSha256": request.get("sourceFileSha256"),
            "responses": len(answered), "sampleModeCounts": dict(sorted(counts.items())),
            "modeShares": {m: n / total for m, n in sorted(counts.items())}}
    report = {"contractVersion": "brasarix.mobility-examples-audit.v1", "kind": "questionnaire", "caseCount": 1, "cases": [case],
              "limitations": ["Sample counts and shares of the answers; they are not weighted to the site's population."]}
    return {"ok": True, "report": report, "html": table(["mode", "answers", "share"], [[m, n, f"{n / total:.4f}"] for m, n in sorted(counts.items())])}


def pair(row, request):
    return (row.get(request["originColumn"]) or "").strip(), (row.get(request["destinationColumn"]) or "").strip()


def supply_keys(request):
    rows = rows_of(request)
    if rows and (request["originColumn"] not in rows[0] or request["destinationColumn"] not in rows[0]):
        return {"ok": False, "error": "origin_or_destination_column_not_found"}
    pairs = dict.fromkeys(p for p in (pair(r, request) for r in rows) if all(p))
    return {"ok": True, "rows": len(rows), "pairs": [list(p) for p in pairs]}


def supply_join(request):
    rows, snapshot = rows_of(request), request.get("snapshot") or {}
    bindings, alternative = snapshot.get("bindings") or [], request.get("alternativeColumn")
    cells = {tuple(v["pair"]): v["cells"] for v in snapshot.get("values") or []}
    fields = list(rows[0].keys()) if rows else []
    added = list(dict.fromkeys(b["Column"] for b in bindings))
    if any(c in fields or c + "_status" in fields for c in added):
        return {"ok": False, "error": "supply_column_already_in_source"}
    counts = Counter()
    for row in rows:
        found = cells.get(pair(row, request))
        for name in added:
            row[name], row[name + "_status"] = "", ""
        for index, binding in enumerate(bindings):
            if alternative and row.get(alternative) != binding["SourceValue"] or row[binding["Column"] + "_status"]:
                continue
            cell = found[index] if found else {"status": "missing", "value": None}
            row[binding["Column"]] = "" if cell.get("value") is None else f"{cell['value']:.10g}"
            row[binding["Column"] + "_status"] = cell.get("status") or "missing"
        counts["matched" if any(row[n] != "" for n in added) else "unmatched"] += 1
    text = io.StringIO()
    writer = csv.DictWriter(text, fieldnames=fields + [f for n in added for f in (n, n + "_status")], lineterminator="\n")
    writer.writeheader()
    writer.writerows(rows)
    provenance = {k: v for k, v in snapshot.items() if k != "values"}
    provenance.update(addedColumns=added, joinedRows=len(rows))
    return {"ok": True, "csv": text.getvalue(), "provenance": provenance,
            "summary": {"rows": len(rows), "matched": counts["matched"], "unmatched": counts["unmatched"]}}


def main():
    request = json.loads(sys.stdin.read())
    handlers = {"rp_template": template, "inspect": inspect, "prepare": analyse, "compare": analyse, "design": design,
                "starting": starting, "questionnaire": questionnaire, "supply_keys": supply_keys, "supply_join": supply_join}
    handler = handlers.get(request.get("operation"))
    try:
        reply = handler(request) if handler else {"ok": False, "error": "unsupported_operation"}
    except (OSError, ValueError, KeyError, TypeError) as error:
        reply = {"ok": False, "error": str(error)}
    print(json.dumps(reply))


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for the European LAU (municipalities) items service that the desktop program's
EuropeanLauReader pages through; BRASARIX_LAU_ITEMS_URL points the reader at it.

    python3 lau_service.py MUNICIPALITIES.geojson PORT

serves the features of the GeoJSON FeatureCollection on 127.0.0.1 and prints its items address.
GET /items.json?bbox=minLon,minLat,maxLon,maxLat&limit=N&offset=M answers the features whose
geometry's bounding box meets the box, in file order, paged by limit and offset, with
numberMatched, numberReturned and a "next" link while more remain.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


def positions(coordinates):
    if coordinates and isinstance(coordinates[0], (int, float)):
        yield coordinates
    else:
        for part in coordinates:
            yield from positions(part)


def meets(feature, box):
    xs, ys = zip(*((p[0], p[1]) for p in positions(feature["geometry"]["coordinates"])))
    return min(xs) <= box[2] and max(xs) >= box[0] and min(ys) <= box[3] and max(ys) >= box[1]


class Items(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/items.json":
            return self.send_error(404)
        query = parse_qs(url.query)
        try:
            box = [float(value) for value in query["bbox"][0].split(",")]
            limit, offset = int(query["limit"][0]), int(query["offset"][0])
            if len(box) != 4 or limit < 0 or offset < 0:
                raise ValueError
        except (KeyError, ValueError):
            return self.send_error(400, "bbox, limit and offset are required")
        matched = [feature for feature in FEATURES if meets(feature, box)]
        page = matched[offset:offset + limit]
        body = json.dumps({
            "type": "FeatureCollection", "numberMatched": len(matched), "numberReturned": len(page), "features": page,
            "links": [{"rel": "next"}] if offset + len(page) < len(matched) else [],
        }).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/geo+json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    with open(sys.argv[1], encoding="utf-8") as source:
        FEATURES = json.load(source)["features"]
    server = HTTPServer(("127.0.0.1", int(sys.argv[2])), Items)
    print(f"http://127.0.0.1:{server.server_port}/items.json", flush=True)
    server.serve_forever()

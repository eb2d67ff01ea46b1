#!/usr/bin/python3
"""Stand-in for the supported studio programs' local control services, for runs and tests on this
machine. Serves each program of a data file (stubs/studio.json by default) on a loopback port:
GET /<program>/ gives its name, microphones and lights; GET /<program>/units/<id> gives a unit's
state and POST there with {"muted": true|false} changes it (for a light, muted means off). Each
change is printed. State lives in memory; the data file is only read.
usage: studio.py [--port 39471] [--data studio.json]"""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def find(self):
        """The program and, for a units/<id> path, the unit that the path names."""
        parts = self.path.strip("/").split("/")
        program = programs.get(parts[0])
        if program is None or len(parts) not in (1, 3) or (len(parts) == 3 and parts[1] != "units"):
            return None, None
        units = [u for u in program["microphones"] + program["lights"] if len(parts) == 3 and u["id"] == parts[2]]
        return program, units[0] if units else None

    def do_GET(self):
        program, unit = self.find()
        if unit is not None:
            return self.answer(200, {"muted": unit["muted"]})
        if program is not None and self.path.count("/") == 2:
            return self.answer(200, program)
        self.answer(404, {"error": 404})

    def do_POST(self):
        program, unit = self.find()
        if unit is None:
            return self.answer(404, {"error": 404})
        unit["muted"] = bool(json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))["muted"])
        words = ("muted", "unmuted") if unit in program["microphones"] else ("off", "on")
        print(f"{program['name']}: {unit['name']} {words[0] if unit['muted'] else words[1]}", flush=True)
        self.answer(200, {"muted": unit["muted"]})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=39471)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "studio.json"))
    options = parser.parse_args()
    with open(options.data) as f:
        programs = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()

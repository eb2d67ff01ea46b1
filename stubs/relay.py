#!/usr/bin/python3
"""Stand-in for the Studio Deck relay, for runs and tests on this machine: a small working relay on
a loopback port. A station polls POST /station/poll with the X-Deck-Pub / X-Deck-Time /
X-Deck-Sign proof that Vault.Proof makes; the relay checks the P-256 signature over the five
signed lines and that the station id is the first 32 hex of SHA-256 of the public point, takes the
station's replies and hands it the packets that browsers left for it. A browser sends a packet
with POST /browser/send (routed by its invite, else by its station), gets a ticket, and fetches
the reply with GET /browser/wait?ticket=...; GET /browser/boot?station=... gives the station's
current run id.
usage: relay.py [--port 39470]"""
import argparse, base64, hashlib, itertools, json, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import encode_dss_signature

SITE = "https://relay.example"
lock = threading.Lock()
stations = {}   # station id -> {"boot", "invite", "seen", "queue"}
replies = {}    # ticket -> reply, None while waiting
tickets = itertools.count(1)


def unb64(s):
    return base64.urlsafe_b64decode(s + "=" * (-len(s) % 4))


def verify(headers, path, raw):
    """Returns the station id that the proof's public key gives, or raises."""
    pub, stamp, sign = unb64(headers["X-Deck-Pub"]), headers["X-Deck-Time"], unb64(headers["X-Deck-Sign"])
    if abs(time.time() * 1000 - int(stamp)) > 120000 or len(sign) != 64:
        raise ValueError("stale or malformed proof")
    key = ec.EllipticCurvePublicKey.from_encoded_point(ec.SECP256R1(), pub)
    text = "\n".join(["SD-PROOF-1", SITE, path, stamp, raw]).encode()
    key.verify(encode_dss_signature(int.from_bytes(sign[:32], "big"), int.from_bytes(sign[32:], "big")), text, ec.ECDSA(hashes.SHA256()))
    return hashlib.sha256(pub).hexdigest()[:32]


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            if url.path == "/browser/wait" and query.get("ticket") in replies:
                return self.answer(200, {"reply": replies[query["ticket"]]})
            if url.path == "/browser/boot" and query.get("station") in stations:
                return self.answer(200, {"boot": stations[query["station"]]["boot"]})
        self.answer(404, {"error": 404})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if self.path == "/station/poll":
            try:
                station, body = verify(self.headers, self.path, raw), json.loads(raw)
                if body["station"] != station:
                    raise ValueError("station id does not match its key")
            except (KeyError, ValueError, InvalidSignature) as e:
                print("refused station call:", repr(e), flush=True)
                return self.answer(403, {"error": 403})
            with lock:
                entry = stations.setdefault(station, {"queue": []})
                entry.update(boot=body["boot"], invite=body["invite"], seen=time.time())
                for item in body["replies"]:
                    replies[item["ticket"]] = item["reply"]
                packets, entry["queue"] = entry["queue"], []
            return self.answer(200, {"packets": packets})
        if self.path == "/browser/send":
            packet = json.loads(raw)["packet"]
            with lock:
                invite = packet.get("invite", "")
                match = [s for s in stations.values() if s["invite"] == invite] if invite else [stations.get(packet.get("station"))]
                if not match or match[0] is None:
                    return self.answer(404, {"error": 404})
                if time.time() - match[0]["seen"] > 2:
                    return self.answer(503, {"error": 503})
                ticket = str(next(tickets))
                replies[ticket] = None
                match[0]["queue"].append({"ticket": ticket, "packet": packet})
            return self.answer(200, {"ticket": ticket})
        self.answer(404, {"error": 404})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=39470)
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()

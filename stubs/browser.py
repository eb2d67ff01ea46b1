#!/usr/bin/python3
"""Stand-in for the Studio Deck website's side, as a small command line for runs and tests on this
machine. It talks to the relay and seals each request the way the companion's Envelope opens it.
  browser.py pair CODE [--remember]   enter a pairing code, print the match, keep the secret given
  browser.py state                     read the chosen microphone and key light
  browser.py set microphone|light muted|unmuted|on|off
It prints the opened reply, or "refused" with the status, and exits 1 when refused. The linked
browser's peer id, secret and station are kept in --state (browser.json). --alter changes the
sealed box after sealing, as an attacker on the way would."""
import argparse, base64, hashlib, hmac, json, os, sys, time, urllib.error, urllib.request
from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes

SITE = "https://relay.example"


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64(s):
    return base64.urlsafe_b64decode(s + "=" * (-len(s) % 4))


def mac(key, text):
    return hmac.new(key, text.encode(), hashlib.sha256).digest()


def call(relay, path, body=None):
    request = urllib.request.Request(relay + path, None if body is None else json.dumps(body).encode(), {"Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(request, timeout=10) as response:
            return json.load(response)
    except urllib.error.HTTPError as e:
        sys.exit(f"refused {e.code}")


class Envelope:
    def __init__(self, secret, peer, station, boot, invite):
        self.enc, self.mac = mac(secret, "SD-AES-1"), mac(secret, "SD-MAC-1")
        self.packet = {"station": station, "boot": boot, "id": os.urandom(16).hex(), "at": int(time.time() * 1000)}
        self.packet.update({"invite": invite} if invite else {"peer": peer})
        fields = ["SD1", SITE, station, peer, boot, self.packet["id"], str(self.packet["at"]), invite]
        self.prefix = "|".join(fields) + "|"

    def tag(self, direction, iv, box):
        return b64(mac(self.mac, self.prefix + direction + "|" + iv + "|" + box))

    def seal(self, request):
        iv, pad = os.urandom(16), padding.PKCS7(128).padder()
        encryptor = Cipher(algorithms.AES(self.enc), modes.CBC(iv)).encryptor()
        box = b64(encryptor.update(pad.update(json.dumps(request).encode()) + pad.finalize()) + encryptor.finalize())
        self.packet.update(iv=b64(iv), box=box, mac=self.tag("request", b64(iv), box))
        return self.packet

    def open(self, reply):
        if "error" in reply:
            sys.exit(f"refused {reply['error']}")
        if reply["id"] != self.packet["id"] or not hmac.compare_digest(reply["mac"], self.tag("reply", reply["iv"], reply["box"])):
            sys.exit("refused: the reply does not verify")
        decryptor = Cipher(algorithms.AES(self.enc), modes.CBC(unb64(reply["iv"]))).decryptor()
        unpad = padding.PKCS7(128).unpadder()
        raw = unpad.update(decryptor.update(unb64(reply["box"])) + decryptor.finalize()) + unpad.finalize()
        return json.loads(raw)


def exchange(options, envelope, request, wait):
    packet = envelope.seal(request)
    if options.alter:
        packet["box"] = ("B" if packet["box"][0] == "A" else "A") + packet["box"][1:]
    ticket = call(options.relay, "/browser/send", {"packet": packet})["ticket"]
    for _ in range(wait * 4):
        reply = call(options.relay, "/browser/wait?ticket=" + ticket)["reply"]
        if reply is not None:
            return envelope.open(reply)
        time.sleep(0.25)
    sys.exit("refused: no reply")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--relay", default="http://127.0.0.1:39470")
    parser.add_argument("--state", default="browser.json")
    parser.add_argument("--alter", action="store_true")
    parser.add_argument("command", choices=["pair", "state", "set"])
    parser.add_argument("args", nargs="*")
    parser.add_argument("--remember", action="store_true")
    options = parser.parse_args()
    if options.command == "pair":
        key = hashlib.sha256(("SD-CODE-1|" + options.args[0].replace(" ", "").upper()).encode()).digest()
        envelope = Envelope(key, "", "", "", mac(key, "SD-INVITE-1").hex()[:32])
        m = mac(key, "SD-MATCH-1|" + envelope.packet["id"])
        print("match %06d" % (((m[0] << 16) | (m[1] << 8) | m[2]) % 1000000), flush=True)
        result = exchange(options, envelope, {"remember": options.remember}, 300)
        if "error" in result:
            sys.exit(f"refused {result['error']}")
        with open(options.state, "w") as f:
            json.dump(result, f)
        print("linked as", result["peer"], "remembered" if result["until"] == 0 else "temporary")
        return
    with open(options.state) as f:
        linked = json.load(f)
    boot = call(options.relay, "/browser/boot?station=" + linked["station"])["boot"]
    request = {"op": "state"}
    if options.command == "set":
        request = {"op": "set", "device": options.args[0], "muted": options.args[1] in ("muted", "off")}
    envelope = Envelope(unb64(linked["secret"]), linked["peer"], linked["station"], boot, "")
    print(json.dumps(exchange(options, envelope, request, 10)))


main()

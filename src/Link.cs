/*
 * Keeps this station on the relay. Run polls the relay, signed with the vault's key, handing over
 * the current invite and the replies that are ready and taking the packets that browsers sent.
 * A packet with an invite is a join sealed with a key from the one-time code; it waits for the
 * user's Decide on the match number that both sides compute. Any other packet comes from a linked
 * browser, sealed with its secret and bound to this station and run, and reads or sets the chosen
 * microphone and key light.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace StudioDeck {
internal sealed class Link {
    private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const long CodeLife = 5 * 60 * 1000, TemporaryLife = 12 * 60 * 60 * 1000;
    private readonly Vault vault;
    private readonly Devices devices;
    private readonly string relay, boot = Support.NewId();
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    private readonly object gate = new object();
    private readonly List<object> outbox = new List<object>();
    private string code = "", invite = "", ticket, approval = "";
    private byte[] codeKey;
    private long expires;
    private Envelope joining;
    private bool remember;
    public volatile bool Connected, Paused;
    public Link(Vault vault, Devices devices, string relay) {
        this.vault = vault; this.devices = devices;
        this.relay = relay ?? ConfigurationManager.AppSettings["Relay"] ?? Support.Site;
    }
    public string Code { get { lock (gate) return Support.Now < expires ? code : ""; } }
    public int Seconds { get { lock (gate) return (int)System.Math.Max(0, (expires - Support.Now) / 1000); } }
    public string Approval { get { lock (gate) return approval; } }
    public void Pause(bool paused) { Paused = paused; }
    public void Stop() { stop.Set(); }
    public void Run() {
        do {
            if (Paused) { Connected = false; continue; }
            try { Poll(); Connected = true; } catch { Connected = false; }
        } while (!stop.WaitOne(500));
    }
    private void Poll() {
        object[] replies;
        lock (outbox) { replies = outbox.ToArray(); outbox.Clear(); }
        string open = Code != "" ? invite : "", body = Support.Json(Support.Obj("station", vault.Station, "boot", boot, "invite", open, "replies", replies));
        var answer = Support.Read(Support.Request(relay + "/station/poll", "POST", body, 5000, 1 << 20, vault.Proof("/station/poll", body, Support.Now)));
        foreach (var item in answer.List("packets")) Serve(item.Str("ticket"), item.Sub("packet"));
    }
    private void Send(string to, Dictionary<string, object> reply) { lock (outbox) outbox.Add(Support.Obj("ticket", to, "reply", reply)); }
    private void Serve(string to, Dictionary<string, object> packet) {
        Dictionary<string, object> reply;
        try { reply = packet.Str("invite") != "" ? Join(to, packet) : Control(packet); }
        catch (Rejected e) { reply = Support.Obj("error", e.Status); }
        catch { reply = Support.Obj("error", 400); }
        if (reply != null) Send(to, reply);
    }
    /// <summary>
    /// A new code replaces the old one, whose invite no longer matches.
    /// </summary>
    public void Generate() {
        byte[] pick = Support.Rand(20);
        string fresh = new string(pick.Select(b => Letters[b & 31]).ToArray());
        lock (gate) {
            code = fresh; codeKey = Support.Hash("SD-CODE-1|" + fresh); expires = Support.Now + CodeLife;
            invite = Support.Hex(Support.Mac(codeKey, "SD-INVITE-1")).Substring(0, 32);
        }
    }
    /// <summary>
    /// Returns null: the reply waits for Decide. The code is used up by the first join it opens.
    /// </summary>
    private Dictionary<string, object> Join(string to, Dictionary<string, object> packet) {
        lock (gate) {
            Support.Check(Code != "" && packet.Str("invite") == invite && joining == null, 404);
            var envelope = new Envelope(codeKey, "", packet);
            remember = envelope.Open(packet).Flag("remember");
            byte[] m = Support.Mac(codeKey, "SD-MATCH-1|" + packet.Str("id"));
            approval = (((m[0] << 16) | (m[1] << 8) | m[2]) % 1000000).ToString("D6");
            joining = envelope; ticket = to; code = invite = ""; expires = 0;
            return null;
        }
    }
    public void Decide(string match, bool approve) {
        Dictionary<string, object> result = Support.Obj("error", 403);
        Envelope envelope; string to;
        lock (gate) {
            Support.Check(joining != null && match == approval, 409);
            envelope = joining; to = ticket; joining = null; approval = "";
        }
        if (approve) {
            long now = Support.Now;
            var peer = new Peer { Id = Support.NewId(), Secret = Support.ToBase64Url(Support.Rand(32)), Paired = now, Until = remember ? 0 : now + TemporaryLife };
            lock (vault.Data) vault.Data.Peers.Add(peer);
            vault.Save();
            result = Support.Obj("peer", peer.Id, "secret", peer.Secret, "station", vault.Station, "until", peer.Until);
        }
        Send(to, envelope.Reply(result));
    }
    /// <summary>
    /// Drops temporary peers whose time is up and returns the profile's own Peer objects.
    /// </summary>
    public Peer[] Linked() {
        lock (vault.Data) {
            long now = Support.Now;
            if (vault.Data.Peers.RemoveAll(p => p.Until != 0 && p.Until < now) > 0) vault.Save();
            return vault.Data.Peers.ToArray();
        }
    }
    public void Unlink(string id) {
        lock (vault.Data) { vault.Data.Peers.RemoveAll(p => p.Id == id); vault.Save(); }
    }
    private Dictionary<string, object> Control(Dictionary<string, object> packet) {
        Peer peer = Linked().FirstOrDefault(p => p.Id == packet.Str("peer"));
        Support.Check(peer != null, 403);
        var envelope = new Envelope(Support.FromBase64Url(peer.Secret), peer.Id, packet);
        var request = envelope.Open(packet);
        Support.Check(packet.Str("station") == vault.Station && packet.Str("boot") == boot, 409);
        string op = request.Str("op");
        if (op == "set") {
            string device = request.Str("device");
            Support.Check(device == "microphone" || device == "light");
            Unit unit = devices.Selected(device == "microphone" ? devices.Mics() : devices.Lights(), device == "microphone");
            Support.Check(unit != null, 404);
            Support.Request(unit.Address, "POST", Support.Json(Support.Obj("muted", request.Flag("muted"))), 1500, 65536);
        } else Support.Check(op == "state");
        return envelope.Reply(Support.Obj("microphone", State(devices.Selected(devices.Mics(), true)), "light", State(devices.Selected(devices.Lights(), false))));
    }
    private static object State(Unit unit) { return unit == null ? null : Support.Obj("id", unit.Id, "name", unit.Name, "muted", unit.Muted); }
}}

/*
 * Finds the supported studio programs through the local control services they answer on, named
 * by the Programs setting. Each answers GET on its address with its name and the microphones and
 * lights it drives; a unit's state is read and set at the program's address plus units/ and its
 * id. The chosen microphone and key light are kept in the profile.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace StudioDeck {
internal sealed class Devices {
    private readonly Vault vault;
    private readonly string[] sites;
    public Devices(Vault vault) {
        this.vault = vault;
        sites = (ConfigurationManager.AppSettings["Programs"] ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
    }
    /// <summary>
    /// Each program that answers, with its address; one that does not answer is left out.
    /// </summary>
    private IEnumerable<KeyValuePair<string, Dictionary<string, object>>> Query() {
        foreach (string site in sites) {
            Dictionary<string, object> answer = null;
            try { answer = Support.Read(Support.Request(site, "GET", null, 1500, 65536)); } catch (Rejected) { }
            if (answer != null) yield return new KeyValuePair<string, Dictionary<string, object>>(site, answer);
        }
    }
    private Unit[] Units(string kind) {
        return Query().SelectMany(p => p.Value.List(kind).Select(u => new Unit { Id = u.Str("id"), Name = u.Str("name"), Muted = u.Flag("muted"), Address = p.Key + "units/" + u.Str("id") })).ToArray();
    }
    public string[] Installed() { return Query().Select(p => p.Value.Str("name")).ToArray(); }
    public Unit[] Mics() { return Units("microphones"); }
    public Unit[] Lights() { return Units("lights"); }
    public Unit Selected(Unit[] units, bool microphone) {
        string id = microphone ? vault.Data.Microphone : vault.Data.Lamp;
        return units.FirstOrDefault(u => u.Id == id);
    }
    public void Choose(bool microphone, string id) {
        lock (vault.Data) { if (microphone) vault.Data.Microphone = id; else vault.Data.Lamp = id; }
        vault.Save();
    }
}}

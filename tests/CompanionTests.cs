// Tests of the companion through its own classes, against the stand-ins of stubs/, which the
// tests start themselves on the ports that App.config names. Run in one sequence (one collection).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using StudioDeck;
using Xunit;

/// <summary>
/// Each test gets a fresh instance, so `dir` is a new temporary folder per test. `relay` and
/// `studio` hold the Python helper processes a test starts, and `Dispose` ends them. The tests
/// cover five paths: the `--self-check` run under mono, the vault's persisted key and signed
/// proofs, program discovery and saved choices through `Devices`, the URL opener reached from
/// `PanelWindow`, and a whole pairing and control session. The session drives a real `Link.Run`
/// thread against the relay helper and a browser helper.
/// </summary>
public sealed class CompanionTests : IDisposable {
    /// <summary>
    /// Four folders up from the test binaries; the `stubs/` scripts and the default working
    /// directory are resolved from here.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    readonly string dir = Path.Combine(Path.GetTempPath(), "deck-" + Support.NewId());
    Process relay, studio;

    /// <summary>
    /// Output and error are redirected so `Output` can read what the helper printed.
    /// </summary>
    static Process Start(string file, string args, string cwd = null) {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd ?? Root };
        return Process.Start(info);
    }
    /// <summary>
    /// The 800 ms pause gives the helper time to start listening; nothing checks that it is ready.
    /// </summary>
    static Process Stub(string name) { var p = Start("python3", "stubs/" + name + ".py"); Thread.Sleep(800); return p; }
    /// <summary>
    /// Kills only helpers this test started that are still running, and waits for each to exit.
    /// </summary>
    public void Dispose() { foreach (var p in new[] { relay, studio }) if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); } }
    /// <summary>
    /// Checks every 100 ms, so the default allows 150 checks; the final assert makes a condition
    /// that never turns true fail the test.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 15) { for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100); Assert.True(done()); }

    [Fact]
    public void SelfCheckExitsZeroAndLeavesNoFolder() {
        // The self-check runs inside this folder, and the last assert requires it to leave no
        // subfolder behind.
        Directory.CreateDirectory(dir);
        var run = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StudioDeck.exe") + " --self-check", dir);
        Assert.True(run.WaitForExit(60000));
        Assert.Equal(0, run.ExitCode);
        Assert.Empty(Directory.GetDirectories(dir));
    }

    [Fact]
    public void VaultKeepsItsKeyRefusesAnAlteredFileAndSignsProofs() {
        string station;
        using (var vault = new Vault(dir)) {
            station = vault.Station;
            // A fixed time of 1234 lets the test rebuild the exact signed text below.
            var proof = vault.Proof("/station/poll", "{}", 1234);
            byte[] pub = Support.FromBase64Url(vault.Public), sign = Support.FromBase64Url((string)proof["X-Deck-Sign"]);
            var curve = NistNamedCurves.GetByName("P-256");
            var key = new ECPublicKeyParameters(curve.Curve.DecodePoint(pub), new ECDomainParameters(curve));
            var verifier = new ECDsaSigner(); verifier.Init(false, key);
            // The signed text is the newline-joined fields hashed with SHA-256, and the signature
            // is 32 bytes of r followed by 32 of s. Flipping one hash bit must then fail
            // verification.
            byte[] hash = Support.Hash(string.Join("\n", "SD-PROOF-1", Support.Site, "/station/poll", "1234", "{}"));
            Assert.True(verifier.VerifySignature(hash, new BigInteger(1, sign, 0, 32), new BigInteger(1, sign, 32, 32)));
            hash[0] ^= 1;
            Assert.False(verifier.VerifySignature(hash, new BigInteger(1, sign, 0, 32), new BigInteger(1, sign, 32, 32)));
        }
        // Reopening the same folder gives the same station, so the key was stored rather than
        // remade.
        using (var again = new Vault(dir)) Assert.Equal(station, again.Station);
        string file = Path.Combine(dir, "station.dat");
        // One byte flipped in the middle of the file must make the constructor throw.
        byte[] data = File.ReadAllBytes(file); data[data.Length / 2] ^= 0x55; File.WriteAllBytes(file, data);
        Assert.ThrowsAny<Exception>(() => new Vault(dir));
    }

    [Fact]
    public void DevicesListChooseAndNothingWhenNoProgramAnswers() {
        using (var vault = new Vault(dir)) {
            var devices = new Devices(vault);
            // With no program answering yet, the lists come back empty rather than throwing.
            Assert.Empty(devices.Installed()); Assert.Empty(devices.Mics());
            studio = Stub("studio");
            Assert.Equal(new[] { "Voice Mixer", "Key Light Control" }, devices.Installed());
            Assert.Equal(new[] { "Desk Mic", "Headset Mic" }, devices.Mics().Select(u => u.Name));
            Unit light = devices.Lights().Single();
            Assert.True(light.Muted);
            // A fresh profile has no chosen microphone.
            Assert.Null(devices.Selected(devices.Mics(), true));
            // Choices are saved, and the second vault below checks that they persisted.
            devices.Choose(true, "b5c6d7e8"); devices.Choose(false, light.Id);
        }
        using (var vault = new Vault(dir)) {
            var devices = new Devices(vault); Unit[] mics = devices.Mics();
            // `Assert.Same` holds because `Selected` returns the element of the array passed in.
            Assert.Same(mics[1], devices.Selected(mics, true));
            Assert.Equal("Key Light Left", devices.Selected(devices.Lights(), false).Name);
        }
    }

    [Fact]
    public void OpenStudioDeckHandsTheAddressToTheUrlOpener() {
        string log = Path.Combine(dir, "opened.log");
        Environment.SetEnvironmentVariable("URL_LOG", log);
        // Prepending `stubs` puts the helper opener first on the search path; it writes the
        // address it receives to `URL_LOG`.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using (var vault = new Vault(dir)) {
            using (var window = new PanelWindow(new Link(vault, null, null), null, true, true))
                typeof(PanelWindow).GetMethod("OpenDeck", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
        }
        // The opener runs as its own process, so the test waits for its log.
        Until(() => File.Exists(log));
        Assert.Equal("https://studio-deck-companion.example/", File.ReadAllText(log).Trim());
    }

    static string Browser(string args, out int exit) {
        var p = Start("python3", "stubs/browser.py --state " + args);
        string output = Output(p); exit = p.ExitCode;
        return output;
    }
    /// <summary>
    /// Reads both streams to the end before waiting, so the exit code is read only after the helper
    /// finishes.
    /// </summary>
    static string Output(Process p) { string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(); return output; }

    [Fact]
    public void LinkPairsServesControlAndRefuses() {
        // A call with a body to a relay that is not running is refused as 503.
        Assert.Equal(503, Assert.Throws<Rejected>(() => Support.Request("http://127.0.0.1:39470/station/poll", "POST", "{}", 1500, 100)).Status);
        relay = Stub("relay"); studio = Stub("studio");
        string state = Path.Combine(dir, "browser.json"); int exit;
        using (var vault = new Vault(dir)) {
            var devices = new Devices(vault); var link = new Link(vault, devices, null);
            devices.Choose(true, "a1b2c3d4"); devices.Choose(false, "f1e2d3c4");
            new Thread(link.Run) { IsBackground = true }.Start();
            Until(() => link.Connected);
            // `Code` has 20 letters, one per random byte, each picked by that byte's low five
            // bits.
            link.Generate(); string code = link.Code; Thread.Sleep(1200); // the next poll announces the invite
            // `CodeLife` is five minutes, so about 300 seconds remain.
            Assert.Equal(20, code.Length); Assert.InRange(link.Seconds, 295, 300);
            // A code that does not belong to the open invite is refused with 404.
            Assert.Contains("refused 404", Browser(state + " pair ABCDABCDABCDABCDABCD", out exit));
            // Approve: the browser prints the same match and is remembered.
            var pair = Start("python3", "stubs/browser.py --state " + state + " pair " + code + " --remember");
            Until(() => link.Approval != "");
            // The first join uses up the code.
            Assert.Equal("", link.Code);
            // `Decide` needs the same six-digit match that the browser shows.
            link.Decide(link.Approval, true);
            string said = Output(pair);
            Assert.Contains("linked as", said);
            // With `--remember` the peer gets `Until` 0, which `Linked` never expires.
            Peer peer = link.Linked().Single(); Assert.Equal(0, peer.Until);
            // Remote control reads and sets the chosen units, and the studio programs see it.
            Assert.Contains("\"muted\": false", Browser(state + " state", out exit)); Assert.Equal(0, exit);
            Assert.Contains("\"name\": \"Desk Mic\", \"muted\": true", Browser(state + " set microphone muted", out exit));
            Assert.Contains("\"name\": \"Key Light Left\", \"muted\": false", Browser(state + " set light on", out exit));
            Assert.Contains("\"muted\": true", Support.Request("http://127.0.0.1:39471/voice-mixer/units/a1b2c3d4", "GET", null, 2000, 1000));
            // The altered request is refused, and the browser helper exits with 1.
            Assert.Contains("refused 403", Browser(state + " --alter state", out exit)); Assert.Equal(1, exit);
            // Pause refuses until resumed.
            link.Pause(true); Thread.Sleep(2600);
            Assert.Contains("refused 503", Browser(state + " state", out exit));
            link.Pause(false); Until(() => link.Connected);
            // Empty output counts as failure (-1) instead of passing on exit code 0.
            Assert.Equal(0, Browser(state + " state", out exit).Length == 0 ? -1 : exit);
            // Decline: a temporary pairing that is refused adds no peer.
            link.Generate(); code = link.Code; Thread.Sleep(1200);
            pair = Start("python3", "stubs/browser.py --state " + Path.Combine(dir, "other.json") + " pair " + code);
            Until(() => link.Approval != "");
            // A match that differs from the real one, whichever of the two values that is, throws
            // and leaves the join waiting for the right one.
            Assert.Throws<Rejected>(() => link.Decide("000000" == link.Approval ? "111111" : "000000", false));
            link.Decide(link.Approval, false);
            // A declined join is answered with error 403.
            Assert.Contains("refused 403", Output(pair));
            // Only the remembered peer remains.
            Assert.Single(link.Linked());
            // Unlink: the browser is refused from then on.
            link.Unlink(peer.Id);
            Assert.Empty(link.Linked());
            Assert.Contains("refused 403", Browser(state + " state", out exit));
            link.Stop();
        }
        // Reopening the vault shows that the unlink was saved.
        using (var vault = new Vault(dir)) Assert.Empty(vault.Data.Peers);
    }
}

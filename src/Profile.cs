/*
 * Stores the station profile (signing key, paired peers and device settings) as JSON encrypted
 * with DPAPI for the current user, using a hash of a fixed label as extra entropy. On first run
 * Vault creates a P-256 key and saves it at once. Every start loads that key into a shared signer
 * and derives the public point and a station id from it. Proof signs relay requests with the key;
 * Save rewrites the encrypted file after changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace StudioDeck {
internal sealed class Peer {
    public string Id { get; set; }
    public string Secret { get; set; }
    public long Paired { get; set; }
    public long Until { get; set; }
    /// <summary>
    /// An Until of zero marks the pairing as remembered; any other value marks it as temporary.
    /// </summary>
    public override string ToString() { return Support.Reference(Id) + "   " + DateTimeOffset.FromUnixTimeMilliseconds(Paired).LocalDateTime.ToString("MMM d, yyyy  HH:mm") + (Until == 0 ? "   Remembered" : "   Temporary"); }
}
internal sealed class Profile {
    public string Signing { get; set; }
    public List<Peer> Peers { get; set; }
    public string Microphone { get; set; }
    public string Lamp { get; set; }
    public string Channel { get; set; }
}
internal sealed class Vault : IDisposable {
    private static readonly byte[] context = Support.Hash("StudioDeck.Companion.Windows.v1");
    private readonly string file;
    public readonly Profile Data;
    private readonly ECDsaCng signer;
    public readonly string Public;
    public readonly string Station;
    public Vault(string dir) {
        Directory.CreateDirectory(dir); file = Path.Combine(dir, "station.dat");
        if (File.Exists(file)) {
            // Decryption needs the same entropy and user; a file copied from another account or
            // altered throws. The plaintext is cleared after parsing.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), context, DataProtectionScope.CurrentUser);
            try { Data = new JavaScriptSerializer().Deserialize<Profile>(Support.Utf8.GetString(plain)); } finally { Array.Clear(plain, 0, plain.Length); }
            Support.Check(Data != null && Data.Peers != null);
        } else {
            // Plaintext export is required because the private blob is stored inside the profile
            // itself.
            var parameters = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport };
            using (CngKey created = CngKey.Create(CngAlgorithm.ECDsaP256, null, parameters)) Data = new Profile { Signing = Support.ToBase64Url(created.Export(CngKeyBlobFormat.EccPrivateBlob)), Peers = new List<Peer>() };
            Save();
        }
        using (CngKey key = CngKey.Import(Support.FromBase64Url(Data.Signing), CngKeyBlobFormat.EccPrivateBlob)) {
            signer = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 };
            // The CNG public blob is an 8-byte header followed by the 32-byte X and Y coordinates;
            // dropping the header and prefixing 0x04 gives the 65-byte uncompressed point.
            byte[] pub = new byte[] { 4 }.Concat(key.Export(CngKeyBlobFormat.EccPublicBlob).Skip(8)).ToArray();
            Support.Check(pub.Length == 65);
            // The first 32 hex characters of the point's SHA-256 hash (16 bytes) form the station
            // id, which matches the IsId format.
            Public = Support.ToBase64Url(pub); Station = Support.Hex(Support.Hash(pub)).Substring(0, 32);
        }
    }
    /// <summary>
    /// The lock serializes concurrent saves. Writing to a temporary file, flushing it to disk and
    /// then replacing the original means an interrupted write leaves the previous file in place.
    /// </summary>
    public void Save() {
        lock (Data) {
            byte[] raw = Support.Utf8.GetBytes(Support.Json(Data));
            try {
                byte[] enc = ProtectedData.Protect(raw, context, DataProtectionScope.CurrentUser); string temp = file + ".new";
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(enc, 0, enc.Length); stream.Flush(true); }
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            } finally { Array.Clear(raw, 0, raw.Length); }
        }
    }
    public Dictionary<string, object> Proof(string path, string raw, long when) {
        // The signed text is five newline-joined lines: label, Site, path, millisecond timestamp
        // and the raw body. The returned map is shaped to pass as Request's headers argument.
        string stamp = when.ToString(CultureInfo.InvariantCulture), text = string.Join("\n", new[] { "SD-PROOF-1", Support.Site, path, stamp, raw });
        // The one signer instance is shared, so signing is locked.
        lock (signer) return Support.Obj("X-Deck-Pub", Public, "X-Deck-Time", stamp, "X-Deck-Sign", Support.ToBase64Url(signer.SignData(Support.Utf8.GetBytes(text))));
    }
    public void Dispose() { signer.Dispose(); }
}}

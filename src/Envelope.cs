/*
 * Protects one request/reply exchange with a paired peer. Separate AES and HMAC keys are derived
 * from the peer's 32-byte secret, and every tag is bound to a prefix built from the request
 * packet's routing fields. Open checks the tag before decrypting a request. Reply encrypts the
 * result under a fresh IV and tags it with the "reply" direction, so a request tag does not verify
 * as a reply.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace StudioDeck {
internal sealed class Envelope {
    private readonly byte[] enc, mac;
    private readonly string prefix, requestId;
    public Envelope(byte[] secret, string peer, Dictionary<string, object> packet) {
        Support.Check(secret.Length == 32);
        // HMACs of two distinct labels give independent 32-byte keys, so AES runs with a 256-bit
        // key.
        enc = Support.Mac(secret, "SD-AES-1");
        mac = Support.Mac(secret, "SD-MAC-1");
        requestId = Support.Str(packet, "id");
        // Missing string fields become empty and a missing "at" becomes -1, so they still fill
        // fixed positions in the prefix.
        prefix = string.Join("|", new[] { "SD1", Support.Site, Support.Str(packet, "station"), peer, Support.Str(packet, "boot"), requestId, Support.Long(packet, "at").ToString(CultureInfo.InvariantCulture), Support.Str(packet, "invite") }) + "|";
    }
    private byte[] Tag(string direction, string iv, string box) { return Support.Mac(mac, prefix + direction + "|" + iv + "|" + box); }
    public Dictionary<string, object> Open(Dictionary<string, object> packet) {
        string iv = Support.Str(packet, "iv"), box = Support.Str(packet, "box");
        // 22 characters decode to a 16-byte IV. The tag is verified before any decryption, and a
        // mismatch raises 403.
        Support.Check(iv.Length == 22 && box.Length >= 22 && box.Length <= 8220 && Support.Equal(Tag("request", iv, box), Support.FromBase64Url(Support.Str(packet, "mac"))), 403);
        using (Aes aes = Aes.Create()) {
            byte[] ciphertext = Support.FromBase64Url(box);
            // Aes defaults to CBC with PKCS7 padding, so bad padding throws. Plaintext over 6144
            // bytes raises 413 before it is parsed as a JSON object.
            using (ICryptoTransform decryptor = aes.CreateDecryptor(enc, Support.FromBase64Url(iv))) { byte[] raw = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length); Support.Check(raw.Length <= 6144, 413); return Support.Read(Support.Utf8.GetString(raw)); }
        }
    }
    public Dictionary<string, object> Reply(Dictionary<string, object> result) {
        byte[] raw = Support.Utf8.GetBytes(Support.Json(result)); Support.Check(raw.Length < 260000, 503);
        using (Aes aes = Aes.Create()) {
            byte[] iv = Support.Rand(16);
            using (ICryptoTransform encryptor = aes.CreateEncryptor(enc, iv)) {
                string box = Support.ToBase64Url(encryptor.TransformFinalBlock(raw, 0, raw.Length)), ivb = Support.ToBase64Url(iv);
                // The request id is echoed so the peer can match the reply to its request.
                return Support.Obj("id", requestId, "iv", ivb, "box", box, "mac", Support.ToBase64Url(Tag("reply", ivb, box)));
            }
        }
    }
}}

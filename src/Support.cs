/*
 * Shared helpers for the vault and the envelope. Obj builds the string-keyed dictionaries that
 * JavaScriptSerializer reads and writes, and the typed readers pull values back out of them. The
 * readers return empty, -1 or null instead of throwing, so callers pair them with Check or Only,
 * which raise Rejected with an HTTP-style status. The rest covers base64url, SHA-256, HMAC, random
 * hex ids, a byte comparison that reads every byte, and Request, an HTTP JSON call with a size
 * cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace StudioDeck {
internal static class Support {
    public const string Site = "https://relay.example";
    /// <summary>
    /// No byte-order mark is written, and invalid byte sequences throw instead of being replaced,
    /// so malformed stored or decrypted text fails rather than being altered.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    /// <summary>
    /// Takes alternating name/value arguments: Obj("a", 1, "b", 2) gives {a:1, b:2}. An odd count
    /// throws on the missing value, and a repeated name keeps its last value.
    /// </summary>
    public static Dictionary<string, object> Obj(params object[] fields) {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < fields.Length; i += 2) d[(string)fields[i]] = fields[i + 1];
        return d;
    }
    public static void Check(bool value, int status = 400) { if (!value) throw new Rejected(status); }
    public static object Val(this Dictionary<string, object> m, string name) { object value; return m != null && m.TryGetValue(name, out value) ? value : null; }
    public static string Str(this Dictionary<string, object> m, string name) { return m.Val(name) as string ?? ""; }
    public static bool Flag(this Dictionary<string, object> m, string name) { return object.Equals(m.Val(name), true); }
    /// <summary>
    /// Only a boxed int counts; a missing value or any other type gives -1.
    /// </summary>
    public static int GetInt(this Dictionary<string, object> m, string name) { object value = m.Val(name); return value is int ? (int)value : -1; }
    /// <summary>
    /// A boxed long is returned as is; otherwise it falls back to GetInt, so an int widens and
    /// anything else gives -1.
    /// </summary>
    public static long Long(this Dictionary<string, object> m, string name) { object value = m.Val(name); return value is long ? (long)value : m.GetInt(name); }
    public static Dictionary<string, object> Sub(this Dictionary<string, object> m, string name) { return m.Val(name) as Dictionary<string, object>; }
    public static IEnumerable<Dictionary<string, object>> List(this Dictionary<string, object> m, string name) { return (m.Val(name) as object[] ?? new object[0]).OfType<Dictionary<string, object>>(); }
    /// <summary>
    /// With distinct names, this passes only when the map has exactly those keys, none missing and
    /// none extra; a null map fails with 400.
    /// </summary>
    public static void Only(this Dictionary<string, object> m, params string[] names) { Check(m != null && m.Count == names.Length && names.All(n => m.ContainsKey(n))); }
    public static string Json(object value) { return new JavaScriptSerializer { RecursionLimit = 32, MaxJsonLength = 2000000 }.Serialize(value); }
    public static Dictionary<string, object> Read(string text) { var d = new JavaScriptSerializer { RecursionLimit = 32, MaxJsonLength = 2000000 }.DeserializeObject(text) as Dictionary<string, object>; Check(d != null); return d; }
    public static byte[] Rand(int n) { var data = new byte[n]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data); return data; }
    public static string ToBase64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Padding is restored to a multiple of four before decoding: 22 characters pad to 24 and
    /// decode to 16 bytes. An empty string fails the pattern and raises 400.
    /// </summary>
    public static byte[] FromBase64Url(string value) { Check(Regex.IsMatch(value, @"\A[\w-]+\z")); return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '=')); }
    public static byte[] Hash(byte[] input) { using (var sha = SHA256.Create()) return sha.ComputeHash(input); }
    public static byte[] Hash(string input) { return Hash(Utf8.GetBytes(input)); }
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    public static string NewId() { return Hex(Rand(16)); }
    public static bool IsId(string s) { return s != null && Regex.IsMatch(s, @"\A[a-f0-9]{32}\z"); }
    /// <summary>
    /// Different lengths return false at once; otherwise every byte pair is XORed into one
    /// accumulator, so the loop never stops early at the first difference.
    /// </summary>
    public static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; int d = 0; for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i]; return d == 0; }
    public static byte[] Mac(byte[] key, string msg) { using (var mac = new HMACSHA256(key)) return mac.ComputeHash(Utf8.GetBytes(msg)); }
    /// <summary>
    /// Formats the first eight characters as XXXX-XXXX in upper case, so "1a2b3c4d..." becomes
    /// "1A2B-3C4D"; an id shorter than eight characters throws.
    /// </summary>
    public static string Reference(string id) { return (id.Substring(0, 4) + "-" + id.Substring(4, 4)).ToUpperInvariant(); }
    /// <summary>
    /// Makes no proxy use and follows no redirects, and header values must be strings. Only a 200
    /// response is accepted, and its body is capped at max bytes. Any WebException, including an
    /// error status, is turned into Rejected 503 after its response is disposed.
    /// </summary>
    public static string Request(string uri, string method, string raw, int timeout, int max, Dictionary<string, object> headers = null) {
        var req = (HttpWebRequest)WebRequest.Create(uri); req.Proxy = null; req.AllowAutoRedirect = false; req.Method = method; req.Timeout = timeout; req.ReadWriteTimeout = timeout; req.Accept = "application/json"; req.KeepAlive = true; req.ServicePoint.Expect100Continue = false;
        if (headers != null) foreach (var h in headers) req.Headers.Add(h.Key, (string)h.Value);
        try {
            if (raw != null) {
                var data = Utf8.GetBytes(raw); req.ContentType = "application/json"; req.ContentLength = data.Length;
                using (Stream w = req.GetRequestStream()) w.Write(data, 0, data.Length);
            }
            using (var res = (HttpWebResponse)req.GetResponse()) {
                // An unknown length reports -1 and passes here, so the streaming loop below
                // enforces the cap as well.
                Check(res.StatusCode == HttpStatusCode.OK && res.ContentLength <= max, 503);
                using (Stream input = res.GetResponseStream()) using (var output = new MemoryStream()) {
                    byte[] buffer = new byte[8192]; int got;
                    // The running total is checked before each write, so the buffer never grows
                    // past max.
                    while ((got = input.Read(buffer, 0, buffer.Length)) > 0) { Check(output.Length + got <= max, 503); output.Write(buffer, 0, got); }
                    return Utf8.GetString(output.ToArray());
                }
            }
        } catch (WebException e) { if (e.Response != null) e.Response.Dispose(); throw new Rejected(503); }
    }
}}
namespace StudioDeck {
/// <summary>
/// Raised by Check and Request with an HTTP-style status that callers read back.
/// </summary>
internal sealed class Rejected : Exception {
    public readonly int Status;
    public Rejected(int status) : base("Rejected " + status) { Status = status; }
}}

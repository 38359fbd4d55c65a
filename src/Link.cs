using System;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

class Link {
    /// <summary>
    /// Every Connect, Get, Bytes and Post call uses this client, so each must finish within 2 s or
    /// it comes back empty.
    /// </summary>
    static HttpClient Http = MakeHttp();
    // Separate client for relay calls — the relay can be slow over the internet, so
    // its timeout must not be the short LAN one (a 2s timeout made remote connect fail).
    static HttpClient RelayHttp = MakeRelayHttp();
    static HttpClient MakeHttp() {
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        h.Timeout = TimeSpan.FromSeconds(2);
        return h;
    }
    static HttpClient MakeRelayHttp() {
        var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        h.Timeout = TimeSpan.FromSeconds(30);
        return h;
    }

    public string Url = "";
    public bool Connected = false;
    string token = "";

    public static string LastError = "";

    public static string Normalize(string url) {
        string u = (url ?? "").Trim();
        if (u == "") return "";
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
         && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "http://" + u;
        while (u.EndsWith("/")) u = u.Substring(0, u.Length - 1);
        return u;
    }

    // Returns true if a server answers at `url`. The normalized address becomes Url.
    public bool Connect(string url) {
        // Url is set even when the request fails, so after a failure it holds the address that
        // failed.
        Url = Normalize(url);
        Connected = false;
        if (Url == "") return false;
        try {
            var req = new HttpRequestMessage(HttpMethod.Get, Url + "/api/status");
            var resp = Http.Send(req);
            // Only a 200 counts. Redirects have already been followed by the handler.
            Connected = (resp.StatusCode == HttpStatusCode.OK);
        } catch { Connected = false; }
        return Connected;
    }

    public class RelayResult {
        public string Endpoint = "";
        public string PubKey   = "";
    }

    // Ask the relay where an account's server is, and its identity key.
    public static RelayResult Resolve(string relayUrl, string account, string secret) {
        var res = new RelayResult();
        // Any blank argument gives an empty result, which ConnectViaRelay reports as the relay not
        // answering.
        if (string.IsNullOrWhiteSpace(relayUrl) || string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(secret)) return res;
        string r = Normalize(relayUrl);
        if (r == "") return res;

        try {
            var req = new HttpRequestMessage(HttpMethod.Post, r + "/where");
            req.Content = new StringContent("{\"accountId\":\"" + Esc(account) + "\",\"secret\":\"" + Esc(secret) + "\"}", Encoding.UTF8, "application/json");
            using (var resp = RelayHttp.Send(req)) {
                string text = resp.Content.ReadAsStringAsync().Result;
                // POST is tried first. On 404 or 405 the same lookup is repeated as a GET, with
                // account and secret escaped into the URL. The retry's status is not checked; a
                // body that does not parse is caught and yields an empty result.
                if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.MethodNotAllowed) {
                    using (var get = new HttpRequestMessage(HttpMethod.Get, r + "/where/" + Uri.EscapeDataString(account) + "?secret=" + Uri.EscapeDataString(secret)))
                        using (var gr = RelayHttp.Send(get)) text = gr.Content.ReadAsStringAsync().Result;
                }
                using (var doc = JsonDocument.Parse(text)) {
                    var root = doc.RootElement;
                    // "found" must be the number 1; a non-numeric value throws and is caught.
                    if (!root.TryGetProperty("found", out var f) || f.GetInt32() != 1) return res;
                    if (root.TryGetProperty("endpoint", out var e)) res.Endpoint = Normalize(e.GetString());
                    if (root.TryGetProperty("pubkey",   out var k)) res.PubKey   = k.GetString() ?? "";
                    return res;
                }
            }
        } catch { return res; }
    }

    // Back-compat: the endpoint only.
    public static string ResolveViaRelay(string relayUrl, string account, string secret) {
        return Resolve(relayUrl, account, secret).Endpoint;
    }

    // Did the rendezvous fail at the server's identity check?
    // That is a hard failure, unlike "relay not answering", and the UI must say so
    // rather than offering the same untrusted route on the next attempt.
    public static bool IdentityFailed = false;

    // Connect by account: resolve, then connect to the returned address.
    // The returned identity is pinned on first use and checked on every later connect,
    // so a relay that comes to answer differently becomes detectable.
    public bool ConnectViaRelay(string relayUrl, string account, string secret) {
        // Both fields are static, so each attempt resets them for every Link instance.
        LastError = "";
        IdentityFailed = false;
        var res = Resolve(relayUrl, account, secret);
        if (res.Endpoint == "") {
            LastError = "The relay did not answer, or it does not know that account yet.";
            return false;
        }
        // Pins and checks the identity before connecting.
        string idErr;
        // Identity is checked before Connect, so no status request reaches an endpoint that has
        // not proved its key.
        if (!VerifyIdentity(res.Endpoint, res.PubKey, account, out idErr)) {
            IdentityFailed = true;
            LastError = idErr;
            return false;
        }
        if (!Connect(res.Endpoint)) { LastError = "Could not reach " + res.Endpoint + "."; return false; }
        // The remembered address is only replaced after a fully verified connect.
        remembered = Url;
        return true;
    }

    // Compare the key the relay gave us with the fingerprint pinned for the account,
    // then challenge the server directly for a signature over a fresh nonce, so a
    // relay cannot substitute its own key. The fingerprint is pinned on first use.
    static bool VerifyIdentity(string endpoint, string relayFingerprint, string account, out string error) {
        error = "";
        string pinned = ReadPin(account);
        if (string.IsNullOrWhiteSpace(relayFingerprint)) {
            // No key published: the server must still prove it holds the pinned key, or, with
            // none pinned yet, its own key, which is then pinned.
            relayFingerprint = pinned;
        }
        if (pinned != "" && !string.Equals(pinned, relayFingerprint, StringComparison.OrdinalIgnoreCase)) {
            error = "Server identity changed. The relay may have been tampered with. Confirm this is your server before clearing the pin in " + CacheDir();
            return false;
        }

        // A fresh nonce on every attempt, so a recorded signature cannot be replayed.
        string nonce = Guid.NewGuid().ToString("N");
        try {
            using (var req = new HttpRequestMessage(HttpMethod.Get, endpoint + "/api/identity?nonce=" + nonce)) {
                // Uses the 30 s client, since the endpoint comes from the relay and may be remote.
                using (var resp = RelayHttp.Send(req)) {
                    if (resp.StatusCode != HttpStatusCode.OK) { error = "Server did not answer the identity challenge."; return false; }
                    using (var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result)) {
                        var root = doc.RootElement;
                        // A missing "pub" or "sig" throws and is reported through the catch below.
                        string pubText = root.GetProperty("pub").GetString();
                        string sig = root.GetProperty("sig").GetString();
                        byte[] pub = Convert.FromBase64String(pubText);
                        string fp;
                        // The fingerprint is the SHA-256 of the key bytes as 64 lowercase hex
                        // characters, the form the pin file stores.
                        using (var h = SHA256.Create()) fp = BitConverter.ToString(h.ComputeHash(pub)).Replace("-", "").ToLowerInvariant();
                        if (relayFingerprint != "" && !string.Equals(fp, relayFingerprint, StringComparison.OrdinalIgnoreCase)) {
                            error = "Server key does not match the relay's directory record."; return false;
                        }
                        using (var rsa = RSA.Create()) {
                            rsa.ImportSubjectPublicKeyInfo(pub, out _);
                            // The signature must cover the UTF-8 bytes of the nonce, checked as
                            // RSA PKCS#1 v1.5 with SHA-256.
                            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(nonce), Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                                error = "Server identity signature was invalid."; return false;
                            }
                        }
                        // An existing pin is never rewritten here. If the write fails, the next
                        // connect is again treated as first use.
                        if (pinned == "") WritePin(account, fp);
                        return true;
                    }
                }
            }
        } catch (Exception e) {
            error = "Could not verify server identity: " + e.Message;
            return false;
        }
    }

    static string PinPath() {
        return Path.Combine(CacheDir(), "server-pin.txt");
    }
    static string ReadPin(string account) {
        // Each line is "account<TAB>fingerprint", and the first exact, case-sensitive account
        // match wins. A missing or unreadable file reads as no pin.
        try { foreach (var l in File.ReadAllLines(PinPath())) { var p = l.Split('\t'); if (p.Length == 2 && p[0] == account) return p[1].Trim(); } }
        catch {}
        return "";
    }
    static void WritePin(string account, string fingerprint) {
        try { Directory.CreateDirectory(CacheDir());
              var lines = File.Exists(PinPath()) ? new System.Collections.Generic.List<string>(File.ReadAllLines(PinPath())) : new System.Collections.Generic.List<string>();
              // Drops any older line for the account, so each account keeps one pin.
              lines.RemoveAll(l => { var p = l.Split('\t'); return p.Length == 2 && p[0] == account; });
              lines.Add(account + "\t" + fingerprint);
              File.WriteAllLines(PinPath(), lines);
        } catch {}
    }

    /// <summary>
    /// Escapes quotes, backslashes, newlines, returns and tabs so the value can sit inside a JSON
    /// string.
    /// </summary>
    static string Esc(string s) {
        if (s == null) return "";
        var b = new StringBuilder();
        foreach (char c in s) { if (c == '"' || c == '\\') b.Append('\\').Append(c); else if (c == '\n') b.Append("\\n"); else if (c == '\r') b.Append("\\r"); else if (c == '\t') b.Append("\\t"); else b.Append(c); }
        return b.ToString();
    }

    // Try the direct URL first, then connect by account through the relay.
    public bool ConnectWithFallback(string url, string relayUrl, string account, string secret) {
        // A direct success is remembered too.
        if (Connect(url)) { remembered = Url; return true; }
        return ConnectViaRelay(relayUrl, account, secret);
    }

    // Persist the last good server URL so a later connect can fall back to it.
    // Stored beside the cache so one folder holds everything the client keeps.
    static readonly object _gate = new object();
    static string _remembered = "";
    public static string remembered {
        // An empty value triggers a disk read on every get, so clearing it in memory alone is not
        // enough.
        get { lock (_gate) { if (_remembered == "") LoadRemembered(); return _remembered; } }
        // Every set rewrites the file. Write errors are ignored, and the new value is still kept
        // in memory.
        set { lock (_gate) { _remembered = value ?? ""; try { string d = CacheDir(); Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "server.txt"), _remembered); } catch { } } }
    }
    static void LoadRemembered() {
        try { string f = Path.Combine(CacheDir(), "server.txt");
              if (File.Exists(f)) _remembered = File.ReadAllText(f).Trim();
        } catch { _remembered = ""; }
    }

    /// <summary>
    /// Lookup order is FLEX_CACHE, then FLEX_CACHE_DIR, then LocalApplicationData\Flex\cache. Pins
    /// and the remembered server both live here, so changing the variable changes which pins apply.
    /// </summary>
    static string CacheDir() {
        string d = Environment.GetEnvironmentVariable("FLEX_CACHE");
        if (string.IsNullOrEmpty(d)) d = Environment.GetEnvironmentVariable("FLEX_CACHE_DIR");
        if (string.IsNullOrEmpty(d)) {
            string app = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            d = Path.Combine(app, "Flex", "cache");
        }
        return d;
    }

    // The token on success, "" otherwise; the token is cached for later calls.
    public string Login(string user, string pw) {
        // A failed login leaves any earlier token in place. The cached token is sent as Bearer by
        // Get, Bytes and Post.
        if (!Connected) return "";
        try {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + "/auth/login");
            req.Content = new StringContent("{\"user\":\"" + Esc(user) + "\",\"password\":\"" + Esc(pw) + "\"}", Encoding.UTF8, "application/json");
            var resp = Http.Send(req);
            string text = resp.Content.ReadAsStringAsync().Result;
            var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String) {
                token = t.GetString();
                return token;
            }
        } catch {}
        return "";
    }

    public string Get(string path) {
        if (!Connected) return "";
        try {
            var req = new HttpRequestMessage(HttpMethod.Get, Url + path);
            if (token != "") req.Headers.Add("Authorization", "Bearer " + token);
            var resp = Http.Send(req);
            // The body is returned whatever the status code; only an exception gives "".
            return resp.Content.ReadAsStringAsync().Result;
        } catch { return ""; }
    }

    public byte[] Bytes(string path) {
        if (!Connected) return new byte[0];
        try {
            var req = new HttpRequestMessage(HttpMethod.Get, Url + path);
            if (token != "") req.Headers.Add("Authorization", "Bearer " + token);
            var resp = Http.Send(req);
            return resp.Content.ReadAsByteArrayAsync().Result;
        } catch { return new byte[0]; }
    }

    public string Post(string path, string body) {
        if (!Connected) return "";
        try {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + path);
            if (token != "") req.Headers.Add("Authorization", "Bearer " + token);
            // An empty body is sent as "{}".
            req.Content = new StringContent(body == "" ? "{}" : body, Encoding.UTF8, "application/json");
            var resp = Http.Send(req);
            return resp.Content.ReadAsStringAsync().Result;
        } catch { return ""; }
    }
}

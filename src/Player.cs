using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Proves playback by fetching a rung playlist and downloading its first few segments into the
/// cache.
/// </summary>
class Player {
    Link link;
    string cacheDir;

    public Player(Link lk, string cache) {
        link = lk;
        cacheDir = cache;
        // A directory that cannot be created here surfaces later as a write error in Play.
        try { Directory.CreateDirectory(cacheDir); } catch {}
    }

    public class Result {
        public int  Segments = 0;
        public long Bytes    = 0;
        public string Rung   = "";
        public string LastFile = "";
        public string Error  = "";
    }

    /// <summary>
    /// id "42" and rung "720p" give "/video/42/720p/index.m3u8". An empty id or rung gives "".
    /// </summary>
    public static string SegmentUrl(string id, string rung) {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(rung)) return "";
        return "/video/" + id + "/" + rung + "/index.m3u8";
    }

    // Fetch the ladder, choose a rung for the budget, then actually download
    // the rung's segments into the cache, so the bytes are proven to arrive.
    public Result Play(string id, long kbps) {
        var r = new Result();
        if (link == null || !link.Connected) { r.Error = "not connected"; return r; }
        if (string.IsNullOrEmpty(id)) { r.Error = "no item id"; return r; }

        string master = link.Get("/video/" + id + "/master.m3u8");
        var rungs = Ladder.Parse(master);
        if (rungs.Count == 0) { r.Error = "no ladder for " + id; return r; }

        // A zero or negative budget takes the last rung in master order, which need not be the
        // richest.
        var pick = kbps > 0 ? Ladder.Pick(rungs, kbps) : rungs[rungs.Count - 1];
        if (pick == null) pick = rungs[0];
        r.Rung = pick.Name;

        // The rung playlist is fetched by rung name, not by the rung's own URI.
        string playlist = link.Get(SegmentUrl(id, pick.Name));
        if (playlist == "") { r.Error = "no rung playlist"; return r; }

        // Cache directory for this item/rung.
        string rungDir = Path.Combine(cacheDir, id + "-" + pick.Name);
        try { Directory.CreateDirectory(rungDir); } catch {}

        // Segments are fetched as server-relative paths ("/video/<id>/<rung>/x.ts"),
        // so they ride the same authenticated request path as the playlist. A segment
        // URI may be absolute. Bounded so a long rung can't stall the check.
        const int MAX = 3;
        var lines = playlist.Replace("\r","\n").Split('\n');
        foreach (var raw in lines) {
            var line = raw.Trim();
            if (line == "" || line.StartsWith("#")) continue;
            // Only written segments count toward MAX, so failed fetches can make more than three
            // requests.
            if (r.Segments >= MAX) break;
            string path = line;
            // An absolute URI must point back at THIS server; anything else is the
            // playlist leaking somewhere it should not.
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                string baseUrl = link.Url;
                if (path.StartsWith(baseUrl + "/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(baseUrl.Length);
                else continue;
            } else if (!path.StartsWith("/")) {
                // A bare name resolves under the rung folder: "s1.ts" becomes
                // "/video/42/720p/s1.ts".
                path = "/video/" + id + "/" + pick.Name + "/" + path;
            }

            byte[] data = link.Bytes(path);
            // Bytes returns an empty array on any failure, so an empty segment is treated as a
            // failed fetch.
            if (data.Length == 0) continue;

            string fname = Path.GetFileName(path);
            // The zero-padded index keeps files ordered and distinct, e.g. "0002-s3.ts".
            string outp  = Path.Combine(rungDir, r.Segments.ToString("D4") + "-" + fname);
            try { File.WriteAllBytes(outp, data); }
            catch (Exception e) { r.Error = "could not write " + outp + ": " + e.Message; continue; }

            r.Segments++;
            r.Bytes += data.Length;
            r.LastFile = outp;
        }

        if (r.Segments == 0 && r.Error == "") r.Error = "no segments";
        return r;
    }

    public Result Play(string id) { return Play(id, 0); }

    // The ids of the server's newest movies, newest first; none where the list can't be read.
    public static List<string> Movies(Link link, string limit) {
        var ids = new List<string>();
        try {
            using (var doc = JsonDocument.Parse(link.Get("/api/movies?limit=" + limit)))
                foreach (var m in doc.RootElement.EnumerateArray()) ids.Add(m.GetProperty("id").ToString());
        } catch {}
        return ids;
    }

    public string CacheDir() { return cacheDir; }

    public void Close() {}
}

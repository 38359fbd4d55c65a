/*
 * Reads an HLS master playlist into a list of variant entries and picks one of them for a
 * bandwidth budget. Parse pairs each #EXT-X-STREAM-INF tag with the next non-comment line. It uses
 * Attr and Num to pull BANDWIDTH and RESOLUTION, and RungName to label the entry from its URI.
 * Pick then chooses among the parsed rungs.
 */
using System.Collections.Generic;
using System;

class Ladder {
    public class Rung {
        public long Bandwidth;   // bits/s
        public long Width;
        public long Height;
        public string Name = "";
        public string Url = "";
    }

    public static List<Rung> Parse(string master) {
        var rungs = new List<Rung>();
        if (string.IsNullOrEmpty(master)) return rungs;
        // CR and CRLF endings become LF; the extra blank lines this creates are skipped below.
        var lines = master.Replace("\r","\n").Split('\n');
        Rung cur = null;
        foreach (var raw in lines) {
            var line = raw.Trim();
            if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase)) {
                cur = new Rung();
                cur.Bandwidth = Num(Attr(line, "BANDWIDTH"));
                string res = Attr(line, "RESOLUTION");
                int x = res.IndexOf('x');
                // RESOLUTION=1280x720 gives Width 1280 and Height 720; without an 'x' after the
                // first character both stay 0.
                if (x > 0) { cur.Width = Num(res.Substring(0, x)); cur.Height = Num(res.Substring(x + 1)); }
            } else if (line != "" && !line.StartsWith("#") && cur != null) {
                cur.Url  = line;
                cur.Name = RungName(line);
                rungs.Add(cur);
                cur = null;
            }
        }
        return rungs;
    }

    // The richest rung that fits in the budget; if none fit, the leanest.
    // Pure, so it can be tested.
    public static Rung Pick(List<Rung> rungs, long kbps) {
        if (rungs == null || rungs.Count == 0) return null;
        Rung best = null;
        foreach (var r in rungs) {
            // Bandwidth is in bits per second and the budget in kbps, and integer division rounds
            // down: 2,500,999 b/s counts as 2500 and fits a budget of 2500.
            if (r.Bandwidth / 1000 <= kbps && (best == null || r.Bandwidth > best.Bandwidth)) best = r;
        }
        if (best != null) return best;
        Rung lean = null;
        // On equal bandwidth the earlier rung is kept, as in the pass above.
        foreach (var r in rungs) if (lean == null || r.Bandwidth < lean.Bandwidth) lean = r;
        return lean ?? rungs[0];
    }

    static string RungName(string uri) {
        var parts = uri.Split('/');
        // Names a rung by its parent folder, so 720p/index.m3u8 gives 720p; a bare file name such
        // as 480.m3u8 gives the part before the first dot.
        if (parts.Length >= 2 && parts[parts.Length - 2] != "") return parts[parts.Length - 2];
        var f = parts[parts.Length - 1];
        int dot = f.IndexOf('.');
        return dot > 0 ? f.Substring(0, dot) : f;
    }

    static string Attr(string line, string key) {
        int i = -1;
        // Searches again until the match starts the line or follows ':' or ',', so looking up
        // BANDWIDTH skips the tail of AVERAGE-BANDWIDTH.
        do i = line.IndexOf(key + "=", i + 1, StringComparison.OrdinalIgnoreCase);
        while (i > 0 && line[i - 1] != ':' && line[i - 1] != ',');
        if (i < 0) return "";
        int j = i + key.Length + 1;
        string v = "";
        while (j < line.Length) {
            char c = line[j];
            // Reading stops at a comma or a quote, which covers unquoted values such as BANDWIDTH
            // and RESOLUTION.
            if (c == ',' || c == '"') break;
            v += c;
            j++;
        }
        return v;
    }

    static long Num(string s) {
        string d = "";
        // Keeps only the digits, so "720p" reads as 720 and "-5" as 5; no digits, or a run too
        // long for a long, gives 0.
        foreach (char c in s) if (c >= '0' && c <= '9') d += c;
        if (d == "") return 0;
        try { return long.Parse(d); } catch { return 0; }
    }
}

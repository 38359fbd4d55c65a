/// <summary>
/// Reads a mode from the first argument and returns a process exit code. Settings come from
/// environment variables through Env, falling back to the link's remembered address and a loopback
/// default. The "ui" mode hands off to a window before any connection is tried, and "where" and
/// "resolve" need no main connection. The other modes first connect directly or through a relay,
/// then query or play over that same Link. Exit code 2 marks a failed connection, and 1 marks an
/// unknown mode or a failed step.
/// </summary>
internal class Program {
    private static int Main(string[] args) {
        string mode = args.Length > 0 ? args[0] : "ui";
        string baseUrl = Env("FLEX_URL", Link.remembered ?? "http://127.0.0.1:53000");
        string cacheDir = Env("FLEX_CACHE",
            System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "Flex", "cache"));
        // Writes the chosen directory back, so later reads of FLEX_CACHE in this process also see
        // the default.
        System.Environment.SetEnvironmentVariable("FLEX_CACHE", cacheDir);

        if (mode == "ui") return Ui(Link.remembered ?? "", cacheDir);

        // baseUrl can be empty only when FLEX_URL is unset or empty and the remembered address is
        // empty, because Env already replaces empty values.
        if (baseUrl == "") baseUrl = "http://127.0.0.1:53000";

        if (mode == "where") {
            System.Console.WriteLine(cacheDir);
            return 0;
        }

        if (mode == "resolve") {
            string rurl = Env("FLEX_RELAY_URL", "");
            string racc = Env("FLEX_RELAY_ACCOUNT", "");
            string rsec = Env("FLEX_RELAY_SECRET", "");
            string found = Link.ResolveViaRelay(rurl, racc, rsec);
            if (found == "") { System.Console.WriteLine("resolve: not found (" + rurl + " / " + racc + ")"); return 1; }
            System.Console.WriteLine("resolve: " + found);
            Link probe = new Link();
            System.Console.WriteLine(probe.Connect(found) ? "reachable: yes" : "reachable: no");
            return probe.Connected ? 0 : 1;
        }

        string relayUrl = Env("FLEX_RELAY_URL", "");
        string relayAccount = Env("FLEX_RELAY_ACCOUNT", "");
        string relaySecret = Env("FLEX_RELAY_SECRET", "");
        Link link = new Link();
        bool connected = string.IsNullOrEmpty(relayUrl)
            ? link.Connect(baseUrl)
            : link.ConnectWithFallback(baseUrl, relayUrl, relayAccount, relaySecret);
        // After the direct or relay attempt fails, this retries once with the remembered address,
        // unless the identity check failed.
        if (!connected && Link.remembered != "" && !Link.IdentityFailed) connected = link.Connect(Link.remembered);
        if (!connected) {
            System.Console.WriteLine("not connected: " + baseUrl
                + (string.IsNullOrEmpty(relayUrl) ? "" : " (relay: " + relayUrl + ")")
                + (string.IsNullOrEmpty(Link.LastError) ? "" : " — " + Link.LastError));
            return 2;
        }
        // Both sides are normalized, so a base URL that differs only in form is not reported as a
        // relay connection.
        if (link.Url != Link.Normalize(baseUrl)) System.Console.WriteLine("connected via relay at " + link.Url);

        if (mode == "status") {
            System.Console.WriteLine(link.Get("/api/status"));
            return 0;
        }
        if (mode == "browse") {
            System.Console.WriteLine(link.Get("/api/movies?limit=" + Env("FLEX_LIMIT", "20")));
            return 0;
        }
        if (mode == "play") {
            string movie = args.Length > 1 ? args[1] : "";   // empty = the newest movie
            // The loop keeps the last id the listing yields. If it yields none, movie stays empty.
            if (movie == "") foreach (string id in Player.Movies(link, "1")) movie = id;
            Player player = new Player(link, cacheDir);
            Player.Result r = player.Play(movie);
            System.Console.WriteLine("rung=" + r.Rung + " segments=" + r.Segments.ToString()
                + " bytes=" + r.Bytes.ToString()
                + (r.Error == "" ? "" : " error=" + r.Error));
            player.Close();
            // Success needs at least one fetched segment, whatever Error holds.
            return r.Segments > 0 ? 0 : 1;
        }

        System.Console.WriteLine("unknown mode: " + mode);
        return 1;
    }

    private static int Ui(string url, string cache) {
        return ClientWindow.Run(url, cache,
            Env("FLEX_SETUP", "D:\\Dev\\Flex\\test\\data\\FlexSetup.txt"));
    }

    internal static string Env(string k, string d) {
        // An empty value counts as unset, so setting a variable to "" cannot clear a default.
        string v = System.Environment.GetEnvironmentVariable(k);
        return string.IsNullOrEmpty(v) ? d : v;
    }
}

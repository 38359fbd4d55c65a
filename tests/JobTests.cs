using System.IO;
using Xunit;

// Each command-line job, run through the built exe against the stand-in server.
[Collection("stub")]
public class JobTests {
    readonly Stub stub;
    public JobTests(Stub s) { stub = s; }

    [Fact]
    public void WherePrintsTheCache() {
        string cache = Stub.Temp();
        var r = Stub.Flex("where", "FLEX_CACHE", cache);
        Assert.Equal(0, r.Code);
        Assert.Equal(cache, r.Output.Trim());
    }

    [Fact]
    public void StatusPrintsTheServersStatus() {
        // FLEX_URL is given without the scheme, so the status job must accept a bare host:port.
        var r = Stub.Flex("status", "FLEX_CACHE", Stub.Temp(), "FLEX_URL", stub.Url.Substring("http://".Length));
        Assert.Equal(0, r.Code);
        Assert.StartsWith("{\"name\":\"Flex stand-in\"", r.Output);
    }

    [Fact]
    public void BrowseListsTheNewestFirst() {
        var r = Stub.Flex("browse", "FLEX_CACHE", Stub.Temp(), "FLEX_URL", stub.Url, "FLEX_LIMIT", "2");
        Assert.Equal(0, r.Code);
        // FLEX_LIMIT 2 returns two ids; harbor comes first because the fixture backdates meadow's
        // master by an hour.
        Assert.Equal("[{\"id\":\"harbor\"},{\"id\":\"meadow\"}]", r.Output.Trim());
    }

    [Fact]
    public void PlayDownloadsTheRungIntoTheCache() {
        string cache = Stub.Temp();
        var r = Stub.Flex("play meadow", "FLEX_CACHE", cache, "FLEX_URL", stub.Url);
        Assert.Equal(0, r.Code);
        // 3 segments totalling 66 bytes; cached files are named by a four-digit index, a dash and
        // the segment name.
        Assert.Equal("rung=720p segments=3 bytes=66", r.Output.Trim());
        Assert.Equal("meadow 720p segment 2\n", File.ReadAllText(Path.Combine(cache, "meadow-720p", "0002-seg2.ts")));

        // Without an id, play takes the newest movie, harbor.
        r = Stub.Flex("play", "FLEX_CACHE", cache, "FLEX_URL", stub.Url);
        Assert.Equal(0, r.Code);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(cache, "harbor-720p")).Length);
    }

    [Fact]
    public void ResolveFindsTheServerThroughTheRelay() {
        var r = Stub.Flex("resolve", "FLEX_CACHE", Stub.Temp(), "FLEX_RELAY_URL", stub.Url, "FLEX_RELAY_ACCOUNT", "home", "FLEX_RELAY_SECRET", "s3cret");
        Assert.Equal(0, r.Code);
        Assert.Equal("resolve: " + stub.Url + "\nreachable: yes", r.Output.Trim());
    }

    [Fact]
    public void RelayConnectPinsTheServerAndRefusesAChangedOne() {
        string cache = Stub.Temp();
        // FLEX_URL names a port nothing listens on, so the connection has to come through the
        // relay.
        string[] env = { "FLEX_CACHE", cache, "FLEX_URL", "127.0.0.1:" + Stub.FreePort(), "FLEX_RELAY_URL", stub.Url, "FLEX_RELAY_ACCOUNT", "home", "FLEX_RELAY_SECRET", "s3cret" };
        var r = Stub.Flex("status", env);
        Assert.Equal(0, r.Code);
        Assert.StartsWith("connected via relay at " + stub.Url, r.Output);
        // Each pin line is the account, a tab and 64 hex characters.
        Assert.Matches("^home\t[0-9a-f]{64}$", File.ReadAllText(Path.Combine(cache, "server-pin.txt")).Trim());

        // Any stored pin that differs from the server's must make the next connect exit with 2.
        File.WriteAllText(Path.Combine(cache, "server-pin.txt"), "home\t" + new string('0', 64) + "\n");
        r = Stub.Flex("status", env);
        Assert.Equal(2, r.Code);
        Assert.Contains("Server identity changed", r.Output);

        // A second account on another server adds its own line after home's instead of replacing
        // it.
        r = Stub.Flex("status", "FLEX_CACHE", cache, "FLEX_URL", env[3], "FLEX_RELAY_URL", stub.AuthUrl, "FLEX_RELAY_ACCOUNT", "bare", "FLEX_RELAY_SECRET", "s3cret");
        Assert.Equal(0, r.Code);
        Assert.Matches("\nbare\t[0-9a-f]{64}$", File.ReadAllText(Path.Combine(cache, "server-pin.txt")).Trim());
    }
}

using System.IO;
using System.Linq;
using Xunit;

// The rules the jobs rest on: which segment paths Player follows and how many, and the relay's refusal.
[Collection("stub")]
public class RuleTests {
    readonly Stub stub;
    public RuleTests(Stub s) { stub = s; }

    [Fact]
    public void PlayerFollowsThisServersSegmentPathsOnlyAndStopsAtThree() {
        string rung = Path.Combine(stub.Library, "mixed", "r");
        Directory.CreateDirectory(rung);
        File.WriteAllText(Path.Combine(stub.Library, "mixed", "master.m3u8"), "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1000\n/video/mixed/r/index.m3u8\n");
        // Backdated two hours so it stays behind harbor and meadow and does not change the browse
        // and play results of the other tests.
        File.SetLastWriteTimeUtc(Path.Combine(stub.Library, "mixed", "master.m3u8"), System.DateTime.UtcNow.AddHours(-2));
        // Five entries: another host, relative, absolute path, this server's full URL, relative.
        // The other host is skipped and the cap of three drops d.
        File.WriteAllText(Path.Combine(rung, "index.m3u8"), "#EXTM3U\nhttp://elsewhere.example/video/mixed/r/a.ts\na.ts\n/video/mixed/r/b.ts\n"
            + stub.Url + "/video/mixed/r/c.ts\nd.ts\n");
        foreach (var s in new[] { "a", "b", "c", "d" }) File.WriteAllText(Path.Combine(rung, s + ".ts"), s);

        var link = new Link();
        link.Connect(stub.Url);
        string cache = Stub.Temp();
        var r = new Player(link, cache).Play("mixed", 0);
        Assert.Equal(3, r.Segments);
        // Indices count the followed segments from 0000, so the skipped entry leaves no gap.
        Assert.Equal(new[] { "0000-a.ts", "0001-b.ts", "0002-c.ts" }, Directory.GetFiles(Path.Combine(cache, "mixed-r")).Select(Path.GetFileName).OrderBy(f => f));
    }

    [Fact]
    public void RelayRefusesAWrongSecret() {
        var r = Stub.Flex("resolve", "FLEX_CACHE", Stub.Temp(), "FLEX_RELAY_URL", stub.Url, "FLEX_RELAY_ACCOUNT", "home", "FLEX_RELAY_SECRET", "wrong");
        // A wrong secret makes resolve exit with 1 and report not found.
        Assert.Equal(1, r.Code);
        Assert.StartsWith("resolve: not found", r.Output);
    }
}

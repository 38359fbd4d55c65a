using System.Collections.Generic;
using Xunit;

public class LadderTests {
    /// <summary>
    /// Attributes come in any order or are missing, and the URIs are an absolute path, a full URL,
    /// a relative path and a bare file.
    /// </summary>
    const string Master = "#EXTM3U\r\n"
        + "#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360,CODECS=\"avc1.4d401e\"\r\n"
        + "/video/m1/360p/index.m3u8\r\n"
        + "#EXT-X-STREAM-INF:RESOLUTION=1280x720,BANDWIDTH=2500000\r\n"
        + "http://127.0.0.1:53000/video/m1/720p/index.m3u8\r\n"
        + "#EXT-X-STREAM-INF:BANDWIDTH=1200000\r\n"
        + "540p/index.m3u8\r\n"
        + "#EXT-X-STREAM-INF:BANDWIDTH=5000000\r\n"
        + "1080p.m3u8\r\n";

    [Fact]
    public void ParseReadsAttributesAndNamesEachUriForm() {
        var rungs = Ladder.Parse(Master);
        Assert.Equal(4, rungs.Count);
        Assert.Equal(800000, rungs[0].Bandwidth);
        Assert.Equal(640, rungs[0].Width);
        Assert.Equal(360, rungs[0].Height);
        Assert.Equal("/video/m1/360p/index.m3u8", rungs[0].Url);
        Assert.Equal(2500000, rungs[1].Bandwidth);
        Assert.Equal(720, rungs[1].Height);
        // The name is the folder before index.m3u8, or the file name without .m3u8.
        Assert.Equal(new[] { "360p", "720p", "540p", "1080p" }, rungs.ConvertAll(r => r.Name));
        Assert.Empty(Ladder.Parse(""));
    }

    [Fact]
    public void PickTakesTheRichestWithinBudgetElseTheLeanest() {
        var rungs = Ladder.Parse(Master);
        // The budget is in kbps: 3000 admits 2500000 bps but not 5000000.
        Assert.Equal("720p", Ladder.Pick(rungs, 3000).Name);
        // 800 kbps admits exactly 800000, so the bound is inclusive.
        Assert.Equal("360p", Ladder.Pick(rungs, 800).Name);
        // Nothing fits 100 kbps, so the lowest bandwidth is taken rather than none.
        Assert.Equal("360p", Ladder.Pick(rungs, 100).Name);
        Assert.Null(Ladder.Pick(new List<Ladder.Rung>(), 1000));
    }
}

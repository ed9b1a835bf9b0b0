using Xunit;

namespace FmLlm.Tests;

[Collection("host")]
public class HostTests(HostFixture f)
{
    [Fact]
    public void BridgeAnswersPingFromTheRunningPlugin()
    {
        var r = f.Get("/ping");
        Assert.True(r.GetProperty("ok").GetBoolean());
        var d = r.GetProperty("data");
        Assert.True(d.GetProperty("frame").GetInt32() > 0);
        Assert.Equal("1920x1080", d.GetProperty("screen").GetString());
    }

    [Fact]
    public void BrowserRequestIsRefused()
    {
        var r = f.Get("/ping", ("Origin", "http://example.com"));
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Contains("refused", r.GetProperty("error").GetString());
    }
}

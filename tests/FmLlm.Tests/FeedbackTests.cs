using System.Text.Json;
using Xunit;

namespace FmLlm.Tests;

// The chat's feedback form, driven through its bridge routes, posting to the host's stand-in server.
[Collection("host")]
public class FeedbackTests(HostFixture f)
{
    JsonElement Fb(string pathAndQuery)
    {
        var r = f.Get(pathAndQuery);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("data");
    }

    [Fact]
    public void FormRefusesAnEmptyTextThenSendsAndTheServerFilesIt()
    {
        bool chatWasShown = f.Get("/chat/state").GetProperty("data").GetProperty("shown").GetBoolean();
        var inbox = Path.Combine(f.Host.RunDir, "server", "feedback");
        int Posts() => Directory.Exists(inbox) ? Directory.GetDirectories(inbox).Length : 0;
        Assert.True(Fb("/feedback/open").GetProperty("open").GetBoolean());
        try
        {
            int before = Posts();
            Fb("/feedback/set?text=%20");
            var s = Fb("/feedback/send");
            Assert.False(s.GetProperty("statusOk").GetBoolean());
            Assert.False(s.GetProperty("sending").GetBoolean());

            Fb("/feedback/set?log=1&contact=me%40example.com&text=" + Uri.EscapeDataString("The offer froze; my key sk-proj-Abc123def456ghi789JKL"));
            Fb("/feedback/send");
            s = UpdateTests.Until(() => Fb("/feedback/state"), d => !d.GetProperty("sending").GetBoolean());
            Assert.True(s.GetProperty("statusOk").GetBoolean(), s.GetProperty("status").GetString());
            string id = s.GetProperty("lastId").GetString();
            Assert.Contains(" " + id, s.GetProperty("status").GetString());
            Assert.Equal("", s.GetProperty("text").GetString());
            Assert.Equal(before + 1, Posts());

            var post = JsonDocument.Parse(File.ReadAllText(Path.Combine(inbox, id, "post.json"))).RootElement;
            var fields = post.GetProperty("fields");
            Assert.Equal("The offer froze; my key sk-***", fields.GetProperty("text").GetString());
            Assert.Equal("me@example.com", fields.GetProperty("contact").GetString());
            Assert.Equal("log.txt", Assert.Single(post.GetProperty("files").EnumerateArray()).GetProperty("filename").GetString());
        }
        finally
        {
            f.Get("/feedback/close");
            if (!chatWasShown) f.Get("/chat/show?on=0");
        }
    }
}

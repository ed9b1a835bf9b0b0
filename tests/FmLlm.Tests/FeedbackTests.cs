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
        // A chat line holding a key and the account name: the plugin logs it with its code points.
        f.Host.Command("show player 2001001");
        f.Host.Command("key F8");
        string key = "sk-Abc123def456ghi789JKLmno", line = $"my key {key}, user {Environment.UserName}";
        HostFixture.Until(() => Fb("/chat/state"), c => c.GetProperty("contextUid").GetUInt32() == 2001001);
        Assert.Equal("sent", Fb("/chat/submit?text=" + Uri.EscapeDataString(line)).GetString());
        f.Host.Command("close");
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
            var file = Assert.Single(post.GetProperty("files").EnumerateArray());
            Assert.Equal("log.txt", file.GetProperty("filename").GetString());
            string log = File.ReadAllText(Path.Combine(inbox, id, file.GetProperty("stored").GetString()));
            Assert.Contains("Chat input: 'my key sk-***, user <user>' [U+006D U+0079", log);
            string Codes(string t) => string.Join(" ", t.Select(c => $"U+{(int)c:X4}"));
            Assert.DoesNotContain(key[3..], log);
            Assert.DoesNotContain(Codes(key[3..]), log);
            Assert.DoesNotContain(Codes(Environment.UserName), log);
        }
        finally
        {
            f.Get("/feedback/close");
            if (!chatWasShown) f.Get("/chat/show?on=0");
        }
    }
}

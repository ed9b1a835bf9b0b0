using FmLlm;
using Xunit;

namespace FmLlm.Tests;

public class FeedbackCoreTests
{
    [Fact]
    public void TextWithoutKeysComesBackAsTheSameString()
    {
        foreach (var s in new[] { "https://api.example.com/v1", "http://127.0.0.1:11434/v1", "claude-sonnet-4-20250514",
                                  "nvidia/Llama-3_1-Nemotron-Ultra-253B-v1", "task-manager-settings", "max_tokens: 512",
                                  "sha 9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08" })
            Assert.Same(s, FeedbackCore.RedactSecrets(s));
    }

    [Fact]
    public void KeysWithAKnownLeadKeepOnlyTheLead()
    {
        Assert.Equal("key sk-*** here", FeedbackCore.RedactSecrets("key sk-proj-Abc123def456ghi789JKL here"));
        Assert.Equal("https://x.example/v1/AIza***", FeedbackCore.RedactSecrets("https://x.example/v1/AIzaSyA1b2C3d4E5f6G7h8I9j0KlMnOpQrStUv"));
        Assert.Equal("gsk_***", FeedbackCore.RedactSecrets("gsk_0123456789abcdefABCDEF"));
    }

    [Fact]
    public void BearerTokensNamedSettingsAndWebTokensAreMasked()
    {
        Assert.Equal("Authorization: Bearer ***", FeedbackCore.RedactSecrets("Authorization: Bearer tok_abcdefghijk"));
        Assert.Equal("set OPENAI_API_KEY=***", FeedbackCore.RedactSecrets("set OPENAI_API_KEY=abc123456789"));
        Assert.Equal("{\"password\": \"***\"}", FeedbackCore.RedactSecrets("{\"password\": \"hunter2hunter2\"}"));
        Assert.Equal("t=***", FeedbackCore.RedactSecrets("t=eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.abcdefghijklmnop"));
    }

    [Fact]
    public void LongMixedRunsAreMaskedAndMaskingTwiceChangesNothing()
    {
        string once = FeedbackCore.RedactSecrets("model/Ab3dEf6hIj9kLm2nOp5qRs8tUv1wXy4z done");
        Assert.Equal("model/*** done", once);
        Assert.Same(once, FeedbackCore.RedactSecrets(once));
    }

    [Fact]
    public void UserNamesGoWhereTheyStandAlone()
    {
        Assert.Equal(@"C:\Users\<user>\Documents, <user> is not jdoes", FeedbackCore.RedactUserNames(@"C:\Users\JDoe\Documents, jdoe is not jdoes", new[] { "jdoe", "", "ab" }));
        Assert.Equal("ab cd", FeedbackCore.RedactUserNames("ab cd", new[] { "ab" }));
    }
}

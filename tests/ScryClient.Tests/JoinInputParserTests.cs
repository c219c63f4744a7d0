namespace ScryClient.Tests;

public class JoinInputParserTests
{
    [Theory]
    [InlineData("ab3f-9k2q", JoinInputKind.Code, null, "AB3F9K2Q")]
    [InlineData("scry://support/ab3f9k2q", JoinInputKind.Code, null, "AB3F9K2Q")]
    [InlineData("scry://session/s_1?code=AB3F-9K2Q", JoinInputKind.SessionLink, "s_1", "AB3F9K2Q")]
    [InlineData("s-9:ab3f9k2q", JoinInputKind.SessionLink, "s-9", "AB3F9K2Q")]
    [InlineData("https://remote-support.example/support/AB3F9K2Q", JoinInputKind.Code, null, "AB3F9K2Q")]
    public void ReadsEachAcceptedForm(string text, JoinInputKind kind, string? session, string code)
        => Assert.Equal(new JoinInput(kind, session, code), JoinInputParser.Parse(text));

    [Theory]
    [InlineData("AB3F9K2")]
    [InlineData("https://elsewhere.example/support/AB3F9K2Q")]
    [InlineData("https://remote-support.example/support/new")]
    [InlineData("scry://settings?code=AB3F9K2Q")]
    [InlineData("not a/session:AB3F9K2Q")]
    public void RefusesEverythingElse(string text) => Assert.False(JoinInputParser.Parse(text).IsValid);

    [Fact]
    public void FieldGroupsACodeOnlyWithTheCaretAtTheEnd()
    {
        Assert.Equal("AB3F-9K2Q", JoinInputParser.FieldRewrite("ab3f9k2q", caretAtEnd: true));
        Assert.Null(JoinInputParser.FieldRewrite("ab3f9k2q", caretAtEnd: false));
        Assert.Equal("AB3F-9K2Q", JoinInputParser.FieldRewrite("scry://support/ab3f9k2q", caretAtEnd: false));
    }
}

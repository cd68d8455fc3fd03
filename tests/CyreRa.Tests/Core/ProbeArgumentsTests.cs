using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class ProbeArgumentsTests {
    [Fact]
    public void EachActionTakesItsOwnOptionsAndTheBareFlagIsTrue() {
        var create = ProbeArguments.Parse(["create", "--engine", "e", "--license-reviewed", "--source", "s"]);
        Assert.Equal(("create", "e", "s", "true"),
            (create.Action, create.Required("engine"), create.Required("source"), create.Optional("license-reviewed")));
        Assert.False(create.Has("id"));
        Assert.Equal("help", ProbeArguments.Parse([]).Action);
    }

    [Theory]
    [InlineData("unknown_action", "frobnicate", "--id", "x")]
    [InlineData("unknown_option", "create", "--id", "x")]
    [InlineData("unknown_option", "list", "--sandboxie", "x")]
    [InlineData("unknown_option", "status", "id", "x")]
    [InlineData("duplicate_option", "status", "--id", "a", "--id", "b")]
    [InlineData("missing_option_value", "status", "--id")]
    [InlineData("missing_option_value", "status", "--id", "--sandboxie", "x")]
    public void ParseRefuses(string code, params string[] args) =>
        Assert.Equal(code, Code(() => ProbeArguments.Parse(args)));

    [Theory]
    [InlineData("status")]
    [InlineData("status", "--id", "")]
    public void RequiredTreatsEmptyAsMissing(params string[] args) =>
        Assert.Equal("missing_id", Code(() => ProbeArguments.Parse(args).Required("id")));

    [Theory]
    [InlineData("not-a-guid")]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    public void IdentityRefusesBadTextAndEmptyGuid(string id) =>
        Assert.Equal("invalid_identity", Code(() => ProbeArguments.Parse(["stop", "--id", id]).Identity()));

    [Fact]
    public void IdentityParsesAGuid() {
        var id = Guid.NewGuid();
        Assert.Equal(id, ProbeArguments.Parse(["stop", "--id", id.ToString()]).Identity());
    }

    [Theory]
    [InlineData("http://example.com/a")]
    [InlineData("https://example.com/")]
    public void WebUriAcceptsAbsoluteHttp(string value) =>
        Assert.Equal(value, ProbeArguments.WebUri(value).AbsoluteUri);

    [Theory]
    [InlineData("ftp://example.com/")]
    [InlineData("example.com/a")]
    [InlineData("https://user:pass@example.com/")]
    public void WebUriRefuses(string value) =>
        Assert.Equal("invalid_web_uri", Code(() => ProbeArguments.WebUri(value)));
}

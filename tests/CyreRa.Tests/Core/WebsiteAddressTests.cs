using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class WebsiteAddressTests {
    [Theory]
    [InlineData(" Example.COM/Path ", "https://example.com/Path")]
    [InlineData("//example.com", "https://example.com/")]
    [InlineData("http://a.example.com:8080/x?q=1", "http://a.example.com:8080/x?q=1")]
    [InlineData("localhost:5000", "https://localhost:5000/")]
    [InlineData("bücher.de", "https://bücher.de/")]
    [InlineData("example.com.", "https://example.com./")]
    [InlineData("127.0.0.1", "https://127.0.0.1/")]
    [InlineData("[::1]", "https://[::1]/")]
    public void Accepts(string input, string expected) {
        Assert.True(WebsiteAddress.TryNormalize(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("exa\tmple.com")]
    [InlineData("example.com\\a")]
    [InlineData("ftp://example.com")]
    [InlineData("https://user@example.com")]
    [InlineData("intranet")]
    [InlineData("-bad.example.com")]
    [InlineData("bad-.example.com")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.com")]
    [InlineData("üüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüüü.de")]
    public void Refuses(string input) {
        Assert.False(WebsiteAddress.TryNormalize(input, out var normalized));
        Assert.Equal("", normalized);
    }
}

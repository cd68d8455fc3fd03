using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class CloneTests {
    [Theory]
    [InlineData("none", "", "star", "#F78A3B", 0, 1, .65)]
    [InlineData("text", "e\u0301e\u0301e\u0301e\u0301e\u0301", "dot", "#abcdef", 1, 0, 2)]
    public void IconDesignWithinBoundsValidates(string badge, string text, string symbol, string color, double x, double y, double scale) =>
        new CloneIconDesign("", badge, text, symbol, color, x, y, scale).Validate();

    [Theory]
    [InlineData("none", "", "star", "#F78A3B", -.01, 1, 1)]
    [InlineData("none", "", "star", "#F78A3B", 1, 1.01, 1)]
    [InlineData("none", "", "star", "#F78A3B", 1, 1, .64)]
    [InlineData("none", "", "star", "#F78A3B", 1, 1, 2.01)]
    [InlineData("none", "", "star", "#F78A3B", double.NaN, 1, 1)]
    [InlineData("text", "abcdef", "star", "#F78A3B", 1, 1, 1)]
    [InlineData("text", "a\u0007", "star", "#F78A3B", 1, 1, 1)]
    [InlineData("none", "", "star", "#F78A3", 1, 1, 1)]
    [InlineData("circle", "", "star", "#F78A3B", 1, 1, 1)]
    [InlineData("symbol", "", "moon", "#F78A3B", 1, 1, 1)]
    public void IconDesignOutOfBoundsIsRefused(string badge, string text, string symbol, string color, double x, double y, double scale) =>
        Assert.Equal("invalid_icon_design", Assert.Throws<ProbeException>(
            () => new CloneIconDesign("", badge, text, symbol, color, x, y, scale).Validate()).Code);

    [Fact]
    public void BoxNameKeeps24HexDigitsAndRefusesEmpty() {
        Assert.Equal("WDProbe_0123456789abcdef01234567",
            CloneIdentity.BoxName(Guid.Parse("0123456789abcdef0123456789abcdef")));
        Assert.Equal("invalid_identity", Assert.Throws<ProbeException>(() => CloneIdentity.BoxName(Guid.Empty)).Code);
    }
}

using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class CommonApplicationsTests {
    [Theory]
    [InlineData("apps/WEIXIN.exe", "wechat", true)]
    [InlineData("a/QQ.exe", "qq", true)]
    [InlineData("a/wxwork.EXE", "wecom", true)]
    [InlineData("a/DingTalk.exe", "dingtalk", true)]
    [InlineData("a/chrome.exe", "chrome", false)]
    [InlineData("a/Telegram.exe", "telegram", false)]
    [InlineData("a/notepad.exe", null, false)]
    public void OnlyFourAppsHaveDedicatedSandboxRules(string path, string? id, bool expected) {
        Assert.Equal(id, CommonApplications.Find(path)?.Id);
        Assert.Equal(expected, CommonApplications.HasDedicatedSandboxRules(path));
    }

    [Fact]
    public void InstalledKeepsExistingFullyQualifiedMatchesOnce() {
        using var temp = new TempFolder();
        var first = temp.Touch("WeChat.exe");
        var upper = temp.Touch("WECHAT.EXE");
        var other = temp.Touch("sub", "Weixin.exe");
        var qq = temp.Touch("QQ.exe");
        var wechat = CommonApplications.All.Single(app => app.Id == "wechat");
        var found = CommonApplications.Installed(wechat, [
            new("relative", Path.GetRelativePath(Environment.CurrentDirectory, first)),
            new("missing", temp.Combine("gone", "WeChat.exe")),
            new("first", first), new("qq", qq), new("upper", upper), new("other", other)]);
        Assert.Equal(["first", "other"], found.Select(item => item.Name));
    }
}

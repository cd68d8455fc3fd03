using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class CommonApplicationsTests {
    [Theory]
    [InlineData("apps/WEIXIN.exe", "wechat")]
    [InlineData("apps/wechat.EXE", "wechat")]
    [InlineData("chrome.exe", "chrome")]
    [InlineData("apps/notepad.exe", null)]
    public void FindMatchesTheFileNameIgnoringCase(string path, string? id) =>
        Assert.Equal(id, CommonApplications.Find(path)?.Id);

    [Fact]
    public void AdditionalEntriesComeAfterTheBuiltInSet() =>
        Assert.All(CommonApplications.All.SkipWhile(app => !app.Additional), app => Assert.True(app.Additional));

    [Theory]
    [InlineData("a/WeChat.exe", true)]
    [InlineData("a/QQ.exe", true)]
    [InlineData("a/WXWork.exe", true)]
    [InlineData("a/DingTalk.exe", true)]
    [InlineData("a/chrome.exe", false)]
    [InlineData("a/Telegram.exe", false)]
    [InlineData("a/notepad.exe", false)]
    public void OnlyFourAppsHaveDedicatedSandboxRules(string path, bool expected) =>
        Assert.Equal(expected, CommonApplications.HasDedicatedSandboxRules(path));

    [Fact]
    public void InstalledKeepsExistingFullyQualifiedMatchesOnce() {
        var root = Directory.CreateTempSubdirectory("cyrera-tests-").FullName;
        try {
            string Touch(string name) {
                var path = Path.Combine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "");
                return path;
            }
            var first = Touch("WeChat.exe");
            var upper = Touch("WECHAT.EXE");
            var other = Touch(Path.Combine("sub", "Weixin.exe"));
            var qq = Touch("QQ.exe");
            var wechat = CommonApplications.All.Single(app => app.Id == "wechat");
            var found = CommonApplications.Installed(wechat, [
                new("relative", Path.GetRelativePath(Environment.CurrentDirectory, first)),
                new("missing", Path.Combine(root, "gone", "WeChat.exe")),
                new("first", first), new("qq", qq), new("upper", upper), new("other", other)]);
            Assert.Equal(["first", "other"], found.Select(item => item.Name));
        } finally { Directory.Delete(root, true); }
    }
}

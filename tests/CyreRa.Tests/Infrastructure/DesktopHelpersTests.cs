using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
namespace CyreRa.Tests.Infrastructure;

public sealed class DesktopHelpersTests : IDisposable {
    readonly TempFolder temp = new();
    public void Dispose() => temp.Dispose();

    static readonly byte[] Icon = [0, 0, 1, 0, 1, 0], Png = [137, 80, 78, 71, 13, 10, 26, 10];

    [Fact]
    public void SavedIconDesignReadsBack() {
        var store = new CloneIconDesignStore(temp.Path);
        var design = new CloneIconDesign(Badge: "text", Text: "A", Color: "#123456", X: .5, Y: .25, Scale: 1);
        var clone = new CloneProfile(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/");
        var icon = store.Save(clone.Id, design, Icon, Png);
        Assert.Equal(design with { BaseImagePath = Path.ChangeExtension(icon, ".base.png") }, store.Read(clone with { IconPath = icon }));
        Assert.Equal(Icon, File.ReadAllBytes(icon));
    }

    [Fact]
    public void IconDesignRefusesBadIconAndIgnoresForeignIconPaths() {
        var store = new CloneIconDesignStore(temp.Path);
        var id = Guid.NewGuid();
        Assert.Equal("invalid_icon_design", Assert.Throws<ProbeException>(() => store.Save(id, new(), [1, 2, 3, 4, 5, 6], Png)).Code);
        Assert.False(Directory.Exists(temp.Combine("Icons")));
        var foreign = temp.Touch("elsewhere", "design-" + Guid.NewGuid().ToString("N") + ".ico");
        var clone = new CloneProfile(id, "Site", CloneKind.Website, "https://example.com/", IconPath: foreign);
        Assert.Equal(new CloneIconDesign(foreign), store.Read(clone));
    }

    [Theory]
    [InlineData("a<b>c:d", "a_b_c_d.lnk")]
    [InlineData("NUL.txt", "_NUL.txt.lnk")]
    [InlineData(" ..", "CyreRa.lnk")]
    [InlineData("", "CyreRa.lnk")]
    [InlineData("taken", "taken (2).lnk")]
    [InlineData("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx.lnk")] // 70 characters, cut at 60
    public void ShortcutNameIsMadeSafeAndFree(string name, string expected) {
        File.WriteAllBytes(temp.Combine("taken.lnk"), []);
        Assert.Equal(temp.Combine(expected), WindowsApplications.ShortcutPath(temp.Path, name));
    }

    [Fact]
    public void FindListsBinThenVersionFoldersNewestFirst() {
        var discord = CommonApplications.All.Single(a => a.Id == "discord");
        var expected = new[] { temp.Touch("D", "Bin", "Discord.exe"), temp.Touch("D", "app-1.10.0", "Discord.exe"), temp.Touch("D", "app-1.2.3", "Discord.exe"), temp.Touch("D", "versions", "2.0", "Discord.exe") };
        temp.Touch("D", "app-beta", "Discord.exe");
        Assert.Equal(expected, ApplicationInstallationPaths.Find(discord, "\"" + temp.Combine("D") + "\""));
        temp.Touch("W", "app-1.0.0", "WeChat.exe");
        Assert.Empty(ApplicationInstallationPaths.Find(CommonApplications.All.Single(a => a.Id == "wechat"), temp.Combine("W")));
    }

    [Theory]
    [InlineData("WeChat 3.9.1", "wechat")]
    [InlineData("微信", "wechat")]
    [InlineData("Telegram Desktop", "telegram")]
    [InlineData("Slack", "slack")]
    [InlineData("WeChat Beta", null)]
    [InlineData("Unknown", null)]
    public void DisplayNameMapsToCommonApplication(string name, string? id) =>
        Assert.Equal(id, ApplicationInstallationPaths.FromDisplayName(name)?.Id);

    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\",0", "C:\\Program Files\\App\\app.exe")]
    [InlineData(" C:\\App\\app.EXE , -3", "C:\\App\\app.EXE")]
    [InlineData("C:\\App\\app.exe", "C:\\App\\app.exe")]
    [InlineData("C:\\App\\app.ico,0", "")]
    public void IconExecutableTakesTheExePath(string value, string expected) =>
        Assert.Equal(expected, ApplicationInstallationPaths.IconExecutable(value));

    [Fact]
    public void MergeAddsNativeCloneSourcesAndDropsMissingPaths() {
        var found = temp.Touch("a", "Tool.exe");
        var wechat = temp.Touch("b", "WeChat.exe");
        var merged = ApplicationInstallationPaths.Merge(
            [new("Tool", found), new("Gone", temp.Combine("gone.exe"))],
            [new(Guid.NewGuid(), "W", CloneKind.Sandboxie, wechat), new(Guid.NewGuid(), "W2", CloneKind.Sandboxie, found),
             new(Guid.NewGuid(), "S", CloneKind.Website, "https://example.com/")]);
        Assert.Equal([new("Tool", found), new DiscoveredApplication("WeChat", wechat)], merged);
    }
}

/*
 * Keeps a fixed catalog of known applications and matches executable paths against it by file name
 * alone, ignoring case. Find returns the first entry whose executable list contains the path's
 * file name. HasDedicatedSandboxRules checks that entry's Id against four ids. Installed narrows
 * discovered items to existing, fully qualified paths that belong to one entry.
 */
namespace CyreRa.Windows.Core;

public sealed record CommonApplication(string Id, string ChineseName, string EnglishName, CloneKind Kind,
    IReadOnlyList<string> Executables, string Website, bool Additional = false)
{
    public string Name(bool chinese) => chinese ? ChineseName : EnglishName;
    /// <summary>
    /// Only the file-name part is compared, so "C:\x\QQ.exe" and "qq.exe" both match an entry
    /// listing "QQ.exe"; the directory plays no part.
    /// </summary>
    public bool Matches(string path) =>
        Executables.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);
}

public static class CommonApplications
{
    /// <summary>
    /// Order matters because Find returns the first match, and the last four entries carry
    /// Additional set to true.
    /// </summary>
    public static IReadOnlyList<CommonApplication> All { get; } = Array.AsReadOnly(new[]
    {
        new CommonApplication("wechat", "微信", "WeChat", CloneKind.Sandboxie, ["Weixin.exe", "WeChat.exe"],
            "https://pc.weixin.qq.com/"),
        new CommonApplication("qq", "QQ", "QQ", CloneKind.Sandboxie, ["QQ.exe"], "https://im.qq.com/"),
        new CommonApplication("wecom", "企业微信", "WeCom", CloneKind.Sandboxie, ["WXWork.exe"],
            "https://work.weixin.qq.com/"),
        new CommonApplication("dingtalk", "钉钉", "DingTalk", CloneKind.Sandboxie, ["DingTalk.exe"],
            "https://www.dingtalk.com/"),
        new CommonApplication("chrome", "Google Chrome", "Google Chrome", CloneKind.Chrome, ["chrome.exe"],
            "https://www.google.com/chrome/"),
        new CommonApplication("discord", "Discord", "Discord", CloneKind.Sandboxie, ["Discord.exe"],
            "https://discord.com/download", true),
        new CommonApplication("slack", "Slack", "Slack", CloneKind.Sandboxie, ["slack.exe"],
            "https://slack.com/downloads/windows", true),
        new CommonApplication("telegram", "Telegram", "Telegram", CloneKind.Sandboxie, ["Telegram.exe"],
            "https://desktop.telegram.org/", true),
        new CommonApplication("signal", "Signal", "Signal", CloneKind.Sandboxie, ["Signal.exe"],
            "https://signal.org/download/", true)
    });

    public static CommonApplication? Find(string path) => All.FirstOrDefault(app => app.Matches(path));

    /// <summary>
    /// Returns false both when no entry matches and when the matched entry has another Id.
    /// </summary>
    public static bool HasDedicatedSandboxRules(string path) =>
        Find(path)?.Id is "wechat" or "qq" or "wecom" or "dingtalk";

    /// <summary>
    /// Relative paths and missing files are dropped before de-duplication, and of paths differing
    /// only in case the first item seen is kept.
    /// </summary>
    public static IReadOnlyList<DiscoveredApplication> Installed(
        CommonApplication app, IEnumerable<DiscoveredApplication> discovered) => discovered
            .Where(item => app.Matches(item.Path) && Path.IsPathFullyQualified(item.Path) && File.Exists(item.Path))
            .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

/*
 * Supplies a fixed list of twelve suggested website presets, each with a stable id, a display name
 * and a start URL. The chinese flag changes only the qqmail preset's display name and the order of
 * the two groups.
 */
namespace CyreRa.Windows.Core;

public sealed record WebsitePreset(string Id, string Name, string Url) {
    public static IReadOnlyList<WebsitePreset> Suggestions(bool chinese) {
        WebsitePreset[] cn = [
            new("deepseek", "DeepSeek", "https://chat.deepseek.com/"),
            new("doubao", "豆包", "https://www.doubao.com/chat/"),
            new("zhihu", "知乎", "https://www.zhihu.com/"),
            new("weibo", "微博", "https://weibo.com/"),
            new("bilibili", "哔哩哔哩", "https://www.bilibili.com/"),
            new("qqmail", chinese ? "QQ 邮箱" : "QQ Mail", "https://mail.qq.com/")
        ];
        WebsitePreset[] international = [
            new("chatgpt", "ChatGPT", "https://chatgpt.com/"),
            new("claude", "Claude", "https://claude.ai/"),
            new("reddit", "Reddit", "https://www.reddit.com/"),
            new("discord", "Discord", "https://discord.com/app"),
            new("gmail", "Gmail", "https://mail.google.com/"),
            new("outlook", "Outlook", "https://outlook.live.com/mail/")
        ];
        // When chinese is true the cn group comes first; otherwise the international group leads.
        // Either way, all twelve presets are returned.
        return chinese ? [.. cn, .. international] : [.. international, .. cn];
    }
}

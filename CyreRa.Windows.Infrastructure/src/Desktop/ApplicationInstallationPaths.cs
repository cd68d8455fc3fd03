/*
 * Resolves a user-entered install location to executable paths for a known application, and
 * filters discovered or cloned applications down to files that exist. Find checks a file directly,
 * or probes a directory, its Bin subfolder and its version-named subfolders, newest first. Every
 * path it keeps must pass Plain, which rejects reparse points and any path whose parent
 * ProbeStore.RequirePlainAncestors refuses. FromDisplayName and IconExecutable parse display
 * strings into an application or an executable path.
 */
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

public static class ApplicationInstallationPaths
{
    public static IReadOnlyList<string> Find(CommonApplication app, string location)
    {
        var result = new List<string>();
        try
        {
            location = Environment.ExpandEnvironmentVariables(location.Trim().Trim('"'));
            if (!Path.IsPathFullyQualified(location)) return result;
            location = Path.GetFullPath(location);
            if (File.Exists(location))
            {
                if (app.Matches(location) && Plain(location)) result.Add(location);
                return result;
            }
            // A drive root such as C:\ is refused even though it exists, because both sides
            // compare equal after trimming the separator, so a whole volume is never probed.
            if (!Directory.Exists(location) ||
                Path.TrimEndingDirectorySeparator(location) ==
                Path.TrimEndingDirectorySeparator(Path.GetPathRoot(location)!) ||
                !Plain(location)) return result;
            void Add(string directory)
            {
                if (!Directory.Exists(directory) || !Plain(directory)) return;
                foreach (var executable in app.Executables)
                {
                    var candidate = Path.Combine(directory, executable);
                    if (File.Exists(candidate) && Plain(candidate)) result.Add(candidate);
                }
            }
            Add(location);
            Add(Path.Combine(location, "Bin"));
            // Version folders are sought both directly under the location and under its versions
            // subfolder; enumeration skips reparse points, stays one level deep and takes at most
            // 128 entries before filtering.
            foreach (var versionRoot in new[] { location, Path.Combine(location, "versions") })
            {
                if (!Directory.Exists(versionRoot) || !Plain(versionRoot)) continue;
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    RecurseSubdirectories = false,
                };
                // Names like 1.2, 2.0.1-15 or 1.2.3.4.5 qualify. They sort by the part before any
                // dash or underscore, so 10.0 comes before 9.9. A five-part name fails
                // Version.TryParse and sorts as 0.0. Ties fall back to a descending ordinal name
                // sort, so 2.0-3 comes before 2.0-12.
                foreach (var child in Directory.EnumerateDirectories(versionRoot, "*", options).Take(128)
                    .Where(p => Regex.IsMatch(VersionName(p, app), @"^\d+(?:\.\d+){1,4}(?:[-_]\d+)?$"))
                    .OrderByDescending(p => Version.TryParse(VersionName(p, app).Split('-', '_')[0], out var v) ? v : new Version())
                    .ThenByDescending(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                    Add(child);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or SecurityException) { }
        // A caught failure keeps whatever was found before it, and duplicates are dropped ignoring
        // case.
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// For Additional applications an app- prefix is dropped, so a folder named app-1.4.2 is
    /// matched and sorted as 1.4.2.
    /// </summary>
    private static string VersionName(string path, CommonApplication app)
    {
        var name = Path.GetFileName(path);
        return app.Additional && name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)
            ? name[4..] : name;
    }
    /// <summary>
    /// A missing path, a refused parent or an access failure returns false instead of throwing.
    /// </summary>
    private static bool Plain(string path)
    {
        try
        {
            ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(path));
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is ProbeException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>
    /// Clones with a non-default Kind and a known Source join under that application's English
    /// name. Every entry, discovered or cloned, must then be an existing, fully qualified, plain
    /// file, and the first entry per path wins ignoring case.
    /// </summary>
    public static IReadOnlyList<DiscoveredApplication> Merge(
        IEnumerable<DiscoveredApplication> discovered, IEnumerable<CloneProfile> clones) =>
        discovered.Concat(clones.Where(c => c.Kind != default &&
            CommonApplications.Find(c.Source) is not null).Select(
                c => new DiscoveredApplication(CommonApplications.Find(c.Source)!.EnglishName, c.Source)))
            .Where(a => Path.IsPathFullyQualified(a.Path) && File.Exists(a.Path) && Plain(a.Path))
            .DistinctBy(a => a.Path, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A key matches exactly, or when followed by whitespace and a version tail such as " 3.9.12
    /// (64)". English names of Additional applications overwrite fixed keys with the same name, and
    /// Single throws unless exactly one application has the mapped id.
    /// </summary>
    public static CommonApplication? FromDisplayName(string name)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["微信"] = "wechat", ["Weixin"] = "wechat", ["WeChat"] = "wechat", ["QQ"] = "qq",
            ["QQNT"] = "qq", ["腾讯QQ"] = "qq",
            ["企业微信"] = "wecom", ["WeCom"] = "wecom", ["DingTalk"] = "dingtalk", ["钉钉"] = "dingtalk",
            ["Google Chrome"] = "chrome"
        };
        foreach (var app in CommonApplications.All.Where(a => a.Additional)) map[app.EnglishName] = app.Id;
        map["Telegram Desktop"] = "telegram";
        return map.FirstOrDefault(p => name.Equals(p.Key, StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(name, $"^{Regex.Escape(p.Key)}\\s+\\d[\\d.() -]*$", RegexOptions.IgnoreCase)).Key is null
            ? null : CommonApplications.All.Single(a => a.Id == map[map.First(p => name.Equals(p.Key,
            StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(name, $"^{Regex.Escape(p.Key)}\\s+\\d[\\d.() -]*$",
            RegexOptions.IgnoreCase)).Key]);
    }

    /// <summary>
    /// Strips surrounding quotes and a trailing icon index, so "C:\App\a.exe",-1 gives
    /// C:\App\a.exe; a value not ending in .exe yields an empty string.
    /// </summary>
    public static string IconExecutable(string value)
    {
        var match = Regex.Match(Environment.ExpandEnvironmentVariables(value.Trim()),
            @"^(?:""(?<p>[^""]+\.exe)""|(?<p>.+\.exe))(?:\s*,\s*-?\d+)?$", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["p"].Value : "";
    }
}

/*
 * Prepares desktop shortcuts and finds installed applications on Windows. ShortcutPath turns a
 * display name into a valid, unused .lnk path on the desktop. SaveShortcut writes that shortcut
 * through the late-bound WScript.Shell COM object and then releases it. Discover walks the
 * uninstall registrations, hands each recognised display name and folder to
 * ApplicationInstallationPaths, and keeps each existing .exe it yields once, keyed
 * case-insensitively by path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

internal static class WindowsApplications
{
    public static string ShortcutPath(string desktop, string displayName)
    {
        // Control characters and characters Windows forbids in file names become '_', and leading
        // and trailing spaces and dots, which Windows strips from names, are removed.
        var leaf = new string(displayName.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        if (leaf.Length > 60)
            leaf = leaf[..60];
        // The 60-unit cap counts UTF-16 units and can split a surrogate pair; dropping the
        // orphaned high surrogate keeps the name valid, and the next trim removes any spaces or
        // dots the cut exposed.
        if (leaf.Length > 0 && char.IsHighSurrogate(leaf[^1])) leaf = leaf[..^1];
        leaf = leaf.TrimEnd(' ', '.');
        if (leaf.Length == 0) leaf = "CyreRa";
        var stem = leaf.Split('.')[0].TrimEnd().ToUpperInvariant();
        // Windows reserves device names whatever follows the first dot, so "con.backup" gives stem
        // CON and becomes "_con.backup"; COM and LPT count with digits 1 to 9 or the superscripts
        // ¹²³.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(stem[3])))
            leaf = "_" + leaf;
        // Tries "Name.lnk", then "Name (2).lnk" up to "Name (999).lnk"; a directory of that name
        // also counts as taken.
        for (var suffix = 1; suffix <= 999; suffix++)
        {
            var path = Path.Combine(desktop, suffix == 1 ? $"{leaf}.lnk" : $"{leaf} ({suffix}).lnk");
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
        }
        throw new ProbeException("shortcut_already_exists");
    }

    public static void SaveShortcut(string path, string target, string arguments, string icon)
    {
        object? shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, [path])!;
            shortcut.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, [target]);
            shortcut.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, shortcut, [arguments]);
            // The working directory is the folder holding the target.
            shortcut.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(target)!]);
            shortcut.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, [icon]);
            shortcut.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, ["CyreRa"]);
            // Nothing reaches the disk until Save is invoked.
            shortcut.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            // Runs even when a property set or Save throws; the shortcut is released before the
            // shell that created it.
            Release(shortcut);
            Release(shell);
        }
    }

    private static void Release(object? value)
    {
        // FinalReleaseComObject drops every runtime reference at once; null and non-COM values are
        // ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// The common applications named by the uninstall registrations of this user and the machine,
    /// the machine's in both registry views (this user's key is not redirected); each names its
    /// install folder and its icon's executable.
    /// </summary>
    public static IReadOnlyList<DiscoveredApplication> Discover()
    {
        // Keys compare case-insensitively, as Windows paths do, so one executable spelled with
        // different casing is kept once.
        var found = new Found { Paths = new(StringComparer.OrdinalIgnoreCase) };
        // Order matters, because TryAdd keeps the first name found for a path: the current user
        // beats the machine, and the 64-bit view beats the 32-bit one.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in hive == RegistryHive.CurrentUser ? [RegistryView.Registry64] : new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    // One unreadable registration does not hide the others.
                    try
                    {
                        using var entry = uninstall.OpenSubKey(name);
                        // Entries without a string DisplayName are skipped, as are entries whose
                        // trimmed name FromDisplayName maps to no common application.
                        if (entry?.GetValue("DisplayName") is not string display || ApplicationInstallationPaths.FromDisplayName(display.Trim()) is not { } app) continue;
                        if (entry.GetValue("InstallLocation") is string location) AddFromLocation(app, location, ref found);
                        // Both the install folder and the icon's executable are passed to Find; an
                        // empty icon result is skipped.
                        if (entry.GetValue("DisplayIcon") is string icon && ApplicationInstallationPaths.IconExecutable(icon) is { Length: > 0 } executable)
                            AddFromLocation(app, executable, ref found);
                    }
                    catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException) { }
                }
            }
        return found.Paths.Values.ToArray();
    }

    private static void Add(string name, string path, ref Found found)
    {
        // Trim('"') strips every leading and trailing quote, so a registry value wrapped in quotes
        // still matches.
        path = path.Trim('"');
        // Relative paths, missing files and anything other than .exe are dropped.
        if (Path.IsPathFullyQualified(path) && File.Exists(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            found.Paths.TryAdd(path, new(name, path));
    }

    private static void AddFromLocation(CommonApplication app, string location, ref Found found)
    {
        foreach (var executable in ApplicationInstallationPaths.Find(app, location)) Add(app.EnglishName, executable, ref found);
    }

    /// <summary>
    /// Carries the single dictionary that Discover creates, and the Add helpers receive it by ref.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Found { public Dictionary<string, DiscoveredApplication> Paths; }
}

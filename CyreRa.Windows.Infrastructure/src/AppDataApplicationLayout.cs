using System.Text.RegularExpressions;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// A per-user install under AppData whose program lives in its own version folder: app-x.y.z
/// beside the app's updater, or versions\x.y.z (the layouts ApplicationInstallationPaths reads).
/// The box hides AppData from the program (WriteFilePath), so the clone runs a copy of that
/// version folder instead, kept by AppDataProgramCache.
/// </summary>
public sealed class AppDataApplicationLayout
{
    private AppDataApplicationLayout(string versionFolder) => VersionFolder = versionFolder;

    internal string VersionFolder { get; }

    public static AppDataApplicationLayout? Current(string exePath)
    {
        if (!Path.IsPathFullyQualified(exePath) || CommonApplications.Find(exePath) is not { Additional: true }) return null;
        var version = Path.GetDirectoryName(Path.GetFullPath(exePath));
        var parent = Path.GetDirectoryName(version);
        var name = Path.GetFileName(version) ?? "";
        var app = name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) && IsVersion(name[4..]) ? parent
            : IsVersion(name) && "versions".Equals(Path.GetFileName(parent), StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(parent) : null;
        if (version is null || app is null) return null;
        // The app's own folder must lie inside roaming or local AppData, never be that folder.
        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var location = Environment.GetFolderPath(folder);
            if (location.Length > 0 && app.StartsWith(location.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return new(version);
        }
        return null;
    }

    private static bool IsVersion(string name) => Regex.IsMatch(name, @"^\d+(?:\.\d+){1,4}(?:[-_]\d+)?$");

    /// <summary>The whole version folder, which is what the copy holds.</summary>
    public string Fingerprint(CancellationToken token) => NativeFiles.Fingerprint(VersionFolder, token, true);

    /// <summary>
    /// The copy sits beside the box's data folder under %Local AppData%, which WriteFilePath hides
    /// from the box. The more specific NormalFilePath, with rule specificity on, gives the copy the
    /// default sandboxing a program outside the user folders gets: read from the host, written
    /// into the box.
    /// </summary>
    public void Apply(Dictionary<string, string[]> settings)
    {
        var data = settings["FileRootPath"].Single();
        settings["UseRuleSpecificity"] = ["y"];
        settings["NormalFilePath"] = [data[..data.LastIndexOf('\\')] + "\\" + AppDataProgramCache.Folder + "\\"];
    }
}

/// <summary>
/// The clone's own copy of an AppData program, in CloneRoot\Program. program-cache-owner.txt in the
/// clone root (the clone id) is written before the folder is first made, so only a folder this
/// clone made is ever replaced or deleted.
/// </summary>
public sealed class AppDataProgramCache
{
    internal const string Folder = "Program";
    private const string Owner = "program-cache-owner.txt";
    private readonly ProbeStore store;

    private AppDataProgramCache(ProbeStore store) => this.store = store;

    /// <summary>
    /// The box finds the copy only through the NormalFilePath built from FileRootPath, which names
    /// the clone roots of the desktop and probe stores alone.
    /// </summary>
    public static AppDataProgramCache For(ProbeStore store)
    {
        if (!new[] { ProbeStore.DesktopRoot, ProbeStore.DefaultRoot }.Any(root => Path.IsPathFullyQualified(root)
                && Path.GetFullPath(root).Equals(store.Root, StringComparison.OrdinalIgnoreCase)))
            throw new ProbeException("program_cache_location_unavailable");
        return new(store);
    }

    /// <summary>
    /// Returns the copied program, copying the version folder again unless the copy already holds
    /// exactly the reviewed files (the manifest's source fingerprint).
    /// </summary>
    public string Prepare(ProbeManifest manifest, AppDataApplicationLayout layout, Func<uint> countProcesses, CancellationToken token)
    {
        var folder = Path.Combine(store.CloneRoot(manifest.Id), Folder);
        var copy = Path.Combine(folder, Path.GetFileName(layout.VersionFolder));
        var owned = Owned(manifest.Id);
        if (owned && Matches(manifest, copy, token)) return Path.Combine(copy, Path.GetFileName(manifest.Source));
        // The files are replaced under a running clone otherwise.
        if (countProcesses() != 0) throw new ProbeException("close_clone_before_program_copy");
        if (!owned)
        {
            using var marker = new FileStream(Path.Combine(store.CloneRoot(manifest.Id), Owner), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            marker.Write(System.Text.Encoding.UTF8.GetBytes(manifest.Id.ToString("D")));
            marker.Flush(true);
        }
        if (Directory.Exists(folder)) SandboxDataCleanup.Delete(folder, token);
        Directory.CreateDirectory(copy);
        foreach (var (entry, isDirectory) in NativeFiles.Entries(layout.VersionFolder, true, token))
        {
            var target = Path.Combine(copy, Path.GetRelativePath(layout.VersionFolder, entry));
            if (isDirectory) Directory.CreateDirectory(target);
            else File.Copy(entry, target);
        }
        // The source may change while it is copied; a copy that differs from the review is never run.
        if (!Matches(manifest, copy, token)) throw new ProbeException("program_copy_incomplete");
        return Path.Combine(copy, Path.GetFileName(manifest.Source));
    }

    /// <summary>The copy a running clone was started from, still as it was reviewed.</summary>
    public string RequireReady(ProbeManifest manifest, CancellationToken token)
    {
        var layout = AppDataApplicationLayout.Current(manifest.Source) ?? throw new ProbeException("source_layout_unsupported");
        var copy = Path.Combine(store.CloneRoot(manifest.Id), Folder, Path.GetFileName(layout.VersionFolder));
        if (!Owned(manifest.Id) || !Matches(manifest, copy, token)) throw new ProbeException("program_copy_incomplete");
        return Path.Combine(copy, Path.GetFileName(manifest.Source));
    }

    public void Delete(Guid id, Func<uint> countProcesses, CancellationToken token)
    {
        if (!Owned(id)) return;
        if (countProcesses() != 0) throw new ProbeException("close_clone_before_delete");
        var folder = Path.Combine(store.CloneRoot(id), Folder);
        if (Directory.Exists(folder)) SandboxDataCleanup.Delete(folder, token);
        // The marker goes last, so an interrupted delete is still known to own the folder.
        File.Delete(Path.Combine(store.CloneRoot(id), Owner));
    }

    /// <summary>
    /// True when this clone's marker is present; a folder without it, or a marker that is a link
    /// or names another clone, belongs to something else.
    /// </summary>
    private bool Owned(Guid id)
    {
        var root = store.CloneRoot(id);
        var marker = Path.Combine(root, Owner);
        ProbeStore.RequirePlainAncestors(Path.Combine(root, Folder));
        if (!File.Exists(marker)) return Path.Exists(Path.Combine(root, Folder)) ? throw new ProbeException("program_cache_ownership_conflict") : false;
        if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(marker) != id.ToString("D"))
            throw new ProbeException("program_cache_ownership_conflict");
        return true;
    }

    /// <summary>The copy holds exactly one version folder, whose files are the reviewed ones.</summary>
    private static bool Matches(ProbeManifest manifest, string copy, CancellationToken token) =>
        Directory.Exists(copy) && Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(copy)!).Count() == 1
        && File.Exists(Path.Combine(copy, Path.GetFileName(manifest.Source)))
        && NativeFiles.Fingerprint(copy, token, true) == manifest.SourceFingerprint;
}

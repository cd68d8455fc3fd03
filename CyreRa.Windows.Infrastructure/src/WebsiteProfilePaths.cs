using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// Receipt paths are persisted data from a now-retired website clone record,
/// so deletion canonicalizes and bounds them before any process teardown.
/// </summary>
public static class WebsiteProfilePaths {
    /// <summary>
    /// A website can legitimately have no browser profile yet: signing out or
    /// deleting its session before Chrome creates the profile is treated as
    /// idempotent. Any filesystem object at any component is still rejected.
    /// </summary>
    public static bool HasNoData(string userData, Guid id) {
        // An empty id would make the root the shared user-data folder itself.
        if (id == Guid.Empty) throw new ProbeException("website_profile_path_outside_clone");
        string root = Path.GetFullPath(Path.Combine(userData, id.ToString("D")));
        bool rootExists = false;
        // Walks from the profile root up to the drive root; missing components are skipped, but
        // any existing link on the chain throws.
        for (string? current = root; current is not null; current = Path.GetDirectoryName(current)) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new ProbeException("website_profile_link_rejected");
            if (current == root) rootExists = true;
        }
        // True only when the root itself does not exist, even if its parents do.
        return !rootExists;
    }
    /// <summary>
    /// Receipt paths are persisted data from a now-retired website clone
    /// record, so deletion canonicalizes and bounds them before any process
    /// teardown.
    /// </summary>
    public static string Validate(string userData, Guid id, string path) {
        // Relative receipt paths are rejected so they cannot resolve against the current
        // directory.
        if (id == Guid.Empty || !Path.IsPathFullyQualified(path)) throw new ProbeException("website_profile_path_outside_clone");
        string root = Path.GetFullPath(Path.Combine(userData, id.ToString("D")));
        string full = Path.GetFullPath(path);
        string relative = Path.GetRelativePath(root, full);
        // Rejects the root itself, anything above it and other drives; only paths strictly inside
        // the clone's folder pass.
        if (Path.IsPathRooted(relative) || relative is "." or ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ProbeException("website_profile_path_outside_clone");
        return full;
    }
}

/*
 * Bundles workspaces, entries, clones and settings, as returned together by the repository's Read.
 */
namespace CyreRa.Windows.Core;

public sealed record DesktopSnapshot(
    IReadOnlyList<Workspace> Workspaces,
    IReadOnlyList<WorkspaceEntry> Entries,
    IReadOnlyList<CloneProfile> Clones,
    DesktopSettings Settings);

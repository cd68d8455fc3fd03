/*
 * Records for workspaces, their entries and clone profiles; an entry refers to its workspace, and
 * optionally to a clone, by Guid.
 */
namespace CyreRa.Windows.Core;

public sealed record Workspace(Guid Id, string Name);

public sealed record WorkspaceEntry(
    Guid Id,
    Guid WorkspaceId,
    EntryKind Kind,
    string Name,
    string Target,
    Guid? CloneId = null,
    string Note = "");

public sealed record CloneProfile(
    Guid Id,
    string Name,
    CloneKind Kind,
    string Source,
    CloneState State = CloneState.Creating,
    string IconPath = "",
    string ErrorCode = "");

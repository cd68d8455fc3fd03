/*
 * Stores workspaces, entries, clones and settings: Read returns the whole state as one snapshot,
 * and the other members each apply a change. Owners must dispose it.
 */
namespace CyreRa.Windows.Core;

public interface IWorkspaceRepository : IDisposable {
    DesktopSnapshot Read();
    void SaveWorkspace(Workspace workspace);
    void DeleteWorkspace(Guid id);
    void SetDefaultWorkspace(Guid id);
    void MoveEntry(Guid id, Guid beforeId);
    void SaveEntry(WorkspaceEntry entry);
    void RemoveEntry(Guid id);
    void SaveClone(CloneProfile clone);
    void CompleteCloneDeletion(Guid id);
    void SaveSettings(DesktopSettings settings);
    void AddClonesToWorkspace(Guid workspaceId, IReadOnlyList<Guid> cloneIds);
}

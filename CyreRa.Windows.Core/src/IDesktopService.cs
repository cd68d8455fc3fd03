/*
 * Front-end contract over the workspace repository and the clone lifecycle: create, retry, launch,
 * stop, delete and query clones, and launch or query workspace entries. Confirming an update takes
 * a NativeUpdateReview, the type ReviewNativeUpdateAsync returns. RecoverAsync takes an optional
 * callback that receives a CloneProfile. Application discovery and shortcut creation are the only
 * synchronous members.
 */
namespace CyreRa.Windows.Core;

public interface IDesktopService {
    IWorkspaceRepository Repository { get; }
    Task CreateCloneAsync(CloneProfile clone, CancellationToken token);
    Task<NativeUpdateReview> ReviewNativeUpdateAsync(Guid id, CancellationToken token);
    Task ConfirmNativeUpdateAsync(NativeUpdateReview report, CancellationToken token);
    Task RetryCloneAsync(Guid id, CancellationToken token);
    Task LaunchCloneAsync(Guid id, CancellationToken token);
    Task StopCloneAsync(Guid id, CancellationToken token);
    Task DeleteCloneAsync(Guid id, CancellationToken token);
    Task<string> CloneStatusAsync(Guid id, CancellationToken token);
    Task LaunchEntryAsync(WorkspaceEntry entry, CancellationToken token);
    Task<string> EntryStatusAsync(WorkspaceEntry entry, CancellationToken token);
    Task RecoverAsync(
        CancellationToken token,
        Action<CloneProfile>? starting = null);
    IReadOnlyList<DiscoveredApplication> DiscoverApplications();
    void CreateShortcut(CloneProfile clone);
}

/*
 * Opens a website clone from its profile, then closes, checks or deletes it by identifier.
 */
namespace CyreRa.Windows.Core;

public interface IWebsiteRuntime {
    Task OpenAsync(CloneProfile clone, CancellationToken token);
    Task CloseAsync(Guid id, CancellationToken token);
    bool IsOpen(Guid id);
    Task DeleteAsync(Guid id, CancellationToken token);
}

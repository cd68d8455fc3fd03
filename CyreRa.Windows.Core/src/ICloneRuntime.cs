/*
 * Drives a clone's runtime through a probe manifest: prepare, launch, query status, stop and
 * delete, each asynchronous and cancellable.
 */
namespace CyreRa.Windows.Core;

public interface ICloneRuntime {
    Task PrepareAsync(ProbeManifest manifest, CancellationToken cancellationToken);
    Task LaunchAsync(ProbeManifest manifest, CancellationToken cancellationToken);
    Task<RuntimeStatus> QueryAsync(ProbeManifest manifest, CancellationToken cancellationToken);
    Task StopAsync(ProbeManifest manifest, CancellationToken cancellationToken);
    Task DeleteAsync(ProbeManifest manifest, CancellationToken cancellationToken);
}

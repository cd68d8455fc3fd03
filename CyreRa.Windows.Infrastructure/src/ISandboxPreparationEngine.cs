/*
 * Contract to inspect a probe manifest, then count processes in and disable a box by Guid.
 */
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

public interface ISandboxPreparationEngine
{
    Task<PreparationBox> InspectAsync(ProbeManifest manifest, CancellationToken token);
    Task<uint> CountProcessesAsync(Guid id, CancellationToken token);
    Task DisableAsync(Guid id, CancellationToken token);
}

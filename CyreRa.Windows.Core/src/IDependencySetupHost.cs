/*
 * Inspects a setup component's state and installs it, returning an integer result.
 */
namespace CyreRa.Windows.Core;

public interface IDependencySetupHost {
    Task<ComponentState> InspectAsync(SetupComponent component, CancellationToken token);
    Task<int> InstallAsync(SetupComponent component, CancellationToken token);
}

/*
 * Installs a setup component only when the host reports it neither Ready nor Broken, then inspects
 * it again to confirm; each failure surfaces as a ProbeException carrying a code string.
 */
namespace CyreRa.Windows.Core;

public static class DependencySetup
{
    public static Task RunAsync(IDependencySetupHost host, CancellationToken token) =>
        RunComponentAsync(host, SetupComponent.Sandboxie, token);

    public static async Task RunComponentAsync(IDependencySetupHost host, SetupComponent component,
        CancellationToken token)
    {
        if (!Enum.IsDefined(component)) throw new ArgumentOutOfRangeException(nameof(component));
        token.ThrowIfCancellationRequested();
        var state = await host.InspectAsync(component, token);
        // A Broken component is never installed over, so only other non-Ready states reach
        // InstallAsync.
        if (state == ComponentState.Ready) return;
        if (state == ComponentState.Broken)
            throw new ProbeException("component_existing_installation_unavailable");
        var exitCode = await host.InstallAsync(component, token);
        // 1641 and 3010 are the Windows installer codes for a restart started or required, so they
        // are reported apart from other nonzero codes.
        if (exitCode is 1641 or 3010) throw new ProbeException("component_restart_required");
        if (exitCode != 0) throw new ProbeException("component_install_failed");
        if (await host.InspectAsync(component, token) != ComponentState.Ready)
            throw new ProbeException("component_verification_failed");
    }

    /// <summary>
    /// Sets SandboxiePath only with consent, a non-empty detected path and no path already stored;
    /// otherwise returns current unchanged.
    /// </summary>
    public static DesktopSettings Configure(DesktopSettings current, bool consent, string detectedPath) =>
        consent && !string.IsNullOrEmpty(detectedPath) && string.IsNullOrEmpty(current.SandboxiePath)
            ? current with { SandboxiePath = detectedPath, LicenseReviewed = true }
            : current;
}

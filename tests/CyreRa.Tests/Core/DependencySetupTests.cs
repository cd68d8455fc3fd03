using CyreRa.Windows.Core;
namespace CyreRa.Tests.Core;

public class DependencySetupTests {
    sealed class Host(int exitCode, params ComponentState[] states) : IDependencySetupHost {
        readonly Queue<ComponentState> states = new(states);
        public int Inspections, Installs;
        public Task<ComponentState> InspectAsync(SetupComponent component, CancellationToken token) {
            Inspections++;
            return Task.FromResult(states.Dequeue());
        }
        public Task<int> InstallAsync(SetupComponent component, CancellationToken token) {
            Installs++;
            return Task.FromResult(exitCode);
        }
    }

    [Theory]
    [InlineData(ComponentState.Ready, 0)]
    [InlineData(ComponentState.Missing, 1)]
    public async Task InstallsOnlyWhatIsNotReady(ComponentState first, int installs) {
        var host = new Host(0, first, ComponentState.Ready);
        await DependencySetup.RunComponentAsync(host, SetupComponent.WebView2, CancellationToken.None);
        Assert.Equal(installs, host.Installs);
    }

    [Theory]
    [InlineData(ComponentState.Broken, 0, ComponentState.Ready, 0, "component_existing_installation_unavailable")]
    [InlineData(ComponentState.Missing, 1641, ComponentState.Ready, 1, "component_restart_required")]
    [InlineData(ComponentState.Missing, 3010, ComponentState.Ready, 1, "component_restart_required")]
    [InlineData(ComponentState.Missing, 1603, ComponentState.Ready, 1, "component_install_failed")]
    [InlineData(ComponentState.Missing, 0, ComponentState.Broken, 1, "component_verification_failed")]
    public async Task Refuses(ComponentState first, int exitCode, ComponentState after, int installs, string code) {
        var host = new Host(exitCode, first, after);
        var error = await Assert.ThrowsAsync<ProbeException>(() => DependencySetup.RunAsync(host, CancellationToken.None));
        Assert.Equal((code, installs), (error.Code, host.Installs));
    }

    [Fact]
    public async Task UndefinedComponentIsRefusedBeforeInspection() {
        var host = new Host(0, ComponentState.Ready);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => DependencySetup.RunComponentAsync(host, (SetupComponent)99, CancellationToken.None));
        Assert.Equal(0, host.Inspections);
    }

    [Theory]
    [InlineData("", true, "C:/Sbie", "C:/Sbie", true)]
    [InlineData("D:/Old", true, "C:/Sbie", "D:/Old", false)]
    [InlineData("", false, "C:/Sbie", "", false)]
    [InlineData("", true, "", "", false)]
    public void ConfigureFillsOnlyAnEmptyPathWithConsent(string current, bool consent, string detected, string path, bool reviewed) {
        var result = DependencySetup.Configure(new DesktopSettings(SandboxiePath: current), consent, detected);
        Assert.Equal(new DesktopSettings(SandboxiePath: path, LicenseReviewed: reviewed), result);
    }
}

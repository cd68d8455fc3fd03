using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;

namespace CyreRa.Windows.Infrastructure.Setup;

/// <summary>
/// Folder is where the registered Sandboxie service runs from, or empty when none is registered.
/// </summary>
public sealed record SandboxieComponent(ComponentState State, string Folder);

/// <summary>
/// What Windows has registered of the two components, read fresh on every call.
/// </summary>
public static class InstalledComponents
{
    public static bool HasWebView2() => WebView2Registration() is not null;

    /// <summary>
    /// Ready needs the files SandboxieRuntime loads and both the service and its driver running;
    /// a registered installation short of that is Broken rather than Missing, so setup never
    /// installs over it.
    /// </summary>
    public static SandboxieComponent Sandboxie()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var service = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SbieSvc");
        if (service?.GetValue("ImagePath") is not string image) return new(ComponentState.Missing, "");
        var executable = ApplicationInstallationPaths.IconExecutable(image);
        var folder = Path.IsPathFullyQualified(executable) ? Path.GetDirectoryName(Path.GetFullPath(executable)) ?? "" : "";
        return new(HasFiles(folder) && ServicesRunning() ? ComponentState.Ready : ComponentState.Broken, folder);
    }

    /// <summary>
    /// The version shown for the configured folder: its files must be there (sandboxie_missing)
    /// and the service and driver running (component_service_unavailable).
    /// </summary>
    public static string SandboxieVersion(string folder)
    {
        if (!HasFiles(folder)) throw new ProbeException("sandboxie_missing");
        if (!ServicesRunning()) throw new ProbeException("component_service_unavailable");
        return FileVersionInfo.GetVersionInfo(Path.Combine(folder, "Start.exe")).FileVersion ?? "";
    }

    /// <summary>
    /// At start, a Sandboxie found ready is taken into the settings once native consent exists;
    /// the settings are written only when that changes them.
    /// </summary>
    public static void Configure(IWorkspaceRepository repository)
    {
        var settings = repository.Read().Settings;
        var sandboxie = Sandboxie();
        var configured = DependencySetup.Configure(settings, NativeConsentStore.HasCurrent(ProbeStore.DesktopRoot),
            sandboxie.State == ComponentState.Ready ? sandboxie.Folder : "");
        if (configured != settings) repository.SaveSettings(configured);
    }

    /// <summary>
    /// The Evergreen runtime's registration, per machine (32-bit view) or per user; "pv" holds
    /// its version, and an empty or zero version means it is not installed.
    /// </summary>
    private static string? WebView2Registration()
    {
        const string client = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            using var key = root.OpenSubKey(client);
            if (key?.GetValue("pv") is string version && version.Length > 0 && version != "0.0.0.0") return version;
        }
        return null;
    }

    private static bool HasFiles(string folder) => Path.IsPathFullyQualified(folder)
        && new[] { "SbieIni.exe", "Start.exe", "SbieDll.dll" }.All(name => File.Exists(Path.Combine(folder, name)));

    private static bool ServicesRunning() => Running("SbieSvc") && Running("SbieDrv");

    private static bool Running(string name)
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == 0) return false;
        try
        {
            var service = OpenService(manager, name, 0x0004);
            if (service == 0) return false;
            // SERVICE_STATUS: dwServiceType, then dwCurrentState; 4 is SERVICE_RUNNING.
            try { var status = new uint[7]; return QueryServiceStatus(service, status) && status[1] == 4; }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll")] private static extern bool QueryServiceStatus(nint service, [Out] uint[] status);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(nint handle);
}

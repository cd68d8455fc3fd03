/*
 * Holds the template definitions a sandbox configuration may use, merging a built-in set with
 * definitions read from an embedded JSON resource at type initialization. IsKnown and Matches look
 * names up in that combined table, both ignoring case; Matches also requires the settings to equal
 * a definition exactly once keys starting with "Tmpl." are removed. DiagnosticName limits which
 * template names may appear in output.
 */
using System.Text.Json;

namespace CyreRa.Windows.Infrastructure;

/// <summary>Only reviewed global template names are exported; any unrecognized value collapses to one diagnostic token.</summary>
public static class SandboxTemplatePolicy
{
    /// <summary>
    /// Outer keys are template names and inner keys setting names; both dictionaries ignore case,
    /// while value lists keep their order because Matches compares them in sequence.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Reviewed;

    /// <summary>Seeds the reviewed templates, then adds the embedded defaults.</summary>
    static SandboxTemplatePolicy()
    {
        Reviewed = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DefaultTemplates"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Template"] = ["RpcPortBindings", "SpecialImages", "COM", "WindowsExplorer", "ThirdPartyIsolation", "BlockSoftwareUpdaters", "BlockWinRM", "OpenWinInetCache", "CredentialUIBroker", "MSI_Lite"],
            },
            ["WindowsRasMan"] = new(StringComparer.OrdinalIgnoreCase) { ["OpenIpcPath"] = [@"\RPC Control\RasManLrpc"] },
            ["7zipShellEx"] = new(StringComparer.OrdinalIgnoreCase) { ["OpenIpcPath"] = ["*\\BaseNamedObjects*\\7zCompressMapping*", "*\\BaseNamedObjects*\\7zMap*"] },
            ["WeTypeIME"] = new(StringComparer.OrdinalIgnoreCase) { ["OpenPipePath"] = [@"\Device\NamedPipe\wetype.*"] },
            ["OnScreenKeyboard"] = new(StringComparer.OrdinalIgnoreCase) { ["OpenIpcPath"] = ["*\\BaseNamedObjects*\\UIA_CONNECT_EVENT_*", "*\\BaseNamedObjects*\\UIA_PIPEREADY_EVENT_*"], ["OpenFilePath"] = [@"\Device\NamedPipe\UIA_PIPE_*"] },
            ["WindowsLive"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenIpcPath"] = [@"\RPC Control\LiveIdSvc"],
                ["ClosedFilePath"] = ["%SystemRoot%\\System32\\IDStore.dll", "%SystemRoot%\\System32\\wlidprov.dll"],
                ["ClosedKeyPath"] = [@"\REGISTRY\MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\NetworkServiceTriggers\Triggers\bc90d167-9470-4139-a9ba-be0bbbf5b74d\CC105610-DA03-467E-BC73-5B9E2937458D"],
            },
            ["Edge_Fix"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["NormalFilePath"] = ["msedge.exe,%LocalAppData%\\Microsoft\\Edge\\User Data\\Default\\Secure Preferences"],
                ["FakeAdminRights"] = ["msedge.exe,n"],
            },
            ["OfficeLicensing"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenIpcPath"] = [@"\RPC Control\OSPPCTransportEndpoint-*", @"\RPC Control\SPPCTransportEndpoint-*"],
                ["UseDragDropHack"] = ["excel.exe,n"],
            },
            ["OfficeClickToRun"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["HostInjectDll"] = [@"\SboxHostDll.dll"],
                ["HostInjectDll64"] = [@"\SboxHostDll.dll"],
                ["HostInjectDllARM64"] = [@"\SboxHostDll.dll"],
                ["HostInjectProcess"] = ["OfficeClicktoRun.exe|ClickToRunSvc"],
                ["OpenIpcPath"] = [@"\RPC Control\C2RClientAPI_Server_System*", @"\RPC Control\ClickToRun_Pipeline*", @"\RPC Control\AppV-ISV-*"],
                ["BoxNameTitle"] = ["EXCEL.EXE,-", "MSACCESS.EXE,-", "MSPUB.EXE,-", "ONENOTE.EXE,-", "OUTLOOK.EXE,-", "POWERPNT.EXE,-", "WINWORD.EXE,-"],
            },
        };

        // A missing resource or unreadable JSON makes type initialization fail, so every later use
        // of the class throws.
        using var defaults = typeof(SandboxTemplatePolicy).Assembly.GetManifestResourceStream("CyreRa.Windows.Infrastructure.Compatibility.SandboxieDefaults-v1.18.8.json")!;
        foreach (var (name, settings) in JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(defaults)!)
        {
            // Add throws on a name already present, so a JSON template that repeats an inline
            // name, in any case, also fails initialization.
            Reviewed.Add(
                name,
                new(settings, StringComparer.OrdinalIgnoreCase));
        }
    }

    public static bool IsKnown(string name) => Reviewed.ContainsKey(name);

    /// <summary>
    /// Passes 1 to 48 ASCII letters, digits or underscores: "Edge_Fix" is kept, while "Office
    /// Licensing" (space) or a 49-character name becomes "unknown".
    /// </summary>
    public static string DiagnosticName(string name) => name.Length is > 0 and <= 48 &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? name : "unknown";

    public static bool Matches(string name, IReadOnlyDictionary<string, string[]> settings)
    {
        if (!Reviewed.TryGetValue(name, out var expected)) { return false; }
        // Drops "Tmpl."-prefixed keys before comparing; keys that differ only in case make
        // ToDictionary throw.
        var actual = settings.Where(x => !x.Key.StartsWith("Tmpl.", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        // Key counts must match as well, so an extra setting fails: WindowsRasMan matches only a
        // lone OpenIpcPath with the same single value.
        return actual.Count == expected.Count && expected.All(pair => actual.TryGetValue(pair.Key, out var values) &&
            values.SequenceEqual(pair.Value, StringComparer.OrdinalIgnoreCase));
    }
}

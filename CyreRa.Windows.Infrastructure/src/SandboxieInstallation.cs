using System.Security.Cryptography;
using System.Text;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// Fingerprints the engine files a clone depends on, so a changed or replaced Sandboxie is
/// revalidated before any clone is touched again.
/// </summary>
public static class SandboxieInstallation
{
    // The driver and service enforce the box; Start, SbieIni and SbieDll are what this program
    // runs and loads. Templates.ini is left out because its templates are compared one by one.
    private static readonly string[] EngineFiles = ["SbieDrv.sys", "SbieSvc.exe", "SbieDll.dll", "Start.exe", "SbieIni.exe"];

    public static string Fingerprint(string installation)
    {
        if (string.IsNullOrWhiteSpace(installation)) throw new ProbeException("sandboxie_missing");
        var folder = Path.GetFullPath(installation);
        var text = new StringBuilder();
        foreach (var name in EngineFiles)
        {
            var path = Path.Combine(folder, name);
            ProbeStore.RequirePlainAncestors(path);
            if (!File.Exists(path)) throw new ProbeException("sandboxie_missing");
            using var stream = File.OpenRead(path);
            text.Append(name).Append('\n').Append(stream.Length).Append('\n').Append(Convert.ToHexString(SHA256.HashData(stream))).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}

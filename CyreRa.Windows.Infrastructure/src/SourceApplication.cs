/*
 * Checks that a source executable chosen for an engine is acceptable and that it has not changed
 * since a manifest recorded it. Validate enforces the path and engine rules and returns the full
 * path. RequireUnchanged runs Validate again, then compares a fingerprint, the file's SHA-256 and
 * its file version with the manifest, throwing a ProbeException keyed by the first failure.
 * Fingerprint chooses between a layout-based and a directory-based fingerprint by engine.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

public static class SourceApplication {
    /// <summary>
    /// Returns uppercase hex, and RequireUnchanged compares it with plain string inequality, so
    /// stored hashes must be in the same case.
    /// </summary>
    public static string Hash(string path) {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static void RequireUnchanged(ProbeManifest manifest, CancellationToken token = default) {
        Validate(manifest.Source, manifest.Engine);
        // A manifest without a fingerprint gets its own error key, distinct from a changed source.
        if (string.IsNullOrEmpty(manifest.SourceFingerprint)) throw new ProbeException("legacy_probe_revalidation_required");
        if (Fingerprint(manifest.Source, manifest.Engine, token) != manifest.SourceFingerprint)
            throw new ProbeException("source_changed_revalidation_required");
        // A missing FileVersion counts as empty, so a manifest that recorded an empty version
        // still matches a file with no version info.
        if (Hash(manifest.Source) != manifest.SourceSha256 || (FileVersionInfo.GetVersionInfo(manifest.Source).FileVersion ?? "") != manifest.SourceVersion)
            throw new ProbeException("source_changed_revalidation_required");
    }

    /// <summary>
    /// Sandboxie sources that AppDataApplicationLayout recognizes use the layout's own fingerprint;
    /// every other case fingerprints the source's directory.
    /// </summary>
    public static string Fingerprint(string source, string engine, CancellationToken token) =>
        engine == "sandboxie" && AppDataApplicationLayout.Current(source) is { } layout
            ? layout.Fingerprint(token)
            : NativeFiles.Fingerprint(Path.GetDirectoryName(source)!, token, false);

    public static string Validate(string source, string engine) {
        if (!Path.IsPathFullyQualified(source) || !File.Exists(source)) throw new ProbeException("source_missing");
        string full = Path.GetFullPath(source);
        ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(full)!);
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new ProbeException("linked_source_rejected");
        string name = Path.GetFileName(full);
        var version = FileVersionInfo.GetVersionInfo(full);
        bool supported = engine switch {
            "chrome" => name.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase) && (version.ProductName ?? "").Contains("Google Chrome", StringComparison.OrdinalIgnoreCase),
            "sandboxie" => CommonApplications.HasDedicatedSandboxRules(full) || IsDesktopExecutable(full),
            _ => false
        };
        if (!supported) throw new ProbeException("unsupported_source");
        if (engine == "sandboxie") {
            // Sandboxie sources under roaming or local application data or Documents are refused
            // unless they match a recognized application layout.
            foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.MyDocuments }) {
                string location = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(location)) continue;
                // Adding the separator keeps a sibling such as C:\Users\a\Documents2\app.exe from
                // matching the prefix C:\Users\a\Documents\.
                string prefix = location.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && AppDataApplicationLayout.Current(full) is null)
                    throw new ProbeException("source_under_hidden_folder");
            }
        }
        return full;
    }

    private static bool IsDesktopExecutable(string path) {
        if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return false;
        try {
            using var stream = File.OpenRead(path);
            using var reader = new PEReader(stream);
            var headers = reader.PEHeaders;
            var characteristics = headers.CoffHeader.Characteristics;
            // Accepts only GUI-subsystem x86 or x64 images marked executable and not marked as
            // DLLs, so console programs and DLLs renamed to .exe fail.
            return headers.PEHeader?.Subsystem == Subsystem.WindowsGui
                && headers.CoffHeader.Machine is Machine.I386 or Machine.Amd64
                && (characteristics & Characteristics.ExecutableImage) != 0
                && (characteristics & Characteristics.Dll) == 0;
        } catch (BadImageFormatException) {
            // Malformed PE headers yield false rather than an exception.
            return false;
        }
    }
}

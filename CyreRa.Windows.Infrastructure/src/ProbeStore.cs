using System.Text.Json;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// One folder per clone under Root\Native, holding manifest.json and the clone's data; the probe
/// uses DefaultRoot and the desktop DesktopRoot, the two names SandboxConfigurationPolicy writes
/// into FileRootPath.
/// </summary>
public sealed class ProbeStore
{
    public ProbeStore(string root) => Root = Path.GetFullPath(root);
    public string Root { get; }
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRaDuoProbe");
    public static string DesktopRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRa");
    public string CloneRoot(Guid id) => Path.Combine(Root, "Native", id.ToString("N"));
    public string DataRoot(Guid id) => Path.Combine(CloneRoot(id), "Data");
    public string ManifestPath(Guid id) => Path.Combine(CloneRoot(id), "manifest.json");

    public void Create(ProbeManifest manifest)
    {
        var root = CloneRoot(manifest.Id);
        RequirePlainAncestors(root);
        // A clone root is only ever new: leftovers of another clone are never adopted or
        // overwritten.
        if (Path.Exists(root)) throw new ProbeException("identity_conflict");
        Directory.CreateDirectory(root);
        Save(manifest);
    }

    public void Save(ProbeManifest manifest)
    {
        var path = ManifestPath(manifest.Id);
        RequirePlainAncestors(path);
        WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(manifest));
    }

    /// <summary>
    /// Written to a unique .tmp name, flushed and moved over the old file, so a reader sees the
    /// previous or the new content but never a partial one.
    /// </summary>
    internal static void WriteAtomically(string path, byte[] content)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(content); file.Flush(true); }
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }

    public ProbeManifest Load(Guid id)
    {
        var path = ManifestPath(id);
        RequirePlainAncestors(path);
        if (!File.Exists(path)) throw new ProbeException("manifest_missing");
        ProbeManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<ProbeManifest>(File.ReadAllBytes(path)); }
        catch (JsonException) { throw new ProbeException("manifest_invalid"); }
        // A manifest naming another clone, schema, engine or state is foreign and never acted on.
        if (manifest is null || manifest.Schema != 1 || manifest.Id != id || manifest.Engine is not ("sandboxie" or "chrome") ||
            manifest.State is not ("preparing" or "ready" or "deleting" or "deleted") || !Path.IsPathFullyQualified(manifest.Source ?? ""))
            throw new ProbeException("manifest_invalid");
        return manifest;
    }

    /// <summary>
    /// The probe's delete names the clone twice, so a mistyped or pasted id cannot delete another
    /// clone.
    /// </summary>
    public void RequireConfirmation(Guid id, string confirmation)
    {
        if (!Guid.TryParse(confirmation, out var confirmed) || confirmed != id) throw new ProbeException("delete_confirmation_mismatch");
    }

    /// <summary>
    /// Missing components are skipped, so a path still to be created can be checked; any existing
    /// link or junction on the way throws.
    /// </summary>
    public static void RequirePlainAncestors(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new ProbeException("linked_directory_rejected"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    public static void DeletePlainTree(string path, CancellationToken token)
    {
        RequirePlainAncestors(path);
        if (Directory.Exists(path)) SandboxDataCleanup.Delete(path, token);
    }
}

/*
 * Keeps a clone's custom icon as three sibling files in Icons/<clone id> under the data root: the
 * .ico, a .base.png original and a .json design sidecar. Save writes the original, then the
 * sidecar, then the icon, and removes the set on failure. Read returns a default design for icons
 * outside this layout. Otherwise it requires all three files to agree and turns parse and IO
 * errors into ProbeException.
 */
using System.Text.Json;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

public sealed class CloneIconDesignStore {
    private readonly string dataRoot;
    private const string Prefix = "design-";
    public CloneIconDesignStore(string dataRoot) => this.dataRoot = dataRoot;
    private string Root(Guid id) => Path.Combine(Path.GetFullPath(dataRoot), "Icons", id.ToString("N"));
    /// <summary>
    /// Accepts only design-&lt;32 hex digits&gt;.ico directly inside this clone's folder, compared
    /// ignoring case; any other name, extension or folder, or an empty id, throws.
    /// </summary>
    private void RequireOwned(Guid id, string file) {
        if (id == Guid.Empty || !Path.IsPathFullyQualified(file) || !string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(file)), Root(id), StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(file).StartsWith(Prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(Path.GetFileNameWithoutExtension(file)[Prefix.Length..], "N", out _) ||
            !Path.GetExtension(file).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            throw new ProbeException("invalid_icon_design");
        RequirePlainFile(file);
    }
    public CloneIconDesign Read(CloneProfile clone) {
        var empty = new CloneIconDesign(clone.IconPath, "none", "", "star", "#F78A3B",
            1, 1, 1.5);
        if (string.IsNullOrWhiteSpace(clone.IconPath)) return empty;
        if (!string.Equals(Path.GetDirectoryName(clone.IconPath), Root(clone.Id),
            StringComparison.OrdinalIgnoreCase)) return empty;
        // This check runs before the prefix test, so a reparse point in the clone folder throws
        // even where a default design would otherwise be returned.
        RequirePlainFile(clone.IconPath);
        if (!Path.GetFileName(clone.IconPath).StartsWith(Prefix, StringComparison.Ordinal))
            return empty;
        RequireOwned(clone.Id, clone.IconPath);
        // Once the icon carries the design name, a missing sidecar is an error rather than a
        // reason to return the default.
        var file = Path.ChangeExtension(clone.IconPath, ".json")!;
        RequirePlainFile(file);
        if (!File.Exists(file)) throw new ProbeException("invalid_icon_design");
        try {
            RequirePlainFile(file);
            if (new FileInfo(file).Length > 16 * 1024) throw new ProbeException("invalid_icon_design");
            var design = JsonSerializer.Deserialize<CloneIconDesign>(File.ReadAllText(file))
                ?? throw new ProbeException("invalid_icon_design");
            design.Validate();
            // The sidecar must name the icon's own .base.png sibling, so it cannot point the
            // design at another image.
            var expectedOriginal = Path.ChangeExtension(clone.IconPath, ".base.png")!;
            if (!string.Equals(design.BaseImagePath, expectedOriginal, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(expectedOriginal)) throw new ProbeException("invalid_icon_design");
            RequirePlainFile(expectedOriginal);
            return design;
        }
        catch(Exception ex) when(ex is JsonException or IOException or UnauthorizedAccessException)
        { throw new ProbeException("invalid_icon_design"); }
    }
    /// <summary>
    /// The icon and the original must start with fixed four-byte and eight-byte signatures. A fresh
    /// random file name keeps CreateNew from meeting an existing design.
    /// </summary>
    public string Save(Guid id, CloneIconDesign design, byte[] icon, byte[] original) {
        design.Validate();
        if (id == Guid.Empty || icon.Length < 6 || !icon.AsSpan(0, 4).SequenceEqual<byte>([ 0, 0, 1, 0 ]) ||
            original.Length < 8 || !original.AsSpan(0, 8).SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10]))
            throw new ProbeException("invalid_icon_design");
        var dir = Root(id);
        ProbeStore.RequirePlainAncestors(dir);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, Prefix + Guid.NewGuid().ToString("N") + ".ico");
        var originalPath = Path.ChangeExtension(file, ".base.png")!;
        var sidecar = Path.ChangeExtension(file, ".json")!;
        // On any failure the three siblings are deleted and the exception is rethrown; if the
        // deletion itself throws, that exception propagates instead.
        try {
            Write(originalPath, original);
            Write(sidecar, JsonSerializer.SerializeToUtf8Bytes(design with { BaseImagePath = originalPath }));
            Write(file, icon);
            return file;
        }
        catch { RemoveUncommitted(id, file); throw; }
    }
    /// <summary>
    /// A missing file or folder counts as plain, so paths about to be created pass; only an
    /// existing reparse point throws.
    /// </summary>
    private static void RequirePlainFile(string path) {
        ProbeStore.RequirePlainAncestors(path);
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new ProbeException("invalid_icon_design"); }
        catch(FileNotFoundException) { } catch(DirectoryNotFoundException) { }
    }
    private static void Write(string path, byte[] bytes) { RequirePlainFile(path);using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        stream.Write(bytes);stream.Flush(true); }
    /// <summary>
    /// All three paths are checked before any deletion, so one rejected path stops every delete;
    /// missing files are skipped.
    /// </summary>
    public void RemoveUncommitted(Guid id, string file) {
        RequireOwned(id, file);
        var paths = new[] { file, Path.ChangeExtension(file, ".json")!, Path.ChangeExtension(file, ".base.png")! };
        foreach (var path in paths) RequirePlainFile(path);
        foreach (var path in paths) if (File.Exists(path)) File.Delete(path);
    }
}

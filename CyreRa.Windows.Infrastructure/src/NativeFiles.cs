using System.Security.Cryptography;
using System.Text;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// Fingerprints a program folder by the relative name of each entry and the size and content of
/// each file, so the same files give the same value wherever the folder lies (a program copy
/// matches its source).
/// </summary>
public static class NativeFiles
{
    /// <param name="recursive">false covers only the files beside the program, as for a folder
    /// shared with other programs or versions; true covers the whole tree.</param>
    public static string Fingerprint(string directory, CancellationToken token, bool recursive)
    {
        var root = Path.GetFullPath(directory);
        ProbeStore.RequirePlainAncestors(root);
        if (!Directory.Exists(root)) throw new ProbeException("source_missing");
        var text = new StringBuilder();
        foreach (var (entry, isDirectory) in Entries(root, recursive, token).Select(e => (Path.GetRelativePath(root, e.Path), e.IsDirectory)).OrderBy(e => e.Item1, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (isDirectory) { text.Append(entry).Append(Path.DirectorySeparatorChar).Append('\n'); continue; }
            using var stream = File.OpenRead(Path.Combine(root, entry));
            text.Append(entry).Append('\n').Append(stream.Length).Append('\n').Append(Convert.ToHexString(SHA256.HashData(stream))).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// A link anywhere in the covered files could point outside the program, so it makes the
    /// layout unsupported instead of being followed.
    /// </summary>
    internal static IEnumerable<(string Path, bool IsDirectory)> Entries(string root, bool recursive, CancellationToken token)
    {
        var directories = new Stack<string>([root]);
        while (directories.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                token.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                var isDirectory = (attributes & FileAttributes.Directory) != 0;
                if (isDirectory && !recursive) continue;
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new ProbeException("source_layout_unsupported");
                if (isDirectory) directories.Push(entry);
                yield return (entry, isDirectory);
            }
        }
    }
}

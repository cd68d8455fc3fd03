using System.Text.RegularExpressions;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// The Sandboxie steps a delete needs, each of which checks the box itself before acting.
/// </summary>
public interface ISandboxDeletionEngine
{
    /// <summary>Throws on a changed box; returns whether it is enabled.</summary>
    Task<bool> ValidateAsync(ProbeManifest manifest, CancellationToken token);
    Task<uint> CountProcessesAsync(Guid id, CancellationToken token);
    /// <summary>Sandboxie's phase-1 delete: moves the box's data folder aside in its parent.</summary>
    Task PrepareDeleteAsync(Guid id, CancellationToken token);
    Task DisableAsync(Guid id, CancellationToken token);
    Task DeleteProgramCopyAsync(Guid id, CancellationToken token);
}

/// <summary>
/// Deletes a ready Sandboxie clone, or resumes one left "deleting": each step can be repeated, so
/// a rerun after any interruption finishes the work from where it stopped.
/// </summary>
public sealed class SandboxDeletion(ProbeStore store, ISandboxDeletionEngine engine, Action<string>? progress)
{
    public async Task DeleteAsync(Guid id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var manifest = store.Load(id);
        if (manifest.Engine != "sandboxie" || manifest.State is not ("ready" or "deleting"))
            throw new ProbeException("unexpected_deletion_state");
        var enabled = await engine.ValidateAsync(manifest, token);
        // Checked before the mark, so a running clone stays ready and can still be stopped.
        await RequireStopped(id, token);
        // Saved before anything is removed, so the clone is never launched again as ready.
        if (manifest.State == "ready") store.Save(manifest = manifest with { State = "deleting" });
        progress?.Invoke("prepare_native");
        var data = store.DataRoot(id);
        var before = Prepared(id);
        // Only an enabled box can run the phase-1 delete; a disabled one is past that step or
        // was never used, and its data folder is removed directly below.
        if (enabled && Directory.Exists(data))
        {
            await engine.PrepareDeleteAsync(id, token);
            if (Directory.Exists(data)) throw new ProbeException("sandbox_prepare_incomplete");
            if (!Prepared(id).Except(before, StringComparer.OrdinalIgnoreCase).Any()) throw new ProbeException("sandbox_prepared_directory_missing");
        }
        progress?.Invoke("disable_native");
        await engine.DisableAsync(id, token);
        // Read back rather than trusted: files are removed only from a box that cannot start.
        if (await engine.ValidateAsync(manifest, token)) throw new ProbeException("sandbox_disable_failed");
        await engine.DeleteProgramCopyAsync(id, token);
        await RequireStopped(id, token);
        foreach (var directory in Prepared(id).Append(data).Where(Directory.Exists))
            SandboxDataCleanup.Delete(directory, token, progress);
        if (Directory.Exists(data) || Prepared(id).Count != 0) throw new ProbeException("sandbox_cleanup_incomplete");
        store.Save(manifest with { State = "deleted" });
    }

    private async Task RequireStopped(Guid id, CancellationToken token)
    {
        if (await engine.CountProcessesAsync(id, token) != 0) throw new ProbeException("close_clone_before_delete");
    }

    /// <summary>
    /// Phase 1 renames the data folder to __Delete_{box}_{hex} beside it. Besides those, the clone
    /// root holds only the data folder and the program copy; any other folder is not this
    /// clone's and stops the delete before anything is removed.
    /// </summary>
    private List<string> Prepared(Guid id)
    {
        var root = store.CloneRoot(id);
        ProbeStore.RequirePlainAncestors(root);
        var pattern = new Regex("^__Delete_" + Regex.Escape(CloneIdentity.BoxName(id)) + "_[0-9A-Fa-f]+$", RegexOptions.IgnoreCase);
        var prepared = new List<string>();
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            if (pattern.IsMatch(name)) prepared.Add(directory);
            else if (name is not ("Data" or AppDataProgramCache.Folder)) throw new ProbeException("unexpected_deletion_directory");
        }
        return prepared;
    }
}

/// <summary>
/// Removes one file for SandboxDataCleanup; a read-only file (kept so by a copy or by the program)
/// is made writable first, as Sandboxie's own delete does.
/// </summary>
internal static class SandboxFileRemoval
{
    internal static void Delete(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }
}

/// <summary>Removes one folder SandboxDataCleanup has emptied; never recursive.</summary>
internal static class SandboxDirectoryRemoval
{
    internal static void Delete(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        Directory.Delete(path, false);
    }
}

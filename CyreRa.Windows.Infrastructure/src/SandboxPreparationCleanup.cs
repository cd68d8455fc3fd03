/*
 * Guards deletion of a preparation clone and decides whether a clone configuration read back from
 * the engine may be written over again. SandboxPreparationPolicy accepts a configuration only when
 * its owner marker matches the clone id or, under durable intent, when only the initial
 * Enabled/ConfigLevel write is present, and every value list is a prefix of the committed one.
 * SandboxPreparationCleanup.DeleteAsync works on one manifest in the preparing state and repeats
 * the same checks (no running processes, only bookkeeping files and an empty Data folder, sandbox
 * not enabled) before and after disabling the sandbox and removing the data root. It saves the
 * manifest as deleted only if every check passes.
 */
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>Observed presence and runtime enablement for a prepared sandbox.</summary>
/// <param name="Exists">Whether the clone owns a prepared configuration.</param>
public sealed record PreparationBox(bool Exists, bool Enabled);

/// <summary>Validates existing clone configuration before another upstream configuration write can mutate it.</summary>
public static class SandboxPreparationPolicy
{
    /// <summary>Recognizes only the committed initial maintained configuration state after an ambiguous write.</summary>
    public static bool IsInitialWrite(IReadOnlyDictionary<string, string[]> actual) =>
        actual.Count > 0 && actual.All(pair => pair.Key.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
            ? SandboxConfigurationPolicy.Same(pair.Value, "n")
            : pair.Key.Equals("ConfigLevel", StringComparison.OrdinalIgnoreCase) &&
                SandboxConfigurationPolicy.Same(pair.Value, "10"));

    /// <summary>Accepts an absent owned section, the same durable intent being retried, or a reviewed prefix of a committed maintained section.</summary>
    public static void Validate(Guid id, IReadOnlyDictionary<string, string[]> expected, Dictionary<string, string[]> actual, bool durableIntent)
    {
        // Rebuilds the dictionary with a case-insensitive comparer so "duoownerid" or "ENABLED"
        // are found the same way as their canonical spelling.
        actual = new Dictionary<string, string[]>(actual, StringComparer.OrdinalIgnoreCase);
        // Ownership needs exactly one owner value equal to the id in 32-digit "N" form; a second
        // value or braced form counts as not owned.
        var owned = actual.TryGetValue("DuoOwnerId", out var ownerValues) &&
            ownerValues.SequenceEqual([id.ToString("N")], StringComparer.OrdinalIgnoreCase);
        // Without durable intent an unowned section is always rejected, even if it looks like the
        // initial write.
        var initialWrite = durableIntent && IsInitialWrite(actual);
        if (!owned && !initialWrite) { throw new ProbeException("sandbox_already_exists"); }
        foreach (var (key, values) in actual)
        {
            // Any key the committed configuration does not contain means something other than this
            // writer touched the section.
            if (!expected.TryGetValue(key, out var committed)) { throw new ProbeException("sandbox_configuration_changed"); }
            // Enabled=n passes whatever the committed value is, so a disabled state left by
            // cleanup or the initial write is not treated as drift.
            if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase) &&
                values.SequenceEqual(["n"], StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            // Each list must be a nonempty prefix of the committed one, ignoring case: with
            // committed [A,B,C], [A,B] passes, while [B], [A,B,C,D] and [] are rejected.
            if (values.Length == 0 || values.Length > committed.Length ||
                !values.SequenceEqual(committed.Take(values.Length), StringComparer.OrdinalIgnoreCase))
            {
                throw new ProbeException("sandbox_configuration_changed");
            }
        }
    }
}

/// <summary>Removes one exact-match preparation clone without durable product source data.</summary>
public sealed class SandboxPreparationCleanup
{
    /// <summary>
    /// Supplies the manifest plus the clone and data directory locations that every check below
    /// reads.
    /// </summary>
    private readonly ProbeStore store;
    private readonly ISandboxPreparationEngine engine;

    public SandboxPreparationCleanup(ProbeStore store, ISandboxPreparationEngine engine)
    {
        this.store = store;
        this.engine = engine;
    }

    /// <summary>
    /// Each step throws ProbeException on the first failed check and leaves the manifest unchanged;
    /// only the final Save records the deleted state.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var manifest = store.Load(id);
        // Only a sandbox-engine clone still in the preparing state may be deleted here; other
        // engines or later states are refused.
        if (manifest.Engine != "sandboxie" || manifest.State != "preparing")
        {
            throw new ProbeException("unexpected_deletion_state");
        }
        RequireEmptyData(id);
        // The first inspection decides whether there is a sandbox to disable at all.
        var before = await engine.InspectAsync(manifest, token);
        await RequireStopped(id, token);
        // Disabling happens only after confirming no processes run, so no live process is left in
        // a box whose configuration changes under it.
        if (before.Exists) { await engine.DisableAsync(id, token); }
        var disabled = await engine.InspectAsync(manifest, token);
        // A sandbox that still exists and reports enabled after the disable call stops the
        // deletion.
        if (disabled.Exists && disabled.Enabled) { throw new ProbeException("sandbox_disable_failed"); }
        await RequireStopped(id, token);
        RequireEmptyData(id);
        // Directory.Delete without recursion throws if the directory is not empty, so only an
        // empty data root is removed.
        if (Directory.Exists(store.DataRoot(id))) { Directory.Delete(store.DataRoot(id)); }
        token.ThrowIfCancellationRequested();
        // Repeats the inspection, process count and content checks after removal, catching a
        // sandbox re-enabled, restarted or repopulated meanwhile.
        disabled = await engine.InspectAsync(manifest, token);
        if (disabled.Exists && disabled.Enabled) { throw new ProbeException("sandbox_disable_failed"); }
        await RequireStopped(id, token);
        RequireEmptyData(id);
        // The data root reappearing after deletion means something recreated it concurrently.
        if (Directory.Exists(store.DataRoot(id))) { throw new ProbeException("sandbox_recreated_during_delete"); }
        store.Save(manifest with { State = "deleted" });
    }

    private async Task RequireStopped(Guid id, CancellationToken token)
    {
        if (await engine.CountProcessesAsync(id, token) != 0) { throw new ProbeException("close_clone_before_delete"); }
    }

    /// <summary>
    /// Allows only the manifest, the two intent and upgrade text files, .tmp files and an empty
    /// directory named exactly Data; names compare case-sensitively.
    /// </summary>
    private void RequireEmptyData(Guid id)
    {
        ProbeStore.RequirePlainAncestors(store.CloneRoot(id));
        foreach (var entry in Directory.EnumerateFileSystemEntries(store.CloneRoot(id)))
        {
            var attributes = File.GetAttributes(entry);
            // Reparse points are rejected before checking whether the entry is a directory, so a
            // linked Data folder is never looked into.
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) { throw new ProbeException("linked_data_rejected"); }
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                if (Path.GetFileName(entry) != "Data" || Directory.EnumerateFileSystemEntries(entry).Any())
                {
                    throw new ProbeException("preparation_contains_data_review_required");
                }
            }
            else
            {
                var name = Path.GetFileName(entry);
                if (name is not ("manifest.json" or "sandbox-creation-intent.txt" or "sandbox-config-upgrade.txt") &&
                    Path.GetExtension(entry) != ".tmp")
                {
                    throw new ProbeException("unexpected_deletion_entry");
                }
            }
        }
    }
}

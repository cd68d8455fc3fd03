/*
 * Manages per-clone Sandboxie boxes through the installation's SbieIni.exe and Start.exe tools. It
 * creates and configures each box, launches and queries processes in it, stops them, and answers
 * the callbacks that the deletion and preparation workflows make into it. Before any Start.exe
 * command runs, prepare, launch, query and stop compare the manifest's engine fingerprint with the
 * installation and run CheckEnvironment. They also check that the box's explicit settings match
 * what SandboxConfigurationPolicy computes for the manifest. Desktop-root stores add a legacy
 * settings upgrade, a DuoOwnerId key and a creation-intent file. SandboxProcessCounter counts gate
 * repairs, deletion and revalidation.
 */
using System.Diagnostics;
using System.Globalization;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// The ISandboxPreparationEngine members for counting and disabling forward to the
/// ISandboxDeletionEngine implementations, so both workflows share one code path for those steps.
/// </summary>
public sealed class SandboxieRuntime: ICloneRuntime, ISandboxDeletionEngine, ISandboxPreparationEngine
{
    private ProbeStore store;
    private string installation;
    private bool licenseReviewed;
    /// <summary>
    /// Receives stage names; this class reports only "validate_native" itself and hands the
    /// callback on to SandboxDeletion.
    /// </summary>
    private Action<string>? deletionProgress;
    private readonly ProcessRunner runner = new();
    /// <summary>
    /// Full paths to the two tools are resolved once in the constructor, so a relative installation
    /// path is fixed against the working directory at construction time.
    /// </summary>
    private readonly string ini;
    private readonly string start;
    /// <summary>
    /// Each single tool invocation is bounded by this timeout, not a whole operation.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    public SandboxieRuntime(ProbeStore store, string installation, bool licenseReviewed, Action<string>? deletionProgress = null)
    {
        this.store = store; this.installation = installation; this.licenseReviewed = licenseReviewed; this.deletionProgress = deletionProgress;
        ini = Path.Combine(Path.GetFullPath(this.installation), "SbieIni.exe");
        start = Path.Combine(Path.GetFullPath(this.installation), "Start.exe");
    }

    /// <summary>
    /// Splits tool output into trimmed, non-blank lines, e.g. "GlobalSettings\r\n  Box1 \r\n"
    /// becomes ["GlobalSettings", "Box1"].
    /// </summary>
    private static string[] Lines(string value) => value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Both helpers return only the Output of the run and share the per-command timeout and the
    /// caller's token.
    /// </summary>
    private async Task<string> Ini(CancellationToken token, params string[] arguments) =>
        (await runner.RunAsync(new Command(ini, arguments), CommandTimeout, token)).Output;
    private async Task<string> Start(CancellationToken token, params string[] arguments) =>
        (await runner.RunAsync(new Command(start, arguments), CommandTimeout, token)).Output;

    private bool IsDesktop => store.Root.Equals(Path.GetFullPath(ProbeStore.DesktopRoot), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The expected key-to-values map depends on whether the store uses the desktop root, so
    /// desktop and default clones get different settings.
    /// </summary>
    private Dictionary<string, string[]> Settings(ProbeManifest manifest) =>
        SandboxConfigurationPolicy.Settings(manifest, IsDesktop);

    /// <summary>
    /// Checks run in this order: license flag, tool files present, store root is either the desktop
    /// root or the default root, then a live query must list the GlobalSettings section. With
    /// launchPolicy false the method stops there and skips the template and global-rule review.
    /// </summary>
    private async Task CheckEnvironment(CancellationToken token, bool launchPolicy = true)
    {
        if (!licenseReviewed) throw new ProbeException("license_review_required");
        if (!File.Exists(ini) || !File.Exists(start)) throw new ProbeException("sandboxie_missing");
        if (!IsDesktop && !Path.GetFullPath(store.Root).Equals(Path.GetFullPath(ProbeStore.DefaultRoot), StringComparison.OrdinalIgnoreCase))
            throw new ProbeException("unexpected_probe_root");
        if (!Lines(await Ini(token, "query", "*")).Contains("GlobalSettings", StringComparer.OrdinalIgnoreCase))
            throw new ProbeException("sandboxie_query_failed");
        if (!launchPolicy) return;
        // The configuration reader is synchronous, so the section reads run on the thread pool
        // under the same token.
        await Task.Run(() =>
        {
            using var reader = new SandboxConfigurationReader(installation);
            var global = reader.ReadSection("GlobalSettings", true, token);
            var templates = reader.ReadSection("DefaultTemplates", false, token);
            // DefaultTemplates must match its reviewed form before its Template list is used to
            // decide which template sections to read.
            if (!SandboxTemplatePolicy.Matches("DefaultTemplates", templates))
                throw new ProbeException("sandbox_template_changed.DefaultTemplates");
            var acceptedTemplates = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
            var names = templates["Template"];
            if (global.TryGetValue("Template", out var globalTemplates))
            {
                // A global Template key is accepted only with 1 to 64 values; for example, an
                // empty key or 65 names fails with global_rules_need_review.Template.
                if (globalTemplates.Length > 64 || globalTemplates.Length == 0) throw new ProbeException("global_rules_need_review.Template");
                names = names.Concat(globalTemplates).ToArray();
            }
            // Distinct is case-insensitive like acceptedTemplates, so a name listed in both
            // DefaultTemplates and GlobalSettings is read once instead of making Add throw on a
            // duplicate key.
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Unknown names fail before their section is read, and the exception text uses
                // DiagnosticName rather than the raw name.
                if (!SandboxTemplatePolicy.IsKnown(name))
                    throw new ProbeException("sandbox_template_unreviewed." + SandboxTemplatePolicy.DiagnosticName(name));
                var section = reader.ReadSection("Template_" + name, false, token);
                if (!SandboxTemplatePolicy.Matches(name, section))
                    throw new ProbeException("sandbox_template_changed." + name);
                acceptedTemplates.Add(name, section);
            }
            // Global settings are checked against the accepted template contents; any conflict
            // fails with a code built from the whole conflict set.
            var conflicts = SandboxGlobalPolicy.FindConflicts(global, acceptedTemplates);
            if (conflicts.Count != 0) throw new ProbeException(SandboxGlobalPolicy.FailureCode(conflicts));
        }, token);
    }

    /// <summary>
    /// Each call opens its own reader on the thread pool and reads only the named box section.
    /// </summary>
    private Task<Dictionary<string, string[]>> ReadExplicit(string section, CancellationToken token) =>
        Task.Run(() => { using var reader = new SandboxConfigurationReader(installation); return reader.ReadSection(section, true, token); }, token);

    /// <summary>
    /// The flags choose the policy check: statusOnly and stopOnly use their looser validators only
    /// on desktop roots, and everything else uses Validate, which allowDisabled relaxes. For
    /// example, statusOnly on the default root still runs Validate with allowDisabled false. The
    /// result tells whether Enabled is "y".
    /// </summary>
    private async Task<bool> VerifyConfiguration(ProbeManifest manifest, CancellationToken token,
        bool allowDisabled = false, bool launchPolicy = true, bool statusOnly = false, bool stopOnly = false)
    {
        await CheckEnvironment(token, launchPolicy);
        // The clone's data root path must have plain ancestors before the box configuration is
        // trusted.
        ProbeStore.RequirePlainAncestors(store.DataRoot(manifest.Id));
        var box = CloneIdentity.BoxName(manifest.Id);
        var expected = Settings(manifest);
        var sections = await ReadExplicit(box, token);
        if (statusOnly && IsDesktop) SandboxConfigurationPolicy.ValidateForStatus(sections, expected);
        else if (stopOnly && IsDesktop) SandboxConfigurationPolicy.ValidateForStop(sections, expected);
        else SandboxConfigurationPolicy.Validate(sections, expected, allowDisabled);
        return SandboxConfigurationPolicy.Same(sections["Enabled"], "y");
    }

    /// <summary>
    /// Builds a SandboxConfigurationUpgrade from a reader, a writer and a lifecycle guard, with a
    /// state file under the clone root. enableAfter is passed straight through: true, false or null
    /// for leaving the enabled state to the upgrade.
    /// </summary>
    private async Task UpgradeConfiguration(ProbeManifest manifest, bool? enableAfter, CancellationToken token, bool launchPolicy = true)
    {
        RequireEngineUnchanged(manifest);
        await CheckEnvironment(token, launchPolicy);
        ProbeStore.RequirePlainAncestors(store.DataRoot(manifest.Id));
        var box = CloneIdentity.BoxName(manifest.Id);
        var upgrade = new SandboxConfigurationUpgrade(
            t => ReadExplicit(box, t),
            async (key, values, t) =>
            {
                // A null value list issues "set box key" with no value. A list of ["a", "b"]
                // issues "set key a" then "append key b", so the first write replaces old values.
                // Every write ends with a reload.
                if (values is null) await Ini(t, "set", box, key);
                else for (var index = 0; index < values.Length; index++)
                        await Ini(t, index == 0 ? "set" : "append", box, key, values[index]);
                await Start(t, "/reload");
            },
            // Re-read Sandboxie live in this callback immediately before each lifecycle step.
            (enabled, t) =>
            {
                t.ThrowIfCancellationRequested();
                // The guard repeats the fingerprint check and refuses any running process in the
                // box. When enabling, it also requires the box root to resolve to the clone's data
                // root.
                RequireEngineUnchanged(manifest);
                var count = SandboxProcessCounter.Count(installation, manifest.Id);
                // The count is formatted invariantly, e.g.
                // close_clone_before_configuration_repair.count_2.
                if (count != 0) throw new ProbeException("close_clone_before_configuration_repair.count_" + count.ToString(CultureInfo.InvariantCulture));
                if (enabled) SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
                return Task.CompletedTask;
            },
            Path.Combine(store.CloneRoot(manifest.Id), "sandbox-config-upgrade.txt"));
        await upgrade.ApplyAsync(Settings(manifest), enableAfter, token);
    }

    /// <summary>
    /// There are two paths: if the box already exists, it may be adopted as an interrupted
    /// preparation of this clone; otherwise, on desktop roots, an intent file is recorded first.
    /// Both paths then write the full configuration and verify it.
    /// </summary>
    public async Task PrepareAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        RequireEngineUnchanged(manifest);
        // Preparation is the final step before the clone root is precisely claimed, and that step is
        // intentionally a Sandboxie file move. Do not run suffix or empty-tree checks between here and
        // the claim; doing so could mistake the root just created by Sandboxie for unrelated data.
        await CheckEnvironment(cancellationToken);
        var box = CloneIdentity.BoxName(manifest.Id);
        var intent = Path.Combine(store.CloneRoot(manifest.Id), "sandbox-creation-intent.txt");
        if (Lines(await Ini(cancellationToken, "query", "*")).Contains(box, StringComparer.OrdinalIgnoreCase))
        {
            var existing = await ReadExplicit(box, cancellationToken);
            // A desktop box still in its legacy form is upgraded with enableAfter false and
            // re-read, so the adoption checks below see the current layout.
            if (IsDesktop && SandboxConfigurationPolicy.HasCompleteLegacySettings(existing, Settings(manifest)))
            {
                await UpgradeConfiguration(manifest, false, cancellationToken);
                existing = await ReadExplicit(box, cancellationToken);
            }
            var keys = existing.Keys.ToArray();
            // The box counts as ours only if DuoOwnerId holds exactly one value equal to the id in
            // "N" form (32 hex digits, no hyphens).
            var ours = keys.Contains("DuoOwnerId", StringComparer.OrdinalIgnoreCase)
                && existing["DuoOwnerId"].SequenceEqual([manifest.Id.ToString("N")], StringComparer.OrdinalIgnoreCase);
            // ConfigLevel is protected product metadata and cannot be declared in Disabled_ConfigLevel10;
            // the engine assigns it when preparation starts. Adoption therefore requires every other key
            // to remain within the exact set written by this implementation for an enabled clone.
            var initialWrite = manifest.State == "preparing" && File.Exists(intent)
                && (File.GetAttributes(intent) & FileAttributes.ReparsePoint) == 0
                && File.ReadAllText(intent) == manifest.Id.ToString("D")
                && SandboxPreparationPolicy.IsInitialWrite(existing);
            // Boxes under the default root are never adopted; a desktop box needs either ownership
            // or a matching initial-write state.
            if (!IsDesktop || (!ours && !initialWrite)) throw new ProbeException("sandbox_already_exists");
            var expected = Settings(manifest);
            // Every existing key must be expected. Enabled=n is tolerated, and any other key's
            // values must be a prefix of the expected list. For example, with expected
            // ["a","b","c"], the values ["a","b"] pass, while ["a","c"] or four values fail.
            foreach (var key in keys)
            {
                if (!expected.TryGetValue(key, out var expectedValues)) throw new ProbeException("sandbox_configuration_changed");
                var values = existing[key];
                if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                    && values.SequenceEqual(["n"])) continue;
                // DuoOwnerId is always written after Enabled=n. Until that exact value exists, no
                // durable operation fingerprint can have been created, so an observed prefix is safe.
                if (values.Length > expectedValues.Length || !values.SequenceEqual(expectedValues.Take(values.Length), StringComparer.OrdinalIgnoreCase))
                    throw new ProbeException("sandbox_configuration_changed");
            }
            // Processes must be gone before the configuration below is rewritten.
            if (SandboxProcessCounter.Count(installation, manifest.Id) != 0) throw new ProbeException("close_clone_before_delete");
        }
        else if (IsDesktop)
        {
            // Preparation may legitimately interrupt before a State.Save, so the state file is a
            // pessimistic guard rather than an absolute ownership proof. Establish the final clone
            // root boundary now and save this per-operation intent before creating a root box.
            ProbeStore.RequirePlainAncestors(store.CloneRoot(manifest.Id));
            // An existing intent file must be a regular file whose text is the id in "D" form;
            // anything else is treated as a changed configuration.
            if (File.Exists(intent))
            {
                if ((File.GetAttributes(intent) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(intent) != manifest.Id.ToString("D"))
                    throw new ProbeException("sandbox_configuration_changed");
            }
            else
            {
                // CreateNew fails if the file appeared meanwhile, and Flush(true) asks the OS to
                // write the id to disk before the box is created.
                using var stream = new FileStream(intent, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(System.Text.Encoding.UTF8.GetBytes(manifest.Id.ToString("D")));
                stream.Flush(true);
            }
        }
        // Write order is ConfigLevel, Enabled=n, DuoOwnerId on desktop, the remaining expected
        // settings, and Enabled=y last. The box therefore stays disabled until every setting is in
        // place, and the reload then applies it.
        await Ini(cancellationToken, "set", box, "ConfigLevel", "10");
        await Ini(cancellationToken, "set", box, "Enabled", "n");
        if (IsDesktop) await Ini(cancellationToken, "set", box, "DuoOwnerId", manifest.Id.ToString("N"));
        // Enabled is filtered here with an ordinal, case-sensitive comparison; it is written
        // separately afterwards.
        foreach (var (key, values) in Settings(manifest).Where(pair =>
            pair.Key != "Enabled"))
            for (var i = 0; i < values.Length; i++)
                await Ini(cancellationToken, i == 0 ? "set" : "append", box, key, values[i]);
        await Ini(cancellationToken, "set", box, "Enabled", "y");
        await Start(cancellationToken, "/reload");
        // After the reload, the full validation runs and the box root must resolve to the clone's
        // data root.
        await VerifyConfiguration(manifest, cancellationToken);
        SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
    }

    public async Task LaunchAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        // Readiness is read from the stored manifest, not from the argument, so a caller's stale
        // copy cannot launch a clone that is not ready.
        if (store.Load(manifest.Id).State != "ready") throw new ProbeException("clone_not_ready");
        RequireEngineUnchanged(manifest);
        SourceApplication.RequireUnchanged(manifest, cancellationToken);
        // Desktop boxes get any pending upgrade with enableAfter true before verification.
        if (IsDesktop) await UpgradeConfiguration(manifest, true, cancellationToken);
        await VerifyConfiguration(manifest, cancellationToken);
        SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
        // If processes are already running, RunningCloneOpen gets an activation delegate, which
        // re-queries the box's pids, and a start delegate. The start delegate repeats every check
        // and needs an existing ready program cache when the source uses an AppData layout. The
        // method returns without the polling below.
        if ((await QueryAsync(manifest, cancellationToken)).ProcessIds.Count > 0)
        {
            await RunningCloneOpen.RunAsync(async token => await WindowActivator.ActivateAsync(
                (await QueryAsync(manifest, token)).ProcessIds, async check => (await QueryAsync(manifest, check)).ProcessIds, token), async token =>
            {
                RequireEngineUnchanged(manifest);
                SourceApplication.RequireUnchanged(manifest, token);
                await VerifyConfiguration(manifest, token);
                SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
                var launchPath = AppDataApplicationLayout.Current(manifest.Source) is null
                    ? manifest.Source
                    : AppDataProgramCache.For(store).RequireReady(manifest, token);
                await Start(token, "/box:" + CloneIdentity.BoxName(manifest.Id), launchPath);
            }, cancellationToken);
            return;
        }
        SourceApplication.RequireUnchanged(manifest, cancellationToken);
        // On top of the fingerprint, the Start.exe file version must equal the version recorded in
        // the manifest.
        if (FileVersionInfo.GetVersionInfo(start).FileVersion != manifest.EngineVersion)
            throw new ProbeException("engine_changed_revalidation_required");
        var executable = manifest.Source;
        var layout = AppDataApplicationLayout.Current(manifest.Source);
        // For an AppData layout, the launched program is a cache copy that Prepare builds on the
        // thread pool, given a callback that counts the box's processes.
        if (layout is not null)
            executable = await Task.Run(
                () => AppDataProgramCache.For(store).Prepare(manifest, layout, () => SandboxProcessCounter.Count(installation, manifest.Id), cancellationToken),
                cancellationToken);
        // The source and configuration are checked again after a possibly long cache preparation,
        // just before Start.exe runs.
        SourceApplication.RequireUnchanged(manifest, cancellationToken);
        await VerifyConfiguration(manifest, cancellationToken);
        SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
        await Start(cancellationToken, "/box:" + CloneIdentity.BoxName(manifest.Id), executable);
        // Polls up to 15 times at 500 ms intervals, about 7.5 seconds plus query time, for at
        // least one process; otherwise it throws launch_not_observed.
        for (var attempt = 0; attempt < 15; attempt++)
        {
            if ((await QueryAsync(manifest, cancellationToken)).ProcessIds.Count > 0) return;
            await Task.Delay(500, cancellationToken);
        }
        throw new ProbeException("launch_not_observed");
    }

    /// <summary>
    /// Status is "stopped" when /listpids yields no ids and "processes_observed" otherwise; on
    /// desktop roots the config check uses the looser status validator.
    /// </summary>
    public async Task<RuntimeStatus> QueryAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        RequireEngineUnchanged(manifest);
        await VerifyConfiguration(manifest, cancellationToken, statusOnly: true);
        var pids = SandboxOutput.ParsePids(await Start(cancellationToken, "/box:" + CloneIdentity.BoxName(manifest.Id), "/listpids"));
        return new RuntimeStatus(pids.Count == 0 ? "stopped" : "processes_observed", pids);
    }

    public async Task StopAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        RequireEngineUnchanged(manifest);
        // Takes three delegates: a stop-level validation, a process counter that rechecks the
        // fingerprint, and a terminate action. The terminate action revalidates and rechecks the
        // root binding right before /terminate.
        await SandboxStopOperation.RunAsync(
            async token => await VerifyConfiguration(manifest, token, stopOnly: true),
            token =>
            {
                token.ThrowIfCancellationRequested();
                RequireEngineUnchanged(manifest);
                return Task.FromResult(SandboxProcessCounter.Count(installation, manifest.Id));
            },
            async token =>
            {
                await VerifyConfiguration(manifest, token, stopOnly: true);
                RequireEngineUnchanged(manifest);
                SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
                await Start(token, "/box:" + CloneIdentity.BoxName(manifest.Id), "/terminate");
            },
            cancellationToken);
    }

    private void RequireEngineUnchanged(ProbeManifest manifest)
    {
        // A manifest without a fingerprint must be revalidated, and any other mismatch with the
        // installation's current fingerprint is reported as an engine change.
        if (string.IsNullOrEmpty(manifest.EngineFingerprint))
            throw new ProbeException("legacy_probe_revalidation_required");
        if (SandboxieInstallation.Fingerprint(installation) != manifest.EngineFingerprint)
            throw new ProbeException("engine_changed_revalidation_required");
    }

    public async Task DeleteAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        deletionProgress?.Invoke("validate_native");
        await UpgradeBeforeDeletion(manifest, cancellationToken);
        // For a preparing clone, a non-empty data root means the box was used. The box must then
        // validate as enabled and idle, and it is saved as ready before full deletion. A missing
        // or empty data root goes to preparation cleanup instead.
        if (manifest.State == "preparing")
        {
            ProbeStore.RequirePlainAncestors(store.DataRoot(manifest.Id));
            if (Directory.Exists(store.DataRoot(manifest.Id)) && Directory.EnumerateFileSystemEntries(store.DataRoot(manifest.Id)).Any())
            {
                // Do not trust the stale preparing state once the sandbox has become usable;
                // reclassify the actual configuration first.
                RequireEngineUnchanged(manifest);
                // allowDisabled lets a disabled box pass validation, but a false result means the
                // data cannot be attributed to a finished box, so the method stops for review.
                if (!await VerifyConfiguration(manifest, cancellationToken, allowDisabled: true, launchPolicy: false))
                    throw new ProbeException("preparation_contains_data_review_required");
                SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
                if (SandboxProcessCounter.Count(installation, manifest.Id) != 0)
                    throw new ProbeException("close_clone_before_delete");
                // The stored state becomes ready so that SandboxDeletion, which receives only the
                // id, treats the clone as a finished box.
                store.Save(manifest with { State = "ready" });
            }
            else { await new SandboxPreparationCleanup(store, this).DeleteAsync(manifest.Id, cancellationToken); return; }
        }
        await new SandboxDeletion(store, this, deletionProgress).DeleteAsync(manifest.Id, cancellationToken);
    }

    public async Task DeleteProgramCopyAsync(Guid id, CancellationToken token)
    {
        // Without the program-cache owner file there is nothing to remove. Otherwise the box must
        // validate as disabled, because an enabled result throws before the cache is deleted.
        if (!File.Exists(Path.Combine(store.CloneRoot(id), "program-cache-owner.txt"))) return;
        var manifest = store.Load(id);
        if (await VerifyConfiguration(manifest, token, true, false))
            throw new ProbeException("sandbox_disable_failed");
        AppDataProgramCache.For(store).Delete(id, () => SandboxProcessCounter.Count(installation, id), token);
    }

    private async Task UpgradeBeforeDeletion(ProbeManifest manifest, CancellationToken token)
    {
        // Only desktop clones not yet deleted are upgraded, with launch rules skipped and
        // enableAfter null.
        if (!IsDesktop || manifest.State == "deleted") return;
        RequireEngineUnchanged(manifest);
        await CheckEnvironment(token, launchPolicy: false);
        if (SandboxConfigurationPolicy.HasCompleteLegacySettings(await ReadExplicit(CloneIdentity.BoxName(manifest.Id), token), Settings(manifest)))
            await UpgradeConfiguration(manifest, null, token, launchPolicy: false);
    }

    public async Task RequireStoppedForDeletionAsync(ProbeManifest manifest, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The stored state decides the early return for deleted clones; the argument's state then
        // selects inspection for preparing clones or a disabled-tolerant validation for the rest.
        if (store.Load(manifest.Id).State == "deleted") return;
        await UpgradeBeforeDeletion(manifest, token);
        RequireEngineUnchanged(manifest);
        if (manifest.State == "preparing") await InspectPreparationAsync(manifest, token);
        else if (manifest.State != "deleted") await VerifyConfiguration(manifest, token, true, false);
        else return;
        // Whichever check ran, the box must have no processes before deletion proceeds.
        if (SandboxProcessCounter.Count(installation, manifest.Id) != 0)
            throw new ProbeException("close_clone_before_delete");
    }

    public async Task RequireStoppedForRevalidationAsync(ProbeManifest candidate, CancellationToken token)
    {
        RequireEngineUnchanged(candidate);
        // Launch policy is enforced unless the candidate is being deleted.
        await CheckEnvironment(token, launchPolicy: candidate.State != "deleting");
        ProbeStore.RequirePlainAncestors(store.DataRoot(candidate.Id));
        var sections = await ReadExplicit(CloneIdentity.BoxName(candidate.Id), token);
        // A desktop box still in legacy form needs only to be upgradeable, plus a root binding
        // check if it is enabled, rather than full validation.
        if (IsDesktop && SandboxConfigurationPolicy.HasCompleteLegacySettings(sections, Settings(candidate)))
        {
            SandboxConfigurationPolicy.RequireUpgradeable(sections, Settings(candidate));
            if (SandboxConfigurationPolicy.Same(sections["Enabled"], "y"))
                SandboxProcessCounter.RequireRoot(installation, candidate.Id, store.DataRoot(candidate.Id));
        }
        else if (candidate.State == "preparing")
            await InspectPreparationAsync(candidate, token);
        else await VerifyConfiguration(candidate, token, candidate.State == "deleting", candidate.State != "deleting");
        if (SandboxProcessCounter.Count(installation, candidate.Id) != 0)
            throw new ProbeException("close_clone_before_revalidation");
    }

    /// <summary>
    /// Preparation inspection applies only to desktop roots. A box absent from the query yields
    /// (false, false). Otherwise the policy validates the sections, taking into account whether a
    /// matching regular intent file exists, and the result reports whether Enabled is exactly "y".
    /// </summary>
    private async Task<PreparationBox> InspectPreparationAsync(ProbeManifest manifest, CancellationToken token)
    {
        RequireEngineUnchanged(manifest);
        await CheckEnvironment(token, launchPolicy: false);
        if (!IsDesktop) throw new ProbeException("incomplete_creation_review_required");
        ProbeStore.RequirePlainAncestors(store.CloneRoot(manifest.Id));
        var box = CloneIdentity.BoxName(manifest.Id);
        if (!Lines(await Ini(token, "query", "*")).Contains(box, StringComparer.OrdinalIgnoreCase))
            return new PreparationBox(false, false);
        var sections = await ReadExplicit(box, token);
        var intent = Path.Combine(store.CloneRoot(manifest.Id), "sandbox-creation-intent.txt");
        var durableIntent = File.Exists(intent) && (File.GetAttributes(intent) & FileAttributes.ReparsePoint) == 0
            && File.ReadAllText(intent) == manifest.Id.ToString("D");
        SandboxPreparationPolicy.Validate(manifest.Id, Settings(manifest), sections, durableIntent);
        return new PreparationBox(true, sections.TryGetValue("Enabled", out var enabled) && enabled.SequenceEqual(["y"], StringComparer.OrdinalIgnoreCase));
    }

    Task<PreparationBox> ISandboxPreparationEngine.InspectAsync(ProbeManifest manifest, CancellationToken token) =>
        InspectPreparationAsync(manifest, token);

    Task<uint> ISandboxPreparationEngine.CountProcessesAsync(Guid id, CancellationToken token) =>
        ((ISandboxDeletionEngine)this).CountProcessesAsync(id, token);

    Task ISandboxPreparationEngine.DisableAsync(Guid id, CancellationToken token) =>
        ((ISandboxDeletionEngine)this).DisableAsync(id, token);

    async Task<bool> ISandboxDeletionEngine.ValidateAsync(ProbeManifest manifest, CancellationToken token)
    {
        RequireEngineUnchanged(manifest);
        // Deleting manifests may be disabled; an enabled box must also resolve to the clone's data
        // root.
        var enabled = await VerifyConfiguration(manifest, token, manifest.State == "deleting", false);
        if (enabled) SandboxProcessCounter.RequireRoot(installation, manifest.Id, store.DataRoot(manifest.Id));
        return enabled;
    }

    Task<uint> ISandboxDeletionEngine.CountProcessesAsync(Guid id, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The manifest is loaded from the store by id, so the fingerprint check uses the persisted
        // record.
        RequireEngineUnchanged(store.Load(id));
        return Task.FromResult(SandboxProcessCounter.Count(installation, id));
    }

    async Task ISandboxDeletionEngine.PrepareDeleteAsync(Guid id, CancellationToken token)
    {
        RequireEngineUnchanged(store.Load(id));
        // Strict validation: disabled boxes are rejected here, and the root binding is required
        // before Start.exe is asked to run phase one of a silent delete.
        await VerifyConfiguration(store.Load(id), token, false, false);
        SandboxProcessCounter.RequireRoot(installation, id, store.DataRoot(id));
        await Start(token, "/box:" + CloneIdentity.BoxName(id), "delete_sandbox_silent_phase1");
    }

    async Task ISandboxDeletionEngine.DisableAsync(Guid id, CancellationToken token)
    {
        // Sets Enabled to n and reloads; no fingerprint or configuration check runs here, so
        // callers do those first.
        await Ini(token, "set", CloneIdentity.BoxName(id), "Enabled", "n");
        await Start(token, "/reload");
    }
}

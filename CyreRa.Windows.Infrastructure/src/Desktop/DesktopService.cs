/*
 * Runs the lifecycle of workspace clones (website, Sandboxie and Chrome kinds): creating,
 * launching, stopping, deleting, revalidating after updates, reporting status and resuming
 * unfinished work. Two records describe each native clone and must agree: the CloneProfile in the
 * repository and a manifest kept in the ProbeStore, and each carries its own state string.
 * Creation saves the profile as Creating, prepares the manifest, then marks the profile Ready or
 * Failed. Deletion checks that the clone is closed, marks it Deleting, removes profile data and
 * icon, then drops the record. Most clone operations run one at a time through a single-slot
 * semaphore, and failures become short codes that are saved on the profile and appended to
 * diagnostics logs.
 */
using System.ComponentModel;
using System.Diagnostics;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

public sealed class DesktopService : IDesktopService, IDeletionProgressSource, IDisposable
{
    /// <summary>
    /// Optional authorization callbacks run before Pro-gated and shortcut operations; a null
    /// callback means no check is made.
    /// </summary>
    IWebsiteRuntime websites; string executablePath; Action? authorizePro, authorizeShortcut;
    public DesktopService(IWorkspaceRepository repository, IWebsiteRuntime websites, string dataRoot,
        string executablePath, Action? authorizePro = null, Action? authorizeShortcut = null)
    { this.websites = websites; this.executablePath = executablePath; this.authorizePro = authorizePro; this.authorizeShortcut = authorizeShortcut; Repository = repository; store = new ProbeStore(dataRoot); }

    public IWorkspaceRepository Repository { get; }

    /// <summary>
    /// Reads the repository fresh on each call, so a profile saved earlier in the same operation is
    /// seen; an unknown id throws clone_missing.
    /// </summary>
    CloneProfile Profile(Guid id) => Repository.Read().Clones.SingleOrDefault(c => c.Id == id) ?? throw new ProbeException("clone_missing");

    /// <summary>
    /// Chooses the runtime from the clone kind; websites have no native runtime and throw
    /// unsupported_source. Only the Sandboxie runtime receives the progress callback, and it needs
    /// a configured Sandboxie path.
    /// </summary>
    ICloneRuntime Runtime(CloneProfile profile, Action<string>? progress = null)
    {
        var settings = Repository.Read().Settings;
        return profile.Kind switch
        {
            CloneKind.Sandboxie => string.IsNullOrWhiteSpace(settings.SandboxiePath) ? throw new ProbeException("sandboxie_missing") : new SandboxieRuntime(store, settings.SandboxiePath, settings.LicenseReviewed, progress),
            CloneKind.Chrome => new ChromeRuntime(store),
            _ => throw new ProbeException("unsupported_source"),
        };
    }

    /// <summary>
    /// The gate allows one operation at a time and waiting on it can be cancelled; release is in
    /// finally, so a failed operation never leaves it held. It is not re-entrant: code already
    /// inside the gate must call FinishCreate and FinishDelete directly, not the public wrappers,
    /// or it would wait on itself.
    /// </summary>
    async Task Serialized(Func<Task> operation, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { await operation(); }
        finally { gate.Release(); }
    }

    public async Task CreateCloneAsync(CloneProfile clone, CancellationToken token)
        => await Serialized(async () =>
        {
            if (Repository.Read().Clones.Any(c => c.Id == clone.Id)) throw new ProbeException("identity_conflict");
            if (clone.Kind != CloneKind.Website && !NativeConsentStore.HasCurrent(store.Root)) throw new ProbeException("clone_agreement_required");
            // The Creating state is saved before any work, so if the process stops partway,
            // RecoverAsync finds the clone and resumes it.
            Repository.SaveClone(clone with { State = CloneState.Creating, ErrorCode = "" });
            await FinishCreate(clone.Id, token);
        }, token);

    /// <summary>
    /// Retry-safe creation: a manifest already in "ready" skips preparation, so running this again
    /// after a partial failure only repeats the missing steps. Any failure, cancellation included,
    /// saves the profile as Failed with its code, logs it and rethrows.
    /// </summary>
    async Task FinishCreate(Guid id, CancellationToken token)
    {
        var clone = Profile(id);
        try
        {
            token.ThrowIfCancellationRequested();
            if (clone.State == CloneState.Deleting) throw new ProbeException("deletion_pending");
            // Website clones only need their source to parse as a web URI; no manifest or runtime
            // is involved.
            if (clone.Kind == CloneKind.Website) ProbeArguments.WebUri(clone.Source);
            else await Task.Run(async () =>
            {
                var manifest = EnsureManifest(clone, token);
                if (manifest.State == "preparing")
                {
                    await Runtime(clone).PrepareAsync(manifest, token);
                    store.Save(manifest with { State = "ready" });
                }
                else if (manifest.State != "ready") throw new ProbeException("deletion_pending");
            }, token);
            Repository.SaveClone(clone with { State = CloneState.Ready, ErrorCode = "" });
        }
        catch (Exception exception) { Repository.SaveClone(clone with { State = CloneState.Failed, ErrorCode = ErrorCode(exception) }); Log("create", id, exception); throw; }
    }

    /// <summary>
    /// Reuses an existing manifest only if it names the same full source path (case-insensitive)
    /// and the same engine; otherwise it throws identity_changed instead of preparing over a
    /// different application.
    /// </summary>
    ProbeManifest EnsureManifest(CloneProfile clone, CancellationToken token)
    {
        if (File.Exists(store.ManifestPath(clone.Id)))
        {
            var existing = store.Load(clone.Id);
            if (!existing.Source.Equals(Path.GetFullPath(clone.Source), StringComparison.OrdinalIgnoreCase)
                || existing.Engine != Engine(clone))
                throw new ProbeException("identity_changed");
            return existing;
        }
        var engine = Engine(clone);
        var source = SourceApplication.Validate(clone.Source, engine);
        var settings = Repository.Read().Settings;
        if (engine == "sandboxie" && !settings.LicenseReviewed) throw new ProbeException("license_review_required");
        var engineFingerprint = engine == "sandboxie" ? SandboxieInstallation.Fingerprint(settings.SandboxiePath) : "";
        // New manifests start at version 1 in "preparing", holding the source fingerprint,
        // SHA-256, file version and, for Sandboxie, the engine fingerprint and the version of
        // Start.exe.
        var manifest = new ProbeManifest(1, clone.Id, engine, source, "preparing")
        {
            SourceFingerprint = SourceApplication.Fingerprint(source, engine, token),
            SourceSha256 = SourceApplication.Hash(source),
            SourceVersion = FileVersionInfo.GetVersionInfo(source).FileVersion ?? "",
            EngineVersion = engine == "sandboxie" ? FileVersionInfo.GetVersionInfo(Path.Combine(settings.SandboxiePath, "Start.exe")).FileVersion ?? "" : "",
            EngineFingerprint = engineFingerprint,
        };
        store.Create(manifest);
        return manifest;
    }

    /// <summary>
    /// Every kind other than Chrome maps to "sandboxie"; website clones never reach the callers
    /// that use this.
    /// </summary>
    static string Engine(CloneProfile clone) => clone.Kind == CloneKind.Chrome ? "chrome" : "sandboxie";

    /// <summary>
    /// Builds a NativeRevalidation from two delegates: one rebuilds the manifest from the same
    /// source with fresh hashes, fingerprints and versions, and the other requires the clone to be
    /// closed. Settings are read once here and shared by both delegates.
    /// </summary>
    NativeRevalidation Revalidator(CloneProfile clone)
    {
        var settings = Repository.Read().Settings;
        return new(store, (previous, token) =>
        {
            // Reselect the same listed source; this deliberately does not run broad discovery.
            var source = SourceApplication.Validate(previous.Source, previous.Engine);
            // If the re-selected source no longer resolves to the profile's full source path, or
            // the engine differs, it throws identity_changed.
            if (previous.Engine != Engine(clone) || !source.Equals(Path.GetFullPath(clone.Source), StringComparison.OrdinalIgnoreCase))
                throw new ProbeException("identity_changed");
            return previous with
            {
                SourceSha256 = SourceApplication.Hash(source),
                SourceVersion = FileVersionInfo.GetVersionInfo(source).FileVersion ?? "",
                SourceFingerprint = SourceApplication.Fingerprint(source, previous.Engine, token),
                EngineFingerprint = previous.Engine == "sandboxie"
                    ? SandboxieInstallation.Fingerprint(settings.SandboxiePath) : "",
                EngineVersion = previous.Engine == "sandboxie"
                    ? FileVersionInfo.GetVersionInfo(Path.Combine(settings.SandboxiePath, "Start.exe")).FileVersion ?? "" : "",
            };
        }, async (candidate, token) =>
        {
            // The revalidation contract requires both native kinds to be closed before any
            // copy, inspection, or promotion.
            if (clone.Kind == CloneKind.Sandboxie)
                await ((SandboxieRuntime)Runtime(clone)).RequireStoppedForRevalidationAsync(candidate, token);
            else
            {
                // Chrome clones count as closed only when the runtime reports "not_started" or
                // "stopped".
                var status = await Runtime(clone).QueryAsync(candidate, token);
                if (status.State is not ("not_started" or "stopped"))
                    throw new ProbeException("close_clone_before_revalidation");
            }
        });
    }

    /// <summary>
    /// Authorization runs before the gate is entered. The report is set only inside the gated work,
    /// so the null-forgiving return is reached only after that work has completed without throwing.
    /// </summary>
    public async Task<NativeUpdateReview> ReviewNativeUpdateAsync(Guid id, CancellationToken token)
    {
        authorizePro?.Invoke();
        NativeUpdateReview? report = null;
        await Serialized(async () =>
        {
            var clone = Profile(id);
            if (clone.Kind == CloneKind.Website) throw new ProbeException("unsupported_source");
            if (clone.State != CloneState.Ready) throw new ProbeException("clone_not_ready");
            report = await Task.Run(() => Revalidator(clone).ReviewAsync(id, token), token);
        }, token);
        return report!;
    }

    /// <summary>
    /// Unlike the review step, authorization here runs inside the gate. After a successful
    /// confirmation the stored error code is cleared while the state stays as it is.
    /// </summary>
    public Task ConfirmNativeUpdateAsync(NativeUpdateReview report, CancellationToken token)
        => Serialized(async () =>
        {
            authorizePro?.Invoke();
            var clone = Profile(report.Previous.Id);
            if (clone.Kind == CloneKind.Website) throw new ProbeException("unsupported_source");
            if (clone.State != CloneState.Ready) throw new ProbeException("clone_not_ready");
            await Task.Run(() => Revalidator(clone).ConfirmAsync(report, token), token);
            Repository.SaveClone(clone with { ErrorCode = "" });
        }, token);

    /// <summary>
    /// Deleting clones finish deletion; Ready clones are left alone; any other state (Creating or
    /// Failed) retries creation.
    /// </summary>
    public Task RetryCloneAsync(Guid id, CancellationToken token)
        => Serialized(async () =>
        {
            if (Profile(id).State == CloneState.Deleting) await FinishDelete(id, token);
            else if (Profile(id).State != CloneState.Ready) await FinishCreate(id, token);
        }, token);

    public Task LaunchCloneAsync(Guid id, CancellationToken token) => LaunchAuthorizedAsync(id, authorizePro, token);
    /// <summary>
    /// Shortcut launches use the shortcut callback when one is given, otherwise the Pro callback.
    /// </summary>
    public Task LaunchShortcutAsync(Guid id, CancellationToken token) => LaunchAuthorizedAsync(id, authorizeShortcut ?? authorizePro, token);
    Task LaunchAuthorizedAsync(Guid id, Action? authorize, CancellationToken token)
        => Serialized(async () =>
        {
            authorize?.Invoke();
            var clone = Profile(id);
            // Only Ready clones can be launched.
            if (clone.State != CloneState.Ready) throw new ProbeException("clone_not_ready");
            try
            {
                if (clone.Kind == CloneKind.Website)
                    await websites.OpenAsync(clone, token);
                else await Task.Run(() => Runtime(clone).LaunchAsync(store.Load(id), token), token);
                // A stale error code is cleared only when one is set, which avoids a repository
                // write on every successful launch.
                if (!string.IsNullOrEmpty(clone.ErrorCode)) Repository.SaveClone(clone with { ErrorCode = "" });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Repository.SaveClone(clone with { ErrorCode = ErrorCode(exception) }); Log("launch", id, exception); throw; }
        }, token);

    /// <summary>
    /// Stopping has no authorization or Ready check, so a clone in any state can be asked to stop.
    /// </summary>
    public Task StopCloneAsync(Guid id, CancellationToken token)
        => Serialized(async () =>
        {
            var clone = Profile(id);
            try
            {
                if (clone.Kind == CloneKind.Website)
                    await websites.CloseAsync(id, token);
                else await Task.Run(() => Runtime(clone).StopAsync(store.Load(id), token), token);
                if (!string.IsNullOrEmpty(clone.ErrorCode)) Repository.SaveClone(clone with { ErrorCode = "" });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Repository.SaveClone(clone with { ErrorCode = ErrorCode(exception) }); Log("stop", id, exception); throw; }
        }, token);

    public Task DeleteCloneAsync(Guid id, CancellationToken token) => Serialized(() => FinishDelete(id, token), token);

    public event Action<Guid, string>? DeletionProgress;

    /// <summary>
    /// The stage field names the step that website errors are wrapped with. Progress ignores a
    /// stage repeated back to back and records how long the previous stage took: calls at 5 ms for
    /// validate_native and 45 ms for profile_cleanup add "start:5" and then "validate_native:40".
    /// </summary>
    async Task FinishDelete(Guid id, CancellationToken token)
    {
        var clone = Profile(id);
        string stage = "save_state"; var watch = Stopwatch.StartNew(); var timings = new List<string>();
        string lastStage = "start"; long lastTime = 0;
        void Progress(string value)
        {
            if (value == lastStage) return;
            var total = watch.ElapsedMilliseconds; timings.Add($"{lastStage}:{total - lastTime}");
            lastTime = total; lastStage = value; DeletionProgress?.Invoke(id, value);
        }
        // Browser deletion events arrive for every clone, so only events for this id are
        // forwarded.
        void BrowserProgress(Guid target, string value) { if (target == id) Progress(value); }

        // The handler is attached only while this deletion runs and is removed in finally.
        var browserProgress = websites as IDeletionProgressSource;
        if (browserProgress != null) browserProgress.DeletionProgress += BrowserProgress;
        try
        {
            Progress("validate_native");
            if (clone.Kind != CloneKind.Website)
                await Task.Run(async () =>
                {
                    // A missing manifest next to an existing clone root, whether file or
                    // directory, stops deletion with manifest_missing; if neither exists there is
                    // nothing native to check.
                    if (!File.Exists(store.ManifestPath(id)))
                    {
                        if (Directory.Exists(store.CloneRoot(id)) || File.Exists(store.CloneRoot(id)))
                            throw new ProbeException("manifest_missing");
                    }
                    else
                    {
                        var manifest = store.Load(id);
                        if (manifest.State != "deleted")
                        {
                            // Sandboxie clones are always checked as stopped. Chrome clones are
                            // queried only when their manifest is ready, and a manifest already
                            // "deleted" skips the check.
                            if (clone.Kind == CloneKind.Sandboxie)
                            {
                                await((SandboxieRuntime)Runtime(clone)).RequireStoppedForDeletionAsync(manifest, token);
                            }
                            else if (manifest.State == "ready")
                            {
                                var status = await Runtime(clone).QueryAsync(manifest, token);
                                if (status.State is not ("stopped" or "not_started")) throw new ProbeException("close_clone_before_delete");
                            }
                        }
                    }
                }, token);
            // A completed/verified native cleanup must not strand SQLite or its icon.
            clone = clone with { State = CloneState.Deleting, ErrorCode = "" };
            // Deleting is saved only after validation passes, so a clone that is still running
            // keeps its earlier state. From here on, a failure leaves it Deleting, and
            // RetryCloneAsync or RecoverAsync will resume the deletion.
            Repository.SaveClone(clone);
            Progress("profile_cleanup");
            if (clone.Kind == CloneKind.Website) { stage = "profile_cleanup"; await websites.DeleteAsync(id, token); }
            else if (File.Exists(store.ManifestPath(id))) await Task.Run(async () =>
            {
                var manifest = store.Load(id);
                // An already deleted manifest returns early, so a resumed deletion does not repeat
                // completed cleanup.
                if (manifest.State == "deleted") return;
                // Chrome manifests are marked deleting before the runtime removes data and deleted
                // afterwards. For Sandboxie, only the runtime is called, with Progress to report
                // its stages.
                if (clone.Kind == CloneKind.Chrome) store.Save(manifest with { State = "deleting" });
                await Runtime(clone, Progress).DeleteAsync(manifest, token);
                if (clone.Kind == CloneKind.Chrome) store.Save(manifest with { State = "deleted" });
            }, token);
            stage = "delete_icon"; Progress(stage);
            // The icon directory is named by the clone id in "N" format (32 hex digits, no
            // hyphens).
            ProbeStore.DeletePlainTree(Path.Combine(store.Root, "Icons", id.ToString("N")), token);
            stage = "remove_record"; Progress(stage);
            // The record is removed only after the profile data and icon are gone.
            Repository.CompleteCloneDeletion(id);
        }
        catch (Exception exception)
        {
            // Website failures are wrapped with the stage reached; native failures are reported
            // unchanged. Cancellation is also recorded here, as "cancelled".
            var reported = clone.Kind == CloneKind.Website ? WebsiteDeletionError.Wrap(stage, exception) : exception;
            Repository.SaveClone(clone with { ErrorCode = ErrorCode(reported) }); Log("delete", id, reported);
            // A bare throw keeps the original stack trace when nothing was wrapped.
            if (ReferenceEquals(reported, exception)) throw;
            throw reported;
        }
        finally
        {
            if (browserProgress != null) browserProgress.DeletionProgress -= BrowserProgress;
            // The final stage's duration and the total are logged whether the deletion succeeded
            // or failed.
            timings.Add($"{lastStage}:{watch.ElapsedMilliseconds - lastTime}"); LogDeletionTiming(id, timings, watch.ElapsedMilliseconds);
        }
    }

    public async Task<string> CloneStatusAsync(Guid id, CancellationToken token)
    {
        var result = "unknown";
        await Serialized(async () =>
        {
            var clone = Profile(id);
            // Non-ready clones report their state name in lower case, for example
            // CloneState.Deleting gives "deleting".
            if (clone.State != CloneState.Ready) { result = clone.State.ToString().ToLowerInvariant(); return; }
            result = clone.Kind == CloneKind.Website
                ? (websites.IsOpen(id) ? "processes_observed" : "stopped")
                : (await Task.Run(() => Runtime(clone).QueryAsync(store.Load(id), token), token)).State;
        }, token);
        return result;
    }

    /// <summary>
    /// Only clone entries go through the gate; website and application entries are started
    /// directly, and any other kind passes Target unchanged to the shell.
    /// </summary>
    public Task LaunchEntryAsync(WorkspaceEntry entry, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (entry.Kind == EntryKind.Clone)
        {
            return entry.CloneId is { } id ? LaunchCloneAsync(id, token) : throw new ProbeException("clone_missing");
        }
        var target = entry.Kind == EntryKind.Website
            ? ProbeArguments.WebUri(entry.Target).AbsoluteUri : entry.Target;
        // Application targets must be fully qualified, must exist and must end in .exe or .lnk
        // (case-insensitive).
        if (entry.Kind == EntryKind.Application
            && (!Path.IsPathFullyQualified(target) || !File.Exists(target)
                || !new[] { ".exe", ".lnk" }.Contains(Path.GetExtension(target), StringComparer.OrdinalIgnoreCase)))
            throw new ProbeException("source_missing");
        // The returned Process is disposed at once; the entry is not tracked after it starts.
        using var started = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public Task<string> EntryStatusAsync(WorkspaceEntry entry, CancellationToken token)
    {
        if (entry.Kind == EntryKind.Clone)
        {
            return entry.CloneId is { } id
                ? CloneStatusAsync(id, token) : throw new ProbeException("clone_missing");
        }
        // Website entries open in the external browser, so no status is tracked.
        if (entry.Kind == EntryKind.Website) return Task.FromResult("external_browser");
        return Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(entry.Target)) return "source_missing";
            // Only .exe targets can be matched against running processes; .lnk targets report
            // status_unavailable.
            if (!Path.GetExtension(entry.Target).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return "status_unavailable";
            // Processes are found by file name and then confirmed by full module path, so an
            // unrelated program with the same name does not count.
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(entry.Target));
            var incomplete = false;
            try
            {
                foreach (var process in processes)
                {
                    token.ThrowIfCancellationRequested();
                    try { if (string.Equals(process.MainModule?.FileName, Path.GetFullPath(entry.Target), StringComparison.OrdinalIgnoreCase)) return "processes_observed"; }
                    catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { incomplete = true; }
                }
                return incomplete ? "status_unavailable" : "stopped";
            }
            finally { foreach (var process in processes) process.Dispose(); }
        }, token);
    }

    /// <summary>
    /// Works from a single snapshot of the clones that are Creating or Deleting. Each clone's
    /// failure is logged and skipped, and cancellation propagates only when this token requested
    /// it.
    /// </summary>
    public async Task RecoverAsync(CancellationToken token, Action<CloneProfile>? starting = null)
    {
        foreach (var clone in Repository.Read().Clones.Where(c => c.State is CloneState.Creating or CloneState.Deleting))
        {
            token.ThrowIfCancellationRequested();
            starting?.Invoke(clone);
            token.ThrowIfCancellationRequested();
            try { await RetryCloneAsync(clone.Id, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) { Log("recover", clone.Id, exception); }
        }
    }

    public IReadOnlyList<DiscoveredApplication> DiscoverApplications()
    {
        var registeredClones = Repository.Read().Clones;
        IReadOnlyList<DiscoveredApplication> discovered;
        try
        {
            // If discovery fails with one of the listed exceptions, an empty list is used instead,
            // so the merge still returns the registered clones.
            discovered = WindowsApplications.Discover();
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception or
            System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // A native registry-enumeration failure must not hide
            // still-valid historical clone/source paths.
            discovered = Array.Empty<DiscoveredApplication>();
        }
        return ApplicationInstallationPaths.Merge(discovered, registeredClones);
    }

    /// <summary>
    /// Not serialized through the gate. It requires a Ready clone and a running executable named
    /// CyreRa.exe, and it refuses to overwrite an existing desktop shortcut.
    /// </summary>
    public void CreateShortcut(CloneProfile clone)
    {
        (authorizeShortcut ?? authorizePro)?.Invoke();
        if (Profile(clone.Id).State != CloneState.Ready) throw new ProbeException("clone_not_ready");
        if (!File.Exists(executablePath) || !Path.GetFileName(executablePath).Equals("CyreRa.exe", StringComparison.OrdinalIgnoreCase))
            throw new ProbeException("shortcut_requires_published_app");
        var path = WindowsApplications.ShortcutPath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), clone.Name);
        if (File.Exists(path)) throw new ProbeException("shortcut_already_exists");
        // The shortcut reopens the clone through "--open-clone" and its "D" format id. The icon is
        // an existing .ico file if one is set; otherwise, for a native clone, the first icon
        // resource of its source (",0"); otherwise the executable itself.
        WindowsApplications.SaveShortcut(
            path,
            executablePath,
            "--open-clone " + clone.Id.ToString("D"),
            File.Exists(clone.IconPath) && Path.GetExtension(clone.IconPath).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                ? clone.IconPath
                : clone.Kind != CloneKind.Website && File.Exists(clone.Source)
                    ? clone.Source + ",0"
                    : executablePath);
    }

    /// <summary>
    /// Case order matters: ProbeException keeps its own code, and OperationCanceledException also
    /// matches TaskCanceledException, which derives from it.
    /// </summary>
    public static string ErrorCode(Exception exception) => exception switch
    {
        ProbeException probe => probe.Code,
        OperationCanceledException => "cancelled",
        UnauthorizedAccessException => "access_denied",
        IOException => "io_error",
        DllNotFoundException or BadImageFormatException => "sandboxie_api_missing_or_wrong_architecture",
        _ => "operation_failed",
    };

    /// <summary>
    /// Appends one line (timestamp, operation, id, code) to the log. At over 256 KiB (262,144
    /// bytes) the file is moved to ".previous", replacing any older copy. Expected I/O and store
    /// errors are swallowed, so logging never hides the exception that is being reported.
    /// </summary>
    void Log(string operation, Guid id, Exception error)
    {
        try
        {
            var directory = Path.Combine(store.Root, "Diagnostics");
            ProbeStore.RequirePlainAncestors(directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "operations.log");
            if (File.Exists(path) && new FileInfo(path).Length > 256L * 1024)
                File.Move(path, path + ".previous", true);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {operation} {id:D} {ErrorCode(error)}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ProbeException) { }
    }

    /// <summary>
    /// Same rotation as Log, and the rotated path is checked as well. A written line looks like
    /// "&lt;timestamp&gt; &lt;id&gt; total_ms:120 start:5 validate_native:40 ...".
    /// </summary>
    void LogDeletionTiming(Guid id, IEnumerable<string> timings, long total)
    {
        try
        {
            var directory = Path.Combine(store.Root, "Diagnostics");
            ProbeStore.RequirePlainAncestors(directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "deletion-timing.log");
            ProbeStore.RequirePlainAncestors(path);
            ProbeStore.RequirePlainAncestors(path + ".previous");
            if (File.Exists(path) && new FileInfo(path).Length > 256L * 1024)
                File.Move(path, path + ".previous", true);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {id:D} total_ms:{total} {string.Join(' ', timings)}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ProbeException) { }
    }

    readonly ProbeStore store;
    /// <summary>
    /// A single slot, so at most one gated operation runs at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Only the gate needs disposal; the service owns no other disposable resource.
    /// </summary>
    public void Dispose() => gate.Dispose();
}

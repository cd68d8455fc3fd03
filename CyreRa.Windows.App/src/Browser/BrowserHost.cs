/*
 * Hosts website clones in WebView2 browser windows, one window per clone id, each with a
 * persistent profile folder under the data root, and deletes those profiles on request. Every
 * public entry point is marshalled onto the WPF dispatcher. Opening, closing, popup creation and
 * deletion are serialized on one semaphore, so the window and environment dictionaries change one
 * operation at a time. Deletion records the live profile path in a receipt file, asks WebView2 to
 * delete the profile, then waits for the browser process to exit and the folder to vanish before
 * removing the receipt. While a receipt exists, the clone cannot be reopened.
 */
using CyreRa.Windows.App.Setup;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.InteropServices;
using System.Windows;
using Win = System.Windows;

namespace CyreRa.Windows.App.Browser;

public sealed class BrowserHost : IWebsiteRuntime, IDeletionProgressSource, IDisposable
{
    /// <summary>
    /// Captured when the object is created, so the host must be constructed on the application's UI
    /// thread; the constructor's VerifyAccess enforces this.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current.Dispatcher;
    /// <summary>
    /// Single-slot gate. Disposal and the deleting mark are set outside it, so every holder
    /// re-checks RequireActive and RequireNotDeleting after each await.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every wait, so operations that are still in flight or
    /// queued abort once the host is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<Guid, BrowserWindow> windows = [];
    /// <summary>
    /// Ids with a deletion in progress. An id is added before the gate is awaited, so an open
    /// queued behind the gate sees the mark.
    /// </summary>
    private readonly HashSet<Guid> deleting = [];
    /// <summary>
    /// Off-screen views created only so a profile can be deleted while no window is open; they are
    /// tracked so Dispose can release them.
    /// </summary>
    private readonly HashSet<WebView2> hiddenViews = [];
    /// <summary>
    /// One environment-creation task per clone id, shared by that clone's tabs, its popups and its
    /// deletion. Faulted tasks are evicted so a later call retries.
    /// </summary>
    private readonly Dictionary<Guid, Task<CoreWebView2Environment>> environments = [];
    private readonly string userData;
    private readonly string receipts;
    private readonly Func<string> language;
    private readonly Func<string> theme;
    private bool disposed;

    /// <summary>
    /// Both data folders are resolved to full paths, so the ancestor-link checks and path
    /// comparisons work on absolute paths. The theme defaults to "system".
    /// </summary>
    public BrowserHost(string dataRoot, Func<string> language, Func<string>? theme = null)
    {
        dispatcher.VerifyAccess();
        userData = Path.GetFullPath(Path.Combine(dataRoot, "WebView"));
        receipts = Path.GetFullPath(Path.Combine(dataRoot, "WebViewDeletions"));
        this.language = language;
        this.theme = theme ?? (() => "system");
    }

    public event Action<Guid, string>? DeletionProgress;

    /// <summary>
    /// Returns the Chinese text when the language value starts with "zh" in any letter case, e.g.
    /// "zh-CN" or "ZH-tw"; any other value yields English.
    /// </summary>
    internal string Text(string chinese, string english) =>
        language().StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? chinese : english;
    internal string Theme => theme();

    public Task OpenAsync(CloneProfile clone, CancellationToken token) =>
        OnDispatcher(() => OpenCoreAsync(clone, token));

    public Task DeleteAsync(Guid id, CancellationToken token) =>
        OnDispatcher(() => DeleteCoreAsync(id, token));

    /// <summary>
    /// Closing an id with no registered window does nothing. The Closed handler installed by
    /// OpenCoreAsync removes the window from the dictionary.
    /// </summary>
    public Task CloseAsync(Guid id, CancellationToken token) =>
        OnDispatcher(async () =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            await gate.WaitAsync(linked.Token);
            try
            {
                RequireActive();
                if (windows.TryGetValue(id, out var window)) window.Close();
            }
            finally { gate.Release(); }
        });

    /// <summary>
    /// When called off the UI thread, the caller blocks until the dictionary lookup has run on the
    /// dispatcher.
    /// </summary>
    public bool IsOpen(Guid id) => dispatcher.CheckAccess()
        ? windows.ContainsKey(id)
        : dispatcher.Invoke(() => windows.ContainsKey(id));

    /// <summary>
    /// Runs inline when already on the UI thread. Otherwise it queues the action and unwraps the
    /// Task&lt;Task&gt;, so the caller awaits the whole operation rather than only its start.
    /// </summary>
    private Task OnDispatcher(Func<Task> action) =>
        dispatcher.CheckAccess() ? action() : dispatcher.InvokeAsync(action).Task.Unwrap();

    /// <summary>
    /// Input checks run before the gate is taken, so bad input fails without waiting. An existing
    /// window for the id is activated instead of opening a second one.
    /// </summary>
    private async Task OpenCoreAsync(CloneProfile clone, CancellationToken token)
    {
        if (clone.Id == Guid.Empty || clone.Kind != CloneKind.Website || clone.State != CloneState.Ready)
            throw new ProbeException("clone_not_ready");
        if (!BrowserWindow.TryWebAddress(clone.Source, out var address))
            throw new ProbeException("invalid_website_url");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        await gate.WaitAsync(linked.Token);
        BrowserWindow? created = null;
        try
        {
            RequireActive();
            RequireNotDeleting(clone.Id);
            if (windows.TryGetValue(clone.Id, out var existing)) { existing.ActivateMainTab(); return; }
            await DependencySetupWindow.EnsureWebViewAsync(System.Windows.Application.Current.MainWindow,
                language().StartsWith("zh", StringComparison.OrdinalIgnoreCase), linked.Token);
            // The runtime setup awaited above can take long while the gate is held, so disposal
            // and pending deletion are checked again.
            RequireActive();
            RequireNotDeleting(clone.Id);
            created = new BrowserWindow(this, clone);
            // The window is registered before its first tab initializes, so IsOpen reports it and
            // a delete sees it.
            windows.Add(clone.Id, created);
            created.Closed += (_, _) =>
            {
                // Removes the entry only if it still maps to this instance, so a late Closed event
                // from an older window cannot evict a newer one.
                if (windows.TryGetValue(clone.Id, out var registered) && ReferenceEquals(registered, created)) windows.Remove(clone.Id);
            };
            created.Show();
            var tab = created.AddTab();
            await InitializeAsync(tab.View, clone.Id);
            // After tab initialization, cancellation, disposal, a new deletion and a user-closed
            // window are all checked; a closed window is reported as cancellation.
            linked.Token.ThrowIfCancellationRequested();
            RequireActive();
            RequireNotDeleting(clone.Id);
            if (created.IsClosed) throw new OperationCanceledException();
            created.Configure(tab);
            tab.View.CoreWebView2.Navigate(address);
        }
        catch
        {
            // Any failure, including cancellation, closes a half-built window; its Closed handler
            // then drops the registration.
            if (created is not null && !created.IsClosed) created.Close();
            throw;
        }
        finally { gate.Release(); }
    }

    internal async Task OpenPopupAsync(BrowserWindow window, BrowserTab source, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marked handled first, so WebView2 opens no window of its own. Returning before NewWindow
        // is set leaves the popup unopened, as happens for non-page addresses.
        args.Handled = true;
        if (!BrowserWindow.IsPageNavigation(args.Uri, allowBlank: true)) return;
        // The deferral keeps the request pending across the awaits below; the finally completes it
        // on every path.
        using var deferral = args.GetDeferral();
        BrowserTab? child = null;
        // Tracks whether the gate was actually acquired, so the finally releases it only then; a
        // cancelled wait must not release.
        var entered = false;
        try
        {
            await gate.WaitAsync(lifetime.Token);
            entered = true;
            RequireActive();
            RequireNotDeleting(window.Clone.Id);
            if (window.IsClosed || source.Closed) return;
            child = window.AddTab(popup: true);
            await InitializeAsync(child.View, window.Clone.Id);
            RequireActive();
            RequireNotDeleting(window.Clone.Id);
            // If the window, source tab or child closed during initialization, the child is
            // discarded and no popup opens.
            if (window.IsClosed || child.Closed || source.Closed) { window.CloseTab(child); return; }
            window.Configure(child);
            args.NewWindow = child.View.CoreWebView2;
        }
        catch (Exception exception)
        {
            if (child is not null) window.CloseTab(child);
            // Errors are shown only while the window is still live and not being deleted;
            // cancellation stays silent.
            if (!disposed && !window.IsClosed && !deleting.Contains(window.Clone.Id) && exception is not OperationCanceledException)
                window.ShowError(exception);
        }
        finally
        {
            if (entered) gate.Release();
            deferral.Complete();
        }
    }

    /// <summary>
    /// Each clone gets its own user-data folder named by the id's hyphenated "D" form, and a
    /// profile name equal to that form, which deletion later checks. Both awaits time out after 30
    /// seconds and abort on disposal.
    /// </summary>
    private async Task InitializeAsync(WebView2 view, Guid id)
    {
        RequireActive();
        var path = Path.Combine(userData, id.ToString("D"));
        RequirePlainAncestors(path);
        try
        {
            if (!environments.TryGetValue(id, out var environmentCreation))
            {
                environmentCreation = CoreWebView2Environment.CreateAsync(null, path);
                environments.Add(id, environmentCreation);
            }
            var environment = await environmentCreation.WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token);
            RequireActive();
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = id.ToString("D");
            options.IsInPrivateModeEnabled = false;
            await view.EnsureCoreWebView2Async(environment, options).WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token);
            RequireActive();
            var settings = view.CoreWebView2.Settings;
            // Turns off host objects, web messages, dev tools, browser shortcut keys, default
            // context menus and external drops for every view created here.
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            view.AllowExternalDrop = false;
        }
        catch
        {
            // Only faulted creations are evicted. A timed-out wait leaves the creation task
            // pending, so it stays cached for the next view.
            if (environments.TryGetValue(id, out var failed) && failed.IsFaulted) environments.Remove(id);
            throw;
        }
    }

    private async Task DeleteCoreAsync(Guid id, CancellationToken token)
    {
        if (id == Guid.Empty) throw new ArgumentException("Invalid profile ID.", nameof(id));
        RequireActive();
        deleting.Add(id);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        CoreWebView2Environment? deletionEnvironment = null;
        EventHandler<CoreWebView2BrowserProcessExitedEventArgs>? exitedHandler = null;
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Holds the last stage passed to Mark, so a wrapped failure reports where deletion
        // stopped.
        var stage = "read_receipt";
        void Mark(string value) { stage = value; DeletionProgress?.Invoke(id, value); }
        try { await gate.WaitAsync(linked.Token); }
        catch { deleting.Remove(id); throw; }
        try
        {
            Mark("read_receipt");
            RequireActive();
            windows.TryGetValue(id, out var window);
            // The open window is disabled so the user cannot interact with it while its profile is
            // being removed.
            if (window is not null) window.IsEnabled = false;
            RequirePlainAncestors(receipts);
            var receipt = Path.Combine(receipts, id.ToString("D") + ".path");
            RequirePlainAncestors(receipt);
            string? profilePath = null;
            // A receipt from an earlier attempt names the profile path. If that path is already
            // gone, only cleanup remains: close the window and remove the receipt.
            if (PathExists(receipt))
            {
                profilePath = ValidateProfilePath(id, File.ReadAllText(receipt));
                if (!PathExists(profilePath))
                {
                    window?.Close();
                    File.Delete(receipt);
                    return;
                }
            }
            // With no receipt, window or cached environment, and no data on disk per HasNoData,
            // there is nothing to delete; only cancellation is reported.
            if (profilePath is null && window is null && !environments.ContainsKey(id) &&
                WebsiteProfilePaths.HasNoData(userData, id))
            {
                linked.Token.ThrowIfCancellationRequested();
                return;
            }

            WebView2? view = null;
            Win.Window? holder = null;
            try
            {
                Mark("initialize");
                // The open window's view is reused when it exposes one. Otherwise a 1×1
                // transparent, borderless window placed at -32000,-32000 is shown to host a view
                // the user cannot see.
                var core = window?.DeletionView;
                if (core is null)
                {
                    view = new WebView2();
                    holder = new Win.Window
                    {
                        Content = view,
                        Width = 1,
                        Height = 1,
                        Left = -32000,
                        Top = -32000,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        WindowStyle = WindowStyle.None,
                        Opacity = 0
                    };
                    hiddenViews.Add(view);
                    holder.Show();
                    await InitializeAsync(view, id);
                    core = view.CoreWebView2;
                }
                linked.Token.ThrowIfCancellationRequested();
                // The cache holds this id either from the InitializeAsync call above or from the
                // open window's tabs.
                deletionEnvironment = await environments[id];
                // The browser process id is captured before deletion, so only that process's exit
                // completes the exited task. The outer finally detaches the handler.
                uint browserProcessId = core.BrowserProcessId;
                exitedHandler = (_, args) => { if (args.BrowserProcessId == browserProcessId) exited.TrySetResult(); };
                deletionEnvironment.BrowserProcessExited += exitedHandler;
                Mark("validate_profile");
                var profile = core.Profile;
                // Refuses to delete a profile whose name is not the clone's id, or one in
                // InPrivate mode.
                if (profile.ProfileName != id.ToString("D") || profile.IsInPrivateModeEnabled)
                    throw new ProbeException("website_profile_identity_mismatch");
                var liveProfilePath = ValidateProfilePath(id, profile.ProfilePath);
                // The receipt path must match the live path, compared case-insensitively as
                // Windows file names are.
                if (profilePath is not null && !string.Equals(profilePath, liveProfilePath, StringComparison.OrdinalIgnoreCase))
                    throw new ProbeException("website_profile_path_changed");
                profilePath = liveProfilePath;
                Mark("write_receipt");
                Directory.CreateDirectory(receipts);
                RequirePlainAncestors(receipt);
                // The receipt is written to a .tmp file, flushed to disk, then moved over the
                // final name, so a receipt only ever appears complete.
                var temporaryReceipt = receipt + ".tmp";
                RequirePlainAncestors(temporaryReceipt);
                using (var stream = new FileStream(temporaryReceipt, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(System.Text.Encoding.UTF8.GetBytes(profilePath));
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporaryReceipt, receipt, overwrite: true);
                var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribed before Delete, so a Deleted event raised during the call is not
                // missed.
                profile.Deleted += (_, _) => completed.TrySetResult();
                Mark("request_delete");
                profile.Delete();
                Mark("wait_marked");
                await completed.Task.WaitAsync(TimeSpan.FromSeconds(5), linked.Token);
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x8007012F) && profilePath is not null) { }
            catch (Exception exception)
            {
                throw WebsiteDeletionError.Wrap(stage, exception);
            }
            finally
            {
                // Views are closed on every outcome, letting the browser process exit. The
                // environment entry is dropped so a later open creates a fresh one.
                Mark("close_views");
                window?.Close();
                if (view is not null)
                {
                    view.Dispose();
                    hiddenViews.Remove(view);
                }
                holder?.Close();
                environments.Remove(id);
            }
            if (profilePath is null) throw new ProbeException("website_profile_receipt_missing");
            Mark("wait_exit");
            // Waits up to 10 seconds for the captured browser process to exit.
            if (exitedHandler is not null) await exited.Task.WaitAsync(TimeSpan.FromSeconds(10), linked.Token);
            Mark("wait_directory");
            // Polls every 200 ms for up to 10 seconds, revalidating the path each pass. If the
            // folder still exists at 10 seconds, the busy error is thrown and the receipt stays.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (PathExists(ValidateProfilePath(id, profilePath)))
            {
                if (DateTime.UtcNow >= deadline) throw new ProbeException("website_profile_busy");
                await Task.Delay(200, linked.Token);
            }
            Mark("remove_receipt");
            // The receipt is removed last. After any earlier failure it remains, and
            // RequireNotDeleting keeps refusing to open the clone.
            File.Delete(receipt);
        }
        catch (Exception exception)
        {
            throw WebsiteDeletionError.Wrap(stage, exception);
        }
        finally
        {
            if (deletionEnvironment is not null && exitedHandler is not null)
                deletionEnvironment.BrowserProcessExited -= exitedHandler;
            // Any window still registered for the id is closed whether deletion succeeded or
            // failed.
            if (windows.TryGetValue(id, out var window)) window.Close();
            // Only the in-memory mark is dropped; a receipt left by a failed attempt still blocks
            // reopening.
            deleting.Remove(id);
            gate.Release();
        }
    }

    /// <summary>
    /// Delegates to WebsiteProfilePaths.Validate, then also rejects links anywhere on the validated
    /// path's ancestry.
    /// </summary>
    private string ValidateProfilePath(Guid id, string path)
    {
        var result = WebsiteProfilePaths.Validate(userData, id, path);
        RequirePlainAncestors(result);
        return result;
    }

    private void RequireNotDeleting(Guid id)
    {
        RequirePlainAncestors(receipts);
        // Checks both the in-memory mark and a receipt file, so a deletion interrupted in an
        // earlier run still blocks opening.
        if (deleting.Contains(id) || PathExists(Path.Combine(receipts, id.ToString("D") + ".path")))
            throw new InvalidOperationException(Text("此分身正在删除，请先完成删除。", "This clone has a pending deletion."));
    }

    /// <summary>
    /// GetAttributes counts directories as well as files. Errors other than not-found, such as
    /// access denied, propagate instead of reading as absent.
    /// </summary>
    private static bool PathExists(string path)
    {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Walks from the full path up to the root, e.g. C:\a\b, then C:\a, then C:\. Any existing
    /// level marked as a reparse point fails; missing levels are skipped so paths yet to be created
    /// can be checked.
    /// </summary>
    private static void RequirePlainAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (PathExists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new ProbeException("website_profile_link_rejected");
        }
    }

    private void RequireActive() => ObjectDisposedException.ThrowIf(disposed, this);

    public void Dispose()
    {
        // When called from another thread, Dispose re-runs itself synchronously on the dispatcher;
        // repeated calls return early.
        if (!dispatcher.CheckAccess()) { dispatcher.Invoke(Dispose); return; }
        if (disposed) return;
        disposed = true;
        // Cancellation comes first, so operations waiting on the gate or on WebView2 abort.
        lifetime.Cancel();
        // Iterates over a snapshot because each window's Closed handler removes it from the
        // dictionary.
        foreach (var window in windows.Values.ToArray()) window.Close();
        foreach (var view in hiddenViews.ToArray()) view.Dispose();
        windows.Clear();
        environments.Clear();
    }
}

/// <summary>
/// Per-tab state owned by a BrowserWindow: the view, its tab header and title text, active
/// downloads, and whether it opened as a popup. Closed is set by the owner once the tab is gone.
/// </summary>
internal sealed class BrowserTab
{
    public WebView2 View { get; } = new();
    public System.Windows.Controls.TabItem Item { get; } = new();
    public System.Windows.Controls.TextBlock Title { get; } = new()
    {
        MaxWidth = 200,
        MinWidth = 80,
        FontSize = 12,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
    };
    public List<CoreWebView2DownloadOperation> Downloads { get; } = [];
    public bool IsPopup { get; init; }
    public bool Closed { get; set; }
}

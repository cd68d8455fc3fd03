using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CyreRa.Windows.App.Desktop;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using CyreRa.Windows.Infrastructure.Desktop;
using CyreRa.Windows.Infrastructure.Setup;

namespace CyreRa.Windows.App.Updates;

/// <summary>
/// No update feed is published for this build, so its HTTPS address is read from the
/// CYRERA_UPDATE_FEED environment variable; unset, nothing is checked. The feed is one JSON object:
/// {"version":"1.2.3","url":"https://…/installer.exe","sha256":"64 hex digits"}.
/// </summary>
public sealed class WindowsUpdater(Dispatcher dispatcher, Func<bool> reserve, Action release, Action exit) : IDisposable
{
    public const string FeedSetting = "CYRERA_UPDATE_FEED";
    private sealed record Feed(string Version, string Url, string Sha256);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The buffer cap bounds the feed document; the installer is streamed and counted separately.
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = 65536 };
    private readonly CancellationTokenSource lifetime = new();
    private Feed? ready;
    private bool english, applying;

    /// <summary>
    /// Raised on the dispatcher with the new version once an update can be applied.
    /// </summary>
    public event Action<string>? UpdateReady;

    public void Start(bool english)
    {
        this.english = english;
        _ = CheckAsync(lifetime.Token);
    }

    private async Task CheckAsync(CancellationToken token)
    {
        try
        {
            if (!Uri.TryCreate(Environment.GetEnvironmentVariable(FeedSetting), UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps) return;
            using var response = await client.GetAsync(address, token);
            response.EnsureSuccessStatusCode();
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps) return;
            var feed = await response.Content.ReadFromJsonAsync<Feed>(Json, token);
            if (feed is null || !Version.TryParse(feed.Version, out var version) ||
                version <= typeof(WindowsUpdater).Assembly.GetName().Version ||
                !Uri.TryCreate(feed.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps ||
                feed.Sha256 is not { Length: 64 }) return;
            await dispatcher.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested) return;
                ready = feed;
                UpdateReady?.Invoke(feed.Version);
            });
        }
        // An unreachable or malformed feed only means no update is offered this run.
        catch (Exception) { }
    }

    /// <summary>
    /// Called on the dispatcher. The window must give way first (reserve); from then on a failure
    /// hands it back through release and is shown here, and success ends the app through exit.
    /// </summary>
    public async Task ApplyAsync()
    {
        if (ready is not { } feed || applying || lifetime.IsCancellationRequested) return;
        if (!reserve())
        {
            Show(english ? "Finish or cancel the current tasks, then install the update." : "请先完成或取消当前任务，再安装更新。", MessageBoxImage.Information);
            return;
        }
        applying = true;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRa", "Updates", Guid.NewGuid().ToString("N"));
        try
        {
            ProbeStore.RequirePlainAncestors(root);
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, "CyreRa-Setup-" + feed.Version + ".exe");
            var token = lifetime.Token;
            await DependencyInstaller.DownloadAsync(client, feed.Url, file, "update_download_insecure", "update_download_too_large", token);
            // Held open with read-only sharing from hashing until the installer has started, so the
            // verified bytes are the ones that run.
            using (var verified = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(verified, token)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ProbeException("update_download_hash_mismatch");
                token.ThrowIfCancellationRequested();
                // The installer replaces this program's files, so it outlives the app and keeps its
                // download; only a failed attempt removes the folder.
                using var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = root })
                    ?? throw new ProbeException("update_start_failed");
            }
            exit();
        }
        catch (Exception error)
        {
            applying = false;
            try { if (Directory.Exists(root)) Directory.Delete(root, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            release();
            if (lifetime.IsCancellationRequested) return;
            // Declining the Windows elevation prompt (1223) is the user's choice, not a fault.
            if (error is System.ComponentModel.Win32Exception { NativeErrorCode: 1223 }) return;
            var code = DesktopService.ErrorCode(error);
            Show((english ? "The update could not be installed. CyreRa keeps running.\n" : "更新未能安装，CyreRa 将继续运行。\n") +
                 DesktopMessages.Error(code, !english) + "\n" + code, MessageBoxImage.Warning);
        }
    }

    private static void Show(string text, MessageBoxImage image)
    {
        var owner = Application.Current?.MainWindow;
        if (owner is { IsVisible: true }) MessageBox.Show(owner, text, "CyreRa", MessageBoxButton.OK, image);
        else MessageBox.Show(text, "CyreRa", MessageBoxButton.OK, image);
    }

    public void Dispose()
    {
        lifetime.Cancel();
        client.Dispose();
    }
}

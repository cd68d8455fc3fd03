/*
 * Checks, fetches, verifies and runs the installers for two components, the WebView2 runtime and
 * the sandbox installer. InstallAsync drives the flow. It makes a fresh per-run folder and fills
 * it by downloading (DownloadAsync) or by copying the bundled file (CopyBundledSandboxieAsync). It
 * then checks the file against a fixed SHA-256, asks InspectAsync whether work is still needed,
 * launches the installer and polls InspectAsync again afterwards. Progress text goes out through
 * the report callback, and webViewUsable lets the host say whether an installed WebView2 actually
 * works.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Setup;

/// <summary>
/// report receives bilingual progress lines; webViewUsable is consulted only when WebView2 is found
/// installed.
/// </summary>
public sealed class DependencyInstaller(Action<string> report, Func<bool> webViewUsable) : IDependencySetupHost {
    public const string WebUrl = "https://msedge.sf.dl.delivery.mp.microsoft.com/filestreamingservice/files/610f4c97-3c25-44be-a608-89f4c920791b/MicrosoftEdgeWebview2Setup.exe";
    /// <summary>
    /// Expected hashes are compared case-insensitively with Convert.ToHexString output, so a file
    /// matches only if its SHA-256 equals this value.
    /// </summary>
    public const string WebHash = "90ae8eb0d9d22d6e51fccde49e4d25d266ff9343ad0cc931faa6f482569cea62";
    public const string SandboxUrl = "https://github.com/sandboxie-plus/Sandboxie/releases/download/v1.18.8/Sandboxie-Classic-x64-v5.73.8.exe";
    public const string SandboxHash = "47b8dd6bc070d17c66e03a097df043214685208ea1c1522228e7ee009053fe5f";

    /// <summary>
    /// Only WebView2 gets the usable check; every other component value falls through to the
    /// sandbox state from InstalledComponents.
    /// </summary>
    public Task<ComponentState> InspectAsync(SetupComponent component, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // Installed WebView2 that the host cannot use is reported as Broken, not Ready.
        var state = component == SetupComponent.WebView2
            ? InstalledComponents.HasWebView2() ? webViewUsable() ? ComponentState.Ready : ComponentState.Broken : ComponentState.Missing
            : InstalledComponents.Sandboxie().State;
        report(component + (state == ComponentState.Ready ? "：已就绪，跳过安装 / Ready, skipped" : "：正在检查 / Checking"));
        return Task.FromResult(state);
    }

    /// <summary>
    /// Streams url into the new file, for the WebView2 install and the app's own update; the
    /// downloaded file is verified by its caller before it runs.
    /// </summary>
    public static async Task DownloadAsync(HttpClient client, string url, string file, string insecure, string tooLarge, CancellationToken token) {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed below under its
        // own size and time limits instead of being buffered whole.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // HttpClient follows HTTPS redirects; any plaintext redirect is
        // rejected before the recognized executable can affect system state.
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new ProbeException(insecure);
        // The linked source cancels on either the caller's token or five minutes of reading,
        // whichever comes first, so a stalled body fails even if the caller never cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        // CreateNew fails if the file already exists, so an earlier file at this path is never
        // overwritten or appended to.
        using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[65536]; long total = 0; int bytes;
        while ((bytes = await input.ReadAsync(buffer, timeout.Token)) != 0) {
            total += bytes;
            // The cap is 32 MiB (33,554,432 bytes) and is checked before the chunk is written, so
            // a chunk that crosses it never reaches disk; the partial file is left for the caller
            // to remove.
            if (total > 32L * 1024 * 1024) throw new ProbeException(tooLarge);
            await output.WriteAsync(buffer.AsMemory(0, bytes), timeout.Token);
        }
    }

    public async Task<int> InstallAsync(SetupComponent component, CancellationToken token) {
        bool web = component == SetupComponent.WebView2;
        // A new folder per run, named by a GUID as 32 hex digits without dashes, keeps repeated or
        // concurrent installs from sharing files.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyreRa", "Setup", Guid.NewGuid().ToString("N"));
        // The ancestor check runs before the folder is created, so a rejection leaves nothing
        // created.
        ProbeStore.RequirePlainAncestors(root);
        Directory.CreateDirectory(root);
        string file = Path.Combine(root, web ? "MicrosoftEdgeWebview2Setup.exe" : "Sandboxie-Classic-x64-v5.73.8.exe");
        try {
            if (!web) {
                report("Sandboxie：正在准备内置安装组件 / Preparing bundled installer…");
                await CopyBundledSandboxieAsync(AppContext.BaseDirectory, file, token);
            } else {
                report("WebView2：正在从微软下载 / Downloading from Microsoft…");
                using var client = new HttpClient() { Timeout = TimeSpan.FromMinutes(5) };
                await DownloadAsync(client, WebUrl, file, "component_download_insecure", "component_download_too_large", token);
            }
            // The verified stream stays open with read-only sharing until the installer exits, so
            // no other handle can write the file between hashing and launch.
            using (var verified = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(verified, token)).Equals(web ? WebHash : SandboxHash, StringComparison.OrdinalIgnoreCase))
                    throw new ProbeException(web ? "component_download_hash_mismatch" : "component_bundle_hash_mismatch");
                token.ThrowIfCancellationRequested();
                // An already-ready component returns 0 without running anything, and a broken
                // existing install is refused rather than reinstalled.
                var inspected = await InspectAsync(component, token);
                if (inspected == ComponentState.Ready) return 0;
                if (inspected == ComponentState.Broken) throw new ProbeException("component_existing_installation_unavailable");
                report(component + "：正在安装，请完成系统权限确认。请勿关闭安装程序。 / Installing; approve the Windows prompt and wait…");
                // The sandbox installer goes through the shell with the runas verb to raise the
                // elevation prompt and runs with /S; WebView2 is started directly with /silent
                // /install.
                var start = new ProcessStartInfo(file) { UseShellExecute = !web, WorkingDirectory = root };
                if (web) { start.ArgumentList.Add("/silent"); start.ArgumentList.Add("/install"); }
                else { start.Verb = "runas"; start.ArgumentList.Add("/S"); }
                using var process = Process.Start(start) ?? throw new ProbeException("component_install_start_failed");
                // Setup does not run under the foreground-operation budget, and
                // closing the app must not orphan or abort its installer.
                await process.WaitForExitAsync(CancellationToken.None);
                // A nonzero installer exit code is passed back unchanged.
                if (process.ExitCode != 0) return process.ExitCode;
                // Windows Installer can report success just before registry/file
                // visibility becomes observable; give the just-owned setup a
                // short confirmation window without waiting indefinitely.
                report(component + "：正在复查安装结果 / Verifying installation…");
                // Up to 15 checks two seconds apart, about 30 seconds in all; if none sees Ready,
                // 0 is still returned because the installer itself exited with success.
                for (int attempt = 0; attempt < 15; attempt++) {
                    if (await InspectAsync(component, token) == ComponentState.Ready) return 0;
                    await Task.Delay(2000, token);
                }
                return 0;
            }
        } catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) {
            throw new ProbeException("component_permission_cancelled");
        } finally {
            // Directory.Delete is non-recursive, so the folder is removed only when nothing but
            // the installer file was left in it.
            try { if (File.Exists(file)) File.Delete(file); Directory.Delete(root); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { } // setup data is isolated and may remain if the installer kept a lock
        }
    }

    /// <summary>
    /// Copies the bundled installer out of the app folder only after its hash matches; InstallAsync
    /// then hashes the copy a second time.
    /// </summary>
    internal static async Task CopyBundledSandboxieAsync(string installationRoot, string destination, CancellationToken token) {
        string source = Path.Combine(installationRoot, "Components", "Sandboxie", "Sandboxie-Classic-x64-v5.73.8.exe");
        ProbeStore.RequirePlainAncestors(source);
        if (!File.Exists(source))
            throw new ProbeException("component_bundle_missing");
        // A linked bundle file is reported with the same hash-mismatch key as a wrong hash.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new ProbeException("component_bundle_hash_mismatch");
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(input, token)).Equals(SandboxHash, StringComparison.OrdinalIgnoreCase))
            throw new ProbeException("component_bundle_hash_mismatch");
        // Rewinds after hashing so the copy starts at the first byte of the same stream that was
        // hashed.
        input.Position = 0;
        ProbeStore.RequirePlainAncestors(destination);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, token);
    }
}

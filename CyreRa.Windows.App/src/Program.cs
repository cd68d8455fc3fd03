/*
 * Starts the program in one of three modes: a dependency setup window, the desktop host, or a
 * console probe tool. The console path attaches to the parent console, parses the arguments and
 * checks for Windows 11 x64. It then holds an exclusive lock file in the probe store root and
 * either opens the WebView2 profile window or passes clone commands to RunAsync. RunAsync reaches
 * the engine through an ICloneRuntime, and each result is printed as indented JSON. Exceptions
 * become short reason codes with exit code 1, or 3 on cancellation. WebProfileProbe shows two
 * WebView2 profiles side by side so that persistence and deletion of one profile can be checked by
 * hand.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;

namespace CyreRa.Windows.App;

internal static class Program
{
    /// <summary>
    /// Shared by every Write call, so each printed object spans several indented lines rather than
    /// one JSON line per result.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// WPF windows and MessageBox need a single-threaded apartment, and every mode here can end up
    /// showing one.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Computed before the try so the catch can decide whether to show a message box. No
        // arguments, or "--open-clone" as the first argument with any others after it, selects
        // desktop mode.
        var desktop = args.Length == 0 || args[0] == "--open-clone";
        try
        {
            // Matches only when the argument list is exactly this single element;
            // "--setup-dependencies" with any extra argument falls through to normal parsing.
            // Unlike the other two checks, this one does not test Is64BitProcess.
            if (args.AsSpan().SequenceEqual(["--setup-dependencies"]))
            {
                // Windows 11 reports major version 10, so build 22000 is what tells it apart from
                // Windows 10.
                if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ||
                    RuntimeInformation.OSArchitecture != Architecture.X64)
                    throw new ProbeException("windows_11_x64_required");
                return Setup.DependencySetupWindow.Run();
            }
            if (desktop)
            {
                if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ||
                    RuntimeInformation.OSArchitecture != Architecture.X64 ||
                    !Environment.Is64BitProcess)
                    throw new ProbeException("windows_11_x64_required");
                return CyreRa.Windows.App.Hosting.DesktopBootstrap.Run(args);
            }
            // The value (uint)-1 means "attach to the parent process", so console output reaches
            // the launching terminal even from a windowed executable. The return value is ignored.
            AttachConsole(unchecked((uint)-1));
            var options = ProbeArguments.Parse(args);
            // Help is handled before the platform check, so it prints on any system.
            if (options.Action == "help") { Help(); return 0; }
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ||
                RuntimeInformation.OSArchitecture != Architecture.X64 ||
                !Environment.Is64BitProcess)
                throw new ProbeException("windows_11_x64_required");

            var store = new ProbeStore(ProbeStore.DefaultRoot);
            // The root goes through RequirePlainAncestors before CreateDirectory, so that check
            // runs before anything is created on disk.
            ProbeStore.RequirePlainAncestors(store.Root);
            Directory.CreateDirectory(store.Root);
            // FileShare.None makes a second probe instance fail to open this file with an
            // IOException, which the catch reports as "io_error_or_probe_already_running". The
            // lock covers the rest of Main, including the whole lifetime of the webview window.
            using var probeLock = new FileStream(
                Path.Combine(store.Root, ".probe.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            // RequirePro is called before the window or WebView2 environment is created.
            // Application.Run's return value becomes the exit code.
            if (options.Action == "webview")
            {
                var licence = CyreRa.Windows.Infrastructure.Licensing.WindowsLicensing.Create();
                licence.RequirePro();
                return new System.Windows.Application().Run(new WebProfileProbe(store.Root));
            }

            using var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from killing the process. The token is cancelled
            // instead, so the running operation can unwind and end in the cancellation catch with
            // exit code 3.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cancellation.Cancel();
            };
            // Blocking with GetAwaiter().GetResult() keeps the work on the STA thread and rethrows
            // the original exception rather than an AggregateException, which the catch patterns
            // below depend on.
            return RunAsync(options, store, cancellation.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            Write(new { state = "cancelled", verification = "not_verified" });
            return 3;
        }
        catch (Exception exception)
        {
            // Checked in order, with ProbeException carrying its own code first. IOException also
            // covers subclasses such as FileNotFoundException. Any other type becomes, for
            // example, "unexpected_InvalidOperationException".
            var code = exception switch
            {
                ProbeException probe => probe.Code,
                UnauthorizedAccessException => "access_denied",
                IOException => "io_error_or_probe_already_running",
                DllNotFoundException or BadImageFormatException => "sandboxie_api_missing_or_wrong_architecture",
                EntryPointNotFoundException => "sandboxie_api_incompatible",
                _ => "unexpected_" + exception.GetType().Name
            };
            // Written in every mode, including desktop mode where no console may be attached.
            Write(new { state = "failed", reason = code, verification = "not_verified" });
            if (desktop)
                System.Windows.MessageBox.Show("CyreRa 无法启动 / Could not start CyreRa\n" + code,
                    "CyreRa", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// Dispatches one command. Create, list and environment work without an existing clone; every
    /// other action loads a manifest by --id and is gated on its stored State.
    /// </summary>
    private static async Task<int> RunAsync(ProbeArguments options, ProbeStore store, CancellationToken token)
    {
        // The licence is checked before the manifest is loaded or any runtime is built.
        if (options.Action == "start")
        {
            var licence = CyreRa.Windows.Infrastructure.Licensing.WindowsLicensing.Create();
            licence.RequirePro();
        }
        if (options.Action == "environment")
        {
            string? webViewVersion = null;
            // Left null when no WebView2 Runtime is installed, so the report still completes.
            try { webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException) { }
            // Each field is null when its option was not given or the file is missing. Licence and
            // network isolation are always reported as unverified.
            var sandboxie = options.Optional("sandboxie");
            var chrome = options.Optional("source");
            Write(new
            {
                windows = Environment.OSVersion.VersionString,
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                dotnet = Environment.Version.ToString(),
                webView2Runtime = webViewVersion,
                sandboxieVersion = VersionOf(sandboxie is null ? null : Path.Combine(sandboxie, "Start.exe")),
                sandboxieFingerprint = sandboxie is null ? null : SandboxieInstallation.Fingerprint(sandboxie),
                chromeVersion = VersionOf(chrome),
                chromeHash = (chrome is not null && File.Exists(chrome)) ? SourceApplication.Hash(chrome) : null,
                licence = "not_verified",
                networkIsolation = "requires_independent_review"
            });
            return 0;
        }
        if (options.Action == "list")
        {
            var nativeRoot = Path.Combine(store.Root, "Native");
            ProbeStore.RequirePlainAncestors(nativeRoot);
            if (Directory.Exists(nativeRoot))
            {
                foreach (var path in Directory.EnumerateDirectories(nativeRoot))
                {
                    // Only subdirectories named as 32 hex digits without dashes (Guid "N" format)
                    // are treated as clones; other entries are skipped silently.
                    if (!Guid.TryParseExact(Path.GetFileName(path), "N", out var id)) continue;
                    var manifest = store.Load(id);
                    // Only the file name of the source path is printed, not the full path.
                    Write(new { id, manifest.Engine, manifest.State, source = Path.GetFileName(manifest.Source), manifest.SourceVersion });
                }
            }
            return 0;
        }
        if (options.Action == "create")
        {
            var engine = options.Required("engine");
            var source = SourceApplication.Validate(options.Required("source"), engine);
            // Sandboxie clones cannot be created without the explicit --license-reviewed flag.
            if (engine == "sandboxie" && !options.Has("license-reviewed"))
                throw new ProbeException("license_review_required");
            // For sandboxie this needs --sandboxie and a Start.exe with a file version there;
            // chrome gets an empty engine version.
            var engineVersion = engine == "sandboxie"
                ? VersionOf(Path.Combine(options.Required("sandboxie"), "Start.exe")) ?? throw new ProbeException("sandboxie_missing")
                : "";
            var manifest = new ProbeManifest(1, Guid.NewGuid(), engine, source, "preparing")
            {
                SourceFingerprint = SourceApplication.Fingerprint(source, engine, token),
                SourceSha256 = SourceApplication.Hash(source),
                SourceVersion = VersionOf(source) ?? "",
                EngineVersion = engineVersion,
                EngineFingerprint = engine == "sandboxie"
                    ? SandboxieInstallation.Fingerprint(options.Required("sandboxie"))
                    : ""
            };
            // The manifest is saved as "preparing" before PrepareAsync runs. If preparation throws
            // or is cancelled, the clone stays "preparing" and later commands on it stop with
            // incomplete_creation_review_required.
            store.Create(manifest);
            // The id is printed as "reserved" before preparation, so a failed creation can still
            // be identified.
            Write(new
            {
                state = "reserved",
                id = manifest.Id,
                box = engine == "sandboxie" ? CloneIdentity.BoxName(manifest.Id) : null
            });
            await Runtime(options, store, manifest).PrepareAsync(manifest, token);
            // Saved as a copy with only State changed; the other fingerprint fields stay as
            // recorded at creation.
            store.Save(manifest with { State = "ready" });
            Write(new { state = "created", manifest.Id, verification = "not_verified" });
            return 0;
        }

        var item = store.Load(options.Identity());
        // A deleted clone accepts only delete, which is then a no-op, and status.
        if (item.State == "deleted" && options.Action != "delete" && options.Action != "status")
            throw new ProbeException("clone_deleted");
        // For a clone that is not ready, status reports the stored state without building a
        // runtime. This is how preparing, deleting and deleted clones can be inspected.
        if (options.Action == "status" && item.State != "ready")
        {
            Write(new { item.Id, item.State });
            return 0;
        }
        if (item.State == "preparing")
            throw new ProbeException("incomplete_creation_review_required");
        // A "deleting" state left by an interrupted chrome deletion allows only delete to retry
        // it.
        if (item.State == "deleting" && options.Action != "delete")
            throw new ProbeException("deletion_pending");
        // Built only after the state checks, so a sandboxie clone still needs --sandboxie for
        // these actions.
        var runtime = Runtime(options, store, item);
        switch (options.Action)
        {
            case "start":
                await runtime.LaunchAsync(item, token);
                break;
            case "status":
                Write(await runtime.QueryAsync(item, token));
                return 0;
            case "stop":
                await runtime.StopAsync(item, token);
                break;
            case "delete":
                // Confirmation comes first, even for an already deleted clone; after that a
                // deleted clone just reports command_finished.
                store.RequireConfirmation(item.Id, options.Required("confirm-id"));
                if (item.State == "deleted") break;
                // Sandboxie deletion is left entirely to the runtime, with no state saves here.
                if (item.Engine == "sandboxie")
                {
                    await runtime.DeleteAsync(item, token);
                    break;
                }
                var status = await runtime.QueryAsync(item, token);
                // A chrome clone must be stopped or never started. Any other reported state,
                // including an unknown one, blocks deletion.
                if (status.State is not ("stopped" or "not_started"))
                    throw new ProbeException("close_clone_before_delete");
                // "deleting" is persisted before the files go, so a crash mid-delete leaves a
                // state that only delete will accept.
                store.Save(item with { State = "deleting" });
                await runtime.DeleteAsync(item, token);
                store.Save(item with { State = "deleted" });
                break;
            default:
                throw new ProbeException("unknown_action");
        }
        Write(new { state = "command_finished", options.Action, id = item.Id, verification = "not_verified" });
        return 0;
    }

    /// <summary>
    /// Chooses the runtime from the manifest's engine. A sandboxie clone needs --sandboxie for
    /// every action that reaches here, and the --license-reviewed flag is passed through rather
    /// than checked.
    /// </summary>
    private static ICloneRuntime Runtime(ProbeArguments options, ProbeStore store, ProbeManifest manifest) =>
        manifest.Engine switch
        {
            "sandboxie" => new SandboxieRuntime(
                store,
                options.Required("sandboxie"),
                options.Has("license-reviewed")),
            "chrome" => new ChromeRuntime(store),
            _ => throw new ProbeException("unknown_engine")
        };

    /// <summary>
    /// Null when the path is null or the file is missing. FileVersion can itself be null for a file
    /// without version information.
    /// </summary>
    private static string? VersionOf(string? path) =>
        path is not null && File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;

    private static void Write(object value) => Console.WriteLine(JsonSerializer.Serialize(value, Json));

    private static void Help()
    {
        Console.WriteLine("""
CyreRa Windows · 阶段 0 验证工具（未经实机验收）
list
environment [--source <exe>] [--sandboxie <目录>]
create --engine chrome|sandboxie --source <exe> [--sandboxie <目录> --license-reviewed]
start|status|stop --id <UUID> [--sandboxie <目录> --license-reviewed]
delete --id <UUID> --confirm-id <同一UUID> [--sandboxie <目录> --license-reviewed]
webview

--license-reviewed 仅表示你已独立确认本次用途的许可，不会购买或验证许可证。
请先阅读 windows/README.md；原生操作仅用于专属测试分身。
Chrome 的未知进程状态需手动关闭所有 Chrome 后再操作。
""");
    }

    /// <summary>
    /// Returns false if the process already has a console or the parent has none; the caller
    /// ignores this.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);
}

/// <summary>
/// Window with two WebView2 controls side by side in one environment, profile A on the left and B
/// on the right. Each loads the same local fixture page.
/// </summary>
internal sealed class WebProfileProbe : System.Windows.Window
{
    /// <summary>
    /// Index 0 is profile A and index 1 is B. The index sets the grid column, the profile name and
    /// the URL fragment.
    /// </summary>
    private readonly WebView2[] browsers = [new WebView2(), new WebView2()];
    private readonly System.Windows.Controls.TextBlock status = new()
    {
        Text = "正在检查 WebView2…",
        TextWrapping = System.Windows.TextWrapping.Wrap
    };
    private readonly System.Windows.Controls.Button delete = new()
    {
        Content = "删除 A 的测试 Profile",
        IsEnabled = false,
        Margin = new System.Windows.Thickness(8)
    };
    /// <summary>
    /// Set when the window closes and the controls are disposed. Initialize checks it after each
    /// await so it stops touching controls that are gone.
    /// </summary>
    private bool closing;

    public WebProfileProbe(string root)
    {
        Title = "CyreRa · WebView2 Profile 验证";
        Width = 1100;
        Height = 720;
        var panel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16) };
        var top = new System.Windows.Controls.StackPanel();
        top.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "两个页面来自同一离线站点，分别使用 Profile A / B。先写入不同标记，" +
                   "再关闭并重新打开工具检查。",
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        top.Children.Add(status);
        top.Children.Add(delete);
        System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        panel.Children.Add(top);
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        for (var i = 0; i < browsers.Length; i++)
        {
            System.Windows.Controls.Grid.SetColumn(browsers[i], i);
            grid.Children.Add(browsers[i]);
        }
        panel.Children.Add(grid);
        Content = panel;
        // The handler is async void, so Initialize catches its own exceptions; otherwise they
        // would reach the dispatcher.
        Loaded += async (_, _) => await Initialize(root);
        Closed += (_, _) =>
        {
            closing = true;
            foreach (var browser in browsers) browser.Dispose();
        };
        delete.Click += (_, _) => DeleteA();
    }

    /// <summary>
    /// Creates one shared environment, then sets up each control in turn: profile, restrictive
    /// settings, local host mapping and navigation filter. The delete button is enabled only after
    /// both controls are set up.
    /// </summary>
    private async Task Initialize(string root)
    {
        try
        {
            var data = Path.Combine(root, "WebView");
            ProbeStore.RequirePlainAncestors(data);
            // Both profiles live under the same user data folder and differ only by ProfileName.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: data);
            for (var i = 0; i < browsers.Length; i++)
            {
                if (closing) return;
                var options = environment.CreateCoreWebView2ControllerOptions();
                options.ProfileName = i == 0 ? "ProbeA" : "ProbeB";
                // InPrivate is off so profile data is written to disk and survives closing and
                // reopening the tool, which the check depends on.
                options.IsInPrivateModeEnabled = false;
                await browsers[i].EnsureCoreWebView2Async(environment, options);
                if (closing) return;
                var webView = browsers[i].CoreWebView2;
                webView.Settings.AreHostObjectsAllowed = false;
                webView.Settings.IsWebMessageEnabled = false;
                webView.Settings.AreDevToolsEnabled = false;
                // The ".invalid" top-level domain is reserved and never resolves, so this host can
                // only be served from the mapped Fixtures folder next to the executable.
                webView.SetVirtualHostNameToFolderMapping(
                    "cyrera-probe.invalid",
                    Path.Combine(AppContext.BaseDirectory, "Fixtures"),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                webView.NavigationStarting += (_, e) =>
                {
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var candidate) ||
                        candidate.Scheme != "https" ||
                        candidate.Host != "cyrera-probe.invalid") e.Cancel = true;
                };
                // Marking the request handled without supplying a window means no popup opens.
                webView.NewWindowRequested += (_, e) => e.Handled = true;
                webView.PermissionRequested += (_, e) =>
                    e.State = CoreWebView2PermissionState.Deny;
                webView.DownloadStarting += (_, e) => e.Cancel = true;
                webView.Navigate("https://cyrera-probe.invalid/profile.html#" +
                                 (i == 0 ? "A" : "B"));
            }
            status.Text = "已创建独立 Profile。页面会显示实际 Cookie/localStorage，不自动重写已存标记。";
            delete.IsEnabled = true;
        }
        catch (Exception exception)
        {
            // An exception after closing is expected, because the controls were disposed
            // mid-await, so it is not reported.
            if (!closing)
                status.Text = "初始化失败：" + exception.GetType().Name + "。请确认 WebView2 Runtime 已安装。";
        }
    }

    /// <summary>
    /// Asks for confirmation, deletes profile A and disposes its control. Profile B is left alone
    /// so it can be compared after a restart.
    /// </summary>
    private void DeleteA()
    {
        var result = System.Windows.MessageBox.Show(
            this,
            "仅删除本工具 Profile A 的离线测试数据？B 应保持原标记。",
            "确认删除",
            System.Windows.MessageBoxButton.YesNo);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            browsers[0].CoreWebView2.Profile.Delete();
            browsers[0].Dispose();
            // Disabled so a second click cannot reach the disposed control.
            delete.IsEnabled = false;
            status.Text = "已请求删除 A；尚未确认物理清理完成。关闭整个工具并重新打开，" +
                          "检查 A 为空、B 保留。";
        }
        catch (Exception exception)
        {
            status.Text = "删除未完成：" + exception.GetType().Name;
        }
    }
}

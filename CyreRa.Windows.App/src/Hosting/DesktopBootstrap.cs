/*
 * Starts the desktop app as a single instance per data root, or hands the request to the instance
 * already running. A second process sends one line over a named pipe and exits. The owning process
 * holds a mutex and a lock file for its whole run. It builds the repository, browser host,
 * licensing session and service, then wires the tray icon and the exit paths, which share the
 * exiting flag and the lifetime token, and runs the WPF loop. Serve passes each pipe message to
 * the dispatcher. Activations wait until recovery on window load has finished, and activeLaunches
 * keeps updates from starting while a launch runs.
 */
using System.Drawing;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using CyreRa.Windows.App.Browser;
using CyreRa.Windows.App.Desktop;
using CyreRa.Windows.App.Updates;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using CyreRa.Windows.Infrastructure.Desktop;
using CyreRa.Windows.Infrastructure.Licensing;
using CyreRa.Windows.Infrastructure.Setup;
using Application = System.Windows.Application;

namespace CyreRa.Windows.App.Hosting;

internal static class DesktopBootstrap
{
    /// <summary>
    /// Returns the WPF exit code, or 0 after forwarding. Arguments must be empty or exactly
    /// "--open-clone" followed by a non-empty GUID; anything else throws before any instance check.
    /// </summary>
    public static int Run(string[] args)
    {
        Guid? launch = null;
        if (args.Length != 0)
        {
            if (args.Length != 2 || args[0] != "--open-clone" || !Guid.TryParse(args[1], out var id) || id == Guid.Empty) throw new ProbeException("invalid_launch_arguments");
            launch = id;
        }
        var root = ProbeStore.DesktopRoot;
        ProbeStore.RequirePlainAncestors(root);
        // Uppercasing the root first makes paths that differ only in case map to one instance. The
        // first 24 hex characters of the SHA-256 hash name both the mutex and the pipe.
        var instanceId = "CyreRa-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))[..24];
        // A false owner means another process in this session already holds the Local mutex, so
        // this process only forwards its request.
        using var instance = new Mutex(true, @"Local\" + instanceId, out var owner);
        if (!owner)
        {
            // Connect throws a TimeoutException if the owner does not accept within 5000 ms.
            using var pipe = new NamedPipeClientStream(".", instanceId, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            // WriteLine adds the newline that Serve reads as the end of the message; "D" gives the
            // 36-character hyphenated GUID form.
            writer.WriteLine(launch?.ToString("D") ?? "activate");
            return 0;
        }
        try
        {
        Directory.CreateDirectory(root);
        // FileShare.None keeps this handle exclusive for the whole run, so a second process
        // opening the same lock file gets an IOException.
        using var gate = new FileStream(Path.Combine(root, ".desktop.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        using var repository = new SqliteWorkspaceRepository(root);
        InstalledComponents.Configure(repository);
        // Closing or hiding the window does not end the app; it ends only through the explicit
        // Shutdown calls below.
        Application application = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var browser = new BrowserHost(root, () => repository.Read().Settings.Language,
            () => repository.Read().Settings.Theme);
        var session = WindowsLicensing.Create();
        using var service = new DesktopService(repository, browser, root, Environment.ProcessPath,
            session.RequirePro, session.RequireActivatedPro);
        using var lifetime = new CancellationTokenSource();
        var window = new DesktopWindow(service, session);
        application.MainWindow = window;
        // exiting lets each exit path run only once. activeLaunches counts launches in progress,
        // and the updater may reserve an update only while it is zero.
        bool exiting = false;
        int activeLaunches = 0;
        // Settings are read again on every call, so a language change shows up in later menus and
        // messages.
        bool english() => repository.Read().Settings.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        NotifyIcon? tray = null;
        try
        {
            tray = new NotifyIcon
            {
                Text = "CyreRa",
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
                Visible = true
            };
            using var menu = new ContextMenuStrip();
            menu.Items.Add("CyreRa").Click += (_, _) => window.Restore();
            var quit = menu.Items.Add(english() ? "Quit CyreRa" : "退出 CyreRa");
            menu.Opening += (_, _) => quit.Text = english() ? "Quit CyreRa" : "退出 CyreRa";
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (_, _) => window.Restore();
            using var updater = new WindowsUpdater(application.Dispatcher,
                () => activeLaunches == 0 && window.ReserveUpdate(),
                window.ReleaseUpdate, () =>
            {
                if (exiting) return;
                exiting = true;
                lifetime.Cancel();
                tray.Visible = false;
                window.Close();
                application.Shutdown();
            });
            window.Updater = updater;
            quit.Click += (_, _) =>
            {
                if (exiting) return;
                exiting = true;
                lifetime.Cancel();
                tray.Visible = false;
                window.Close();
                application.Shutdown();
            };
            window.RequestExit += (_, _) =>
            {
                if (exiting) return;
                exiting = true;
                lifetime.Cancel();
                tray.Visible = false;
                window.Close();
                application.Shutdown();
            };
            // Once exiting is set, the close goes ahead. With MinimizeToTray set, the close is
            // cancelled and the window only hides. Otherwise the close continues and the app shuts
            // down without calling Close again.
            window.Closing += (_, e) =>
            {
                if (exiting) return;
                if (repository.Read().Settings.MinimizeToTray)
                {
                    e.Cancel = true;
                    window.Hide();
                    return;
                }
                exiting = true;
                lifetime.Cancel();
                tray.Visible = false;
                application.Shutdown();
            };
            window.StateChanged += (_, _) =>
            {
                if (window.WindowState == WindowState.Minimized && repository.Read().Settings.MinimizeToTray) window.Hide();
            };
            // This completes after RecoverAsync whatever its outcome, so activations never wait
            // forever. Continuations run asynchronously, so awaiting activations do not resume
            // inside the TrySetResult call.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A null id only restores the window. UpdatePending is checked again after each await,
            // because an update can begin during the wait. When the service reports
            // shortcut_pro_required, the user is prompted to activate, and the launch is retried
            // once only if activation succeeds.
            async Task activateAsync(Guid? id)
            {
                if (window.UpdatePending) return;
                window.Restore();
                await ready.Task;
                if (id is null || lifetime.IsCancellationRequested || window.UpdatePending) return;
                ++activeLaunches;
                try
                {
                    try { await service.LaunchShortcutAsync(id.Value, lifetime.Token); }
                    catch (ProbeException exception) when (exception.Code == "shortcut_pro_required")
                    {
                        if (await window.ActivateShortcutAsync() && !lifetime.IsCancellationRequested && !window.UpdatePending)
                            await service.LaunchShortcutAsync(id.Value, lifetime.Token);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exception) { ShowError(window, exception, english()); }
                finally { --activeLaunches; }
            }
            // Recovery runs first, then the launch from the command line. The updater starts only
            // after that launch has finished, because activeLaunches stays above zero until then.
            window.Loaded += async (_, _) =>
            {
                try { await window.RecoverAsync(); }
                catch (OperationCanceledException) { }
                catch (Exception exception) { ShowError(window, exception, english()); }
                finally { ready.TrySetResult(); }
                if (!lifetime.IsCancellationRequested)
                {
                    await activateAsync(launch);
                    updater.Start(english());
                }
            };
            // Not awaited; the loop ends once the lifetime token is cancelled by an exit path.
            _ = Serve(instanceId, application, activateAsync, lifetime.Token);
            return application.Run(window);
        }
        finally { tray?.Dispose(); }
        }
        finally
        {
            // This is reached only by the owning process, on the thread that created the mutex.
            instance.ReleaseMutex();
        }
    }

    /// <summary>
    /// Allows one server instance at a time and handles one message per connection before looping
    /// to create a new server.
    /// </summary>
    private static async Task Serve(string name, Application app,
        Func<Guid?, Task> activate, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                // If a client stalls, the read is cancelled after 5 s. Because the outer token is
                // not cancelled, the second catch swallows it and the loop continues.
                limit.CancelAfter(TimeSpan.FromSeconds(5));
                using var reader = new StreamReader(server);
                // Reads one character at a time until a newline, end of stream, or 64 characters.
                // For example, "activate\r\n" stops at '\n' with count 9, and TrimEnd leaves
                // "activate".
                var buffer = new char[64];
                var count = 0;
                while (count < buffer.Length)
                {
                    var read = await reader.ReadAsync(buffer.AsMemory(count, 1), limit.Token).ConfigureAwait(false);
                    if (read == 0 || buffer[count] == '\n') break;
                    count += read;
                }
                var command = new string(buffer, 0, count).TrimEnd('\r');
                var id = command == "activate" ? null :
                    Guid.TryParseExact(command, "D", out var parsed) && parsed != Guid.Empty ? parsed : (Guid?)null;
                // Messages that are neither "activate" nor a non-empty GUID are dropped without
                // reply.
                if (command != "activate" && id is null) continue;
                // Activation touches WPF objects, so it runs on the dispatcher thread; the launch is
                // not awaited, so one still running or waiting on the activation prompt never keeps
                // the next client from connecting.
                _ = app.Dispatcher.InvokeAsync(() => activate(id));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Records the error on the window, then shows a modal warning with a localized prefix and the
    /// message mapped from the error code. The final argument, !english, selects the Chinese text.
    /// </summary>
    private static void ShowError(DesktopWindow owner, Exception error, bool english)
    {
        owner.ReportError(error);
        System.Windows.MessageBox.Show(owner, (english
                ? "The operation could not finish. Your saved data has been retained.\n"
                : "操作未完成，已有数据已保留。\n") +
            DesktopMessages.Error(DesktopService.ErrorCode(error), !english), "CyreRa", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

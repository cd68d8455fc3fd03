using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// A Chrome clone is the manifest's chrome.exe run with its own --user-data-dir, the clone's
/// DataRoot. Its processes are the chrome processes whose command line names that folder.
/// </summary>
public sealed class ChromeRuntime(ProbeStore store) : ICloneRuntime
{
    private bool IsDesktop => store.Root.Equals(Path.GetFullPath(ProbeStore.DesktopRoot), StringComparison.OrdinalIgnoreCase);

    private Command LaunchCommand(ProbeManifest manifest) => new(manifest.Source, ["--user-data-dir=" + store.DataRoot(manifest.Id)]);

    public Task PrepareAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ProbeStore.RequirePlainAncestors(store.DataRoot(manifest.Id));
        Directory.CreateDirectory(store.DataRoot(manifest.Id));
        return Task.CompletedTask;
    }

    public async Task LaunchAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        // The stored state is read again so a stale copy cannot launch a clone that is no longer
        // ready.
        if (store.Load(manifest.Id).State != "ready") throw new ProbeException("clone_not_ready");
        SourceApplication.RequireUnchanged(manifest, cancellationToken);
        if ((await QueryAsync(manifest, cancellationToken)).ProcessIds.Count > 0)
        {
            // A second start of a running profile only hands a new window to the first process,
            // so the probe, which reports starting a process, refuses instead.
            if (!IsDesktop) throw new ProbeException("already_running");
            try
            {
                await RunningCloneOpen.RunAsync(async token => await WindowActivator.ActivateAsync(
                    (await QueryAsync(manifest, token)).ProcessIds, async check => (await QueryAsync(manifest, check)).ProcessIds, token), token =>
                {
                    SourceApplication.RequireUnchanged(manifest, token);
                    using var handoff = Process.Start(ProcessRunner.StartInfo(LaunchCommand(manifest)));
                    return Task.CompletedTask;
                }, cancellationToken);
            }
            catch (ProbeException error) when (error.Code == "clone_window_unavailable")
            {
                // Running without any window to bring forward, e.g. kept alive in the background.
                throw new ProbeException("chrome_close_and_reopen_manually");
            }
            return;
        }
        ProbeStore.RequirePlainAncestors(store.DataRoot(manifest.Id));
        using var started = Process.Start(ProcessRunner.StartInfo(LaunchCommand(manifest))) ?? throw new ProbeException("command_start_failed");
        // Up to 15 polls 500 ms apart wait for the started process to show up with this profile.
        for (var attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(500, cancellationToken);
            var status = await QueryAsync(manifest, cancellationToken);
            if (status.ProcessIds.Contains(started.Id)) return;
            // A started process that exited while others run, or may run, this profile handed the
            // start to a process this launch did not start.
            if (started.HasExited) throw new ProbeException(status.State is "processes_observed" or "unknown" ? "chrome_process_handoff" : "launch_not_observed");
        }
        throw new ProbeException("launch_not_observed");
    }

    public Task<RuntimeStatus> QueryAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        var data = store.DataRoot(manifest.Id);
        ProbeStore.RequirePlainAncestors(data);
        var expected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));
        var pids = new List<int>();
        var unreadable = false;
        foreach (var process in Process.GetProcessesByName("chrome"))
            using (process)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = CommandLine(process.Id);
                if (line is null) unreadable = true;
                else if (NamesProfile(line, expected)) pids.Add(process.Id);
            }
        pids.Sort();
        // A chrome process whose command line cannot be read may be running this profile, so
        // without a match the state cannot be told.
        var state = pids.Count > 0 ? "processes_observed" : unreadable ? "unknown"
            : Directory.Exists(data) && Directory.EnumerateFileSystemEntries(data).Any() ? "stopped" : "not_started";
        return Task.FromResult(new RuntimeStatus(state, pids));
    }

    public async Task StopAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        IReadOnlyList<int>? initial = null;
        // Windows are asked to close, one per process and poll, as a user would; the profile is
        // never killed. Up to 20 polls 500 ms apart, about 10 seconds.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var current = await QueryAsync(manifest, cancellationToken);
            if (current.State is "stopped" or "not_started") return;
            if (current.State == "unknown") throw new ProbeException("chrome_close_manually");
            initial ??= current.ProcessIds;
            if (current.ProcessIds.Except(initial).Any()) throw new ProbeException("chrome_process_changed");
            foreach (var id in current.ProcessIds)
            {
                try { using var process = Process.GetProcessById(id); process.CloseMainWindow(); }
                catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
            }
            await Task.Delay(500, cancellationToken);
        }
        throw new ProbeException("chrome_close_manually");
    }

    public async Task DeleteAsync(ProbeManifest manifest, CancellationToken cancellationToken)
    {
        var status = await QueryAsync(manifest, cancellationToken);
        // Only when every chrome process can be read is this profile known to be closed.
        if (status.State == "unknown") throw new ProbeException("close_all_chrome_before_probe_delete");
        if (status.ProcessIds.Count > 0) throw new ProbeException("close_clone_before_delete");
        ProbeStore.DeletePlainTree(store.DataRoot(manifest.Id), cancellationToken);
    }

    private static bool NamesProfile(string commandLine, string expected)
    {
        foreach (var argument in Arguments(commandLine))
        {
            if (!argument.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase)) continue;
            var value = argument["--user-data-dir=".Length..].Trim('"');
            try
            {
                if (Path.IsPathFullyQualified(value) && Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (ArgumentException) { }
        }
        return false;
    }

    private static string[] Arguments(string commandLine)
    {
        var list = CommandLineToArgvW(commandLine, out var count);
        if (list == 0) return [];
        try { return Enumerable.Range(0, count).Select(index => Marshal.PtrToStringUni(Marshal.ReadIntPtr(list, index * IntPtr.Size))!).ToArray(); }
        finally { LocalFree(list); }
    }

    /// <summary>
    /// Null when the line cannot be read; a process that has already exited reads as an empty line,
    /// since it can run no profile.
    /// </summary>
    private static string? CommandLine(int id)
    {
        using var handle = OpenProcess(0x1000, false, id);
        // ERROR_INVALID_PARAMETER: no process has this id any more.
        if (handle.IsInvalid) return Marshal.GetLastPInvokeError() == 87 ? "" : null;
        if (GetExitCodeProcess(handle, out var exit) && exit != 259) return "";
        // ProcessCommandLineInformation (60) first answers the size it needs.
        NtQueryInformationProcess(handle, 60, 0, 0, out var size);
        if (size <= 0) return null;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (NtQueryInformationProcess(handle, 60, buffer, size, out _) != 0) return null;
            // UNICODE_STRING: a byte length, then the text pointer after alignment padding.
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), (ushort)Marshal.ReadInt16(buffer) / 2);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(SafeProcessHandle process, int informationClass, nint information, int length, out int returnLength);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern nint CommandLineToArgvW(string commandLine, out int count);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
}

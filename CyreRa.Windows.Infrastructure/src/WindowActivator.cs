/*
 * Brings a window of a known set of processes to the foreground while guarding against that set
 * changing in the meantime. ActivateAsync records each process's start time and enumerates the
 * top-level windows those processes own. WindowSelection picks the first visible, unowned, titled
 * window. Before showing and focusing it, ActivateAsync re-reads the current member list and the
 * owning process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

public sealed record WindowCandidate(nint Handle, int ProcessId, bool Visible, bool MainWindow);

public static class WindowSelection {
    /// <summary>
    /// Returns 0 when no candidate qualifies; among several, the first in enumeration order wins.
    /// </summary>
    public static nint Select(IEnumerable<WindowCandidate> windows, IReadOnlyCollection<int> processIds) =>
        windows.FirstOrDefault(w => w.Visible && w.MainWindow && processIds.Contains(w.ProcessId))?.Handle ?? 0;
}

public static class WindowActivator {
    public static async Task ActivateAsync(IReadOnlyList<int> processIds, Func<CancellationToken, Task<IReadOnlyList<int>>> currentMembers, CancellationToken token) {
        // Start times are paired with process IDs so a reused ID can later be told apart from the
        // original process; IDs whose process cannot be read are left out and so cannot be
        // selected.
        var identities = new Dictionary<int, long>();
        foreach (int id in processIds) {
            token.ThrowIfCancellationRequested();
            try {
                using var member = Process.GetProcessById(id);
                identities[id] = member.StartTime.ToUniversalTime().Ticks;
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
        }

        var candidates = new List<WindowCandidate>();
        EnumWindows((window, _) => {
            GetWindowThreadProcessId(window, out uint owner);
            // Owner IDs above int.MaxValue cannot match any recorded ID and are skipped before the
            // cast.
            if (owner <= int.MaxValue && identities.ContainsKey((int)owner))
                candidates.Add(new(window, (int)owner, IsWindowVisible(window), GetWindow(window, 4) == 0 && GetWindowTextLength(window) > 0));
            // Returning true keeps enumeration going over every top-level window.
            return true;
        }, 0);
        var target = WindowSelection.Select(candidates, [.. identities.Keys]);
        if (target == 0) throw new ProbeException("clone_window_unavailable");
        // EnumWindows reports each handle once, so the selected handle matches exactly one
        // candidate.
        int selectedPid = candidates.Single(w => w.Handle == target).ProcessId;
        var current = await currentMembers(token);
        token.ThrowIfCancellationRequested();
        // The ready snapshot remains an earlier cancellable observation for a
        // still-live process. The handle is authenticated and focused below
        // without waiting on another child-process query.
        // A process that exited while the member list was awaited means the window changed.
        Process process;
        try { process = Process.GetProcessById(selectedPid); } catch (ArgumentException) { throw new ProbeException("clone_window_changed"); }
        using var owned = process;
        GetWindowThreadProcessId(target, out uint targetProcessId);
        // All four checks must pass: the process is still a current member, still owns the window,
        // is running, and has the start time recorded earlier, which rules out a new process that
        // reused the ID.
        if (!current.Contains(selectedPid) || targetProcessId != selectedPid || process.HasExited || process.StartTime.ToUniversalTime().Ticks != identities[selectedPid])
            throw new ProbeException("clone_window_changed");
        // Command 9 restores a minimized window; command 5 shows it at its current size and
        // position.
        ShowWindowAsync(target, IsIconic(target) ? 9 : 5);
        // Windows may refuse a foreground change; the window is then flashed to draw attention and
        // the refusal is reported.
        if (!SetForegroundWindow(target)) {
            FlashWindow(target, true);
            throw new ProbeException("window_activation_denied");
        }
    }

    private delegate bool EnumCallback(nint window, nint parameter);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumCallback callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool FlashWindow(nint window, bool invert);
}

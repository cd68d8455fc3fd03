/*
 * Talks to the sandbox driver API in the installation's SbieDll.dll to count a clone's processes
 * and to confirm where its files live. RequireRoot turns an expected drive path into its NT device
 * form and compares it with the box path reported by the API; Count asks for the box's process
 * count across sessions. Both load the DLL through Load for a single call and free it in a finally
 * block, so no module handle outlives a call.
 */
using System.Runtime.InteropServices;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>Process counts are read directly from the binaries supplied by the reviewed installation.</summary>
public static class SandboxProcessCounter
{
    /// <summary>
    /// Unicode cdecl signature used to call the SbieApi_EnumProcessEx export; a nonzero return is
    /// treated as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int EnumProcesses(
        [MarshalAs(UnmanagedType.LPWStr)] string box,
        byte allSessions,
        uint session,
        nint pids,
        out uint count);

    /// <summary>
    /// Signature for SbieApi_QueryBoxPath; fileLength is passed in and out as a byte count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int QueryBoxPath(
        [MarshalAs(UnmanagedType.LPWStr)] string box,
        [Out] System.Text.StringBuilder filePath,
        nint keyPath,
        nint ipcPath,
        ref uint fileLength,
        nint keyLength,
        nint ipcLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(string deviceName, System.Text.StringBuilder targetPath, int capacity);

    public static void RequireRoot(string installation, Guid id, string expected)
    {
        var fullExpected = Path.GetFullPath(expected);
        // Only drive-letter paths such as "C:\Boxes\x" are accepted; UNC or device paths fail here
        // because character 1 is not a colon.
        if (fullExpected.Length < 3 || fullExpected[1] != ':' || fullExpected[2] != '\\') { throw new ProbeException("local_drive_required"); }
        var target = new System.Text.StringBuilder(32760);
        if (QueryDosDevice(fullExpected[..2], target, target.Capacity) == 0) { throw new ProbeException("sandbox_root_query_failed"); }
        // Joins the device target of the drive letter with the rest of the path, e.g. "C:\Boxes\x"
        // becomes "\Device\HarddiskVolumeN\Boxes\x", the form the API reports.
        var expectedNative = target + fullExpected[2..];
        var module = Load(installation);
        try
        {
            var query = Marshal.GetDelegateForFunctionPointer<QueryBoxPath>(NativeLibrary.GetExport(module, "SbieApi_QueryBoxPath"));
            var path = new System.Text.StringBuilder(32760);
            // The API takes the buffer size in bytes, so 32760 characters are passed as 65520.
            var length = (uint)(path.Capacity * sizeof(char));
            // Key and IPC path buffers are passed as zero so only the file path is requested;
            // trailing backslashes are trimmed on both sides before the case-insensitive
            // comparison.
            if (query(CloneIdentity.BoxName(id), path, 0, 0, ref length, 0, 0) != 0 ||
                !path.ToString().TrimEnd('\\').Equals(expectedNative.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                throw new ProbeException("sandbox_root_mismatch");
            }
        }
        finally { NativeLibrary.Free(module); }
    }

    private static nint Load(string installation)
    {
        var dll = Path.Combine(Path.GetFullPath(installation), "SbieDll.dll");
        ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(dll));
        if (!File.Exists(dll) || File.GetAttributes(dll).HasFlag(FileAttributes.ReparsePoint)) { throw new ProbeException("sandboxie_api_missing"); }
        // Searches only the DLL's own directory and System32 for its dependencies.
        return NativeLibrary.Load(
            dll,
            typeof(SandboxProcessCounter).Assembly,
            DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
    }

    public static uint Count(string installation, Guid id)
    {
        var module = Load(installation);
        try
        {
            var enumProcesses = Marshal.GetDelegateForFunctionPointer<EnumProcesses>(
                NativeLibrary.GetExport(module, "SbieApi_EnumProcessEx"));
            // Passes 1 for all sessions and no PID buffer, reading only the count out-parameter.
            if (enumProcesses(CloneIdentity.BoxName(id), 1, uint.MaxValue, 0, out var count) != 0)
            {
                throw new ProbeException("sandbox_process_query_failed");
            }
            return count;
        }
        finally { NativeLibrary.Free(module); }
    }
}

/*
 * Runs external commands under a deadline, retries opening a window, and manages a sandbox's
 * configuration: it builds the expected settings, checks a live section against them, upgrades an
 * older section step by step, reads sections through a native library, and deletes a sandbox data
 * tree. SandboxConfigurationPolicy.Settings produces the expected dictionary, and
 * SandboxConfigurationReader.ReadSection produces the actual one. SandboxConfigurationUpgrade
 * re-runs the policy checks before each write it makes through caller-supplied read, write and
 * stop callbacks. Failures surface as ProbeException codes; configuration mismatches use the
 * sandbox_configuration_changed prefix, and deletion failures encode kind, step and HRESULT.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreRa.Windows.Core;
namespace CyreRa.Windows.Infrastructure;
public sealed class ProcessRunner
{
    /// <summary>
    /// Only an absolute path to an existing file is accepted, so no search path is used to find the
    /// program. The working directory is the executable's folder, and each argument goes into
    /// ArgumentList separately instead of being joined into one command line.
    /// </summary>
    public static ProcessStartInfo StartInfo(Command command)
    {
        if (!Path.IsPathFullyQualified(command.Executable) || !File.Exists(command.Executable)) throw new ProbeException("executable_missing");
        var psi = new ProcessStartInfo(command.Executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(command.Executable),
            CreateNoWindow = true
        };
        foreach (var argument in command.Arguments) psi.ArgumentList.Add(argument);
        return psi;
    }
    public async Task<CommandResult> RunAsync(Command command, TimeSpan timeout, CancellationToken token)
    {
        // An already-cancelled caller never launches a process.
        token.ThrowIfCancellationRequested();
        // The linked source fires on either caller cancellation or the timeout; the catch block
        // below tells them apart by checking the caller's token alone.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        var psi = StartInfo(command);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using var process = new Process { StartInfo = psi };
        if (!process.Start()) throw new ProbeException("command_start_failed");
        // Both streams are read at the same time and before waiting for exit, because a child that
        // fills an undrained pipe would block and never exit.
        var output = process.StandardOutput.ReadToEndAsync(deadline.Token);
        var error = process.StandardError.ReadToEndAsync(deadline.Token);
        try
        {
            await process.WaitForExitAsync(deadline.Token); var text = await output; await error;
            // The command_failed exception is not an OperationCanceledException, so it passes the
            // catch below unchanged.
            return process.ExitCode == 0 ? new CommandResult(text) : throw new ProbeException("command_failed");
        }
        catch (OperationCanceledException)
        {
            // Kill can race with a natural exit; the InvalidOperationException from an
            // already-ended process is ignored.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            // The read tasks were cancelled by the same deadline and are awaited here so they
            // finish before the process is disposed.
            try { await Task.WhenAll([output, error]); } catch (OperationCanceledException) { }
            if (token.IsCancellationRequested) throw;
            throw new ProbeException("command_timeout");
        }
    }
}
internal static class RunningCloneOpen
{
    /// <summary>
    /// Only the clone_window_unavailable code leads to one reopen, followed by up to 10 more
    /// activations. Each activation waits first, using the wait callback or a 300 ms delay, so the
    /// default delays total about 3 seconds before the same code is thrown. Any other exception
    /// from activate or reopen propagates at once.
    /// </summary>
    internal static async Task RunAsync(Func<CancellationToken, Task> activate, Func<CancellationToken, Task> reopen, CancellationToken token, Func<CancellationToken, Task>? wait = null)
    {
        token.ThrowIfCancellationRequested();
        try { await activate(token); return; }
        catch (ProbeException error) when (error.Code == "clone_window_unavailable") { }
        token.ThrowIfCancellationRequested();
        await reopen(token);
        for (var attempt = 0; attempt < 10; attempt++)
        {
            token.ThrowIfCancellationRequested();
            await (wait?.Invoke(token) ?? Task.Delay(300, token));
            token.ThrowIfCancellationRequested();
            try { await activate(token); return; }
            catch (ProbeException error) when (error.Code == "clone_window_unavailable") { }
        }
        throw new ProbeException("clone_window_unavailable");
    }
}
public static class SandboxConfigurationPolicy
{
    /// <summary>
    /// Keys are case-insensitive. Desktop mode uses a different data folder, adds DuoOwnerId as the
    /// manifest id in 32-character N format, and widens WriteKeyPath to the whole current-user
    /// Software key unless the source has dedicated rules.
    /// </summary>
    public static Dictionary<string, string[]> Settings(ProbeManifest manifest, bool desktop)
    {
        var settings = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConfigLevel"] = ["10"],
            ["Enabled"] = ["y"],
            ["FileRootPath"] = [$"%Local AppData%\\{(desktop ? "CyreRa" : "CyreRaDuoProbe")}\\Native\\{manifest.Id:N}\\Data"],
            ["AutoDelete"] = ["n"],
            ["AutoRecover"] = ["n"],
            ["NeverDelete"] = ["n"], ["WriteFilePath"] = ["%AppData%", "%Local AppData%", "%Personal%"],
            ["WriteKeyPath"] = [@"HKEY_CURRENT_USER\Software\Tencent"]
        };
        if (desktop)
        {
            settings["DuoOwnerId"] = [manifest.Id.ToString("N")];
            if (!CommonApplications.HasDedicatedSandboxRules(manifest.Source)) settings["WriteKeyPath"] = [@"HKEY_CURRENT_USER\Software"];
            settings["BoxNameTitle"] = ["-"];
        }
        // The listed file names and QQ.exe are disjoint, so at most one SpecialImage assignment
        // applies.
        if (new ReadOnlySpan<string>(["WeChat.exe", "Weixin.exe"]).Contains(Path.GetFileName(manifest.Source), StringComparer.OrdinalIgnoreCase))
            settings["SpecialImage"] = ["chrome,WeChatAppEx.exe"];
        if (Path.GetFileName(manifest.Source).Equals("QQ.exe", StringComparison.OrdinalIgnoreCase)) settings["SpecialImage"] = ["chrome,QQ.exe"];
        // The layout is applied last, after every entry above is set.
        AppDataApplicationLayout.Current(manifest.Source)?.Apply(settings);
        return settings;
    }
    /// <summary>
    /// Comparison is case-insensitive but order-sensitive: ["Y"] matches "y", while ["a","b"] does
    /// not match ["b","a"].
    /// </summary>
    public static bool Same(string[] actual, params string[] expected) => actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key sets must be equal, ignoring case, or the code is sandbox_configuration_changed.Keys.
    /// After that, each expected value list must match, and the suffix is the mismatching key. With
    /// allowDisabled, Enabled equal to n also passes, which the upgrade uses while the box is
    /// disabled.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, string[]> actual, IReadOnlyDictionary<string, string[]> expected, bool allowDisabled)
    {
        if (!actual.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expected.Keys)) Fail("Keys");
        foreach (var (key, values) in expected)
            if (!(allowDisabled && key == "Enabled" && Same(actual[key], "n")) && !Same(actual[key], values)) Fail(key);
    }
    public static void ValidateForStop(IReadOnlyDictionary<string, string[]> actual, IReadOnlyDictionary<string, string[]> expected)
        => RequireUpgradeable(actual, expected);
    /// <summary>
    /// When strict validation fails, the result is update_required if the section is still
    /// upgradeable; otherwise the original failure code is thrown again.
    /// </summary>
    public static void ValidateForStatus(IReadOnlyDictionary<string, string[]> actual, IReadOnlyDictionary<string, string[]> expected)
    {
        try { Validate(actual, expected, allowDisabled: false); }
        catch (ProbeException original)
        {
            try { RequireUpgradeable(actual, expected); }
            catch (ProbeException) { throw new ProbeException(original.Code); }
            throw new ProbeException("sandbox_configuration_update_required");
        }
    }
    public static void RequireUpgradeable(IReadOnlyDictionary<string, string[]> actual, IReadOnlyDictionary<string, string[]> expected)
    {
        // Only desktop settings contain DuoOwnerId, so non-desktop expectations always fail with
        // Ownership.
        if (!expected.ContainsKey("DuoOwnerId")) Fail("Ownership");
        foreach (var (key, values) in expected)
        {
            // These three keys may be absent, because the upgrade writes them.
            if ((key is "ConfigLevel" or "SpecialImage" or "BoxNameTitle") && !actual.ContainsKey(key)) continue;
            // Enabled and AutoRecover may hold y or n, and ConfigLevel may be 9 or 10. Every other
            // expected key needs an exact value match.
            if (!actual.TryGetValue(key, out var current)) Fail(key); if (key is "Enabled" or "AutoRecover") { if (!Same(current, "y") && !Same(current, "n")) Fail(key); }
            else if (key == "ConfigLevel") { if (!Same(current, "9") && !Same(current, "10")) Fail(key); } else if (!Same(current, values)) Fail(key);
        }
        // Extra keys are tolerated only from this list, and only with constrained values; any
        // other extra key fails as Keys.
        foreach (var (key, values) in actual.Where(x => !expected.ContainsKey(x.Key)))
        {
            // A BorderColor such as "#00FF00,ttl,6" matches the pattern, as does
            // "#00ff00,off,192,no,6". The value must be a single entry of at most 40 characters.
            var allowed = key.ToLowerInvariant() switch { "blocknetworkfiles" => Same(values, "y"), "template" => Subset(values, "AutoRecoverIgnore", "LingerPrograms", "BlockPorts", "qWave", "FileCopy", "SkipHook", "OpenBluetooth", "OpenSmartCard"), "recoverfolder" => Subset(values, "%Desktop%", "%Personal%", "%{374DE290-123F-4565-9164-39C4925E467B}%"), "bordercolor" => values.Length == 1 && values[0].Length <= 40 && System.Text.RegularExpressions.Regex.IsMatch(values[0], @"^#[0-9a-fA-F]{6},(?:ttl|off)(?:,6)?(?:,192)?(?:,no,6)?$"), _ => false };
            if (!allowed) Fail("Keys");
        }
    }
    /// <summary>
    /// True when every expected key except the three optional ones exists with the same number of
    /// values; the values themselves are not compared.
    /// </summary>
    public static bool HasCompleteLegacySettings(IReadOnlyDictionary<string, string[]> actual,
        IReadOnlyDictionary<string, string[]> expected)
        => expected.Where(p => p.Key is not ("ConfigLevel" or "SpecialImage" or "BoxNameTitle"))
            .All(p => actual.TryGetValue(p.Key, out var values) && values.Length == p.Value.Length);
    /// <summary>
    /// The list must be non-empty, free of case-insensitive duplicates and drawn from the allowed
    /// set. ["qWave"] passes, while ["FileCopy","filecopy"] and [] fail.
    /// </summary>
    private static bool Subset(string[] actual, params string[] allowed) => actual.Length is > 0 and var n && n <= allowed.Length && actual.Distinct(StringComparer.OrdinalIgnoreCase).Count() == n && actual.All(x => allowed.Contains(x, StringComparer.OrdinalIgnoreCase));
    private static void Fail(string key) => throw new ProbeException($"sandbox_configuration_changed.{key}");
}
/// <summary>
/// The requireStopped callback receives whether the box is currently enabled. recoveryPath, when
/// given, keeps the intended final Enabled state across an interrupted upgrade.
/// </summary>
public sealed class SandboxConfigurationUpgrade(
    Func<CancellationToken, Task<Dictionary<string, string[]>>> read,
    Func<string, string[], CancellationToken, Task> write,
    Func<bool, CancellationToken, Task> requireStopped, string? recoveryPath = null)
{
    public async Task ApplyAsync(IReadOnlyDictionary<string, string[]> expected, bool? enableAfter,
        CancellationToken token)
    {
        var actual = await read(token); SandboxConfigurationPolicy.RequireUpgradeable(actual, expected);
        // The Enabled state is chosen in this order: an explicit argument, then a recorded
        // recovery flag, then the current value. The recorded flag matters because a rerun after a
        // partial upgrade would otherwise see the Enabled=n written mid-way.
        var recorded = ReadRecovery(expected); var enable = enableAfter ?? recorded ?? SandboxConfigurationPolicy.Same(actual["Enabled"], "y");
        var target = new Dictionary<string, string[]>(expected, StringComparer.OrdinalIgnoreCase) { ["Enabled"] = [enable ? "y" : "n"] };
        // The section already equals the target in both key count and values, so only a stale
        // recovery file is removed.
        if (actual.Count == target.Count && target.All(x => actual.TryGetValue(x.Key, out var a) && SandboxConfigurationPolicy.Same(a, x.Value))) { ClearRecovery(); return; }
        await requireStopped(SandboxConfigurationPolicy.Same(actual["Enabled"], "y"), token);
        // The flag is recorded once, before any write. A uniquely named temp file is flushed to
        // disk and then moved without overwrite, so a concurrent record makes the move throw
        // instead of being replaced. The finally block removes the temp file if the move did not
        // happen.
        if (recoveryPath != null && recorded == null)
        {
            var temporary = $"{recoveryPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(System.Text.Encoding.UTF8.GetBytes(expected["DuoOwnerId"].Single() + "\n" + (enable ? "y" : "n"))); file.Flush(true); }
                File.Move(temporary, recoveryPath, overwrite: false);
            }
            finally { File.Delete(temporary); }
        }
        // Each single write is preceded by a fresh read, an upgradeability check and a stop check,
        // so a change made between steps stops the upgrade before it writes again.
        async Task ApplyAsync(string key, string[]? values) { token.ThrowIfCancellationRequested(); actual = await read(token); SandboxConfigurationPolicy.RequireUpgradeable(actual, expected); await requireStopped(SandboxConfigurationPolicy.Same(actual["Enabled"], "y"), token); await write(key, values!, token); }
        await ApplyAsync("ConfigLevel", ["10"]);
        // Disabling comes early, so the removals and additions below happen while the box cannot
        // start.
        await ApplyAsync("Enabled", ["n"]);
        await ApplyAsync("AutoRecover", ["n"]);
        foreach (var key in (string[])["Template", "RecoverFolder", "BorderColor", "BlockNetworkFiles"])
        {
            actual = await read(token);
            // Tolerated extra keys that are present are written with null values.
            if (actual.ContainsKey(key)) await ApplyAsync(key, null);
        }
        if (expected.TryGetValue("SpecialImage", out var special)) await ApplyAsync("SpecialImage", special);
        if (expected.TryGetValue("BoxNameTitle", out var title)) await ApplyAsync("BoxNameTitle", title);
        // At this point the key set must exactly equal the expected one, with Enabled still
        // allowed to be n.
        actual = await read(token); SandboxConfigurationPolicy.Validate(actual, expected, true);
        if (!SandboxConfigurationPolicy.Same(actual["Enabled"], "n")) throw new ProbeException("sandbox_disable_failed");
        // Before re-enabling, the box must still be stopped.
        await requireStopped(false, token);
        if (enable) await ApplyAsync("Enabled", ["y"]);
        // The final check is strict against the target, including the chosen Enabled value, and
        // only then is the recovery record deleted.
        SandboxConfigurationPolicy.Validate(await read(token), target, false);
        ClearRecovery();
    }
    private bool? ReadRecovery(IReadOnlyDictionary<string, string[]> expected)
    {
        if (recoveryPath == null) return null;
        ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(recoveryPath)!);
        if (!File.Exists(recoveryPath)) return null;
        // With a 32-character owner id as produced by Settings, the content is id, newline and one
        // flag letter, which is 34 bytes. Any other length, or a reparse point, is treated as an
        // ownership change.
        if ((File.GetAttributes(recoveryPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(recoveryPath).Length != 34)
            throw new ProbeException("sandbox_configuration_changed.Ownership");
        var text = File.ReadAllText(recoveryPath);
        var prefix = expected["DuoOwnerId"].Single() + "\n";
        if (text == prefix + "y") return true; if (text == prefix + "n") return false;
        throw new ProbeException("sandbox_configuration_changed.Ownership");
    }
    private void ClearRecovery()
    {
        if (recoveryPath != null) File.Delete(recoveryPath);
    }
}
public sealed class SandboxConfigurationReader : IDisposable
{
    /// <summary>
    /// The last parameter is a byte count, not a character count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int QueryConf([MarshalAs(UnmanagedType.LPWStr)] string section,
        [MarshalAs(UnmanagedType.LPWStr)] string key, uint index,
        [Out] System.Text.StringBuilder buffer, uint bytes);
    /// <summary>
    /// These flags occupy high bits, and the value index is ORed into the low bits; indexes stay
    /// below 256, so they never reach bit 28.
    /// </summary>
    private const uint NoGlobal = 1u << 30, NoExpand = 1u << 29, NoTemplates = 1u << 28;
    private const int End = unchecked((int)0xC000008B);
    private readonly IntPtr library; private readonly QueryConf query;
    public SandboxConfigurationReader(string installation)
    {
        var path = Path.Combine(Path.GetFullPath(installation), "SbieDll.dll");
        ProbeStore.RequirePlainAncestors(Path.GetDirectoryName(path)!);
        // The library is loaded only from a plain directory chain and never through a reparse
        // point.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new ProbeException("sandboxie_api_missing");
        library = NativeLibrary.Load(path, typeof(SandboxConfigurationReader).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32);
        // If the export is missing, the loaded library is freed before the failure is reported.
        try { query = Marshal.GetDelegateForFunctionPointer<QueryConf>(NativeLibrary.GetExport(library, "SbieApi_QueryConf")); }
        catch { NativeLibrary.Free(library); throw new ProbeException("sandboxie_api_missing"); }
    }
    public void Dispose() => NativeLibrary.Free(library);
    public Dictionary<string, string[]> ReadSection(string section, bool explicitOnly, CancellationToken token)
        => ReadSection((name, key, index) => { var buffer = new System.Text.StringBuilder(4096); var r = query(name, key, index, buffer, (uint)(buffer.Capacity * 2)); return (r, buffer.ToString()); }, section, explicitOnly, token);
    /// <summary>
    /// The query function is injectable, so this overload needs no native library.
    /// </summary>
    public static Dictionary<string, string[]> ReadSection(Func<string, string, uint, (int Result, string Text)> query,
        string section, bool explicitOnly, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(section) || section.Length > 64) throw new ProbeException("sandbox_configuration_query_failed");
        var watch = Stopwatch.StartNew();
        // NoTemplates is added only when explicitOnly is set.
        var flags = NoGlobal | NoExpand | (explicitOnly ? NoTemplates : 0u);
        string[] Values(string? key)
        {
            var values = new List<string>();
            for (uint index = 0; index < 256; index++)
            {
                token.ThrowIfCancellationRequested();
                // The 10-second budget covers every query in the whole section read, not each key
                // separately.
                if (watch.Elapsed > TimeSpan.FromSeconds(10)) throw new ProbeException("command_timeout");
                var (result, text) = query(section, key!, flags | index);
                // Success with empty text is a failure. Text of 4095 characters or more is
                // rejected as possibly filling the buffer.
                if (result == End) return [.. values]; if (result != 0 || string.IsNullOrEmpty(text) || text.Length >= 4095) throw new ProbeException("sandbox_configuration_query_failed");
                values.Add(text);
            }
            throw new ProbeException("sandbox_configuration_query_failed");
        }
        var dictionary = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // A null key lists the section's key names; each name is then queried for its values.
        foreach (var key in Values(null))
        {
            // Duplicate names, names over 64 characters and keys with zero values all fail the
            // read.
            if (key.Length > 64 || dictionary.ContainsKey(key)) throw new ProbeException("sandbox_configuration_query_failed");
            var values = Values(key);
            if (values.Length == 0) throw new ProbeException("sandbox_configuration_query_failed"); dictionary.Add(key, values);
        }
        return dictionary;
    }
}
internal static class SandboxDataCleanup
{
    /// <summary>
    /// Win32 HRESULTs have facility 0x8007. For example, 0x80070020 gives code 32 and, during
    /// remove_file, "delete_files_in_use.remove_file.80070020". Operations outside the list map to
    /// cleanup.
    /// </summary>
    internal static string FailureCode(Exception error, string operation)
    {
        var hr = unchecked((uint)error.HResult);
        var win32 = (hr & 0xFFFF0000u) == 0x80070000u ? (int)hr & 0xFFFF : -1;
        var kind = error is UnauthorizedAccessException || win32 == 5 ? "delete_access_denied" :
            win32 is 32 or 33 ? "delete_files_in_use" : "delete_io_error";
        var boundary = operation is "inspect" or "enumerate" or "inspect_link" or "remove_file" or "remove_directory" or "remove_link" ?
            operation : "cleanup";
        return $"{kind}.{boundary}.{hr:X8}";
    }
    /// <summary>
    /// The first pass walks the whole tree and checks every directory and link without deleting
    /// anything. The second pass deletes only after the entire tree has passed. The operation
    /// variable names the step that was running when an IO or access error occurred.
    /// </summary>
    public static void Delete(string path, CancellationToken token, Action<string>? progress = null)
    {
        var operation = "inspect";
        try
        {
            progress?.Invoke("scan_files");
            var directories = new Stack<string>();
            directories.Push(path);
            while (directories.TryPop(out var directory))
            {
                token.ThrowIfCancellationRequested();
                operation = "inspect";
                RequireDirectory(directory);
                operation = "enumerate";
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    token.ThrowIfCancellationRequested();
                    operation = "inspect";
                    var attributes = File.GetAttributes(entry);
                    // Links are validated but never pushed, so the walk never follows them into
                    // their targets.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        operation = "inspect_link";
                        RequireLink(entry, attributes);
                    }
                    else if ((attributes & FileAttributes.Directory) != 0) directories.Push(entry);
                    operation = "enumerate";
                }
            }
            progress?.Invoke("remove_files");
            DeleteContents(path, token, ref operation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ProbeException(FailureCode(error, operation));
        }
    }
    private static void RequireDirectory(string path)
    {
        // The whole ancestor chain of the directory is checked, not just the directory itself.
        ProbeStore.RequirePlainAncestors(path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new ProbeException("linked_data_rejected");
        if ((attributes & FileAttributes.Directory) == 0) throw new ProbeException("unexpected_deletion_entry");
    }
    private static void RequireLink(string path, FileAttributes attributes)
    {
        FileSystemInfo link = (attributes & FileAttributes.Directory) == 0 ? new FileInfo(path) : new DirectoryInfo(path);
        // A reparse point with no readable link target is refused rather than deleted.
        if (link.LinkTarget == null) throw new ProbeException("delete_unknown_reparse_point");
    }
    /// <summary>
    /// Deletion is depth-first: each subdirectory is emptied and removed before enumeration of its
    /// parent continues.
    /// </summary>
    private static void DeleteContents(string path, CancellationToken token, ref string operation)
    {
        token.ThrowIfCancellationRequested(); operation = "inspect"; RequireDirectory(path);
        operation = "enumerate";
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            token.ThrowIfCancellationRequested(); operation = "inspect"; ProbeStore.RequirePlainAncestors(path);
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                operation = "inspect_link";
                RequireLink(entry, attributes);
                operation = "remove_link";
                // A link is removed as itself, and a directory link is deleted non-recursively, so
                // its target's contents are untouched.
                if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(entry, false);
                else File.Delete(entry);
            }
            else if ((attributes & FileAttributes.Directory) != 0) DeleteContents(entry, token, ref operation);
            else { operation = "remove_file"; SandboxFileRemoval.Delete(entry, token); }
            operation = "enumerate";
        }
        // The directory is re-checked after it has been emptied and just before it is removed.
        token.ThrowIfCancellationRequested(); operation = "inspect"; RequireDirectory(path);
        operation = "remove_directory";
        SandboxDirectoryRemoval.Delete(path, token);
    }
}

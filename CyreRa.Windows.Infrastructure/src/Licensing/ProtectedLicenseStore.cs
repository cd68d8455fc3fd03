/*
 * Keeps the licence record as JSON encrypted by Windows DPAPI for the current user. Read and Write
 * both check that no folder on the path is a link, then pass the bytes through Crypt, which pins
 * the managed array, hands it to CryptProtectData or CryptUnprotectData, and copies the native
 * result into a new array. Storage, JSON, DPAPI and native-loading failures all become the single
 * license_storage_unavailable code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Licensing;

/// <summary>
/// The record is kept in the user's data folder, encrypted by Windows (DPAPI) for the current
/// user, so another account or machine cannot read or reuse it. No file means no record.
/// </summary>
internal sealed class ProtectedLicenseStore(string path) : ILicenseStore
{
    public LicenseRecord Read()
    {
        try
        {
            ProbeStore.RequirePlainAncestors(path);
            if (!File.Exists(path)) return new();
            // A file holding JSON null deserializes to null and is reported like unreadable
            // storage, not as an empty record.
            return JsonSerializer.Deserialize<LicenseRecord>(Crypt(File.ReadAllBytes(path), false)) ?? throw new LicenseException("license_storage_unavailable");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ProbeException or ExternalException or DllNotFoundException or EntryPointNotFoundException)
        { throw new LicenseException("license_storage_unavailable"); }
    }

    public void Write(LicenseRecord record)
    {
        try
        {
            ProbeStore.RequirePlainAncestors(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The bytes are encrypted before the atomic write, so the plain JSON is never written
            // to disk.
            ProbeStore.WriteAtomically(path, Crypt(JsonSerializer.SerializeToUtf8Bytes(record), true));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ProbeException or ExternalException or DllNotFoundException or EntryPointNotFoundException)
        { throw new LicenseException("license_storage_unavailable"); }
    }

    private static byte[] Crypt(byte[] data, bool protect)
    {
        // Pinning stops the garbage collector from moving the array while native code reads it
        // through the raw address in the blob.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var blob = new Blob { Length = data.Length, Data = input.AddrOfPinnedObject() };
            // CRYPTPROTECT_UI_FORBIDDEN (1): fail instead of prompting.
            var done = protect ? CryptProtectData(ref blob, null, 0, 0, 0, 1, out var output) : CryptUnprotectData(ref blob, 0, 0, 0, 0, 1, out output);
            // Win32Exception reads the error preserved by SetLastError; it derives from
            // ExternalException, so Read and Write convert it.
            if (!done) throw new Win32Exception();
            // The output buffer belongs to the system and is released with LocalFree even if the
            // copy throws.
            try { var result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, output.Length); return result; }
            finally { LocalFree(output.Data); }
        }
        finally { input.Free(); }
    }

    /// <summary>
    /// Same layout as DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    private struct Blob { public int Length; public nint Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
}

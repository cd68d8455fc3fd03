/*
 * Fetches a website's icon, converts it to PNG and stores it under local application data with a
 * file name made from the PNG's SHA-256 hash, returning the path. An in-memory map from normalized
 * address to file path skips the fetch while the stored file still exists. Candidate images are
 * accepted only if DesktopIcons can read them.
 */
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace CyreRa.Windows.App.Desktop;

internal static class WebsiteIconCache
{
    /// <summary>
    /// A shared client that sends and stores no cookies and follows at most 5 redirects.
    /// </summary>
    private static readonly HttpClient client = new(new HttpClientHandler
    {
        UseCookies = false,
        MaxAutomaticRedirections = 5
    });
    private static readonly Dictionary<string, string> cache = new(StringComparer.Ordinal);

    public static async Task<string?> LoadAsync(string address, CancellationToken token)
    {
        if (!WebsiteAddress.TryNormalize(address, out var normalized))
            return null;
        if (cache.TryGetValue(normalized, out var cached) && File.Exists(cached))
            return cached;
        // The validator returns false for any data that ReadImage throws on, so the fetcher
        // rejects images it cannot decode.
        var icon = await new WebsiteIconFetcher(client).FetchAsync(new Uri(normalized), data =>
        {
            try
            {
                DesktopIcons.ReadImage(data);
                return true;
            }
            catch
            {
                return false;
            }
        }, token);
        token.ThrowIfCancellationRequested();
        if (icon is null)
            return null;
        var png = IconArtwork.Png(DesktopIcons.ReadImage(icon));
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyreRa",
            "WebsiteIcons");
        Infrastructure.ProbeStore.RequirePlainAncestors(directory);
        Directory.CreateDirectory(directory);
        // The name is derived from the content, so identical PNGs from different sites share one
        // file.
        var file = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(png)) + ".png");
        Infrastructure.ProbeStore.RequirePlainAncestors(file);
        // An existing link at the target name is refused rather than followed.
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Invalid icon cache file");
        if (!File.Exists(file))
        {
            // Writes to a unique temp name, then moves it into place, so the final name never
            // holds partial data. If another writer created the file first, the finally deletes
            // the leftover temp file.
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await File.WriteAllBytesAsync(temporary, png, token);
                if (!File.Exists(file))
                    File.Move(temporary, file);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        // At 128 entries the whole map is cleared rather than evicting a single entry.
        if (cache.Count >= 128)
            cache.Clear();
        cache[normalized] = file;
        return file;
    }

}

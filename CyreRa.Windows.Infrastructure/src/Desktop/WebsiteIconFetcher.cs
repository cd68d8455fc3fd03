/*
 * Finds an icon image for a website. It loads the page, collects the icon links declared in its
 * HTML, adds the conventional icon paths on the same host, and downloads candidates in order until
 * the caller's acceptsImage predicate approves one. IconCandidates parses and ranks the declared
 * links. IsWeb limits every address used to absolute http or https with no user info, and
 * ReadBoundedAsync caps each body. One eight-second deadline, linked to the caller's token, covers
 * the page and all candidate downloads together. When that deadline expires the result is null,
 * while cancellation by the caller is rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreRa.Windows.Infrastructure.Desktop;

public sealed class WebsiteIconFetcher(HttpClient client)
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    private readonly HttpClient http = client;

    /// <exception cref="OperationCanceledException">Caller cancellation.</exception>
    public async Task<byte[]?> FetchAsync(Uri website, Func<byte[], bool> acceptsImage, CancellationToken token)
    {
        if (!IsWeb(website)) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        var candidates = new List<Uri>();
        var baseUri = website;
        try
        {
            // Only the headers are awaited here, so ReadBoundedAsync can reject an oversized body
            // before or while reading it.
            using var response = await http.GetAsync(website, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // Relative icon links and the fixed paths resolve against the final address after
            // redirects; if the status check above throws, baseUri stays the original website.
            baseUri = response.RequestMessage?.RequestUri ?? website;
            // A redirect to a non-web scheme or to an address carrying user info ends the lookup
            // with null.
            if (!IsWeb(baseUri)) return null;
            // A page over 1 MiB throws IOException and falls through to the fixed paths with no
            // declared candidates.
            var html = Encoding.UTF8.GetString(await ReadBoundedAsync(response.Content, 1_048_576, deadline.Token));
            candidates.AddRange(IconCandidates(baseUri, html));
        }
        catch (Exception error) when (error is HttpRequestException or IOException or RegexMatchTimeoutException)
        {
            // unreadable page: still try the conventional fixed locations below
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // When the deadline expires while the page is loading, null is returned at once and
            // the fixed paths are not tried.
            return null;
        }
        // A path starting with '/' replaces the whole path of baseUri, so these point at the host
        // root even when the page sat in a subfolder.
        foreach (var path in new[] { "/favicon.ico", "/apple-touch-icon.png", "/apple-touch-icon-precomposed.png", "/favicon.png" })
            candidates.Add(new(baseUri, path));
        // Declared icons (at most four, largest first) precede the fixed paths; Distinct drops a
        // declared link equal to a fixed one, and no more than eight downloads are attempted.
        foreach (var candidate in candidates.Distinct().Take(8))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var response = await http.GetAsync(candidate, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                // a candidate that does not exist: try the next one
                if (!response.IsSuccessStatusCode) continue;
                // The address after redirects must pass IsWeb as well; a body over 2 MiB throws
                // IOException and the next candidate is tried, as does an image the predicate
                // rejects.
                if (IsWeb(response.RequestMessage?.RequestUri ?? candidate) && await ReadBoundedAsync(response.Content, 2_097_152, deadline.Token) is var content && acceptsImage(content))
                    return content;
            }
            catch (Exception error) when (error is HttpRequestException or IOException)
            {
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns up to four distinct icon addresses from the link tags of html, largest declared size
    /// first; tags without a matching rel, with no usable href, with a non-web address, or with an
    /// SVG type or path are skipped. A regex running past 100 ms throws RegexMatchTimeoutException,
    /// which FetchAsync treats like an unreadable page.
    /// </summary>
    public static IReadOnlyList<Uri> IconCandidates(Uri website, string html)
    {
        var entries = new List<(Uri Uri, int Size)>();
        foreach (Match match in Regex.Matches(html, "<link\\b[^>]{0,8192}>", RegexOptions.IgnoreCase, RegexTimeout))
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Values may be double-quoted, single-quoted or bare; a repeated attribute keeps its
            // last value, and entities such as &amp; are decoded before href is resolved.
            foreach (Match item in Regex.Matches(match.Value, "([a-zA-Z][a-zA-Z0-9-]*)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.None, RegexTimeout))
                attributes[item.Groups[1].Value] = WebUtility.HtmlDecode(item.Groups[2].Success ? item.Groups[2].Value : item.Groups[3].Success ? item.Groups[3].Value : item.Groups[4].Value);
            // rel is split on whitespace, so "shortcut icon" contains "icon" and matches.
            var rel = attributes.GetValueOrDefault("rel", "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (!rel.Any(r => r is "icon" or "apple-touch-icon" or "apple-touch-icon-precomposed")) continue;
            if (!attributes.TryGetValue("href", out var raw) || string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(website, raw, out var uri) || !IsWeb(uri) || attributes.GetValueOrDefault("type", "").Contains("svg", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                continue;
            var sizes = Regex.Match(attributes.GetValueOrDefault("sizes", ""), "\\d{1,4}", RegexOptions.None, RegexTimeout);
            // Only the first digit run counts: sizes "16x16 192x192" gives 16. "any" has no
            // digits, so it falls back to 180 for apple-touch icons and 32 otherwise. At most four
            // digits keeps int.Parse from overflowing.
            var size = sizes.Success ? int.Parse(sizes.Value) : rel.Any(r => r is "apple-touch-icon" or "apple-touch-icon-precomposed") ? 180 : 32;
            entries.Add((uri, size));
        }
        // OrderByDescending is stable, so equal sizes keep document order; Distinct runs after
        // sorting, so a repeated address keeps its highest-ranked place.
        return entries.OrderByDescending(x => x.Size).Select(x => x.Uri).Distinct().Take(4).ToArray();
    }

    /// <summary>
    /// IsAbsoluteUri is tested first because Scheme throws on a relative Uri.
    /// </summary>
    private static bool IsWeb(Uri uri) => uri.IsAbsoluteUri && uri.Scheme is "http" or "https" && string.IsNullOrEmpty(uri.UserInfo);

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken token)
    {
        // A declared Content-Length over the limit fails before reading; when the length is
        // unknown, comparing null is false and the loop below enforces the cap.
        if (content.Headers.ContentLength > limit) throw new IOException("Image response too large");
        await using var input = await content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, token)) != 0)
        {
            // A body of exactly limit bytes is accepted, and one byte more throws an IOException
            // that FetchAsync catches for either caller.
            if (output.Length + count > limit) throw new IOException("Image response too large");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}

namespace CyreRa.Windows.Core;

public static class WebsiteAddress {
    public static bool TryNormalize(string input, out string normalized) {
        normalized = "";
        var text = input.Trim();
        // Control characters and backslashes are refused before parsing so Uri cannot reinterpret
        // them.
        if (text.Length == 0 || text.Any(char.IsControl) || text.Contains('\\')) return false;
        if (text.StartsWith("//", StringComparison.Ordinal)) text = "https:" + text;
        else if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            uri.HostNameType is UriHostNameType.Unknown or UriHostNameType.Basic)
            return false;
        // DNS names other than localhost need at least two labels, so "intranet" fails while
        // "a.com" passes.
        if (uri.HostNameType == UriHostNameType.Dns && uri.Host != "localhost") {
            // IdnHost gives the punycode form, so non-ASCII names are checked as ASCII labels; a
            // trailing root dot is ignored.
            // IdnHost throws where a label's punycode form is too long; that label is refused too.
            string[] labels;
            try { labels = uri.IdnHost.TrimEnd('.').Split('.'); } catch (UriFormatException) { return false; }
            // Each label is 1 to 63 letters, digits or hyphens, and neither starts nor ends with a
            // hyphen.
            if (labels.Length < 2 || labels.Any(x => x is { Length: > 63 or 0 } ||
                x[0] == '-' || x[^1] == '-' || x.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))) return false;
        }
        // The output is the canonical absolute form, so equal addresses written differently
        // compare equal.
        normalized = uri.AbsoluteUri;
        return true;
    }
}

using CyreRa.Windows.Core;

namespace CyreRa.Windows.App.Desktop;

sealed class CloneNameSuggestion(string? lastGenerated = null)
{
    string? last = lastGenerated;

    internal static string? Generated(string? sourceName, string badge, string? text)
    {
        var value = text?.Trim();
        // Only text labels of at most five TextLength units with no control characters qualify;
        // the Trim result must be non-empty.
        if (badge != "text" || string.IsNullOrWhiteSpace(sourceName) || value is not { Length: > 0 } || CloneIconDesign.TextLength(text!) > 5 || text!.Any(char.IsControl)) return null;
        var proposal = $"{sourceName} · {value}";
        // For example, "Chat · Work" is accepted, but any proposal over 120 characters yields
        // null.
        return proposal.Length <= 120 ? proposal : null;
    }
    internal string Reset(string? sourceName, string badge, string? text, string fallback) => last = Generated(sourceName, badge, text) ?? fallback;
    internal string Synchronize(string current, string? sourceName, string badge, string? text)
    {
        // A name the user has edited, or one never generated, is kept; only the last generated
        // name is replaced.
        if (last == null || current != last) return current;
        return Generated(sourceName, badge, text) is { } generated ? last = generated : current;
    }
}

/*
 * Parses a command line made of an action followed by --key value pairs, checking every key
 * against the set that action allows, then serves the parsed values by key. Required and Identity
 * throw ProbeException with a short code when a value is absent or invalid. WebUri validates a web
 * address on its own, apart from any parsed state.
 */
namespace CyreRa.Windows.Core;

public sealed class ProbeArguments {
    readonly Dictionary<string, string> values =
        new(StringComparer.Ordinal);
    public string Action { get; private init; } = "help";
    public bool Has(string key) { return values.ContainsKey(key); }
    public string? Optional(string key) { return values.GetValueOrDefault(key); }
    public string Required(string key) {
        var value = Optional(key);
        // An empty value counts as missing, just like an absent key.
        if (value is not { Length: > 0 }) throw new ProbeException("missing_" + key);
        return value;
    }
    public Guid Identity() {
        // Text that fails to parse and the empty Guid are refused with the same code.
        if (!Guid.TryParse(Required("id"), out var id) || id == Guid.Empty)
            throw new ProbeException("invalid_identity");
        return id;
    }
    public static ProbeArguments Parse(string[] args) {
        var result = new ProbeArguments {
            Action = args.FirstOrDefault() ?? "help"
        };
        // Each action has its own option whitelist, so "start --id X --license-reviewed" passes
        // while "list --id X" throws. An empty args array falls back to help, and an unknown
        // action throws before any option is read.
        var allowed = result.Action switch {
            "help" or "list" => [],
            "environment" => new[] { "source", "sandboxie" },
            "create" => new[] { "engine", "source", "sandboxie", "license-reviewed" },
            "stop" or "status" or "start" => new[] { "id", "sandboxie", "license-reviewed" },
            "delete" => new[] { "id", "sandboxie", "confirm-id", "license-reviewed" },
            "webview" => Array.Empty<string>(),
            _ => throw new ProbeException("unknown_action")
        };
        for (var cursor = 1; cursor < args.Length; cursor++) {
            var key = args[cursor];
            if (!key.StartsWith("--", StringComparison.Ordinal) ||
                !allowed.Contains(key[2..]))
                throw new ProbeException("unknown_option");
            key = key[2..];
            var value = "true";
            // license-reviewed is a bare flag stored as "true". Every other key consumes the next
            // argument, which must exist and must not start with --.
            if (key != "license-reviewed") {
                if (++cursor >= args.Length ||
                    args[cursor].StartsWith("--", StringComparison.Ordinal))
                    throw new ProbeException("missing_option_value");
                value = args[cursor];
            }
            // A key given twice throws rather than overwriting its first value.
            if (!result.values.TryAdd(key, value)) throw new ProbeException("duplicate_option");
        }
        return result;
    }
    public static Uri WebUri(string value) {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new ProbeException("invalid_web_uri");
        return uri;
    }
}

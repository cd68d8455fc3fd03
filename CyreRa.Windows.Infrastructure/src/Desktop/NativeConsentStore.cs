using System.Text.Json;

namespace CyreRa.Windows.Infrastructure.Desktop;

/// <summary>
/// Consent to native clones, one file per data root. A record of an older consent version is not
/// current, so a changed agreement is asked for again.
/// </summary>
public static class NativeConsentStore
{
    private const int Version = 1;
    private sealed record Consent(int Version, string Language, DateTimeOffset RecordedAt);

    private static string PathIn(string root) => Path.Combine(Path.GetFullPath(root), "native-consent.json");

    public static bool HasCurrent(string root)
    {
        var path = PathIn(root);
        ProbeStore.RequirePlainAncestors(path);
        if (!File.Exists(path)) return false;
        try { return JsonSerializer.Deserialize<Consent>(File.ReadAllBytes(path))?.Version == Version; }
        catch (JsonException) { return false; }
    }

    public static void Record(string root, string language)
    {
        var path = PathIn(root);
        ProbeStore.RequirePlainAncestors(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ProbeStore.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(new Consent(Version, language, DateTimeOffset.UtcNow)));
    }
}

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
        // Written to a unique .tmp name, flushed and moved, so a reader never sees a partial record.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(JsonSerializer.SerializeToUtf8Bytes(new Consent(Version, language, DateTimeOffset.UtcNow))); file.Flush(true); }
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}

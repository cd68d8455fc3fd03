global using static CyreRa.Tests.Probe;
using CyreRa.Windows.Core;
namespace CyreRa.Tests;

public sealed class TempFolder : IDisposable {
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyrera-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    // A one-byte file at that place in the folder, its parent folders made first.
    public string Touch(params string[] parts) {
        var path = Combine(parts);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!); File.WriteAllBytes(path, [1]);
        return path;
    }

    public void Dispose() {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

// The code a refused call reports, for every test class.
public static class Probe {
    public static string Code(Action action) => Assert.Throws<ProbeException>(action).Code;
    public static async Task<string> CodeAsync(Func<Task> action) => (await Assert.ThrowsAsync<ProbeException>(action)).Code;
}

using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using CyreRa.Windows.Infrastructure.Desktop;
using CyreRa.Windows.Infrastructure.Licensing;
namespace CyreRa.Tests.Infrastructure;

public sealed class DesktopServiceTests : IDisposable {
    sealed class FakeWebsites : IWebsiteRuntime, IDeletionProgressSource {
        public readonly List<string> Calls = [];
        bool open;
        public event Action<Guid, string>? DeletionProgress;
        public Task OpenAsync(CloneProfile clone, CancellationToken token) { Calls.Add("open"); open = true; return Task.CompletedTask; }
        public Task CloseAsync(Guid id, CancellationToken token) { Calls.Add("close"); open = false; return Task.CompletedTask; }
        public bool IsOpen(Guid id) => open;
        public Task DeleteAsync(Guid id, CancellationToken token) {
            DeletionProgress?.Invoke(Guid.NewGuid(), "other_clone");
            DeletionProgress?.Invoke(id, "remove_profile");
            Calls.Add("delete"); return Task.CompletedTask;
        }
    }

    readonly TempFolder temp = new();
    readonly FakeWebsites websites = new();
    readonly SqliteWorkspaceRepository repository;
    readonly DesktopService service;
    readonly CancellationToken none = CancellationToken.None;

    public DesktopServiceTests() {
        repository = new(temp.Path);
        service = new(repository, websites, temp.Path, temp.Combine("CyreRa.exe"));
    }

    public void Dispose() { service.Dispose(); repository.Dispose(); temp.Dispose(); }

    static CloneProfile Site(CloneState state = CloneState.Creating) => new(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/", state);
    CloneProfile? Stored(Guid id) => repository.Read().Clones.SingleOrDefault(c => c.Id == id);

    [Fact]
    public async Task WebsiteCloneIsCreatedOpenedAndClosed() {
        var clone = Site();
        await service.CreateCloneAsync(clone, none);
        Assert.Equal(CloneState.Ready, Stored(clone.Id)!.State);
        Assert.Equal("stopped", await service.CloneStatusAsync(clone.Id, none));
        await service.LaunchCloneAsync(clone.Id, none);
        Assert.Equal("processes_observed", await service.CloneStatusAsync(clone.Id, none));
        await service.StopCloneAsync(clone.Id, none);
        Assert.Equal("stopped", await service.CloneStatusAsync(clone.Id, none));
        Assert.Equal(["open", "close"], websites.Calls);
    }

    [Fact]
    public async Task WebsiteCloneDeletionReportsItsStagesAndRemovesIconAndRecord() {
        var clone = Site(CloneState.Ready);
        repository.SaveClone(clone);
        var icons = Directory.CreateDirectory(temp.Combine("Icons", clone.Id.ToString("N"))).FullName;
        File.WriteAllBytes(Path.Combine(icons, "icon.ico"), [0]);
        var stages = new List<string>();
        service.DeletionProgress += (_, stage) => stages.Add(stage);
        await service.DeleteCloneAsync(clone.Id, none);
        Assert.Equal(["validate_native", "profile_cleanup", "remove_profile", "delete_icon", "remove_record"], stages);
        Assert.Null(Stored(clone.Id));
        Assert.False(Directory.Exists(icons));
    }

    [Fact]
    public async Task ChromeCloneReportsItsStatusAndDeletesItsProfile() {
        var clone = new CloneProfile(Guid.NewGuid(), "Chrome", CloneKind.Chrome, temp.Combine("Chrome", "chrome.exe"), CloneState.Ready);
        // Set up as creation leaves it: the source check reads the PE product name, which .NET reads only on Windows.
        var store = new ProbeStore(temp.Path);
        store.Create(new ProbeManifest(1, clone.Id, "chrome", clone.Source, "ready"));
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(store.DataRoot(clone.Id)).FullName, "Local State"), [0]);
        repository.SaveClone(clone);
        Assert.Equal("stopped", await service.CloneStatusAsync(clone.Id, none));
        await service.DeleteCloneAsync(clone.Id, none);
        Assert.False(Directory.Exists(store.DataRoot(clone.Id)));
        Assert.Null(Stored(clone.Id));
    }

    [Fact]
    public async Task NativeCloneNeedsConsent() {
        var clone = new CloneProfile(Guid.NewGuid(), "WeChat", CloneKind.Sandboxie, temp.Combine("WeChat.exe"));
        Assert.Equal("clone_agreement_required", await CodeAsync(() => service.CreateCloneAsync(clone, none)));
        Assert.Null(Stored(clone.Id));
    }

    [Theory]
    [InlineData(false, "license_review_required")]
    [InlineData(true, "sandboxie_missing")]
    public async Task NativeCloneWithoutLicenceReviewOrSandboxieFolderEndsFailed(bool reviewed, string code) {
        NativeConsentStore.Record(temp.Path, "en-US");
        var source = temp.Combine("app", "WeChat.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!); File.WriteAllBytes(source, [0x4d, 0x5a]);
        repository.SaveSettings(repository.Read().Settings with { LicenseReviewed = reviewed });
        var clone = new CloneProfile(Guid.NewGuid(), "WeChat", CloneKind.Sandboxie, source);
        Assert.Equal(code, await CodeAsync(() => service.CreateCloneAsync(clone, none)));
        Assert.Equal((CloneState.Failed, code), (Stored(clone.Id)!.State, Stored(clone.Id)!.ErrorCode));
        Assert.False(File.Exists(new ProbeStore(temp.Path).ManifestPath(clone.Id)));
    }

    [Fact]
    public async Task RecoverFinishesCreationAndDeletion() {
        // The first one fails, as its program is gone; it is logged and the next is still retried.
        var broken = new CloneProfile(Guid.NewGuid(), "App", CloneKind.Sandboxie, temp.Combine("gone.exe"), CloneState.Creating);
        CloneProfile creating = Site(), deleting = Site(CloneState.Deleting), ready = Site(CloneState.Ready);
        foreach (var clone in new[] { broken, creating, deleting, ready }) repository.SaveClone(clone);
        var started = new List<Guid>();
        await service.RecoverAsync(none, clone => started.Add(clone.Id));
        Assert.Equal([broken.Id, creating.Id, deleting.Id], started);
        Assert.Equal((CloneState.Failed, "source_missing"), (Stored(broken.Id)!.State, Stored(broken.Id)!.ErrorCode));
        Assert.Contains($"recover {broken.Id:D} source_missing", File.ReadAllText(temp.Combine("Diagnostics", "operations.log")));
        Assert.Equal(CloneState.Ready, Stored(creating.Id)!.State);
        Assert.Null(Stored(deleting.Id));
        Assert.Equal(["delete"], websites.Calls);
    }

    [Theory]
    [InlineData("app.exe")]
    [InlineData("missing.exe")]
    [InlineData("notes.txt")]
    public async Task ApplicationEntryNeedsAnExistingFullyQualifiedProgram(string target) {
        File.WriteAllBytes(temp.Combine("notes.txt"), []);
        if (target != "app.exe") target = temp.Combine(target);
        var entry = new WorkspaceEntry(Guid.NewGuid(), Guid.NewGuid(), EntryKind.Application, "App", target);
        Assert.Equal("source_missing", await CodeAsync(() => service.LaunchEntryAsync(entry, none)));
    }

    [Fact]
    public async Task EntryStatusAndLaunchAnswerWithoutStartingAnything() {
        var clone = new WorkspaceEntry(Guid.NewGuid(), Guid.NewGuid(), EntryKind.Clone, "Clone", "");
        Assert.Equal("clone_missing", await CodeAsync(() => service.LaunchEntryAsync(clone, none)));
        Assert.Equal("clone_missing", await CodeAsync(() => service.EntryStatusAsync(clone, none)));
        Assert.Equal("external_browser", await service.EntryStatusAsync(clone with { Kind = EntryKind.Website, Target = "https://example.com/" }, none));
        Assert.Equal("source_missing", await service.EntryStatusAsync(clone with { Kind = EntryKind.Application, Target = temp.Combine("gone.exe") }, none));
    }

    [Theory]
    [InlineData("probe", "some_code")]
    [InlineData("cancelled", "cancelled")]
    [InlineData("access", "access_denied")]
    [InlineData("io", "io_error")]
    [InlineData("dll", "sandboxie_api_missing_or_wrong_architecture")]
    [InlineData("other", "operation_failed")]
    public void ErrorCodeNamesTheFailure(string kind, string code) {
        Exception exception = kind switch {
            "probe" => new ProbeException("some_code"),
            "cancelled" => new OperationCanceledException(),
            "access" => new UnauthorizedAccessException(),
            "io" => new IOException(),
            "dll" => new DllNotFoundException(),
            _ => new InvalidOperationException(),
        };
        Assert.Equal(code, DesktopService.ErrorCode(exception));
    }

    [Fact]
    public async Task LaunchStopsWhenProIsRefused() {
        // Joined as DesktopBootstrap joins it, over a licence record that was never written.
        var licensing = new WindowsLicensing(new ProtectedLicenseStore(temp.Combine("Licence", "license.bin")), null);
        using var locked = new DesktopService(repository, websites, temp.Path, temp.Combine("CyreRa.exe"), licensing.RequirePro);
        var clone = Site(CloneState.Ready);
        repository.SaveClone(clone);
        Assert.Equal("pro_activation_required", await CodeAsync(() => locked.LaunchCloneAsync(clone.Id, none)));
        Assert.Empty(websites.Calls);
        Assert.Equal("", Stored(clone.Id)!.ErrorCode);
    }
}

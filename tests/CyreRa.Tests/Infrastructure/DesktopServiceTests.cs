using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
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
    public async Task NativeCloneNeedsConsent() {
        var clone = new CloneProfile(Guid.NewGuid(), "WeChat", CloneKind.Sandboxie, temp.Combine("WeChat.exe"));
        Assert.Equal("clone_agreement_required", (await Assert.ThrowsAsync<ProbeException>(() => service.CreateCloneAsync(clone, none))).Code);
        Assert.Null(Stored(clone.Id));
    }

    [Fact]
    public async Task NativeCloneWithoutSandboxieFolderEndsFailed() {
        NativeConsentStore.Record(temp.Path, "en-US");
        var source = temp.Combine("app", "WeChat.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!); File.WriteAllBytes(source, [0x4d, 0x5a]);
        repository.SaveSettings(repository.Read().Settings with { LicenseReviewed = true });
        var clone = new CloneProfile(Guid.NewGuid(), "WeChat", CloneKind.Sandboxie, source);
        Assert.Equal("sandboxie_missing", (await Assert.ThrowsAsync<ProbeException>(() => service.CreateCloneAsync(clone, none))).Code);
        Assert.Equal((CloneState.Failed, "sandboxie_missing"), (Stored(clone.Id)!.State, Stored(clone.Id)!.ErrorCode));
    }

    [Fact]
    public async Task RecoverFinishesCreationAndDeletion() {
        CloneProfile creating = Site(), deleting = Site(CloneState.Deleting), ready = Site(CloneState.Ready);
        foreach (var clone in new[] { creating, deleting, ready }) repository.SaveClone(clone);
        var started = new List<Guid>();
        await service.RecoverAsync(none, clone => started.Add(clone.Id));
        Assert.Equal([creating.Id, deleting.Id], started);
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
        Assert.Equal("source_missing", (await Assert.ThrowsAsync<ProbeException>(() => service.LaunchEntryAsync(entry, none))).Code);
    }

    [Fact]
    public async Task EntryStatusAndLaunchAnswerWithoutStartingAnything() {
        var clone = new WorkspaceEntry(Guid.NewGuid(), Guid.NewGuid(), EntryKind.Clone, "Clone", "");
        Assert.Equal("clone_missing", (await Assert.ThrowsAsync<ProbeException>(() => service.LaunchEntryAsync(clone, none))).Code);
        Assert.Equal("clone_missing", (await Assert.ThrowsAsync<ProbeException>(() => service.EntryStatusAsync(clone, none))).Code);
        Assert.Equal("external_browser", await service.EntryStatusAsync(clone with { Kind = EntryKind.Website, Target = "https://example.com/" }, none));
        Assert.Equal("source_missing", await service.EntryStatusAsync(clone with { Kind = EntryKind.Application, Target = temp.Combine("gone.exe") }, none));
    }

    [Theory]
    [InlineData("probe", "some_code")]
    [InlineData("cancelled", "cancelled")]
    [InlineData("task", "cancelled")]
    [InlineData("access", "access_denied")]
    [InlineData("io", "io_error")]
    [InlineData("file", "io_error")]
    [InlineData("dll", "sandboxie_api_missing_or_wrong_architecture")]
    [InlineData("image", "sandboxie_api_missing_or_wrong_architecture")]
    [InlineData("other", "operation_failed")]
    public void ErrorCodeNamesTheFailure(string kind, string code) {
        Exception exception = kind switch {
            "probe" => new ProbeException("some_code"),
            "cancelled" => new OperationCanceledException(),
            "task" => new TaskCanceledException(),
            "access" => new UnauthorizedAccessException(),
            "io" => new IOException(),
            "file" => new FileNotFoundException(),
            "dll" => new DllNotFoundException(),
            "image" => new BadImageFormatException(),
            _ => new InvalidOperationException(),
        };
        Assert.Equal(code, DesktopService.ErrorCode(exception));
    }

    [Fact]
    public async Task LaunchStopsWhenProIsRefused() {
        using var locked = new DesktopService(repository, websites, temp.Path, temp.Combine("CyreRa.exe"), () => throw new ProbeException("pro_activation_required"));
        var clone = Site(CloneState.Ready);
        repository.SaveClone(clone);
        Assert.Equal("pro_activation_required", (await Assert.ThrowsAsync<ProbeException>(() => locked.LaunchCloneAsync(clone.Id, none))).Code);
        Assert.Empty(websites.Calls);
        Assert.Equal("", Stored(clone.Id)!.ErrorCode);
    }
}

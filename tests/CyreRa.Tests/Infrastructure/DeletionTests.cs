using System.Runtime.InteropServices;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
namespace CyreRa.Tests.Infrastructure;

public sealed class DeletionTests : IDisposable {
    readonly TempFolder temp = new();
    readonly ProbeStore store;
    readonly Guid id = Guid.NewGuid();
    public DeletionTests() => store = new ProbeStore(temp.Combine("store"));
    public void Dispose() => temp.Dispose();

    ProbeManifest Create(string state) {
        var manifest = new ProbeManifest(1, id, "sandboxie", temp.Combine("app", "Discord.exe"), state);
        store.Create(manifest);
        Directory.CreateDirectory(store.DataRoot(id));
        return manifest;
    }

    void Fill(string folder) {
        Directory.CreateDirectory(System.IO.Path.Combine(folder, "drive", "C", "Users"));
        File.WriteAllText(System.IO.Path.Combine(folder, "drive", "C", "Users", "settings.ini"), "x");
        File.WriteAllText(System.IO.Path.Combine(folder, "RegHive"), "x");
    }

    // Sandboxie's side of a delete, as the runtime drives it: phase 1 moves Data aside as __Delete_{box}_{hex}.
    sealed class Engine(ProbeStore store, bool enabled) : ISandboxDeletionEngine, ISandboxPreparationEngine {
        public bool Enabled = enabled, DisableTakes = true, Exists = true;
        public uint Processes;
        public string Prepare = "move";
        public readonly List<string> Log = [];
        public Task<bool> ValidateAsync(ProbeManifest manifest, CancellationToken token) { Log.Add("validate"); return Task.FromResult(Enabled); }
        public Task<uint> CountProcessesAsync(Guid id, CancellationToken token) { Log.Add("count"); return Task.FromResult(Processes); }
        public Task PrepareDeleteAsync(Guid id, CancellationToken token) {
            Log.Add("prepare");
            if (Prepare == "move") Directory.Move(store.DataRoot(id), System.IO.Path.Combine(store.CloneRoot(id), $"__Delete_{CloneIdentity.BoxName(id)}_01D9A1B2"));
            if (Prepare == "lose") Directory.Delete(store.DataRoot(id), true);
            return Task.CompletedTask;
        }
        public Task DisableAsync(Guid id, CancellationToken token) { Log.Add("disable"); if (DisableTakes) Enabled = false; return Task.CompletedTask; }
        public Task DeleteProgramCopyAsync(Guid id, CancellationToken token) { Log.Add("program_copy"); return Task.CompletedTask; }
        public Task<PreparationBox> InspectAsync(ProbeManifest manifest, CancellationToken token) { Log.Add("inspect"); return Task.FromResult(new PreparationBox(Exists, Exists && Enabled)); }
    }

    [Theory]
    [InlineData("ready", true, "validate count prepare disable validate program_copy count")]
    [InlineData("deleting", false, "validate count disable validate program_copy count")]
    public async Task SandboxDeleteRemovesTheDataAndMarksTheCloneDeleted(string state, bool enabled, string steps) {
        Create(state);
        Fill(store.DataRoot(id));
        var engine = new Engine(store, enabled);
        var stages = new List<string>();
        await new SandboxDeletion(store, engine, stages.Add).DeleteAsync(id, CancellationToken.None);
        Assert.Equal(["prepare_native", "disable_native", "scan_files", "remove_files"], stages);
        Assert.Equal(steps, string.Join(' ', engine.Log));
        Assert.Equal("deleted", store.Load(id).State);
        Assert.Equal(["manifest.json"], Directory.EnumerateFileSystemEntries(store.CloneRoot(id)).Select(System.IO.Path.GetFileName));
    }

    [Theory]
    [InlineData("running", "close_clone_before_delete", "ready")]
    [InlineData("preparing", "unexpected_deletion_state", "preparing")]
    [InlineData("foreign_folder", "unexpected_deletion_directory", "deleting")]
    [InlineData("prepare_kept_data", "sandbox_prepare_incomplete", "deleting")]
    [InlineData("prepare_lost_data", "sandbox_prepared_directory_missing", "deleting")]
    [InlineData("stays_enabled", "sandbox_disable_failed", "deleting")]
    [InlineData("recreated", "sandbox_cleanup_incomplete", "deleting")]
    public async Task SandboxDeleteStopsWithoutMarkingDeleted(string fault, string code, string state) {
        Create(fault == "preparing" ? "preparing" : "ready");
        Fill(store.DataRoot(id));
        var engine = new Engine(store, true) { Processes = fault == "running" ? 1u : 0, DisableTakes = fault != "stays_enabled",
            Prepare = fault switch { "prepare_kept_data" => "none", "prepare_lost_data" => "lose", _ => "move" } };
        if (fault == "foreign_folder") Directory.CreateDirectory(System.IO.Path.Combine(store.CloneRoot(id), "Other"));
        // Something recreating a prepared folder while the data is being removed.
        Action<string> progress = stage => { if (fault == "recreated" && stage == "remove_files")
            Directory.CreateDirectory(System.IO.Path.Combine(store.CloneRoot(id), $"__Delete_{CloneIdentity.BoxName(id)}_FF")); };
        Assert.Equal(code, await CodeAsync(() => new SandboxDeletion(store, engine, progress).DeleteAsync(id, CancellationToken.None)));
        Assert.Equal(state, store.Load(id).State);
        if (fault is "running" or "preparing" or "foreign_folder") Assert.DoesNotContain("disable", engine.Log);
    }

    [Fact]
    public async Task PreparationCleanupDisablesTheBoxAndRemovesTheEmptyClone() {
        Create("preparing");
        File.WriteAllText(System.IO.Path.Combine(store.CloneRoot(id), "sandbox-creation-intent.txt"), id.ToString("D"));
        File.WriteAllText(store.ManifestPath(id) + ".0123.tmp", "");
        var engine = new Engine(store, true);
        await new SandboxPreparationCleanup(store, engine).DeleteAsync(id, CancellationToken.None);
        Assert.Equal("inspect count disable inspect count inspect count", string.Join(' ', engine.Log));
        Assert.False(Directory.Exists(store.DataRoot(id)));
        Assert.Equal("deleted", store.Load(id).State);
    }

    [Theory]
    [InlineData("ready", "unexpected_deletion_state")]
    [InlineData("running", "close_clone_before_delete")]
    [InlineData("data", "preparation_contains_data_review_required")]
    [InlineData("folder", "preparation_contains_data_review_required")]
    [InlineData("stray_file", "unexpected_deletion_entry")]
    [InlineData("link", "linked_data_rejected")]
    [InlineData("stays_enabled", "sandbox_disable_failed")]
    public async Task PreparationCleanupRefusesAnythingButAnEmptyStoppedBox(string fault, string code) {
        Create(fault == "ready" ? "ready" : "preparing");
        var root = store.CloneRoot(id);
        if (fault == "data") File.WriteAllText(System.IO.Path.Combine(store.DataRoot(id), "file"), "x");
        if (fault == "folder") Directory.CreateDirectory(System.IO.Path.Combine(root, "data2"));
        if (fault == "stray_file") File.WriteAllText(System.IO.Path.Combine(root, "notes.txt"), "x");
        if (fault == "link") Directory.CreateSymbolicLink(System.IO.Path.Combine(root, "Elsewhere"), temp.Path);
        var engine = new Engine(store, true) { Processes = fault == "running" ? 1u : 0, DisableTakes = fault != "stays_enabled" };
        Assert.Equal(code, await CodeAsync(() => new SandboxPreparationCleanup(store, engine).DeleteAsync(id, CancellationToken.None)));
        Assert.NotEqual("deleted", store.Load(id).State);
        if (fault != "stays_enabled") Assert.DoesNotContain("disable", engine.Log);
    }

    [Fact]
    public void DataCleanupRemovesLinksAsLinksAndLeavesTheirTargets() {
        var data = temp.Combine("data");
        Fill(data);
        var outside = temp.Combine("outside");
        Fill(outside);
        Directory.CreateSymbolicLink(System.IO.Path.Combine(data, "drive", "linked-folder"), outside);
        File.CreateSymbolicLink(System.IO.Path.Combine(data, "linked-file"), System.IO.Path.Combine(outside, "RegHive"));
        var stages = new List<string>();
        SandboxDataCleanup.Delete(data, CancellationToken.None, stages.Add);
        Assert.Equal(["scan_files", "remove_files"], stages);
        Assert.False(Directory.Exists(data));
        Assert.True(File.Exists(System.IO.Path.Combine(outside, "drive", "C", "Users", "settings.ini")));
        Assert.True(File.Exists(System.IO.Path.Combine(outside, "RegHive")));
    }

    [Fact]
    public void DataCleanupRefusesALinkedRootAndTouchesNothingBehindIt() {
        var outside = temp.Combine("outside");
        Fill(outside);
        var data = temp.Combine("data");
        Directory.CreateSymbolicLink(data, outside);
        Assert.Equal("linked_directory_rejected", Code(() => SandboxDataCleanup.Delete(data, CancellationToken.None)));
        Assert.True(File.Exists(System.IO.Path.Combine(outside, "RegHive")));
    }

    public static TheoryData<Exception, string, string> Failures => new() {
        { new IOException("x", unchecked((int)0x80070020)), "remove_file", "delete_files_in_use.remove_file.80070020" },
        { new IOException("x", unchecked((int)0x80070021)), "remove_directory", "delete_files_in_use.remove_directory.80070021" },
        { new IOException("x", unchecked((int)0x80070005)), "remove_link", "delete_access_denied.remove_link.80070005" },
        { new UnauthorizedAccessException("x"), "enumerate", "delete_access_denied.enumerate.80070005" },
        { new IOException("x", unchecked((int)0x80030020)), "inspect", "delete_io_error.inspect.80030020" },
        { new IOException("x", unchecked((int)0x80131620)), "C:\\Users\\me", "delete_io_error.cleanup.80131620" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void DataCleanupFailureCodeNamesKindStepAndHresult(Exception error, string operation, string code) =>
        Assert.Equal(code, SandboxDataCleanup.FailureCode(error, operation));

    [Fact]
    public void WebsiteProfileHasNoDataUntilItsFolderExists() {
        var userData = temp.Combine("User Data");
        Assert.True(WebsiteProfilePaths.HasNoData(userData, id));
        Directory.CreateDirectory(System.IO.Path.Combine(userData, id.ToString("D")));
        Assert.False(WebsiteProfilePaths.HasNoData(userData, id));
        Assert.Equal("website_profile_path_outside_clone", Code(() => WebsiteProfilePaths.HasNoData(userData, Guid.Empty)));
        var linked = temp.Combine("Linked");
        Directory.CreateSymbolicLink(linked, userData);
        Assert.Equal("website_profile_link_rejected", Code(() => WebsiteProfilePaths.HasNoData(linked, Guid.NewGuid())));
    }

    [Theory]
    [InlineData("{id}/Default/Cookies", true)]
    [InlineData("{id}", false)]
    [InlineData("", false)]
    [InlineData("{other}/Default", false)]
    [InlineData("{id}/../{other}", false)]
    [InlineData("{id}x/Default", false)]
    [InlineData("relative", false)]
    public void WebsiteProfilePathMustLieInsideTheCloneFolder(string path, bool inside) {
        var userData = temp.Combine("User Data");
        var relative = path.Replace("{id}", id.ToString("D")).Replace("{other}", Guid.NewGuid().ToString("D")).Replace('/', System.IO.Path.DirectorySeparatorChar);
        var full = path == "relative" ? System.IO.Path.Combine(id.ToString("D"), "Default") : System.IO.Path.Combine(userData, relative);
        if (inside) Assert.Equal(System.IO.Path.GetFullPath(full), WebsiteProfilePaths.Validate(userData, id, full));
        else Assert.Equal("website_profile_path_outside_clone", Code(() => WebsiteProfilePaths.Validate(userData, id, full)));
    }

    public static TheoryData<string, Exception, string> WebsiteFailures => new() {
        { "wait_exit", new IOException("C:\\Users\\me", unchecked((int)0x80070020)), "website_delete_io.wait_exit.80070020" },
        { "remove_record", new UnauthorizedAccessException(), "website_delete_access_denied.remove_record.80070005" },
        { "close_views", new TimeoutException(), "website_delete_timeout.close_views.80131505" },
        { "request_delete", new COMException("x", unchecked((int)0x8007139F)), "website_delete_runtime.request_delete.8007139F" },
        { "C:\\Users\\me\\profile", new InvalidOperationException(), "website_delete_failed.cleanup.80131509" },
    };

    [Theory]
    [MemberData(nameof(WebsiteFailures))]
    public void WebsiteDeletionErrorKeepsOnlyCategoryStageAndHresult(string stage, Exception error, string code) =>
        Assert.Equal(code, Assert.IsType<ProbeException>(WebsiteDeletionError.Wrap(stage, error)).Code);

    [Fact]
    public void WebsiteDeletionErrorPassesPublicErrorsAndCancellationThrough() {
        Exception probe = new ProbeException("close_clone_before_delete"), cancelled = new OperationCanceledException();
        Assert.Same(probe, WebsiteDeletionError.Wrap("wait_exit", probe));
        Assert.Same(cancelled, WebsiteDeletionError.Wrap("wait_exit", cancelled));
    }
}

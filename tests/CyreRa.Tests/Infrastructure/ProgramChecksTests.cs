/*
 * Tests the native program checks: a content fingerprint of a program folder, a per-clone program
 * cache under the desktop store, revalidation that saves a new fingerprint only when nothing moved
 * in between, and a versioned consent record. The cache tests point XDG_DATA_HOME at the temporary
 * folder so ProbeStore.DesktopRoot falls inside it. They then build a minimal program folder,
 * create a manifest holding its fingerprint, and drive Prepare, RequireReady and Delete against
 * it. Dispose puts the variable back.
 */
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
using CyreRa.Windows.Infrastructure.Desktop;
namespace CyreRa.Tests.Infrastructure;

// The program cache accepts only the real desktop store, so those tests move LocalAppData (XDG_DATA_HOME) into a
// temporary folder; the variable is process-wide, so this class runs alone.
[CollectionDefinition(nameof(ProgramChecksTests), DisableParallelization = true)]
public sealed class ProgramChecksCollection;

[Collection(nameof(ProgramChecksTests))]
public sealed class ProgramChecksTests : IDisposable {
    readonly TempFolder temp = new();
    /// <summary>
    /// The value is captured at construction, possibly null, so that Dispose can restore it;
    /// setting the variable to null removes it again.
    /// </summary>
    readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome); temp.Dispose(); }

    /// <summary>
    /// Builds the smallest program folder the checks accept: the executable plus
    /// resources/app.asar. It returns the executable's path.
    /// </summary>
    string Program(string folder) {
        Directory.CreateDirectory(System.IO.Path.Combine(folder, "resources"));
        File.WriteAllText(System.IO.Path.Combine(folder, "resources", "app.asar"), "bundle");
        File.WriteAllText(System.IO.Path.Combine(folder, "Discord.exe"), "MZ");
        return System.IO.Path.Combine(folder, "Discord.exe");
    }

    [Fact]
    public void FingerprintFollowsTheFilesNotTheirLocation() {
        var source = System.IO.Path.GetDirectoryName(Program(temp.Combine("a")))!;
        var copy = System.IO.Path.GetDirectoryName(Program(temp.Combine("b")))!;
        // The bool selects which files are covered. The asserts below show that false ignores
        // resources/app.asar while true includes it, and that both cover the executable. Identical
        // contents in two different folders give the same pair of fingerprints.
        string Both(string folder) => NativeFiles.Fingerprint(folder, CancellationToken.None, false) + NativeFiles.Fingerprint(folder, CancellationToken.None, true);
        Assert.Equal(Both(source), Both(copy));
        File.WriteAllText(System.IO.Path.Combine(copy, "resources", "app.asar"), "bundle2");
        Assert.Equal(NativeFiles.Fingerprint(source, CancellationToken.None, false), NativeFiles.Fingerprint(copy, CancellationToken.None, false));
        Assert.NotEqual(NativeFiles.Fingerprint(source, CancellationToken.None, true), NativeFiles.Fingerprint(copy, CancellationToken.None, true));
        File.WriteAllText(System.IO.Path.Combine(copy, "Discord.exe"), "MZ!");
        Assert.NotEqual(NativeFiles.Fingerprint(source, CancellationToken.None, false), NativeFiles.Fingerprint(copy, CancellationToken.None, false));
        // A symbolic link anywhere in the folder makes the fingerprint refuse the whole layout
        // rather than follow the link.
        File.CreateSymbolicLink(System.IO.Path.Combine(copy, "linked.dll"), System.IO.Path.Combine(source, "Discord.exe"));
        Assert.Equal("source_layout_unsupported", Code(() => NativeFiles.Fingerprint(copy, CancellationToken.None, false)));
        Assert.Equal("source_missing", Code(() => NativeFiles.Fingerprint(temp.Combine("none"), CancellationToken.None, true)));
    }

    (ProbeStore, ProbeManifest, AppDataApplicationLayout) AppDataClone() {
        // Moving the data home here makes ProbeStore.DesktopRoot resolve inside the temporary
        // folder, which the next line confirms before anything is created.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(temp.Combine("LocalAppData")).FullName);
        Assert.StartsWith(temp.Path, ProbeStore.DesktopRoot);
        // The program sits in an app-1.0.9 folder under the moved data home; the ! asserts that
        // Current recognises this as an application layout.
        var exe = Program(temp.Combine("LocalAppData", "Discord", "app-1.0.9"));
        var layout = AppDataApplicationLayout.Current(exe)!;
        // The fingerprint recorded here is what Prepare later compares with the files on disk.
        var manifest = new ProbeManifest(1, Guid.NewGuid(), "sandboxie", exe, "ready") { SourceFingerprint = layout.Fingerprint(CancellationToken.None) };
        var store = new ProbeStore(ProbeStore.DesktopRoot);
        store.Create(manifest);
        return (store, manifest, layout);
    }

    [Fact]
    public void ProgramCacheCopiesTheReviewedVersionAndDeletesOnlyItsOwnCopy() {
        if (OperatingSystem.IsWindows()) return; // LocalAppData can be moved only on Linux.
        var (store, manifest, layout) = AppDataClone();
        var cache = AppDataProgramCache.For(store);
        // The third argument reports how many of the clone's processes are running; 0 lets the
        // copy go ahead.
        var copy = cache.Prepare(manifest, layout, () => 0, CancellationToken.None);
        // The copy lands at <clone root>/Program/<version folder>/<executable>, so it keeps the
        // source's version folder name.
        Assert.Equal(System.IO.Path.Combine(store.CloneRoot(manifest.Id), "Program", "app-1.0.9", "Discord.exe"), copy);
        Assert.Equal("bundle", File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(copy)!, "resources", "app.asar")));
        Assert.Equal(copy, cache.RequireReady(manifest, CancellationToken.None));
        // With an intact copy, Prepare must return it without asking for the process count; the
        // throwing delegate proves that no count is taken.
        Assert.Equal(copy, cache.Prepare(manifest, layout, () => throw new InvalidOperationException("a matching copy needs no count"), CancellationToken.None));
        cache.Delete(manifest.Id, () => 0, CancellationToken.None);
        // After Delete only manifest.json remains in the clone root, and the next line shows the
        // source program is untouched.
        Assert.Equal(["manifest.json"], Directory.EnumerateFileSystemEntries(store.CloneRoot(manifest.Id)).Select(System.IO.Path.GetFileName));
        Assert.True(File.Exists(manifest.Source));
    }

    [Theory]
    [InlineData("running", "close_clone_before_program_copy")]
    [InlineData("source_changed", "program_copy_incomplete")]
    [InlineData("copy_changed", "program_copy_incomplete")]
    [InlineData("foreign_folder", "program_cache_ownership_conflict")]
    [InlineData("foreign_marker", "program_cache_ownership_conflict")]
    [InlineData("other_store", "program_cache_location_unavailable")]
    public void ProgramCacheRefusesWhatItCannotTrust(string fault, string code) {
        if (OperatingSystem.IsWindows()) return;
        var (store, manifest, layout) = AppDataClone();
        var root = store.CloneRoot(manifest.Id);
        // This changes the executable after its fingerprint was recorded, so the source no longer
        // matches what was reviewed.
        if (fault == "source_changed") File.WriteAllText(manifest.Source, "MZ changed after review");
        // A Program folder, or an owner file naming a different Guid, that this cache did not
        // create counts as belonging to another owner.
        if (fault == "foreign_folder") Directory.CreateDirectory(System.IO.Path.Combine(root, "Program"));
        if (fault == "foreign_marker") File.WriteAllText(System.IO.Path.Combine(root, "program-cache-owner.txt"), Guid.NewGuid().ToString("D"));
        var cache = AppDataProgramCache.For(store);
        Assert.Equal(code, Code(() => {
            // A cache can be obtained only for the store rooted at DesktopRoot, so For itself
            // throws for any other root.
            if (fault == "other_store") AppDataProgramCache.For(new ProbeStore(temp.Combine("store")));
            // Appending to the prepared executable makes RequireReady see a copy that no longer
            // matches.
            if (fault == "copy_changed") {
                File.AppendAllText(cache.Prepare(manifest, layout, () => 0, CancellationToken.None), "!");
                cache.RequireReady(manifest, CancellationToken.None);
            }
            // A count of 1 means the clone is still running, so Prepare refuses to copy.
            cache.Prepare(manifest, layout, () => fault == "running" ? 1u : 0, CancellationToken.None);
        }));
    }

    [Theory]
    [InlineData(null, "candidate")]
    [InlineData("manifest", "edited")]
    [InlineData("files", "previous")]
    public async Task RevalidationSavesTheReviewedCandidateOnlyWhileNothingChanged(string? change, string stored) {
        var store = new ProbeStore(temp.Combine("store"));
        var manifest = new ProbeManifest(1, Guid.NewGuid(), "sandboxie", temp.Combine("app", "Discord.exe"), "ready") { SourceFingerprint = "previous" };
        store.Create(manifest);
        var files = "candidate";
        // The fingerprint delegate returns the manifest carrying whatever "files" holds at call
        // time, so the test controls what each re-read of the files yields; the second delegate
        // does nothing.
        var revalidation = new NativeRevalidation(store, (m, _) => m with { SourceFingerprint = files }, (_, _) => Task.CompletedTask);
        // ReviewAsync computes the candidate fingerprint but must not save it, as the next line
        // checks.
        var review = await revalidation.ReviewAsync(manifest.Id, CancellationToken.None);
        Assert.Equal("previous", store.Load(manifest.Id).SourceFingerprint);
        if (change == "manifest") store.Save(manifest with { SourceFingerprint = "edited" });
        if (change == "files") files = "changed again";
        // Confirm saves the candidate only while both the stored manifest and the files still
        // match the review. Either edit above gives revalidation_stale and keeps the stored value,
        // "edited" or "previous".
        if (change is null) await revalidation.ConfirmAsync(review, CancellationToken.None);
        else Assert.Equal("revalidation_stale", (await Assert.ThrowsAsync<ProbeException>(() => revalidation.ConfirmAsync(review, CancellationToken.None))).Code);
        Assert.Equal(stored, store.Load(manifest.Id).SourceFingerprint);
    }

    [Fact]
    public void ConsentCountsOnlyOnceRecordedInTheCurrentVersion() {
        var root = temp.Combine("CyreRa");
        Assert.False(NativeConsentStore.HasCurrent(root));
        NativeConsentStore.Record(root, "en");
        Assert.True(NativeConsentStore.HasCurrent(root));
        // A record written with Version 0 is not current, even with the same language, so consent
        // counts only when recorded in the current version.
        File.WriteAllText(System.IO.Path.Combine(root, "native-consent.json"), """{"Version":0,"Language":"en","RecordedAt":"2024-01-01T00:00:00Z"}""");
        Assert.False(NativeConsentStore.HasCurrent(root));
    }
}

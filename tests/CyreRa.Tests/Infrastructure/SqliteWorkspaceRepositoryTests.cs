/*
 * Tests that the SQLite-backed workspace repository stores workspaces, entries, clones and
 * settings in one database file in a temporary folder, and refuses bad input or unusable files
 * with a coded error. Each test opens a repository on its own folder, or first writes raw SQL or
 * bytes into the file through Execute, then checks the result through Read or through the code
 * that Probe.Code takes from the thrown ProbeException. Several tests also check rules that hold
 * across calls: ordering, the default workspace, and the allowed steps of a clone's state.
 */
using System.Reflection;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure.Desktop;
using Microsoft.Data.Sqlite;
namespace CyreRa.Tests.Infrastructure;

public sealed class SqliteWorkspaceRepositoryTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and
    /// database, deleted in Dispose.
    /// </summary>
    readonly TempFolder temp = new();
    string DatabasePath => temp.Combine("cyrera.db");
    public void Dispose() => temp.Dispose();

    /// <summary>
    /// The tests assume the repository keeps its data in cyrera.db inside the given folder, the
    /// same file DatabasePath names and Execute writes to.
    /// </summary>
    SqliteWorkspaceRepository Open() => new(temp.Path);

    void Execute(string sql) {
        // Pooling is off so the file is fully released when the block ends, before the repository
        // opens it or the test compares its bytes.
        using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString())) {
            db.Open();
            using var command = db.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The path is absolute, inside the temp folder, and no file is created there.
    /// </summary>
    WorkspaceEntry App(Guid workspace, string name) => new(Guid.NewGuid(), workspace, EntryKind.Application, name, temp.Combine(name + ".exe"));

    [Fact]
    public void NewFileStartsEmptyWithDefaultSettings() {
        using var repository = Open();
        var snapshot = repository.Read();
        Assert.Empty(snapshot.Workspaces); Assert.Empty(snapshot.Clones);
        Assert.Equal(new DesktopSettings(), snapshot.Settings);
    }

    [Fact]
    public void VersionOneFileIsMigratedKeepingRowOrderAndFirstWorkspaceAsDefault() {
        // Reads the repository's private constant schema text, so the version-one file below is
        // built with the repository's own tables and the inserts match its columns.
        var schema = (string)typeof(SqliteWorkspaceRepository).GetField("Schema", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        Guid first = Guid.NewGuid(), second = Guid.NewGuid(), b = Guid.NewGuid(), a = Guid.NewGuid();
        Execute(schema + $"""
            INSERT INTO workspaces VALUES('{first:D}','First'),('{second:D}','Second');
            INSERT INTO entries VALUES('{b:D}','{first:D}',0,'B','{temp.Combine("b.exe")}',NULL,''),('{a:D}','{first:D}',1,'A','https://example.com/',NULL,'');
            PRAGMA user_version=1;
            """);
        using var repository = Open();
        var snapshot = repository.Read();
        // B comes before A because the migration keeps the stored row order rather than sorting by
        // name.
        Assert.Equal([b, a], snapshot.Entries.Select(e => e.Id));
        Assert.Equal(first, snapshot.Settings.DefaultWorkspaceId);
        // An entry saved after migration goes after the migrated ones, giving b, a, c.
        var c = App(first, "C"); repository.SaveEntry(c);
        Assert.Equal([b, a, c.Id], repository.Read().Entries.Select(e => e.Id));
    }

    [Theory]
    [InlineData("", "database_corrupt")]
    [InlineData("PRAGMA user_version=3;", "database_newer_version")]
    [InlineData("CREATE TABLE mine(x);", "database_unknown_schema")]
    public void UnusableFileIsRefusedAndLeftUnchanged(string sql, string code) {
        // The empty case writes a zero-byte file instead of running SQL.
        if (sql.Length == 0) File.WriteAllBytes(DatabasePath, []); else Execute(sql);
        var before = File.ReadAllBytes(DatabasePath);
        Assert.Equal(code, Code(() => Open()));
        // The refusal must not touch the file: its bytes are the same as before Open.
        Assert.Equal(before, File.ReadAllBytes(DatabasePath));
    }

    [Fact]
    public void FirstSavedWorkspaceIsDefaultAndDeletingItPassesToTheOldestLeft() {
        using var repository = Open();
        var spaces = Enumerable.Range(0, 3).Select(i => new Workspace(Guid.NewGuid(), "W" + i)).ToArray();
        foreach (var space in spaces) repository.SaveWorkspace(space);
        Assert.Equal(spaces[0].Id, repository.Read().Settings.DefaultWorkspaceId);
        // Removing the default W0 hands the default to W1, the oldest workspace left.
        repository.DeleteWorkspace(spaces[0].Id);
        Assert.Equal(spaces[1].Id, repository.Read().Settings.DefaultWorkspaceId);
        // Removing W2, which is not the default, leaves W1 as the default.
        repository.DeleteWorkspace(spaces[2].Id);
        Assert.Equal(spaces[1].Id, repository.Read().Settings.DefaultWorkspaceId);
        Assert.Equal("workspace_missing", Code(() => repository.SetDefaultWorkspace(spaces[2].Id)));
    }

    [Fact]
    public void MoveEntryPlacesItBeforeTheTargetWithinOneWorkspace() {
        using var repository = Open();
        Workspace one = new(Guid.NewGuid(), "One"), two = new(Guid.NewGuid(), "Two");
        repository.SaveWorkspace(one); repository.SaveWorkspace(two);
        var entries = new[] { App(one.Id, "A"), App(one.Id, "B"), App(one.Id, "C"), App(two.Id, "D") };
        foreach (var entry in entries) repository.SaveEntry(entry);
        // Moving C before A in workspace One gives C, A, B; the entry D in workspace Two is
        // filtered out of the check.
        repository.MoveEntry(entries[2].Id, entries[0].Id);
        Assert.Equal(["C", "A", "B"], repository.Read().Entries.Where(e => e.WorkspaceId == one.Id).Select(e => e.Name));
        // A target in another workspace is refused rather than moving the entry across.
        Assert.Equal("entry_workspace_mismatch", Code(() => repository.MoveEntry(entries[0].Id, entries[3].Id)));
    }

    [Fact]
    public void AddClonesToWorkspaceAddsEachCloneOnceAndKeepsItsNote() {
        using var repository = Open();
        var space = new Workspace(Guid.NewGuid(), "One"); repository.SaveWorkspace(space);
        var clone = new CloneProfile(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/");
        repository.SaveClone(clone);
        // The same clone id twice in one call yields a single entry, named after the clone.
        repository.AddClonesToWorkspace(space.Id, [clone.Id, clone.Id]);
        var entry = Assert.Single(repository.Read().Entries);
        Assert.Equal((EntryKind.Clone, clone.Id, "Site"), (entry.Kind, entry.CloneId, entry.Name));
        repository.SaveEntry(entry with { Note = "kept" });
        // Adding a clone that is already in the workspace keeps the existing entry and its note
        // instead of replacing it.
        repository.AddClonesToWorkspace(space.Id, [clone.Id]);
        Assert.Equal("kept", Assert.Single(repository.Read().Entries).Note);
        Assert.Equal("workspace_missing", Code(() => repository.AddClonesToWorkspace(Guid.NewGuid(), [clone.Id])));
    }

    [Fact]
    public void CloneKindAndNativeSourceAreFixedButAWebsiteMayMove() {
        using var repository = Open();
        var native = new CloneProfile(Guid.NewGuid(), "App", CloneKind.Sandboxie, temp.Combine("a.exe"));
        var site = new CloneProfile(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/");
        repository.SaveClone(native); repository.SaveClone(site);
        // For a native clone, changing either the kind or the source is refused.
        Assert.Equal("clone_identity_immutable", Code(() => repository.SaveClone(native with { Kind = CloneKind.Chrome })));
        Assert.Equal("clone_identity_immutable", Code(() => repository.SaveClone(native with { Source = temp.Combine("b.exe") })));
        // A website clone may change its source, and the new address is stored.
        repository.SaveClone(site with { Source = "https://example.org/" });
        Assert.Equal("https://example.org/", repository.Read().Clones.Single(c => c.Id == site.Id).Source);
    }

    [Fact]
    public void DeletionIsOneWayAndCompletingItRemovesTheCloneAndItsEntries() {
        using var repository = Open();
        var space = new Workspace(Guid.NewGuid(), "One"); repository.SaveWorkspace(space);
        var clone = new CloneProfile(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/", CloneState.Ready);
        repository.SaveClone(clone); repository.AddClonesToWorkspace(space.Id, [clone.Id]);
        // A Ready clone cannot be finished off; it must first be saved in the Deleting state.
        Assert.Equal("clone_deletion_not_started", Code(() => repository.CompleteCloneDeletion(clone.Id)));
        repository.SaveClone(clone with { State = CloneState.Deleting });
        // Once Deleting, the clone cannot return to Ready.
        Assert.Equal("clone_deletion_pending", Code(() => repository.SaveClone(clone with { State = CloneState.Ready })));
        // Completing the deletion removes the clone and the workspace entry made from it.
        repository.CompleteCloneDeletion(clone.Id);
        var snapshot = repository.Read();
        Assert.Empty(snapshot.Clones); Assert.Empty(snapshot.Entries);
    }

    [Theory]
    [InlineData("name", "invalid_name")]
    [InlineData("url", "invalid_website_url")]
    [InlineData("path", "invalid_application_path")]
    [InlineData("error", "invalid_error_code")]
    [InlineData("language", "invalid_settings")]
    public void InvalidValuesAreRefused(string field, string code) {
        using var repository = Open();
        var site = new CloneProfile(Guid.NewGuid(), "Site", CloneKind.Website, "https://example.com/");
        // Each case changes one value to an invalid one; the last arm covers the language case.
        Action save = field switch {
            "name" => () => repository.SaveWorkspace(new Workspace(Guid.NewGuid(), " ")),
            "url" => () => repository.SaveClone(site with { Source = "ftp://example.com/" }),
            "path" => () => repository.SaveClone(site with { Kind = CloneKind.Sandboxie, Source = "app.exe" }),
            "error" => () => repository.SaveClone(site with { ErrorCode = "bad code" }),
            _ => () => repository.SaveSettings(new DesktopSettings(Language: "fr-FR")),
        };
        Assert.Equal(code, Code(save));
        // After a refused save, no clone is stored.
        Assert.Empty(repository.Read().Clones);
    }
}

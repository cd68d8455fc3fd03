/*
 * Tests the probe store, which keeps each clone's manifest under a root folder keyed by the
 * clone's Guid. A created manifest must load back equal, and a second Create for the same id is
 * refused without overwriting the first. Loading fails with distinct codes for a missing manifest,
 * unparsable JSON, or a manifest that belongs to another id. Delete confirmation must name the
 * same clone, and a store path that passes through a symbolic link is refused before anything is
 * written under the link's target.
 */
using System.Text.Json;
using CyreRa.Windows.Core;
using CyreRa.Windows.Infrastructure;
namespace CyreRa.Tests.Infrastructure;

public sealed class ProbeStoreTests : IDisposable {
    readonly TempFolder temp = new();
    public void Dispose() => temp.Dispose();

    /// <summary>
    /// Both init-only fields are set, so the equality check after loading also covers them and not
    /// only the constructor arguments.
    /// </summary>
    ProbeManifest Manifest(Guid id) => new(1, id, "sandboxie", temp.Combine("WeChat.exe"), "ready") { SourceSha256 = "AB", SourceFingerprint = "fp" };

    [Fact]
    public void CreatedManifestLoadsBackAndItsRootIsNeverReused() {
        var store = new ProbeStore(temp.Combine("store"));
        var manifest = Manifest(Guid.NewGuid());
        store.Create(manifest);
        Assert.Equal(manifest, store.Load(manifest.Id));
        // The refused Create must not replace the stored manifest; the next line checks that State
        // is still "ready" rather than "preparing".
        Assert.Equal("identity_conflict", Assert.Throws<ProbeException>(() => store.Create(manifest with { State = "preparing" })).Code);
        Assert.Equal("ready", store.Load(manifest.Id).State);
    }

    [Theory]
    [InlineData("missing", "manifest_missing")]
    [InlineData("unreadable", "manifest_invalid")]
    [InlineData("foreign", "manifest_invalid")]
    public void MissingUnreadableOrForeignManifestIsRefused(string fault, string code) {
        var store = new ProbeStore(temp.Path);
        var id = Guid.NewGuid();
        Directory.CreateDirectory(store.CloneRoot(id));
        // "foreign" writes valid JSON for a manifest with a different Guid, so well-formed data
        // for another clone is refused as manifest_invalid, the same code as broken JSON.
        if (fault != "missing") File.WriteAllBytes(store.ManifestPath(id), fault == "foreign" ? JsonSerializer.SerializeToUtf8Bytes(Manifest(Guid.NewGuid())) : "{not json"u8.ToArray());
        Assert.Equal(code, Code(() => store.Load(id)));
    }

    [Fact]
    public void DeleteConfirmationMustNameTheSameClone() {
        var store = new ProbeStore(temp.Path);
        var id = Guid.NewGuid();
        // The id written as 32 hex digits without hyphens is accepted, so this call must not
        // throw.
        store.RequireConfirmation(id, id.ToString("N"));
        Assert.Equal("delete_confirmation_mismatch", Assert.Throws<ProbeException>(() => store.RequireConfirmation(id, Guid.NewGuid().ToString())).Code);
    }

    [Fact]
    public void LinkedFolderInTheStorePathIsRefused() {
        Directory.CreateDirectory(temp.Combine("real"));
        Directory.CreateSymbolicLink(temp.Combine("link"), temp.Combine("real"));
        var store = new ProbeStore(temp.Combine("link", "store"));
        Assert.Equal("linked_directory_rejected", Assert.Throws<ProbeException>(() => store.Create(Manifest(Guid.NewGuid()))).Code);
        // The refusal has to happen before any folder is made, so the link's target folder stays
        // empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Combine("real")));
    }
}

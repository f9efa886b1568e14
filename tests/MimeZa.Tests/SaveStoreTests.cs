/*
 * Tests MultiplayerSaveStore, which saves and loads session snapshots by profile name under a root
 * folder. Each test gets a fresh temporary folder that is deleted on dispose, and the tests cover
 * a round trip, falling back to the older save when the main file is damaged, and refusing unsafe
 * profile names.
 */
using MimeZa.Networking;
using MimeZa.SaveSystem;

namespace MimeZa.Tests;

public class SaveStoreTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(root, true);

    static SessionSnapshot Snapshot(long revision) =>
        new("session", revision, new WorldState("Scene 1", "Scene 1", new() { ["door"] = "open" }), new());

    [Fact]
    public async Task SavedSnapshotLoadsBack()
    {
        var store = new MultiplayerSaveStore(root);
        await store.SaveAsync("default", Snapshot(3));
        var loaded = await store.LoadAsync("default");
        Assert.Equal(3, loaded!.Revision);
        Assert.Equal("open", loaded.World.Values["door"]);
        // A profile that was never saved loads as null, not as an error.
        Assert.Null(await store.LoadAsync("other"));
    }

    [Fact]
    public async Task DamagedMainFileFallsBackToBackup()
    {
        var store = new MultiplayerSaveStore(root);
        await store.SaveAsync("default", Snapshot(1));
        await store.SaveAsync("default", Snapshot(2));
        // After two saves revision 1 is the backup, so damaging default.json makes the load return
        // that older revision.
        File.WriteAllText(Path.Combine(store.DirectoryPath, "default.json"), "{ damaged");
        Assert.Equal(1, (await store.LoadAsync("default"))!.Revision);
    }

    [Theory]
    [InlineData("")]
    [InlineData("../escape")]
    [InlineData("COM1")]
    public async Task BadProfileNameIsRefused(string profile) =>
        await Assert.ThrowsAsync<ArgumentException>(() => new MultiplayerSaveStore(root).SaveAsync(profile, Snapshot(1)));
}

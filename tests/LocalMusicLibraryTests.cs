using System.IO;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class LocalMusicLibraryTests
{
    private static readonly string CacheFile = Path.Combine(Paths.Data, "local_tracks.json");

    private static string MakeFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "music-" + Guid.NewGuid().ToString("N"));
        // Extensions are matched without regard to case, c.txt is skipped, and .m4b counts. in.m4b
        // sits eight folders below root and out.mp3 nine, so only out.mp3 is left out.
        foreach (var f in new[] { "b.MP3", "a.flac", "c.txt", "D.ogg", "Zed/z.mp3", "alpha/y.mp3", "deep/1/2/3/4/5/6/7/in.m4b", "deep/1/2/3/4/5/6/7/8/out.mp3" })
        {
            var path = Path.Combine(root, f);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
        return root;
    }

    private static async Task<LocalMusicLibrary> Scanned()
    {
        var lib = new LocalMusicLibrary();
        await lib.SetFolderAsync(MakeFolder());
        return lib;
    }

    [Fact]
    public async Task Scan_TakesAudioFilesBreadthFirst_InNameOrder_EightFoldersDeep()
    {
        var lib = await Scanned();

        // Order is by name ignoring case, both for files (a, b, D) and for folders (alpha before
        // Zed), and root files come before subfolders.
        Assert.Equal(["a", "b", "D", "y", "z", "in"], lib.Tracks.Select(t => t.Title));
        Assert.Equal(Enumerable.Range(0, 6), lib.Tracks.Select(t => t.Index));
    }

    [Fact]
    public async Task Scan_OvertakenByANewFolder_LeavesTheNewFoldersTracks()
    {
        var (first, second, gate) = (MakeFolder(), MakeFolder(), new TaskCompletionSource());
        // Tag reads for the first folder wait on the gate. They only finish after the second scan
        // is done, so that the stale scan completes last.
        var lib = new LocalMusicLibrary { TagReader = async path => { if (path.StartsWith(first)) await gate.Task; return default; } };

        var old = lib.SetFolderAsync(first);
        await lib.SetFolderAsync(second);
        gate.SetResult();
        await old;

        // The stale scan finishing last must not add or put back its tracks.
        Assert.Equal(6, lib.Tracks.Count(t => t.Path.StartsWith(second)));
        Assert.Equal(6, lib.Tracks.Count);
    }

    [Theory]
    [InlineData(true, 6)]
    [InlineData(false, 0)]
    public async Task EnsureLoaded_ReadsTheCacheOnlyForTheSameFolder(bool sameFolder, int count)
    {
        var scanned = await Scanned();
        // The cache was written for the scanned folder; once the setting points elsewhere it must
        // be ignored.
        if (!sameFolder) Settings.Current.LocalFolder = MakeFolder();

        var lib = new LocalMusicLibrary();
        lib.EnsureLoaded();

        Assert.Equal(count, lib.Tracks.Count);
        if (sameFolder) Assert.Equal(scanned.Tracks.Select(t => t.Id), lib.Tracks.Select(t => t.Id));
    }

    [Theory]
    [InlineData(true, "D", 2, 6)]
    [InlineData(true, "missing", 0, 6)]
    [InlineData(false, "alone", 0, 1)]
    public async Task QueueFrom_StartsAtTheChosenTrack(bool scan, string title, int start, int count)
    {
        var lib = new LocalMusicLibrary();
        if (scan) lib = await Scanned();
        // A track that is not in the library starts the queue at 0. With nothing scanned, the
        // queue is that track alone.
        var track = lib.Tracks.FirstOrDefault(t => t.Title == title) ?? new Track { Id = "x", Title = title };

        var (queue, at) = lib.QueueFrom(track);

        Assert.Equal((start, count), (at, queue.Count));
        Assert.Equal(title == "missing" ? "a" : title, queue[at].Title);
    }

    [Fact]
    public async Task ClearFolder_EmptiesTheLibraryAndItsCache()
    {
        var lib = await Scanned();

        lib.ClearFolder();

        Assert.Empty(lib.Tracks);
        Assert.Equal("", Settings.Current.LocalFolder);
        // Clearing also deletes the cache file and blanks the folder setting.
        Assert.False(File.Exists(CacheFile));
    }
}
